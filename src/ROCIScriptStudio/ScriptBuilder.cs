using System;
using System.Windows.Forms;
using System.Reflection;
using System.IO;
using ROCI.Tasks;
using ROCI.Tasks.Modules;
using ROCI.Pins;
using ROCI.Pins.Commands;
using ROCIScripting;
using System.Collections.Generic;

namespace ROCIScriptStudio
{
	// This class encapsulates the (losely built) Script object itself, and the interactions
	// with the underlying Modules this script is supposed to coordinate. The Script object
	// itself is part of the underlying ROCI framework.
	public class ScriptBuilder:MarshalByRefObject
	{
		private Dictionary<string, Type> availableCommands;				// Binds script command names to Command classes
		private string[] commandNames;									// This holds the specific names of commands available. Note that each module may have several commands, and each can be multiply instanced. All these pieces are glued together with the moduleName and various levels of Instances (name.instance.instance.instance...)
		private List<Command> scriptCommands;							// These are the command instances that is the script
		private List<CommandInfo> scriptInfos;							// These are the CommandInfo instances that tell us which module commands (using their instance names and module names) make up the command in the script
		private Dictionary<string,ModuleAssemblyInfo> scriptModules;	// Here we keep detailed info for all the Modules and their commands known to this script
		/// <summary>
		/// Keyed by CommandInfo reference, so only the same CommandInfo instance can bring a held
		/// command back.
		/// </summary>
		private Dictionary<CommandInfo, Command> heldCommands;			// Commands out of the script with their values (moved, read from a file, or from a plug-in) until their CommandInfo is inserted again
		
		public ScriptBuilder(TaskDescriptor td)
		{
			scriptCommands = new List<Command>();
			scriptInfos = new List<CommandInfo>();
			scriptModules = new Dictionary<string, ModuleAssemblyInfo>();
			heldCommands = new Dictionary<CommandInfo, Command>();
			commandNames = new string[0];
			availableCommands = new Dictionary<string, Type>();
			
			Console.WriteLine("ScriptBuilder started with Task "+td.Name);
			Console.WriteLine("Loading Module Commands...");
			

			// In order to locate the correct Module assemblies, we look in all project build
			// directories for the assemblies we need
			string baseDir = AppDomain.CurrentDomain.BaseDirectory; 
			baseDir += "Modules" + Path.DirectorySeparatorChar;

			// Note that the order in which we add the commands is relevant. The order of the
			// Modules dictates how they end up in the menu. This also applies to the order
			// of methods within each Module, so if you want to control what order the commands
			// appear in, make sure to sort them by the Pin order value in that Module
			foreach (ModuleDescriptor module in td.Modules)
			{
				// We need to keep some information on how to locate certain module instances
				// (which is not available to us in the Module object)
				if (!scriptModules.ContainsKey(module.Name))
					scriptModules.Add(module.Name, new ModuleAssemblyInfo(module.Project, module.AssemblyFile));

				// Expected layout is Modules/<Project>/<AssemblyFile without
				// extension>/<AssemblyFile>. For example, project "Arm" with "Arm.dll" resolves to
				// BaseDirectory + "Modules/Arm/Arm/Arm.dll".
				LoadModuleCommands(module.Project, baseDir + module.Project + Path.DirectorySeparatorChar  + Path.GetFileNameWithoutExtension(module.AssemblyFile) + Path.DirectorySeparatorChar + module.AssemblyFile, module.Name);
			}			
			
			
			// As a bonus, add some extra script commands that are not tied to any Module.
			// This will allow us to add Labels and Goto code flow to our script
			AddAvailableCommand("Label", typeof(ScriptLabel));
			// These names have no "Module." prefix, so they cannot collide with module commands.
			// They go only into availableCommands, not into CommandNames.
			AddAvailableCommand("GoCode", typeof(GoCode));

		}
		
		public ModuleAssemblyInfo GetModuleInfo(string moduleName)
		{
			// Unknown names throw here instead of returning null.
			if (!scriptModules.ContainsKey(moduleName))
				throw new Exception("Can not get ModuleAssemblyInfo for unknown Module instance: "+moduleName);
			return scriptModules[moduleName];
		}
		
