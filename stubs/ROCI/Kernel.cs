// Stand-in for the kernel of the ROCI framework (the maker's, served by no registry): where the ROCI projects
// are kept, and the copier that brings a project's built module assemblies over to the program.
using System;
using System.IO;

namespace ROCI.Kernel
{
	public class KernelConfiguration
	{
		// The folders that hold the ROCI projects, one folder a project. The ROCI_PROJECTS environment variable sets
		// them (separated as in PATH); without it we use ../Projects beside the program folder.
		public static string[] ProjectPaths
		{
			get
			{
				string paths = Environment.GetEnvironmentVariable("ROCI_PROJECTS");
				if (string.IsNullOrEmpty(paths))
					paths = Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."), "Projects");
				return paths.Split(Path.PathSeparator);
			}
		}
	}

	// Copies the built module assemblies of a project (the .dll files in its folder) to the program folder's
	// Modules/<Project>/<Assembly>/<Assembly>.dll, so that they can be loaded without locking the project's own files.
	public class ShadowCopier : IDisposable
	{
		private string[] projectPaths;
		private bool verbose;

		public ShadowCopier(string[] projectPaths, bool verbose)
		{
			this.projectPaths = projectPaths;
			this.verbose = verbose;
		}

		public void SyncProject(string project)
		{
			foreach (string path in projectPaths)
			{
				string projectDir = Path.Combine(path, project);
				if (!Directory.Exists(projectDir))
					continue;

				foreach (string dll in Directory.GetFiles(projectDir, "*.dll"))
				{
					string name = Path.GetFileNameWithoutExtension(dll);
					string targetDir = Path.Combine(Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Modules"), project), name);
					Directory.CreateDirectory(targetDir);
					File.Copy(dll, Path.Combine(targetDir, Path.GetFileName(dll)), true);
					if (verbose)
						Console.WriteLine("Copied " + dll + " to " + targetDir);
				}
				return;
			}
			throw new DirectoryNotFoundException("Couldn't find project " + project + " in " + string.Join(Path.PathSeparator.ToString(), projectPaths));
		}

		// Nothing is held open between copies, so there is nothing to let go of
		public void Dispose()
		{
		}
	}
}
