// Stand-in for the tasks of the ROCI framework (the maker's, served by no registry): a task file names the module
// instances that work together, each an instance of a Module class in a project's module assembly. The file is
// plain XML:
//   <Task Name="SampleTask">
//     <Module Name="LeftArm" Project="SampleProject" Assembly="RobotArm.dll" />
//   </Task>
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace ROCI.Tasks
{
	[Serializable]
	public class ModuleDescriptor
	{
		public string Name;				// The name of the module instance
		public string Project;			// The project that builds its assembly
		public string AssemblyFile;		// The file name of its assembly, eg. MyModule.dll

		public ModuleDescriptor(string name, string project, string assemblyFile)
		{
			Name = name;
			Project = project;
			AssemblyFile = assemblyFile;
		}
	}

	[Serializable]
	public class TaskDescriptor
	{
		public string Name;
		public ModuleDescriptor[] Modules;

		public TaskDescriptor(string taskFile)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(taskFile);
			Name = doc.DocumentElement.GetAttribute("Name");

			List<ModuleDescriptor> modules = new List<ModuleDescriptor>();
			foreach (XmlElement m in doc.DocumentElement.GetElementsByTagName("Module"))
				modules.Add(new ModuleDescriptor(m.GetAttribute("Name"), m.GetAttribute("Project"), m.GetAttribute("Assembly")));
			Modules = modules.ToArray();
		}

		// The projects that the modules of this task come from, each once
		public string[] AllProjects
		{
			get
			{
				List<string> projects = new List<string>();
				foreach (ModuleDescriptor m in Modules)
				{
					if (!projects.Contains(m.Project))
						projects.Add(m.Project);
				}
				return projects.ToArray();
			}
		}

		// The private bin path of the module folders (Modules/<Project>/<Assembly>), so that a domain can find the
		// assemblies of this task's modules
		public string SearchPath
		{
			get
			{
				List<string> paths = new List<string>();
				foreach (ModuleDescriptor m in Modules)
				{
					string path = Path.Combine(Path.Combine("Modules", m.Project), Path.GetFileNameWithoutExtension(m.AssemblyFile));
					if (!paths.Contains(path))
						paths.Add(path);
				}
				return string.Join(";", paths.ToArray());
			}
		}
	}
}

namespace ROCI.Tasks.Modules
{
	// The base class of every module: its CommandPin fields are the commands that a script can give it
	public abstract class Module
	{
	}
}