		// This is where the magic happens. With a supplied path of a module assembly, we try to deduce which Module and
		// it's Commands are available. We grab the Commands, and populate our list of available commands.
		private void LoadModuleCommands(string projectName, string filename, string moduleName)
		{
			Console.WriteLine("Loading "+filename);

			// The module assembly is expected to have a name identical to the name of the containing module (ie. MyModule.dll)
			string fname = Path.GetFileNameWithoutExtension(filename);

			// Attempt ot load the assembly
			Assembly a = Assembly.LoadFrom(filename);

			// Scan thought the known types in the assembly for a type that has the same name as the file itself
			Type[] ts;
			// Each loader failure is logged before the exception goes on up, so one bad module
			// stops the whole constructor.
			try
			{
				ts = a.GetTypes();
			}
			catch (ReflectionTypeLoadException e)
			{
				foreach (Exception se in e.LoaderExceptions)
					Console.WriteLine("ARRGHH "+ se.Message);
				throw e;
			}

			Type moduleType = null;
			foreach (Type t in ts)
			{
				// Only a strict subclass of Module whose simple name equals the file name matches,
				// compared case-sensitively. The first such type wins.
				if ((t.IsSubclassOf(typeof(ROCI.Tasks.Modules.Module))) && (t.Name == fname))
				{
					moduleType = t;
					break;
				}
			}
			// The module stays in scriptModules even though it contributes no commands.
			if (moduleType == null)
			{
				Console.WriteLine("Couldn't find a Module Type in the supplied Assembly.");
				return;
			}

			// Create a list of our command names that we'll be adding to
			List<string> cmdList = new List<string>(commandNames);

			// Having found the correct Module Type that the Assembly contains, we now look at
			// this type for all its fields of CommandPin type. We can then use the CommandPin
			// type to pull out the inner Command type of the Pin from the supplied method of
			// the CommandPin, GetInput. This Command type we can create instances of, so we
			// can plug those into our Script when we want user to be able to choose that Command.

			// Here we reflect upon the Type of the Module we're working with. This allows us
			// to find the fields of the Module, and the type of those Fields. We only want
			// to look at the fields of CommandPin type, since those are the fields that we
			// can get commands out of.
			FieldInfo[] fis = moduleType.GetFields();

			foreach (FieldInfo fi in fis)
			{
				Console.WriteLine("Looking at field "+fi.Name);
				// GetFields returns public fields only, and IsSubclassOf excludes CommandPin
				// itself.
				if (fi.FieldType.IsSubclassOf(typeof(CommandPin)))
				{
					// Find the underlying Command type through investigating GetInput(..)
					Type cType = GetCommandType(fi.FieldType);
					if (cType == null)
					{
						Console.WriteLine("Couldn't get Command Type associated with "+fi.FieldType.Name);
						continue;
					}

					// Add the command to our list of available commands, but only if we don't know this command
					// already
					if (!availableCommands.ContainsKey(moduleName + "." + fi.Name))
					{
						availableCommands.Add(moduleName + "." + fi.Name, cType);
						cmdList.Add(moduleName + "." + fi.Name);
						Console.WriteLine("Added "+fi.Name);
					}					
				}
			}
			Console.WriteLine("Done checking fields");

			// We'll want to expose the commandNames as a public member, so we store the cmdList in the
			// array that is exposed
			commandNames = cmdList.ToArray();
		}
		
		
		// Sometimes we need to manually populate our list of commands, if we have a special type of command that
		// is not quite like the ordinary ones.
		public void AddAvailableCommand(string commandName, Type commandType)
		{
			// Unlike module loading, a duplicate name here throws.
			if (availableCommands.ContainsKey(commandName))
				throw new Exception("Attempt to add command that is already known: "+commandName);
			availableCommands.Add(commandName, commandType);
		}
		
		
		// This method allows us to insert a new command into the script at the specified position. This is necessary
		// since commands in our script can reference other commands through jump statements, and thusly it is important
		// that the script array itself remains unsorted, to keep a stable index.
		public void InsertCommandInScript(int position, CommandInfo cmd)
		{
			// Validated before anything changes, so an unknown command leaves the script and held
			// commands untouched.
			if (!availableCommands.ContainsKey(cmd.CommandName))
				throw new Exception("Attempt to append unknown command "+cmd.CommandName+"!");
			
			// Instantiate a Command object with the appropriate type, unless we hold this very command already
			Command newScriptCommand;
			// A held command comes back with its values and PinName intact. Removing it from the
			// hold means it cannot be inserted a second time.
			if (heldCommands.TryGetValue(cmd, out newScriptCommand))
				heldCommands.Remove(cmd);
			else
			{
				newScriptCommand = (Command)Activator.CreateInstance(availableCommands[cmd.CommandName]);
				newScriptCommand.PinName = cmd.CommandName;
			}
			
			
			// If requested position is invalid, we just add the CommandInfo to the end of our list
			if ((position >= scriptCommands.Count) || (position < 0))
			{
				scriptCommands.Add(newScriptCommand);
				scriptInfos.Add(cmd);
				cmd.Index = scriptCommands.Count - 1;
				return;
			}
			
			// Otherwise, insert script command at the requested position and update all positions from there
			scriptCommands.Insert(position, newScriptCommand);
			scriptInfos.Insert(position, cmd);
			cmd.Index = position;
			// Every later entry moves up one. For example, inserting at 2 into 5 entries renumbers
			// the old 2..4 as 3..5.
			for (int x=position+1; x<scriptInfos.Count; x++)
				scriptInfos[x].Index = scriptInfos[x].Index + 1;
		}
		
