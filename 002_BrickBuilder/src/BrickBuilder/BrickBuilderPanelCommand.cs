/*
 * Defines the BrickBuilderPanel command, which reopens the plugin's docked panel through the
 * shared OpenPanel helper.
 */
using System;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Commands;

namespace BrickBuilder
{
    [Guid("2F6D8385-FABF-4E73-B963-AE7093B9190E")]
    public class BrickBuilderPanelCommand : Rhino.Commands.Command
    {
        public override string EnglishName => "BrickBuilderPanel";

        protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            if (BrickBuilderPlugin.OpenPanel())
                return Result.Success;
            // Reached only when both of OpenPanel's opening routes failed, so the user gets a
            // command-line hint.
            Rhino.RhinoApp.WriteLine("The BrickBuilder panel could not be opened.");
            return Result.Failure;
        }
    }
}
