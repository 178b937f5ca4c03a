// Stand-in for RhinoCommon's PlugIn: created and loaded by the host as Rhino does, with its
// settings kept in memory for the run.
namespace Rhino.PlugIns;

public enum PlugInLoadTime { AtStartup = 2 }

public enum LoadReturnCode { Success = 1 }

public abstract class PlugIn
{
    public virtual PlugInLoadTime LoadTime => PlugInLoadTime.AtStartup;
    protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;
    public PersistentSettings Settings { get; } = new();

    internal LoadReturnCode Load(ref string errorMessage) => OnLoad(ref errorMessage);
}