		// A shortcut method which appends a command to the end of the script instead
		public void InsertCommandInScript(CommandInfo cmd)
		{
			InsertCommandInScript(scriptCommands.Count, cmd);
		}

		// This method allows us to remove a command from the script. This will attempt to clear out any hanging references
		// if the removed command was a ScriptLabel type. If the command had already been used as the target of a jump
		// statement, then the Script.Build(..) will throw an exception later.
		public void RemoveCommandAt(int index)
		{
			if ((index < 0) || (index >= scriptInfos.Count))
				throw new Exception("Told to remove command at an index that is out of bounds!");
			
			Command removed = scriptCommands[index];
			// Both the name and the type must match. Any command whose failure jump targets this
			// label, including the label itself, has the jump cleared.
			if ((removed.PinName == "Label") && (removed is ScriptLabel))
			{
				ScriptLabel lbl = removed as ScriptLabel;
				foreach (Command c in scriptCommands)
				{
					if (c.OnFailureJumpToLabel == lbl.Label)
						c.OnFailureJumpToLabel = string.Empty;
				}
			}
			
			// Read before TakeCommandAt, which drops the entry from scriptInfos.
			CommandInfo info = scriptInfos[index];
			TakeCommandAt(index);
			// TakeCommandAt just held the command, so releasing it here discards it for good.
			heldCommands.Remove(info);
		}

		// Takes a command out of the script, but holds on to it with its values, so that inserting its CommandInfo again
		// puts the very same command back. This is how a command is moved, so the jumps to a Label stay as they are.
		public void TakeCommandAt(int index)
		{
			// GetCommandInfo checks the index and throws before either list is touched.
			heldCommands[GetCommandInfo(index)] = scriptCommands[index];
			scriptInfos.RemoveAt(index);
			scriptCommands.RemoveAt(index);
			
			// Later entries shift down one, keeping Index equal to list position.
			for (int x=index; x<scriptInfos.Count; x++)
				scriptInfos[x].Index--;
		}
		
		// A convenience function that allows us to extract mroe detailed information about a Command in the
		// Script, including which Module and the specific Command name of that module
		public CommandInfo GetCommandInfo(int index)
		{
			if ((index < 0) || (index >= scriptInfos.Count))
				throw new Exception("Requested CommandInfo index is out of bounds!");
			
			return scriptInfos[index];
		}
		
