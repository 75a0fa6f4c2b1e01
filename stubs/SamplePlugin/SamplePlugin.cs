// A stand-in for a ROCIScript Studio plug-in (plug-ins are outside code): when it runs, it hands the studio one command
// for its script, a GoCode that peeks at the Label Start, says what the studio tells it, and tells the studio when it
// is shut down.
using System;
using ROCIScripting;
using ROCIScriptStudio;
using ScriptStudioPlugins;

namespace SamplePlugins
{
	public class SamplePlugin : IScriptStudioPlugin
	{
		public event CommandDelegate AddCommand;
		public event EventHandler ShuttingDown;

		public void Run()
		{
			GoCode command = new GoCode();
			command.PinName = "GoCode";
			command.Label = "Start";
			command.Peek = true;
			if (AddCommand != null)
				AddCommand(command);
		}

		// The studio tells us which command the user is at (none, in the available commands)
		public void SelectCommand(CommandInfo command)
		{
			Console.WriteLine("SamplePlugin: the user is at " + ((command == null) ? "no command" : command.CommandName));
		}

		public void Shutdown()
		{
			Console.WriteLine("SamplePlugin: shutting down");
			if (ShuttingDown != null)
				ShuttingDown(this, EventArgs.Empty);
		}
	}
}
