// Stand-in for ROCIScripting of the ROCI framework (the maker's, served by no registry): a ROCIScript is the modules
// that a script commands and its commands in order, kept in a plain XML file (.rci):
//   <ROCIScript>
//     <Module Project="SampleProject" Assembly="RobotArm.dll" Instance="LeftArm" />
//     <Command Instance="LeftArm" Pin="LeftArm.Move">
//       <Parameter Name="Speed">10</Parameter>
//     </Command>
//   </ROCIScript>
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Xml;
using ROCI.Pins.Commands;

namespace ROCIScripting
{
	public class ROCIScript
	{
		public class ModuleInfo
		{
			public string ProjectName;
			public string AssemblyName;
			public string InstanceName;

			public ModuleInfo(string projectName, string assemblyName, string instanceName)
			{
				ProjectName = projectName;
				AssemblyName = assemblyName;
				InstanceName = instanceName;
			}
		}

		public class CommandInfo
		{
			public string InstanceName;
			public Command Command;

			public CommandInfo(string instanceName, Command command)
			{
				InstanceName = instanceName;
				Command = command;
			}
		}

		private ModuleInfo[] modules;
		private CommandInfo[] commands;

		public ROCIScript(ModuleInfo[] modules, CommandInfo[] commands)
		{
			this.modules = modules;
			this.commands = commands;
		}

		public CommandInfo[] Commands
		{
			get { return commands; }
		}

		// Reads a script written by Save. Each command is made with the type that commandTypes gives for its pin, and
		// its parameters get the file's values; a command whose pin is not in commandTypes is left out.
		public static ROCIScript Load(string fileName, IDictionary<string, Type> commandTypes)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(fileName);
			List<ModuleInfo> modules = new List<ModuleInfo>();
			foreach (XmlElement m in doc.DocumentElement.GetElementsByTagName("Module"))
				modules.Add(new ModuleInfo(m.GetAttribute("Project"), m.GetAttribute("Assembly"), m.GetAttribute("Instance")));

			List<CommandInfo> commands = new List<CommandInfo>();
			foreach (XmlElement c in doc.DocumentElement.GetElementsByTagName("Command"))
			{
				string pin = c.GetAttribute("Pin");
				if (!commandTypes.ContainsKey(pin))
					continue;

				Command command = (Command)Activator.CreateInstance(commandTypes[pin]);
				command.PinName = pin;
				MemberInfo[] parameters = Parameters(command.GetType());
				foreach (XmlElement v in c.GetElementsByTagName("Parameter"))
				{
					foreach (MemberInfo p in parameters)
					{
						if (p.Name == v.GetAttribute("Name"))
							SetValue(p, command, TypeDescriptor.GetConverter(ParameterType(p)).ConvertFromInvariantString(v.InnerText));
					}
				}
				commands.Add(new CommandInfo(c.GetAttribute("Instance"), command));
			}
			return new ROCIScript(modules.ToArray(), commands.ToArray());
		}

		// Writes the script: its modules, then its commands in order, each with the values of its parameters
		public void Save(string fileName)
		{
			XmlWriterSettings settings = new XmlWriterSettings();
			settings.Indent = true;
			settings.IndentChars = "\t";
			using (XmlWriter w = XmlWriter.Create(fileName, settings))
			{
				w.WriteStartElement("ROCIScript");
				foreach (ModuleInfo m in modules)
				{
					w.WriteStartElement("Module");
					w.WriteAttributeString("Project", m.ProjectName);
					w.WriteAttributeString("Assembly", m.AssemblyName);
					w.WriteAttributeString("Instance", m.InstanceName);
					w.WriteEndElement();
				}
				foreach (CommandInfo c in commands)
				{
					w.WriteStartElement("Command");
					w.WriteAttributeString("Instance", c.InstanceName);
					w.WriteAttributeString("Pin", c.Command.PinName);
					foreach (MemberInfo p in Parameters(c.Command.GetType()))
					{
						w.WriteStartElement("Parameter");
						w.WriteAttributeString("Name", p.Name);
						w.WriteString(TypeDescriptor.GetConverter(ParameterType(p)).ConvertToInvariantString(GetValue(p, c.Command)));
						w.WriteEndElement();
					}
					w.WriteEndElement();
				}
				w.WriteEndElement();
			}
		}

		// The fields and properties of a command type that are marked as parameters
		private static MemberInfo[] Parameters(Type commandType)
		{
			return commandType.FindMembers(MemberTypes.Field | MemberTypes.Property, BindingFlags.Public | BindingFlags.Instance, delegate(MemberInfo m, object o) { return m.IsDefined(typeof(CommandParameterAttribute), true); }, null);
		}

		private static Type ParameterType(MemberInfo p)
		{
			return (p is FieldInfo) ? ((FieldInfo)p).FieldType : ((PropertyInfo)p).PropertyType;
		}

		private static object GetValue(MemberInfo p, Command c)
		{
			return (p is FieldInfo) ? ((FieldInfo)p).GetValue(c) : ((PropertyInfo)p).GetValue(c, null);
		}

		private static void SetValue(MemberInfo p, Command c, object value)
		{
			if (p is FieldInfo)
				((FieldInfo)p).SetValue(c, value);
			else
				((PropertyInfo)p).SetValue(c, value, null);
		}
	}

	// A place in the script that commands can jump to by its name
	public class ScriptLabel : Command
	{
		[CommandParameter]
		public string Label = string.Empty;
	}

	// Sends the script on at the Label that it names
	public class GoCode : Command
	{
		[CommandParameter]
		public string Label = string.Empty;

		[CommandParameter]
		public bool Peek;
	}
}