		// Convenience function for determining if a supplied command is known to this script
		public bool KnowsCommand(string commandName)
		{
			return availableCommands.ContainsKey(commandName);
		}
		
		
		// Public read access to the list of known commands
		public string[] CommandNames
		{
			get { return commandNames; }
		}
		
		
		// A MethodInfo is a method on a Type. CommandPins derive from a base class that has a GetInput(..) method on it,
		// which a CommandPin type will have overloaded with its specific Command type as the first parameter.
		// We use this mechanism to get the type of Command that is associated with the CommandPin object.
		private Type GetCommandType(Type commandPinType)
		{
			MethodInfo[] mfs = commandPinType.GetMethods();
			foreach (MethodInfo m in mfs)
			{
				// Only look at GetInput methods on the CommandPin type itself
				if ((m.Name == "GetInput") && (m.DeclaringType == commandPinType))
				{
					// If the first parameter was a specific type, then that is the one we want. Note
					// that GetInput(..) must take a single specific type in our framework
					ParameterInfo[] args = m.GetParameters();
					if ((args != null) && (args.Length > 0))
					{
						// Full type name of the first parameter. Matching uses a prefix, so a
						// by-reference parameter, whose name ends in "&", still resolves to the
						// plain type.
						string retType = args[0].ParameterType.ToString();
						Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
						// Searches the most recently loaded assemblies first. Assemblies whose
						// exported types cannot be listed are logged and skipped.
						for (int x=assemblies.Length-1; x>=0; x--)
						{
							try
							{
								Assembly a = assemblies[x];
								Type[] allTypes = a.GetExportedTypes();
								foreach (Type t in allTypes)
								{
									if (retType.StartsWith(t.ToString()))
										return t;
								}
							}
							catch (Exception e)
							{
								Console.WriteLine("Warning: "+e.Message);
							}
						}
					}
				}
			}
			// Also reached when no GetInput is declared on the pin type itself or it has no
			// parameters. The caller then skips that field.
			return null;
		}
		
		
		// Allows the caller to figure out which parameters that a given Script Command (in the form of a Module.Command string identifier) needs to have supplied, so
		// it is easy to build a GUI when the caller can know which parameters to provide
		public string[] GetCommandParameters(string commandTypeName)
		{
			if (!availableCommands.ContainsKey(commandTypeName))
				throw new Exception("Unknown command name: "+commandTypeName);
			
			// Take the stored Command type name, and resolve it to an actual type
			Type commandType = availableCommands[commandTypeName];
			
			List<string> parameterNames = new List<string>();
			
			// Inspect all the fields of this Command type
			FieldInfo[] fields = commandType.GetFields();
			foreach (FieldInfo f in fields)
			{
				CommandParameterAttribute[] attribs = (CommandParameterAttribute[])f.GetCustomAttributes(typeof(CommandParameterAttribute), true);

				// If the field is marked up as a command parameter, then we store the name of the parameter
				// so the caller can populate this parameter implicitly later
				if ((commandType != typeof(ScriptLabel)) || (f.DeclaringType == typeof(ScriptLabel)))
				{
					if (attribs.Length > 0)
						parameterNames.Add(f.Name);
				}
			}
			
			// Inspect all the properties of this Command type
			PropertyInfo[] properties = commandType.GetProperties();
			foreach (PropertyInfo p in properties)
			{
				CommandParameterAttribute[] attribs = (CommandParameterAttribute[])p.GetCustomAttributes(typeof(CommandParameterAttribute), true);

				if ((commandType != typeof(ScriptLabel)) || (p.DeclaringType == typeof(ScriptLabel)))
				{
					if (attribs.Length > 0)
						parameterNames.Add(p.Name);
				}
			}
			return parameterNames.ToArray();
		}
		
