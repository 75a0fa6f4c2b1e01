using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using ROCIScriptStudio;
using Xunit;

namespace ROCIScriptStudio.Tests
{
	// Each test works the editor as the program joins it: the form, its handlers, and ScriptBuilder in the
	// CommandExtractor domain, on the sample project that the build puts in bin/Projects. Only the file dialogs are
	// left aside.
	public class FormScriptEditorTests : IDisposable
	{
		private FormScriptEditor form;

		public FormScriptEditorTests()
		{
			// The program runs in its folder, which its domain names with a closing separator, as xunit's does not
			AppDomainSetup setup = (AppDomainSetup)typeof(AppDomain).GetProperty("SetupInformationNoCopy", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(AppDomain.CurrentDomain, null);
			setup.ApplicationBase = Path.GetFullPath(setup.ApplicationBase).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
			Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
			form = new FormScriptEditor();
			form.Show();
			Application.DoEvents();
		}

		public void Dispose()
		{
			form.Close();
		}

		private T Get<T>(string field)
		{
			return (T)typeof(FormScriptEditor).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
		}

		private object Call(string method, params object[] args)
		{
			return typeof(FormScriptEditor).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args);
		}

		private void LoadSampleTask()
		{
			Call("LoadTask", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../Projects/SampleProject/SampleTask.xml"));
		}

		// Drops a command of Available Commands on the script command at the given index, or below the last (-1)
		private void Drop(string module, string command, int index)
		{
			TreeView available = Get<TreeView>("treeViewAvailableCommands");
			TreeView script = Get<TreeView>("treeViewScript");
			foreach (TreeNode m in available.Nodes)
			{
				foreach (TreeNode c in m.Nodes)
				{
					if ((m.Text == module) && (c.Text == command))
						available.SelectedNode = c;
				}
			}
			Point p = script.PointToScreen(index < 0 ? new Point(5, script.ClientSize.Height - 5) : new Point(script.Nodes[index].Bounds.X + 2, script.Nodes[index].Bounds.Y + 2));
			string data = (module == "Flow Control") ? command : module + "." + command;
			Call("treeViewScript_DragDrop", script, new DragEventArgs(new DataObject(data), 0, p.X, p.Y, DragDropEffects.Copy, DragDropEffects.Copy));
		}

		private void Click(TreeNode node)
		{
			Call("treeViewScript_MouseDown", node.TreeView, new MouseEventArgs(MouseButtons.Left, 1, node.Bounds.X + 2, node.Bounds.Y + 2, 0));
		}

		private string[] Texts(TreeNodeCollection nodes)
		{
			string[] texts = new string[nodes.Count];
			for (int x = 0; x < nodes.Count; x++)
				texts[x] = nodes[x].Text;
			return texts;
		}

		[Fact]
		public void StartsWithFlowControlAndNoTask()
		{
			TreeView available = Get<TreeView>("treeViewAvailableCommands");
			Assert.Equal("ROCIScript Studio", form.Text);
			Assert.False(available.Enabled);
			Assert.Equal(new[] { "Label", "GoCode" }, Texts(available.Nodes[0].Nodes));
			Assert.Equal("No Task Loaded", Get<StatusBar>("statusBar1").Text);
		}

		[Fact]
		public void AddingTaskCommandsListsEachModuleInstance()
		{
			LoadSampleTask();
			TreeView available = Get<TreeView>("treeViewAvailableCommands");
			Assert.True(available.Enabled);
			Assert.Equal(new[] { "Flow Control", "LeftArm", "RightArm" }, Texts(available.Nodes));
			Assert.Equal(new[] { "Move", "Grip" }, Texts(available.Nodes[2].Nodes));
			Assert.Equal("Added Task Commands", Get<StatusBar>("statusBar1").Text);
			Assert.True(File.Exists("Modules/SampleProject/RobotArm/RobotArm.dll"));
		}

		[Fact]
		public void ResizingKeepsTheLayoutAndScrollingKeepsTheEditorOverItsParameter()
		{
			form.Size = new Size(900, 600);
			Application.DoEvents();
			TreeView script = Get<TreeView>("treeViewScript");
			TreeView available = Get<TreeView>("treeViewAvailableCommands");
			Assert.Equal(script.Right + 8, available.Left);
			Assert.Equal(600 - 110, available.Height);
			Assert.Equal(available.Height, script.Height);

			LoadSampleTask();
			for (int x = 0; x < 8; x++)
				Drop("LeftArm", "Move", -1);
			script.ExpandAll();
			script.TopNode = script.Nodes[0];
			Application.DoEvents();
			TreeNode speed = script.Nodes[1].Nodes[1];
			Click(speed);
			TextBox input = Get<TextBox>("textInput");
			Assert.True(input.Visible);
			int top = speed.Bounds.Top;
			script.TopNode = script.Nodes[1];
			Application.DoEvents();
			Assert.NotEqual(top, speed.Bounds.Top);
			Assert.Equal(speed.Bounds.Top, input.Top);
		}

		[Fact]
		public void ExitClosesTheWindow()
		{
			Call("menuItemExit_Click", null, EventArgs.Empty);
			Assert.True(form.IsDisposed);
		}
	}
}
