// Stand-in for RhinoCommon's Command: a command typed at the command line under its English name.
namespace Rhino.Commands;

public enum Result { Success, Cancel, Nothing, Failure }

public enum RunMode { }

public abstract class Command
{
    public abstract string EnglishName { get; }
    protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

    internal Result Run(RhinoDoc doc)
    {
        try { return RunCommand(doc, default); }
        finally
        {
            foreach (var o in Input.Custom.GetObject.PostSelected) o.IsSelected = false;
            Input.Custom.GetObject.PostSelected.Clear();
        }
    }
}
