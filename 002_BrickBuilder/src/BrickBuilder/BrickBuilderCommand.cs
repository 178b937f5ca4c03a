/*
 * Defines the Rhino command typed as BrickBuilder, which builds a wizard over the active document
 * and returns whatever result the wizard's Run call reports.
 */
using System;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Commands;
using Rhino.UI;
using BrickBuilder.Core;

namespace BrickBuilder
{
    [Guid("0C1EEF8B-B1CC-4377-A0C1-A82DC336230D")]
    public class BrickBuilderCommand : Rhino.Commands.Command
    {
        public override string EnglishName => "BrickBuilder";

        protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            var wizard = new RhinoUI.Wizard(doc);
            return wizard.Run();
        }
    }
}
