// Stands in for Rhino itself: starts one model in millimetres, loads the plug-ins of the build the way
// Rhino does, then runs the commands typed on standard input until it ends (or Exit).
using System.Reflection;
using Rhino;

RhinoConsole.Host.Start();
RhinoHost.Run(Console.In);

namespace RhinoConsole
{
    /// The host's start, also for the tests: a new model with the host's own commands and the plug-ins;
    /// a dialog shown from then on takes typed clicks.
    public static class Host
    {
        public static readonly string[] PlugIns = { "TrussBuilder", "BrickBuilder", "VectorView" };

        public static RhinoDoc Start()
        {
            Eto.Forms.Dialog.Typed = TypedClicks.Dialog;
            return RhinoHost.Start([typeof(Host).Assembly, .. PlugIns.Select(name => Assembly.Load(name))]);
        }
    }
}
