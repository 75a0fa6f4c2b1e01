using System;
using ROCI.Pins.Commands;
using ROCIScriptStudio;

namespace ScriptStudioPlugins
{
	// A plug-in hands the studio commands for the script through this
	public delegate void CommandDelegate(Command command);

	// The contract between ROCIScript Studio and its plug-ins (the DLLs of Utilities/ScriptStudioPlugins). The studio
	// runs a plug-in when it is chosen from View > Plug-Ins, adds the commands that it raises through AddCommand to the
	// end of the script, tells it when the user turns to the available commands, and shuts it down with the window.
	public interface IScriptStudioPlugin
	{
		event CommandDelegate AddCommand;
		event EventHandler ShuttingDown;	// Raised when the plug-in is done, so the studio lets go of it

		void Run();
		void SelectCommand(CommandInfo command);
		void Shutdown();
	}
}