		private Type GetParameterType(string commandName, string parameterName)
		{
			if (!availableCommands.ContainsKey(commandName))
				throw new Exception("Unknown command name: "+commandName);

			// Identify the paramter that is being queried. Since we can't tell if it is
			// a Property or a Field, we simply try them both
			FieldInfo[] fields = availableCommands[commandName].GetFields();
			foreach (FieldInfo f in fields)
			{
				if (f.Name == parameterName)
					return f.FieldType;
			}
			PropertyInfo[] properties = availableCommands[commandName].GetProperties();
			foreach (PropertyInfo p in properties)
			{
				if (p.Name == parameterName)
					return p.PropertyType;
			}
			// A name matching no public field or property is treated as a string.
			return typeof(string);
		}
		
		// Utility interface for building a script, returns an enumerator on all the commands on this script
		// so that ordered access is insured.
		public IEnumerable<CommandInfo> ScriptInfo
		{
			get { return scriptInfos; }
		}
		
		
		// Convenience interface for querynig parameter types
		public string GetParameterTypeName(string commandName, string parameterName)
		{
			Type t = GetParameterType(commandName, parameterName);
			// The "Enum::" prefix lets the caller tell enums apart and then ask
			// GetParameterEnumValues for the names.
			if (t.IsEnum)
				return "Enum::" + t.Name;
			else
				return t.Name;
		}
		
		
		// If the queried parameter is an Enum type, this method will enumerate it's possible values.
		public string[] GetParameterEnumValues(string commandName, string parameterName)
		{
			Type t = GetParameterType(commandName, parameterName);
			if (!t.IsEnum)
				throw new Exception("Can not get possible enumeration values because the specified parameter "+commandName+"::"+parameterName+" is not an enum!");
			return Enum.GetNames(t);
		}
		
		// Inspects the supplied parameter of the command at the given index and returns the value in a string form
		public string GetParameterValue(int commandIndex, string parameterName)
		{
			// There is no bounds check here; the List indexer throws on a bad index.
			Command c = scriptCommands[commandIndex];
			
			FieldInfo[] fields = c.GetType().GetFields();
			foreach (FieldInfo f in fields)
			{
				if (f.Name == parameterName)
					return Convert.ToString(f.GetValue(c));
			}
			PropertyInfo[] properties = c.GetType().GetProperties();
			foreach (PropertyInfo p in properties)
			{
				if (p.Name == parameterName)
					return Convert.ToString(p.GetValue(c, null));
			}
			throw new Exception("Couldn't evaluate the specified parameter ("+parameterName+")!");
		}
		
