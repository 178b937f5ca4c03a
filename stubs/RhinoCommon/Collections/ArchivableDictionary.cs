// Stand-in for RhinoCommon's ArchivableDictionary: here only the opaque carrier of export options.
namespace Rhino.Collections;

public class ArchivableDictionary
{
}
