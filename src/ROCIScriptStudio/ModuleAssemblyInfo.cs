using System;

[Serializable]
public class ModuleAssemblyInfo
{
	public string AssemblyName;
	public string ProjectName;
	
	public ModuleAssemblyInfo(string projectName, string assemblyName)
	{
		ProjectName = projectName;
		AssemblyName = assemblyName;
	}
}