		// Sets the value of a supplied parameter and does the dirty work of converting whatever the supplied type is into the command parameter's underlying type.
		public bool SetParameterValue(int index, string parameterName, string parameterValue)
		{
			if ((index < 0) || (index >= scriptCommands.Count))
				throw new Exception("Can not set parameter value on command because index ("+index+") is out of bounds!");
			
			Command c = scriptCommands[index];
			FieldInfo[] fields = c.GetType().GetFields();
			foreach (FieldInfo f in fields)
			{
				if (f.Name == parameterName)
				{
					try
					{
						// Enums parse by name. Other non-string types need a public static
						// Parse(string); the target argument is ignored for a static call.
						if (f.FieldType.IsEnum)
							f.SetValue(c, Enum.Parse(f.FieldType, parameterValue));
						else
						{
							if (f.FieldType != typeof(string))
								f.SetValue(c, f.FieldType.InvokeMember("Parse", BindingFlags.InvokeMethod | BindingFlags.Static | BindingFlags.Public, null, f.GetValue(c), new Object[]{parameterValue}));
							else
								f.SetValue(c, parameterValue);
						}
					}
					catch (Exception e)
					{
						// Reflection wraps exceptions thrown by Parse, so the inner message is the
						// useful one.
						if (e.InnerException != null)
						{
							MessageBox.Show("Couldn't set parameter!\r\n"+e.InnerException.Message);
						}
						else
							MessageBox.Show("Couldn't set parameter!\r\n"+e.Message);
						return false;
					}
					return true;
				}
			}
			// Properties are tried only when no field has this name, so a field wins on a name
			// clash.
			PropertyInfo[] properties = c.GetType().GetProperties();
			foreach (PropertyInfo p in properties)
			{
				if (p.Name == parameterName)
				{
					try
					{
						if (p.PropertyType.IsEnum)
							p.SetValue(c, Enum.Parse(p.PropertyType, parameterValue), null);
						else
						{
							if (p.PropertyType != typeof(string))
								p.SetValue(c, p.PropertyType.InvokeMember("Parse", BindingFlags.InvokeMethod | BindingFlags.Static | BindingFlags.Public, null, p.GetValue(c, null), new Object[]{parameterValue}), null);
							else
								p.SetValue(c, parameterValue, null);
						}
					}
					catch (Exception e)
					{
						if (e.InnerException != null)
						{
							MessageBox.Show("Couldn't set parameter!\r\n"+e.InnerException.Message);
						}
						else
							MessageBox.Show("Couldn't set parameter!\r\n"+e.Message);
						return false;
					}
					return true;
				}
			}			
			// Returns false without a message when no public field or property has this name.
			return false;
		}
		
		
		// Takes the current Script and attempts to save it to the supplied script file name.
		public void SaveScriptAs(string scriptFileName)
		{
			List<ROCIScripting.ROCIScript.ModuleInfo> modInfos = new List<ROCIScripting.ROCIScript.ModuleInfo>();
			List<ROCIScripting.ROCIScript.CommandInfo> cmdInfos = new List<ROCIScripting.ROCIScript.CommandInfo>();
			foreach (CommandInfo inf in scriptInfos)
			{
				bool addModInfo = true;
				// An empty assembly name gets no module entry. Each assembly and instance pair is
				// recorded once, in order of first use.
				if (inf.ModuleAssemblyName == string.Empty)
					addModInfo = false;
				else
				{
					foreach (ROCIScripting.ROCIScript.ModuleInfo m in modInfos)
					{
						if ((m.AssemblyName == inf.ModuleAssemblyName) && (m.InstanceName == inf.ModuleInstanceName))
						{
							addModInfo = false;
							break;
						}
					}
				}
				if (addModInfo)
					modInfos.Add(new ROCIScripting.ROCIScript.ModuleInfo(inf.ModuleProjectName, inf.ModuleAssemblyName, inf.ModuleInstanceName));
	
				// Looks up by Index, which relies on Index matching the entry's list position.
				cmdInfos.Add(new ROCIScripting.ROCIScript.CommandInfo(inf.ModuleInstanceName, scriptCommands[inf.Index]));
			}
				
			ROCIScripting.ROCIScript ourScript = new ROCIScripting.ROCIScript(modInfos.ToArray(), cmdInfos.ToArray());
			ourScript.Save(scriptFileName);
		}
		
		// Reads the supplied script file in place of the current Script. The commands that this script knows are held,
		// values and all, and we hand back their CommandInfos in order, so that the caller can insert them (with
		// InsertCommandInScript) as it inserts any other command.
		public CommandInfo[] OpenScript(string scriptFileName)
		{
			ROCIScripting.ROCIScript theirScript = ROCIScripting.ROCIScript.Load(scriptFileName, availableCommands);
			// Load runs before clearing, so a load failure leaves the current script in place.
			scriptCommands.Clear();
			scriptInfos.Clear();
			
			List<CommandInfo> infos = new List<CommandInfo>();
			foreach (ROCIScripting.ROCIScript.CommandInfo c in theirScript.Commands)
			{
				// Commands of the flow of the script are tied to no Module of ours
				ModuleAssemblyInfo m = new ModuleAssemblyInfo("ROCIScript", "ROCIScript");
				if (scriptModules.ContainsKey(c.InstanceName))
					m = scriptModules[c.InstanceName];
				
				CommandInfo info = new CommandInfo(m.ProjectName, m.AssemblyName, c.InstanceName, c.Command.PinName);
				// Nothing is in the script yet. Each command waits in the hold until the caller
				// inserts its info, in the returned order.
				heldCommands[info] = c.Command;
				infos.Add(info);
			}
			return infos.ToArray();
		}
	}
}
