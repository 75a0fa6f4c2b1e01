/*
 * Drives FormScriptEditor end to end through reflection on its private fields and handlers. Mouse
 * and key messages are queued on Mono's WinForms driver, so the tree's own selection and drag code
 * runs as it would for a user. Each test gets a fresh form from the constructor, and Dispose
 * closes it, failing the test if any handler threw along the way. The editing tests start from
 * BuildScript and read two things: what the user sees, through the tree texts, and what the model
 * holds, through ScriptBuilder's values. Posted messages are only handled by Application.DoEvents,
 * so a DoEvents must come between a Post and any check of its effect.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using ROCIScripting;
using Xunit;

namespace ROCIScriptStudio.Tests
{
	// Each test works the editor as the program joins it: the form, its handlers, and ScriptBuilder in the
	// CommandExtractor domain, on the sample project that the build puts in bin/Projects. Only the file dialogs are
	// left aside.
	public class FormScriptEditorTests : IDisposable
	{
		/// <summary>
		/// The form under test; xunit builds this class anew for each test, so every test starts
		/// from a new window.
		/// </summary>
		private FormScriptEditor form;
		private List<Exception> thrown = new List<Exception>();	// What the form's events threw, which WinForms would only report

		public FormScriptEditorTests()
		{
			// The program runs in its folder, which its domain names with a closing separator, as xunit's does not
			AppDomainSetup setup = (AppDomainSetup)typeof(AppDomain).GetProperty("SetupInformationNoCopy", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(AppDomain.CurrentDomain, null);
			setup.ApplicationBase = Path.GetFullPath(setup.ApplicationBase).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
			// Relative paths in the tests, such as Modules/SampleProject/RobotArm/RobotArm.dll,
			// resolve against the program folder from here on.
			Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
			// Subscribed before the form exists, so errors raised by its first Show and DoEvents
			// are caught too.
			Application.ThreadException += ThreadException;
			form = new FormScriptEditor();
			form.Show();
			// Lets the form finish showing and laying out before a test touches it.
			Application.DoEvents();
		}

		public void Dispose()
		{
			form.Close();
			Application.ThreadException -= ThreadException;
			// Checked after the form has closed, so an exception thrown while closing, such as
			// while shutting plug-ins down, fails the test as well.
			Assert.Empty(thrown);
		}

		private void ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
		{
			thrown.Add(e.Exception);
		}

		private T Get<T>(string field)
		{
			// A misspelled field name makes GetField return null, so it ends in a
			// NullReferenceException here rather than a failed assertion.
			return (T)typeof(FormScriptEditor).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
		}

		private object Call(string method, params object[] args)
		{
			// Exceptions thrown by the method come out wrapped in a TargetInvocationException, as
			// Invoke does.
			return typeof(FormScriptEditor).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args);
		}

		private void LoadSampleTask()
		{
			// The task file lives in the sample project beside the program folder, the same
			// ../Projects that KernelConfiguration falls back to.
			Call("LoadTask", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../Projects/SampleProject/SampleTask.xml"));
		}

		private TreeView Script
		{
			get { return Get<TreeView>("treeViewScript"); }
		}

		private ScriptBuilder Builder
		{
			get { return Get<ScriptBuilder>("scriptBuilder"); }
		}

		// Lets the script tree take a drop of the given data on the command at the given index, or below the last (-1)
		private void DropOn(int index, object data)
		{
			// DragEventArgs carry screen coordinates, so the client point is converted. An index
			// aims 2 pixels inside that command's bounds. -1 aims 5 pixels in from the bottom
			// left, which is below the last command as long as the script does not fill the tree.
			Point p = Script.PointToScreen(index < 0 ? new Point(5, Script.ClientSize.Height - 5) : new Point(Script.Nodes[index].Bounds.X + 2, Script.Nodes[index].Bounds.Y + 2));
			// The data is what the form's drop handler reads: a command name string when called
			// from Drop, or the dragged TreeNode itself when called from Move.
			Call("treeViewScript_DragDrop", Script, new DragEventArgs(new DataObject(data), 0, p.X, p.Y, DragDropEffects.Copy, DragDropEffects.Copy));
		}

		// Drops a command of Available Commands on the script command at the given index, or below the last (-1)
		private void Drop(string module, string command, int index)
		{
			TreeView available = Get<TreeView>("treeViewAvailableCommands");
			// Selects the matching available command, as a real drag from that tree would leave
			// it; if none matches, the selection stays as it was.
			foreach (TreeNode m in available.Nodes)
			{
				foreach (TreeNode c in m.Nodes)
				{
					if ((m.Text == module) && (c.Text == command))
						available.SelectedNode = c;
				}
			}
			// Flow Control commands travel by their bare name (Label, GoCode), all others as
			// Instance.Command, eg. LeftArm.Move.
			DropOn(index, (module == "Flow Control") ? command : module + "." + command);
		}

		// Queues a message for a control, as Mono's X11 driver queues the mouse and the keys
		private static void Post(Control c, int message, int wParam, int x, int y)
		{
			// XplatUI and Msg are internal to Mono's System.Windows.Forms, so both are looked up
			// by name.
			Type xplatui = typeof(Control).Assembly.GetType("System.Windows.Forms.XplatUI");
			Type msg = typeof(Control).Assembly.GetType("System.Windows.Forms.Msg");
			// The message waits in the queue until the next Application.DoEvents. lParam packs the
			// point with y in the high word and x in the low one: x 7 and y 20 give (20 << 16) | 7
			// = 1310727.
			xplatui.GetMethod("PostMessage", BindingFlags.NonPublic | BindingFlags.Static, null, new[] { typeof(IntPtr), msg, typeof(IntPtr), typeof(IntPtr) }, null).Invoke(null, new object[] { c.Handle, Enum.ToObject(msg, message), (IntPtr)wParam, (IntPtr)((y << 16) | x) });
		}

		// Clicks a node with the mouse, once it is in sight
		private void Click(TreeNode node)
		{
			node.EnsureVisible();
			// Scrolling into view can move the node, so its Bounds are read only after the tree
			// has handled that.
			Application.DoEvents();
			// The standard left button down and up messages, aimed 2 pixels inside the node.
			Post(node.TreeView, 0x201, 1, node.Bounds.X + 2, node.Bounds.Y + 2);
			Post(node.TreeView, 0x202, 0, node.Bounds.X + 2, node.Bounds.Y + 2);
			// Both messages are handled here, so the selection, and any editor it opens, is in
			// place on return.
			Application.DoEvents();
		}

		// Drags the script command at from with the mouse onto the command at to (as the script stands without it), or
		// lets go of it nowhere (null). The drop comes while the drag is on, and Esc ends the drag.
		private void Move(int from, int? to)
		{
			TreeNode node = Script.Nodes[from];
			node.EnsureVisible();
			Application.DoEvents();
			// The drag runs its own message loop, and this timer ticks inside it; the drag counts
			// as started once the node has left the tree.
			Timer t = new Timer();
			t.Interval = 10;
			t.Tick += delegate
			{
				// The node is still in the tree, so the drag has not lifted it yet; wait for the
				// next tick.
				if (node.TreeView != null)
					return;
				t.Stop();
				// to counts positions without the lifted node, which is why DropOn can index
				// Script.Nodes as it stands at this moment.
				if (to != null)
					DropOn(to.Value, node);
				// Esc ends the drag whether or not a drop came first, so the drag loop returns in
				// either case.
				Post(Script, 0x100, (int)Keys.Escape, 0, 0);
			};
			t.Start();
			Post(Script, 0x201, 1, node.Bounds.X + 2, node.Bounds.Y + 2);
			// A press, then a move 10 pixels right with the button still down, which the tree
			// takes as the start of an item drag.
			Post(Script, 0x200, 1, node.Bounds.X + 12, node.Bounds.Y + 2);
			Application.DoEvents();
			// A timer that is still enabled means the node never left the tree, so no drag took
			// place.
			Assert.False(t.Enabled);
		}

		// Clicks a parameter, gives its editor the value and presses Enter (or the given key)
		private void Set(TreeNode parameter, string value, Keys key = Keys.Return)
		{
			Click(parameter);
			// Which editor shows depends on the parameter: Target gets textInput, while Close and
			// OnFailureJumpToLabel get listInput, as the tests below show.
			if (Get<TextBox>("textInput").Visible)
			{
				Get<TextBox>("textInput").Text = value;
				// The key handlers are called directly with no sender; Return commits the value
				// and Escape drops it, as the refusal test checks.
				Call("textInput_KeyUp", null, new KeyEventArgs(key));
			}
			else
			{
				Get<ComboBox>("listInput").SelectedItem = value;
				Call("listInput_KeyUp", null, new KeyEventArgs(key));
			}
		}

		// Closes each message box of the domain it is called in as soon as it shows, counting them in the domain's data
		private static void CloseMessageBoxes()
		{
			// Static, so it can be run in another domain through DoCallBack. The timer belongs to
			// whichever domain calls this, and it keeps polling every 50 ms once started.
			Timer t = new Timer();
			t.Interval = 50;
			t.Tick += delegate
			{
				// Modal forms are gathered first, because closing one changes
				// Application.OpenForms, which a foreach must not see change.
				List<Form> open = new List<Form>();
				foreach (Form f in Application.OpenForms)
				{
					if (f.Modal)
						open.Add(f);
				}
				foreach (Form f in open)
				{
					f.Close();
					// The count is kept in the domain's data, so the test's own domain can read it
					// across the boundary through MessageBoxes.
					AppDomain.CurrentDomain.SetData("MessageBoxes", MessageBoxes(AppDomain.CurrentDomain) + 1);
				}
			};
			t.Start();
		}

		private static int MessageBoxes(AppDomain domain)
		{
			object n = domain.GetData("MessageBoxes");
			// No data yet means no box has been closed in that domain.
			return (n == null) ? 0 : (int)n;
		}

		// Builds the script that the editing tests work on: LeftArm.Move, Label Start, RightArm.Grip, GoCode
		private void BuildScript()
		{
			LoadSampleTask();
			// A drop on an index goes before that command. So Grip comes first, then Label before
			// it, then Move before both, then GoCode after all, giving Move, Label, Grip, GoCode.
			Drop("RightArm", "Grip", -1);
			Drop("Flow Control", "Label", 0);
			Drop("LeftArm", "Move", 0);
			Drop("Flow Control", "GoCode", -1);
			// Names the Label Start, which later tests use as a jump target and as a name already
			// in use.
			Set(Script.Nodes[1].Nodes[0], "Start");
		}

		private string Value(int index, string parameter)
		{
			// Reads the value held by ScriptBuilder in its own domain, not the tree text, so tests
			// can check that the two agree.
			return Builder.GetParameterValue(index, parameter);
		}

		// The texts of the script's commands, each followed by those of its parameters
		private List<string> ScriptTexts()
		{
			// Flattened in tree order. After BuildScript the commands take 4, 2, 4 and 4 texts,
			// because a Label shows only its Label parameter; so a fifth command starts at 14.
			List<string> texts = new List<string>();
			foreach (TreeNode c in Script.Nodes)
			{
				texts.Add(c.Text);
				texts.AddRange(Texts(c.Nodes));
			}
			return texts;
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
			// Until a task is loaded the available commands are disabled, and only Flow Control's
			// two commands are listed.
			Assert.False(available.Enabled);
			Assert.Equal(new[] { "Label", "GoCode" }, Texts(available.Nodes[0].Nodes));
			Assert.Equal("No Task Loaded", Get<StatusBar>("statusBar1").Text);
			Assert.Equal(new[] { false, false, false }, new[] { Get<MenuItem>("menuItemOpenScript").Enabled, Get<MenuItem>("menuItemSaveAsScript").Enabled, Get<MenuItem>("menuItemPlugins").Enabled });
		}

		[Fact]
		public void AddingTaskCommandsListsEachModuleInstance()
		{
			LoadSampleTask();
			Drop("LeftArm", "Move", -1);
			Click(Script.Nodes[0].Nodes[0]);
			// Loading again, with a command in the script and its editor open, must clear the
			// script and hide the editor.
			LoadSampleTask();
			Assert.Empty(Script.Nodes);
			Assert.False(Get<TextBox>("textInput").Visible);
			TreeView available = Get<TreeView>("treeViewAvailableCommands");
			Assert.True(available.Enabled);
			Assert.Equal(new[] { "Flow Control", "LeftArm", "RightArm" }, Texts(available.Nodes));
			// Both arms are RobotArm instances, so RightArm lists the same Move and Grip pins.
			Assert.Equal(new[] { "Move", "Grip" }, Texts(available.Nodes[2].Nodes));
			Assert.Equal("Added Task Commands", Get<StatusBar>("statusBar1").Text);
			Assert.Equal(new[] { true, true, true }, new[] { Get<MenuItem>("menuItemOpenScript").Enabled, Get<MenuItem>("menuItemSaveAsScript").Enabled, Get<MenuItem>("menuItemPlugins").Enabled });
			// The shadow copy of the project's assembly, found relative to the program folder set
			// in the constructor.
			Assert.True(File.Exists("Modules/SampleProject/RobotArm/RobotArm.dll"));
		}

		[Fact]
		public void ResizingKeepsTheLayoutAndScrollingKeepsTheEditorOverItsParameter()
		{
			form.Size = new Size(900, 600);
			Application.DoEvents();
			TreeView available = Get<TreeView>("treeViewAvailableCommands");
			// An 8 pixel gap between the trees, and both trees 110 pixels shorter than the form.
			Assert.Equal(Script.Right + 8, available.Left);
			Assert.Equal(600 - 110, available.Height);
			Assert.Equal(available.Height, Script.Height);

			LoadSampleTask();
			// Eight commands, with all their parameters shown, make the tree long enough to
			// scroll.
			for (int x = 0; x < 8; x++)
				Drop("LeftArm", "Move", -1);
			Script.ExpandAll();
			Script.TopNode = Script.Nodes[0];
			Application.DoEvents();
			TreeNode speed = Script.Nodes[1].Nodes[1];
			Click(speed);
			TextBox input = Get<TextBox>("textInput");
			Assert.True(input.Visible);
			int top = speed.Bounds.Top;
			// Scrolling one command down moves the parameter, and CheckItemPosition must bring the
			// editor along to the same top.
			Script.TopNode = Script.Nodes[1];
			Application.DoEvents();
			Assert.NotEqual(top, speed.Bounds.Top);
			Assert.Equal(speed.Bounds.Top, input.Top);
		}

		[Fact]
		public void DroppedCommandsGoWhereTheyAreDroppedWithTheirParameters()
		{
			BuildScript();
			Assert.Equal(new[] { "LeftArm.Move", "Label: Start", "RightArm.Grip", "GoCode" }, Texts(Script.Nodes));
			Assert.Equal(new[] { "Target = ", "Speed = 10", "OnFailureJumpToLabel = " }, Texts(Script.Nodes[0].Nodes));
			Assert.Equal(new[] { "Label = Start" }, Texts(Script.Nodes[1].Nodes));
			Assert.Equal(new[] { "Close = True", "Force = Firm", "OnFailureJumpToLabel = " }, Texts(Script.Nodes[2].Nodes));
			for (int x = 0; x < 4; x++)
				Assert.Equal(x, Builder.GetCommandInfo(x).Index);
			Assert.Equal("RightArm", Builder.GetCommandInfo(2).ModuleInstanceName);
			Assert.Equal("GoCode", Builder.GetCommandInfo(3).CommandName);
		}

		[Fact]
		public void EditingSetsEachKindOfParameter()
		{
			BuildScript();
			Set(Script.Nodes[0].Nodes[0], "Home");
			Set(Script.Nodes[0].Nodes[1], "25");
			Set(Script.Nodes[0].Nodes[2], "Start");
			Set(Script.Nodes[2].Nodes[0], "False");
			Set(Script.Nodes[2].Nodes[1], "Hard");
			// Nodes[3].Nodes[1] is the GoCode's Peek.
			Set(Script.Nodes[3].Nodes[1], "True");
			Assert.Equal(new[] { "Target = Home", "Speed = 25", "OnFailureJumpToLabel = Start" }, Texts(Script.Nodes[0].Nodes));
			Assert.Equal(new[] { "Home", "25", "Start" }, new[] { Value(0, "Target"), Value(0, "Speed"), Value(0, "OnFailureJumpToLabel") });
			Assert.Equal(new[] { "False", "Hard" }, new[] { Value(2, "Close"), Value(2, "Force") });

			// Peek only draws the GoCode apart; its Label names it
			Assert.Equal("GoCode", Script.Nodes[3].Text);
			Assert.Equal(Color.Salmon, Script.Nodes[3].ForeColor);
			Set(Script.Nodes[3].Nodes[0], "Start");
			Assert.Equal("GoCode Start", Script.Nodes[3].Text);
		}

		[Fact]
		public void EditingRefusesAValueThatDoesNotParseAndALabelNameInUseAndEscOrAClickAwayChangesNothing()
		{
			BuildScript();
			// Escape on either editor leaves both the tree text and the model value as they were.
			Set(Script.Nodes[0].Nodes[0], "Away", Keys.Escape);
			Set(Script.Nodes[2].Nodes[0], "False", Keys.Escape);
			Assert.Equal(new[] { "Target = ", "Close = True" }, new[] { Script.Nodes[0].Nodes[0].Text, Script.Nodes[2].Nodes[0].Text });
			Assert.Equal(new[] { "", "True" }, new[] { Value(0, "Target"), Value(2, "Close") });

			// A click on another command, or on no command, closes a list with the value it had
			Click(Script.Nodes[0].Nodes[2]);
			Click(Script.Nodes[0]);
			Click(Script.Nodes[2].Nodes[0]);
			Post(Script, 0x201, 1, 5, Script.ClientSize.Height - 5);
			Post(Script, 0x202, 0, 5, Script.ClientSize.Height - 5);
			Application.DoEvents();
			Assert.False(Get<ComboBox>("listInput").Visible);
			Assert.Equal(new[] { "", "True" }, new[] { Value(0, "OnFailureJumpToLabel"), Value(2, "Close") });

			// One closer runs in this domain and one in ScriptBuilder's, since each domain shows
			// its own message boxes.
			CloseMessageBoxes();
			Get<AppDomain>("scriptBuilderDomain").DoCallBack(CloseMessageBoxes);
			// fast does not parse as the int Speed, so the builder refuses it with a message box
			// in its domain and keeps 10.
			Set(Script.Nodes[0].Nodes[1], "fast");
			Assert.Equal("Speed = 10", Script.Nodes[0].Nodes[1].Text);
			Assert.Equal("10", Value(0, "Speed"));
			Assert.Equal(1, MessageBoxes(Get<AppDomain>("scriptBuilderDomain")));

			// Mono's X11 driver of the CommandExtractor domain, started for that message box, took over X's error
			// handler for the whole process; hand it back, as the domain goes with this test's form
			Type x11 = typeof(Control).Assembly.GetType("System.Windows.Forms.XplatUIX11");
			x11.GetMethod("XSetErrorHandler", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new[] { x11.GetField("ErrorHandler", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null) });

			Drop("Flow Control", "Label", -1);
			// Start is already the name of Label 1, so the new Label keeps its empty name, and the
			// refusal's box is closed in this domain.
			Set(Script.Nodes[4].Nodes[0], "Start");
			Assert.Equal(new[] { "Label", "Label = " }, new[] { Script.Nodes[4].Text, Script.Nodes[4].Nodes[0].Text });
			Assert.Equal("", Value(4, "Label"));
			Assert.Equal(1, MessageBoxes(AppDomain.CurrentDomain));
		}

		[Fact]
		public void MovingACommandKeepsItsValuesAndTheJumpsToIt()
		{
			BuildScript();
			Set(Script.Nodes[0].Nodes[0], "Home");
			Set(Script.Nodes[0].Nodes[2], "Start");
			// GoCode goes before Move, giving GoCode, Move, Label, Grip. Next, the Label is taken
			// out and dropped below the last, giving GoCode, Move, Grip, Label. Last, Move is let
			// go of nowhere and stays at 1.
			Move(3, 0);
			Move(2, -1);
			Move(1, null);
			Assert.Equal(new[] { "GoCode", "LeftArm.Move", "RightArm.Grip", "Label: Start" }, Texts(Script.Nodes));
			Assert.Equal(new[] { "GoCode", "LeftArm.Move", "RightArm.Grip", "Label" }, new[] { Builder.GetCommandInfo(0).CommandName, Builder.GetCommandInfo(1).CommandName, Builder.GetCommandInfo(2).CommandName, Builder.GetCommandInfo(3).CommandName });
			// Move's Target and jump, and the Label's name, come through the moves unchanged.
			Assert.Equal(new[] { "Home", "Start", "Start" }, new[] { Value(1, "Target"), Value(1, "OnFailureJumpToLabel"), Value(3, "Label") });
		}

		[Fact]
		public void DeletingALabelClearsTheJumpsToItAlone()
		{
			BuildScript();
			Drop("Flow Control", "Label", -1);
			Set(Script.Nodes[4].Nodes[0], "StartOver");
			Set(Script.Nodes[0].Nodes[2], "Start");
			Set(Script.Nodes[2].Nodes[2], "StartOver");
			Script.SelectedNode = Script.Nodes[1];
			// Deletes the Label Start at 1 through the Delete key on the selected command.
			Call("treeViewScript_KeyUp", Script, new KeyEventArgs(Keys.Delete));
			Assert.Equal(new[] { "LeftArm.Move", "RightArm.Grip", "GoCode", "Label: StartOver" }, Texts(Script.Nodes));
			Assert.Equal(new[] { "OnFailureJumpToLabel = ", "OnFailureJumpToLabel = StartOver" }, new[] { Script.Nodes[0].Nodes[2].Text, Script.Nodes[1].Nodes[2].Text });
			Assert.Equal(new[] { "", "StartOver" }, new[] { Value(0, "OnFailureJumpToLabel"), Value(1, "OnFailureJumpToLabel") });
		}

		[Fact]
		public void SaveAsWritesTheModulesAndTheCommandsInOrderWithTheirValues()
		{
			BuildScript();
			Set(Script.Nodes[0].Nodes[0], "Home");
			Set(Script.Nodes[3].Nodes[0], "Start");
			string file = Path.GetTempFileName();
			Builder.SaveScriptAs(file);
			// The modules appear here in the order in which the script's commands first name them,
			// with Flow Control under the instance ROCIScript. Line endings are evened out so the
			// comparison holds on either platform.
			Assert.Equal(@"<?xml version=""1.0"" encoding=""utf-8""?>
<ROCIScript>
	<Module Project=""SampleProject"" Assembly=""RobotArm.dll"" Instance=""LeftArm"" />
	<Module Project=""ROCIScript"" Assembly=""ROCIScript"" Instance=""ROCIScript"" />
	<Module Project=""SampleProject"" Assembly=""RobotArm.dll"" Instance=""RightArm"" />
	<Command Instance=""LeftArm"" Pin=""LeftArm.Move"">
		<Parameter Name=""Target"">Home</Parameter>
		<Parameter Name=""Speed"">10</Parameter>
		<Parameter Name=""OnFailureJumpToLabel""></Parameter>
	</Command>
	<Command Instance=""ROCIScript"" Pin=""Label"">
		<Parameter Name=""Label"">Start</Parameter>
		<Parameter Name=""OnFailureJumpToLabel""></Parameter>
	</Command>
	<Command Instance=""RightArm"" Pin=""RightArm.Grip"">
		<Parameter Name=""Close"">True</Parameter>
		<Parameter Name=""Force"">Firm</Parameter>
		<Parameter Name=""OnFailureJumpToLabel""></Parameter>
	</Command>
	<Command Instance=""ROCIScript"" Pin=""GoCode"">
		<Parameter Name=""Label"">Start</Parameter>
		<Parameter Name=""Peek"">False</Parameter>
		<Parameter Name=""OnFailureJumpToLabel""></Parameter>
	</Command>
</ROCIScript>".Replace("\r\n", "\n"), File.ReadAllText(file).Replace("\r\n", "\n"));
			File.Delete(file);
		}

		[Fact]
		public void OpeningASavedScriptGivesTheSameScriptBack()
		{
			BuildScript();
			Set(Script.Nodes[0].Nodes[1], "25");
			Set(Script.Nodes[2].Nodes[2], "Start");
			Set(Script.Nodes[3].Nodes[0], "Start");
			Set(Script.Nodes[3].Nodes[1], "True");
			string file = Path.GetTempFileName();
			string again = Path.GetTempFileName();
			Builder.SaveScriptAs(file);
			List<string> texts = ScriptTexts();

			// Changes the script and opens an editor, so opening the file must replace both.
			Drop("LeftArm", "Grip", 0);
			Click(Script.Nodes[0].Nodes[0]);
			Call("OpenScript", file);
			Assert.Equal(texts, ScriptTexts());
			Assert.False(Get<ComboBox>("listInput").Visible);
			// Peek True comes back from the file, so the GoCode is drawn in Salmon again.
			Assert.Equal(Color.Salmon, Script.Nodes[3].ForeColor);
			Assert.Equal("ROCIScript Studio - " + Path.GetFileName(file), form.Text);
			Builder.SaveScriptAs(again);
			// Saving the opened script again gives the same bytes, so nothing is lost or reordered
			// on the round trip.
			Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(again));
			File.Delete(file);
			File.Delete(again);
		}

		[Fact]
		public void APlugInsCommandJoinsTheEndOfTheScriptAndClosingShutsItDown()
		{
			BuildScript();
			MenuItem plugins = Get<MenuItem>("menuItemPlugins");
			Assert.Equal("SamplePlugin", ((MenuItem)Assert.Single(plugins.MenuItems)).Text);
			plugins.MenuItems[0].PerformClick();
			// Each click runs a new plug-in, and each adds one GoCode, so the four commands become
			// 6.
			plugins.MenuItems[0].PerformClick();
			Assert.Equal(6, Script.Nodes.Count);
			// The second plug-in command is at 5, and its texts start at 18: 14 for the built
			// script, then 4 for the first plug-in command.
			Assert.Equal(new[] { "GoCode Start", "Label = Start", "Peek = True", "OnFailureJumpToLabel = " }, ScriptTexts().GetRange(18, 4).ToArray());
			Assert.Equal(new[] { "Start", "True" }, new[] { Value(5, "Label"), Value(5, "Peek") });
			Assert.Equal(Color.Salmon, Script.Nodes[5].ForeColor);

			// A plug-in may leave a value unset
			GoCode unset = new GoCode();
			unset.PinName = "GoCode";
			unset.Label = null;
			// A null Label shows as empty and is held as an empty value.
			Call("AddPluginCommand", unset);
			Assert.Equal(new[] { "GoCode", "Label = " }, new[] { Script.Nodes[6].Text, Script.Nodes[6].Nodes[0].Text });
			Assert.Equal("", Value(6, "Label"));
			// Two plug-ins are running, one for each click.
			Assert.Equal(2, Get<System.Collections.ArrayList>("activePlugins").Count);
			form.Close();
			// Closing the form empties the list of running plug-ins.
			Assert.Empty(Get<System.Collections.ArrayList>("activePlugins"));
		}

		[Fact]
		public void ExitClosesTheWindow()
		{
			// Exit closes the form outright, and the closed form is disposed.
			Call("menuItemExit_Click", null, EventArgs.Empty);
			Assert.True(form.IsDisposed);
		}
	}
}
