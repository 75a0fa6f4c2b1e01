using System;
using ROCIScript = ROCIScripting.ROCIScript;

namespace ROCIScriptStudio
{
	// This class encapsulates information that is associated with a given Command inside a Module, and since we need that
	// info a lot in this solution, we figured we'd wrap it all up together. The only thing it does not include is the actual
	// instance of the Command object (which is stored in a separate object).
	public class CommandInfo:MarshalByRefObject
	{
		private string moduleAssemblyName;
		public string ModuleAssemblyName
		{
			get { return moduleAssemblyName; }
		}
		private string moduleInstanceName;
		public string ModuleInstanceName
		{
			get { return moduleInstanceName; }
		}
		private string moduleProjectName;
		public string ModuleProjectName
		{
			get { return moduleProjectName; }
		}
		
		/// <summary>
		/// ScriptBuilder keeps this equal to the entry's position in its script lists, updating it
		/// on every insert and take.
		/// </summary>
		public int Index;			// Index in script array of this command instance
		public string CommandName;	// Fully qualified CommandName, eg. MyModule.Command
		
		/// <summary>
		/// CommandInfo overrides neither Equals nor GetHashCode, so equality is by reference.
		/// ScriptBuilder finds a held command only through this same instance, not through another
		/// CommandInfo with equal names.
		/// </summary>
		public CommandInfo(string moduleProject, string moduleAssembly, string moduleInstance, string commandName)
		{
			moduleProjectName = moduleProject;
			moduleAssemblyName = moduleAssembly;
			moduleInstanceName = moduleInstance;
			CommandName = commandName;
		}
	}
}
