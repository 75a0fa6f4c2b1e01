/*
 * A Windows Forms editor for building scripts out of commands that a task's modules supply.
 * Loading a task creates a separate AppDomain that hosts a ScriptBuilder, which owns the script
 * itself; the form keeps the left tree in step with it, so the command at script index i is always
 * top-level node i. Commands come in by dragging from the right-hand tree or from plug-ins. They
 * are reordered by dragging within the script, edited through a floating text box or list placed
 * over a parameter node, and removed with Delete. Script files are read and written by the
 * builder, and the form only redraws the tree.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Reflection;
using System.IO;

using ROCI.Kernel;
using ROCI.Tasks;
using ROCI.Pins.Commands;
using ROCIScripting;

using ScriptStudioPlugins;

namespace ROCIScriptStudio {

	// Defines the FormScriptEditor Class
	public class FormScriptEditor : System.Windows.Forms.Form
	{
		#region Private Members
		/// <summary>
		/// Top-level nodes mirror the builder's command list index for index, and their children
		/// are "name = value" parameter nodes; most methods here turn a tree position into a script
		/// index with Nodes.IndexOf.
		/// </summary>
		private MyTree treeViewScript;
		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.MenuItem menuItemFile;
		private System.Windows.Forms.MenuItem menuItemOpenScript;
		private System.Windows.Forms.MenuItem menuItemSaveAsScript;
		private System.Windows.Forms.MenuItem menuItemLoadTask;
		private System.Windows.Forms.OpenFileDialog openFileDialogTask;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.StatusBar statusBar1;
		private System.Windows.Forms.Label labelScriptTree;
		private System.Windows.Forms.Label labelAvailableCommands;
		private System.Windows.Forms.TreeView treeViewAvailableCommands;
		private System.Windows.Forms.MenuItem menuItemScriptSeparator;
		private System.Windows.Forms.SaveFileDialog saveScriptFileDialog;
		private System.Windows.Forms.OpenFileDialog openFileDialogModule;
		private System.Windows.Forms.OpenFileDialog openScriptFileDialog;
		private System.Windows.Forms.MenuItem menuItemView;
		private System.Windows.Forms.MenuItem menuItemPlugins;
		/// <summary>
		/// A proxy to the builder living in scriptBuilderDomain. It is null until a task is loaded,
		/// which is why the script menus and the commands tree start disabled.
		/// </summary>
		private ScriptBuilder scriptBuilder;
		private AppDomain scriptBuilderDomain;
		private CommandInfo movingCommand;			// Used when we are dragging a command from one
													// location to another

		private TextBox textInput;
		private ComboBox listInput;
		private FocusState lastFocus;
		#endregion

		#region Constructor/Destructor
		// Constructor
		public FormScriptEditor()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			activePlugins = new ArrayList();

			// Both floating editors are added as children of the script tree, so their Left and
			// Top are in tree client coordinates, the same ones that node Bounds use.
			textInput = new TextBox();
			textInput.Name = "FloatingText";
			textInput.Text = "";
			textInput.Font = this.Font;
			textInput.KeyUp += new KeyEventHandler(textInput_KeyUp);
			textInput.KeyPress += new KeyPressEventHandler(textInput_KeyPress);
			textInput.LostFocus += new EventHandler(textInput_LostFocus);
			textInput.Visible = false;
			
			listInput = new ComboBox();
			listInput.Name = "FloatingList";
			listInput.Items.Clear();
			listInput.Font = this.Font;
			listInput.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			listInput.KeyUp += new KeyEventHandler(listInput_KeyUp);
			listInput.LostFocus += new EventHandler(listInput_LostFocus);
			listInput.Visible = false;

			treeViewScript.Controls.Add(textInput);
			treeViewScript.Controls.Add(listInput);

			Font nodeFont = new Font(this.Font, FontStyle.Bold);
			treeViewScript.Font = nodeFont;

			lastFocus = FocusState.None;

			// The tree raises this event so a visible editor can be moved back over its parameter.
			treeViewScript.CheckItemPosition += new EventHandler(treeViewScript_CheckItemPosition);

			// Default the file dialogs ...
			string appRoot = Path.GetDirectoryName(Application.ExecutablePath);

			// Each dialog's start folder is set only if the folder exists beside the executable;
			// otherwise the dialog keeps its own default.
			string taskPath = appRoot + Path.DirectorySeparatorChar + "Tasks";
			if (Directory.Exists(taskPath)) {
				openFileDialogTask.InitialDirectory = taskPath;
			}

			string modulesPath = appRoot + Path.DirectorySeparatorChar + "Modules";
			if (Directory.Exists(modulesPath)) {
				openFileDialogModule.InitialDirectory = modulesPath;
			}

			string scriptsPath = appRoot + Path.DirectorySeparatorChar + "ROCIScripts";
			if (Directory.Exists(scriptsPath)) {
				openScriptFileDialog.InitialDirectory = scriptsPath;
				saveScriptFileDialog.InitialDirectory = scriptsPath;
			}
		}

		// Appends the given directory and all of its subdirectories to the private bin path
		// of the current domain's setup information.
		private void AppendPathTree(string dir) {
			if (! Directory.Exists(dir)) {
				return;
			}

			AppDomainSetup setupInfo = AppDomain.CurrentDomain.SetupInformation;
			setupInfo.PrivateBinPath = setupInfo.PrivateBinPath + ";" + dir;

			DirectoryInfo dirInfo = new DirectoryInfo(dir);
			DirectoryInfo[] subdirs = dirInfo.GetDirectories();

			foreach (DirectoryInfo subdir in subdirs) {
				AppendPathTree(subdir.FullName);
			}
		}

		private void FormScriptEditor_Load(object sender, System.EventArgs e)
		{
			// The Flow Control group has a null Tag. LoadTask relies on that to keep the group
			// when it clears module groups, and DragDrop relies on it to give its commands
			// "ROCIScript" module names.
			TreeNode controlFlowNode = new TreeNode("Flow Control");
			controlFlowNode.Tag = null;

			controlFlowNode.Nodes.Add(new TreeNode("Label"));
			controlFlowNode.Nodes.Add(new TreeNode("GoCode"));

			treeViewAvailableCommands.Nodes.Add(controlFlowNode);
			this.BuildAvailablePluginsList();
		}


		// Clean up any resources being used.
		protected override void Dispose( bool disposing )
		{
			if( disposing ) {
				if (components != null) {
					components.Dispose();
				}

				// Unloading the domain releases the builder and the module assemblies loaded into
				// it.
				if (scriptBuilderDomain != null) {
					AppDomain.Unload(scriptBuilderDomain);
				}
			}

			base.Dispose( disposing );
		}

		#endregion

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
			this.components = new System.ComponentModel.Container();
			this.mainMenu1 = new System.Windows.Forms.MainMenu(components);
			this.menuItemFile = new System.Windows.Forms.MenuItem();
			this.menuItemOpenScript = new System.Windows.Forms.MenuItem();
			this.menuItemSaveAsScript = new System.Windows.Forms.MenuItem();
			this.menuItemScriptSeparator = new System.Windows.Forms.MenuItem();
			this.menuItemLoadTask = new System.Windows.Forms.MenuItem();
			this.menuItemExitSeparator = new System.Windows.Forms.MenuItem();
			this.menuItemExit = new System.Windows.Forms.MenuItem();
			this.menuItemView = new System.Windows.Forms.MenuItem();
			this.menuItemPlugins = new System.Windows.Forms.MenuItem();
			this.openFileDialogTask = new System.Windows.Forms.OpenFileDialog();
			this.statusBar1 = new System.Windows.Forms.StatusBar();
			this.labelScriptTree = new System.Windows.Forms.Label();
			this.labelAvailableCommands = new System.Windows.Forms.Label();
			this.treeViewAvailableCommands = new System.Windows.Forms.TreeView();
			this.saveScriptFileDialog = new System.Windows.Forms.SaveFileDialog();
			this.openFileDialogModule = new System.Windows.Forms.OpenFileDialog();
			this.openScriptFileDialog = new System.Windows.Forms.OpenFileDialog();
			this.treeViewScript = new ROCIScriptStudio.MyTree();
			this.SuspendLayout();
			// 
			// mainMenu1
			// 
			this.mainMenu1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.menuItemFile,
            this.menuItemView});
			// 
			// menuItemFile
			// 
			this.menuItemFile.Index = 0;
			this.menuItemFile.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.menuItemOpenScript,
            this.menuItemSaveAsScript,
            this.menuItemScriptSeparator,
            this.menuItemLoadTask,
            this.menuItemExitSeparator,
            this.menuItemExit});
			this.menuItemFile.Text = "&File";
			// 
			// menuItemOpenScript
			// 
			this.menuItemOpenScript.Enabled = false;
			this.menuItemOpenScript.Index = 0;
			this.menuItemOpenScript.Text = "&Open Script";
			this.menuItemOpenScript.Click += new System.EventHandler(this.menuItemOpenScript_Click);
			// 
			// menuItemSaveAsScript
			// 
			this.menuItemSaveAsScript.Enabled = false;
			this.menuItemSaveAsScript.Index = 1;
			this.menuItemSaveAsScript.Text = "Save &As";
			this.menuItemSaveAsScript.Click += new System.EventHandler(this.menuItemSaveAsScript_Click);
			// 
			// menuItemScriptSeparator
			// 
			this.menuItemScriptSeparator.Index = 2;
			this.menuItemScriptSeparator.Text = "-";
			// 
			// menuItemLoadTask
			// 
			this.menuItemLoadTask.Index = 3;
			this.menuItemLoadTask.Text = "Add &Task Commands";
			this.menuItemLoadTask.Click += new System.EventHandler(this.menuItemLoadTask_Click);
			// 
			// menuItemExitSeparator
			// 
			this.menuItemExitSeparator.Index = 4;
			this.menuItemExitSeparator.Text = "-";
			// 
			// menuItemExit
			// 
			this.menuItemExit.Index = 5;
			this.menuItemExit.Text = "E&xit";
			this.menuItemExit.Click += new System.EventHandler(this.menuItemExit_Click);
			// 
			// menuItemView
			// 
			this.menuItemView.Index = 1;
			this.menuItemView.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.menuItemPlugins});
			this.menuItemView.Text = "&View";
			// 
			// menuItemPlugins
			// 
			this.menuItemPlugins.Enabled = false;
			this.menuItemPlugins.Index = 0;
			this.menuItemPlugins.Text = "&Plug-Ins";
			// 
			// openFileDialogTask
			// 
			this.openFileDialogTask.DefaultExt = "xml";
			this.openFileDialogTask.Filter = "Task Files|*.xml|All Files|*.*";
			this.openFileDialogTask.RestoreDirectory = true;
			this.openFileDialogTask.Title = "Load Task";
			// 
			// statusBar1
			// 
			this.statusBar1.Location = new System.Drawing.Point(0, 362);
			this.statusBar1.Name = "statusBar1";
			this.statusBar1.Size = new System.Drawing.Size(632, 22);
			this.statusBar1.TabIndex = 2;
			this.statusBar1.Text = "No Task Loaded";
			// 
			// labelScriptTree
			// 
			this.labelScriptTree.BackColor = System.Drawing.Color.Transparent;
			this.labelScriptTree.Location = new System.Drawing.Point(6, 3);
			this.labelScriptTree.Name = "labelScriptTree";
			this.labelScriptTree.Size = new System.Drawing.Size(82, 21);
			this.labelScriptTree.TabIndex = 3;
			this.labelScriptTree.Text = "ROCIScript";
			// 
			// labelAvailableCommands
			// 
			this.labelAvailableCommands.BackColor = System.Drawing.Color.Transparent;
			this.labelAvailableCommands.Location = new System.Drawing.Point(400, 3);
			this.labelAvailableCommands.Name = "labelAvailableCommands";
			this.labelAvailableCommands.Size = new System.Drawing.Size(224, 205);
			this.labelAvailableCommands.TabIndex = 4;
			this.labelAvailableCommands.Text = "Available Commands";
			// 
			// treeViewAvailableCommands
			// 
			this.treeViewAvailableCommands.Enabled = false;
			this.treeViewAvailableCommands.HideSelection = false;
			this.treeViewAvailableCommands.Location = new System.Drawing.Point(400, 24);
			this.treeViewAvailableCommands.Name = "treeViewAvailableCommands";
			this.treeViewAvailableCommands.Size = new System.Drawing.Size(224, 432);
			this.treeViewAvailableCommands.TabIndex = 5;
			this.treeViewAvailableCommands.Enter += new System.EventHandler(this.treeViewAvailableCommands_Enter);
			this.treeViewAvailableCommands.MouseMove += new System.Windows.Forms.MouseEventHandler(this.treeViewAvailableCommands_MouseMove);
			this.treeViewAvailableCommands.MouseDown += new System.Windows.Forms.MouseEventHandler(this.treeViewAvailableCommands_MouseDown);
			// 
			// saveScriptFileDialog
			// 
			this.saveScriptFileDialog.DefaultExt = "rci";
			this.saveScriptFileDialog.Filter = "ROCIScripts|*.rci|All Files|*.*";
			this.saveScriptFileDialog.RestoreDirectory = true;
			this.saveScriptFileDialog.Title = "Save ROCIScript";
			// 
			// openFileDialogModule
			// 
			this.openFileDialogModule.DefaultExt = "dll";
			this.openFileDialogModule.Filter = "ROCI Modules|*.dll|All Files|*.*";
			this.openFileDialogModule.RestoreDirectory = true;
			// 
			// openScriptFileDialog
			// 
			this.openScriptFileDialog.DefaultExt = "rci";
			this.openScriptFileDialog.Filter = "ROCIScripts|*.rci|All Files|*.*";
			this.openScriptFileDialog.RestoreDirectory = true;
			this.openScriptFileDialog.Title = "Open ROCIScript";
			// 
			// treeViewScript
			// 
			this.treeViewScript.AllowDrop = true;
			this.treeViewScript.BackColor = System.Drawing.SystemColors.Window;
			this.treeViewScript.HideSelection = false;
			this.treeViewScript.ItemHeight = 22;
			this.treeViewScript.Location = new System.Drawing.Point(6, 24);
			this.treeViewScript.Name = "treeViewScript";
			this.treeViewScript.ShowLines = false;
			this.treeViewScript.ShowPlusMinus = false;
			this.treeViewScript.Size = new System.Drawing.Size(394, 432);
			this.treeViewScript.TabIndex = 0;
			this.treeViewScript.DragDrop += new System.Windows.Forms.DragEventHandler(this.treeViewScript_DragDrop);
			this.treeViewScript.DragOver += new System.Windows.Forms.DragEventHandler(this.treeViewScript_DragOver);
			this.treeViewScript.Enter += new System.EventHandler(this.treeViewScript_Enter);
			this.treeViewScript.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.treeViewScript_AfterSelect);
			this.treeViewScript.MouseMove += new System.Windows.Forms.MouseEventHandler(this.treeViewScript_MouseMove);
			this.treeViewScript.DragEnter += new System.Windows.Forms.DragEventHandler(this.treeViewScript_DragEnter);
			this.treeViewScript.KeyUp += new System.Windows.Forms.KeyEventHandler(this.treeViewScript_KeyUp);
			this.treeViewScript.BeforeSelect += new System.Windows.Forms.TreeViewCancelEventHandler(this.treeViewScript_BeforeSelect);
			this.treeViewScript.ItemDrag += new System.Windows.Forms.ItemDragEventHandler(this.treeViewScript_ItemDrag);
			this.treeViewScript.MouseDown += new System.Windows.Forms.MouseEventHandler(this.treeViewScript_MouseDown);
			// 
			// FormScriptEditor
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(7, 16);
			this.ClientSize = new System.Drawing.Size(632, 384);
			this.Controls.Add(this.treeViewAvailableCommands);
			this.Controls.Add(this.labelAvailableCommands);
			this.Controls.Add(this.labelScriptTree);
			this.Controls.Add(this.statusBar1);
			this.Controls.Add(this.treeViewScript);
			this.Font = new System.Drawing.Font("Microsoft Sans Serif", 10.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.Menu = this.mainMenu1;
			this.Name = "FormScriptEditor";
			this.Text = "ROCIScript Studio";
			this.Resize += new System.EventHandler(this.FormScriptEditor_Resize);
			this.Closing += new System.ComponentModel.CancelEventHandler(this.FormScriptEditor_Closing);
			this.Load += new System.EventHandler(this.FormScriptEditor_Load);
			this.ResumeLayout(false);

		}
		#endregion

		// The main entry point for the application.
		[STAThread]
		static void Main()
		{
			// STAThread is needed by the Windows Forms dialogs and by drag and drop.
			Application.Run(new FormScriptEditor());
		}


		#region Project/Task Handling	
		private void menuItemLoadTask_Click(object sender, System.EventArgs e) {
			// This relative path resolves against the process's current directory, which RunPlugin
			// changes, and it replaces the folder set in the constructor.
			openFileDialogTask.InitialDirectory = "../Projects";

			if (openFileDialogTask.ShowDialog() != DialogResult.OK) {
				return;
			}
			this.LoadTask(openFileDialogTask.FileName);
		}

		// Adds the commands of the modules of the given task file
		private void LoadTask(string taskFileName) {
			// Read the task so that we can find out what projects to load ...
			TaskDescriptor taskMetadata = new TaskDescriptor(taskFileName);

			// Extract Command Pins from all projects known by the task ...
			statusBar1.Text = "Loading " + taskFileName;

			// On a second load, the open editor is closed before the old domain is unloaded,
			// because closing a visible list commits its value through the old builder. The script
			// tree and module groups are then cleared.
			if (scriptBuilderDomain != null) {
				this.DisableFloatingInputs();
				AppDomain.Unload(scriptBuilderDomain);

				// The new ScriptBuilder starts an empty script of the new task's modules, so the old ones go
				this.treeViewScript.Nodes.Clear();
				// The loop counts down so RemoveAt does not shift nodes that are still to be
				// checked. Only groups with a module Tag are removed.
				for (int i = this.treeViewAvailableCommands.Nodes.Count - 1; i >= 0; i--) {
					if (this.treeViewAvailableCommands.Nodes[i].Tag != null) {
						this.treeViewAvailableCommands.Nodes.RemoveAt(i);
					}
				}
			}

			// Each project of the task is synced and the copier is disposed before the new domain
			// is created.
			ShadowCopier copier = new ShadowCopier(KernelConfiguration.ProjectPaths, false);
			foreach (string ns in taskMetadata.AllProjects) {
				copier.SyncProject(ns);
			}
			copier.Dispose();
				
			// The new domain shares this application's base directory but probes the task's search
			// path, so the builder it hosts can resolve the task's module assemblies.
			AppDomainSetup setup = new AppDomainSetup();
			setup.ApplicationBase = AppDomain.CurrentDomain.BaseDirectory;
			setup.PrivateBinPath = taskMetadata.SearchPath;

			scriptBuilderDomain = AppDomain.CreateDomain("CommandExtractor", AppDomain.CurrentDomain.Evidence, setup);
			// The builder is constructed inside the new domain with the task descriptor as its
			// only argument. Unwrap returns a proxy, so every scriptBuilder call below crosses the
			// domain boundary.
			scriptBuilder = (ScriptBuilder) scriptBuilderDomain.CreateInstanceFrom("ROCIScriptStudio.exe", "ROCIScriptStudio.ScriptBuilder", false, 0, null, new object[] {taskMetadata}, null, null, AppDomain.CurrentDomain.Evidence).Unwrap();

			// Place our available Command Pins into our Tree ...
			Dictionary<string, TreeNode> commandParents = new Dictionary<string, TreeNode>();
			string cpParent, cpChild;
			TreeNode cpParentNode;
			// Names have the form "Module.Command"; for example, "Arm.Grip" adds leaf "Grip" under
			// group "Arm". The dictionary makes sure each module gets a single group, whose Tag
			// holds the module info that DragDrop later reads.
			foreach (string cpName in this.scriptBuilder.CommandNames) {
				cpParent = cpName.Split('.')[0];
				cpChild = cpName.Split('.')[1];
		
				if (commandParents.ContainsKey(cpParent)) {
					cpParentNode = commandParents[cpParent];
				} else {
					cpParentNode = new TreeNode(cpParent);
					cpParentNode.Tag = this.scriptBuilder.GetModuleInfo(cpParent);
					commandParents.Add(cpParent, cpParentNode);
				}
				cpParentNode.Nodes.Add(new TreeNode(cpChild));
			}
			if (commandParents.Count > 0) {
				foreach (TreeNode moduleNode in commandParents.Values) {
					this.treeViewAvailableCommands.Nodes.Add(moduleNode);
				}
			}

			treeViewAvailableCommands.Enabled = true;
			this.menuItemOpenScript.Enabled = true;
			this.menuItemSaveAsScript.Enabled = true;
			this.menuItemPlugins.Enabled = true;
			statusBar1.Text = "Added Task Commands";
		}
		#endregion

		#region Keep Controls Properly Resized at all Times
		private void FormScriptEditor_Resize(object sender, System.EventArgs e)
		{
			// The layout scales with the form's width. At a width of 624, the script tree's Left
			// is 6*(624/312)=12, its width is (int)(0.5520833*624)=344, and the commands tree's
			// width is 234. Both trees are 110 pixels shorter than the form.
			treeViewScript.Left = (int) (6 * (this.Width / 312f));
			treeViewScript.Width = (int) (0.5520833f * this.Width);
			labelScriptTree.Left = treeViewScript.Left;
			treeViewAvailableCommands.Left = treeViewScript.Right + 8;
			treeViewAvailableCommands.Width = (int) (0.375f * this.Width);
			treeViewAvailableCommands.Height = this.Height - 110;
			labelAvailableCommands.Left = treeViewAvailableCommands.Left;
			treeViewScript.Height = treeViewAvailableCommands.Height;
		}
		#endregion

		#region Drag and Drop code
		/// <summary>
		/// Only leaf commands can be dragged, and only with the left button. A Flow Control leaf is
		/// sent as its bare name, such as "Label"; other leaves are sent as "Module.Command", both
		/// as string data.
		/// </summary>
		private void treeViewAvailableCommands_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e) {
			if (	e.Button == System.Windows.Forms.MouseButtons.Left &&
				treeViewAvailableCommands.SelectedNode != null &&
				treeViewAvailableCommands.SelectedNode.Parent != null &&
				treeViewAvailableCommands.SelectedNode.Nodes.Count == 0) {
				if (treeViewAvailableCommands.SelectedNode.Parent.Text == "Flow Control") {
					treeViewAvailableCommands.DoDragDrop(treeViewAvailableCommands.SelectedNode.Text, DragDropEffects.Copy);
					return;
				}
				treeViewAvailableCommands.DoDragDrop(treeViewAvailableCommands.SelectedNode.Parent.Text + "." + treeViewAvailableCommands.SelectedNode.Text, DragDropEffects.Copy);
			}
		}


		/// <summary>
		/// A 3-pixel insertion line is drawn 2 pixels above the hovered node, or 2 pixels below the
		/// last node when the pointer is past the end. Refresh first erases the previous line.
		/// Nothing is drawn over an empty script.
		/// </summary>
		private void treeViewScript_DragOver(object sender, DragEventArgs e) {
			Point pt = treeViewScript.PointToClient(new Point(e.X, e.Y));
			TreeNode node = treeViewScript.GetNodeAt(pt);
			
			int height = 0;

			if (node != null) {
				Rectangle r = node.Bounds;
				height = r.Top - 2;
			} else if (treeViewScript.Nodes.Count > 0) {
				node = treeViewScript.Nodes[treeViewScript.Nodes.Count-1];
				if (node != null) {
					Rectangle r = node.Bounds;
					height = r.Bottom + 2;
				}
			} else {
				return;
			}
			
			treeViewScript.SuspendLayout();

			this.treeViewScript.Refresh();
			if (height != 0) {
				Graphics g = treeViewScript.CreateGraphics();
				Pen p = new Pen(Brushes.Black, 3f);

				g.DrawLine(p, 3, height, treeViewScript.ClientRectangle.Right - 3, height);
				g.Dispose();
			}

			treeViewScript.ResumeLayout();
		}


		// Did we just drop a command pin on valid ground?
		private void treeViewScript_DragDrop(object sender, DragEventArgs e) {
			// A TreeNode payload comes from ItemDrag and moves an existing command; a string
			// payload is a new command from the right-hand tree.
			Point pt = treeViewScript.PointToClient(new Point(e.X, e.Y));
			TreeNode node = treeViewScript.GetNodeAt(pt.X, pt.Y);

			if (e.Data.GetDataPresent(typeof(TreeNode))) {
				if (node != null) {
					// A drop on a parameter counts as a drop on its command, and the dropped item
					// goes before that command.
					while (node.Parent != null) {
						node = node.Parent;
					}
					int indexFlag = this.treeViewScript.Nodes.IndexOf(node);
					// The node and movingCommand go to the same index in the tree and in the
					// builder so the two stay aligned. Clearing movingCommand tells ItemDrag that
					// the drop landed.
					this.treeViewScript.Nodes.Insert(indexFlag, (TreeNode) e.Data.GetData(typeof(TreeNode)));
					this.scriptBuilder.InsertCommandInScript(indexFlag, movingCommand);
					movingCommand = null;
				} else {
					this.treeViewScript.Nodes.Add((TreeNode) e.Data.GetData(typeof(TreeNode)));
					this.scriptBuilder.InsertCommandInScript(movingCommand);
					movingCommand = null;
				}
			} else {
				string cpName = (string)e.Data.GetData(typeof(string));

				if (this.scriptBuilder.KnowsCommand(cpName)) {
					// The source node is the right-hand tree's SelectedNode, which its MouseDown
					// set. Climbing to the root reaches the module group, whose Tag decides the
					// module names.
					TreeNode cpNode = treeViewAvailableCommands.SelectedNode;
					if (cpNode.Parent == null) {
						throw new Exception("Can't add a Module to the script!");
					}
					while (cpNode.Parent != null) {
						cpNode = cpNode.Parent;
					}

					// -1 means the command is appended at the end of the script.
					int indexFlag = -1;
					if (node != null) {
						while (node.Parent != null) {
							node = node.Parent;
						}
						indexFlag = this.treeViewScript.Nodes.IndexOf(node);
					}
					if (cpNode.Tag != null) {
						ModuleAssemblyInfo a = (ModuleAssemblyInfo) cpNode.Tag;
						AddCommand(indexFlag, a.ProjectName, a.AssemblyName, cpNode.Text, cpName);
					} else {
						AddCommand(indexFlag, "ROCIScript", "ROCIScript", "ROCIScript", cpName);
					}
				}
			}
		}

		private void AddCommand(int targetIndex, string moduleProjectName, string moduleAssemblyName, string moduleInstanceName, string commandName) {
			AddCommand(targetIndex, moduleProjectName, moduleAssemblyName, moduleInstanceName, commandName, null);
		}


		private void AddCommand(string moduleProjectName, string moduleAssemblyName, string moduleInstanceName, string commandName, CommandInfo existingCommand) {
			AddCommand(-1, moduleProjectName, moduleAssemblyName, moduleInstanceName, commandName, existingCommand);
		}

		/// <summary>
		/// Unknown command names are ignored. A new CommandInfo is built unless one is passed in,
		/// as when a script is opened or a plug-in adds a command. The command is inserted into the
		/// builder before its parameters are read by command.Index.
		/// </summary>
		private void AddCommand(int targetIndex, string moduleProjectName, string moduleAssemblyName, string moduleInstanceName, string commandName, CommandInfo existingCommand) {
			if (!this.scriptBuilder.KnowsCommand(commandName)) {
				return;
			}

			CommandInfo command;
			if (existingCommand == null) {
				command = new CommandInfo(moduleProjectName, moduleAssemblyName, moduleInstanceName, commandName);
			} else {
				command = existingCommand;
			}

			if (targetIndex != -1) {
				this.scriptBuilder.InsertCommandInScript(targetIndex, command);
			} else {
				this.scriptBuilder.InsertCommandInScript(command);
			}

			// Label nodes are indigo, GoCode nodes firebrick, and all others blue. The headline
			// can then be rewritten from parameters: a Label with Label "Start" reads "Label:
			// Start", a GoCode with Label "Start" reads "GoCode Start", and a GoCode with Peek
			// true turns salmon and italic.
			TreeNode commandNode = new TreeNode(commandName);
			if (commandName == "Label") {
				commandNode.ForeColor = Color.Indigo;
			} else if (commandName == "GoCode") {
				commandNode.ForeColor = Color.Firebrick;
			} else {
				commandNode.ForeColor = Color.Blue;
			}
			Font commandFont = new Font(this.Font, FontStyle.Bold);
			commandNode.NodeFont = commandFont;

			Font parameterFont = new Font(commandFont, FontStyle.Regular);
			string[] parameterList = this.scriptBuilder.GetCommandParameters(commandName);
			string val;
			TreeNode parameterNode;
			foreach (string parameterName in parameterList) {
				// A parameter that fails to read or parse is reported in a message box and left
				// out of the tree, while the command itself stays.
				try {
					val = this.scriptBuilder.GetParameterValue(command.Index, parameterName);
					parameterNode = new TreeNode(parameterName + " = " + val);
					
					// Specialized text for Label and GoCode ...
					if (commandName == "Label" && parameterName == "Label" && val != null && val != "") {
						commandNode.Text = "Label: " + val;
					} else if (commandName == "GoCode" && parameterName == "Label" && val != null && val != "") {
						commandNode.Text = "GoCode " + val;
					} else if (commandName == "GoCode" && parameterName == "Peek" && val != null && bool.Parse(val)) {
						commandNode.ForeColor = Color.Salmon;
						commandNode.NodeFont = new Font(this.Font, FontStyle.Bold | FontStyle.Italic);
					}

					parameterNode.ForeColor = Color.Green;
					parameterNode.NodeFont = parameterFont;
					commandNode.Nodes.Add(parameterNode);
				} catch (Exception ex) {
					MessageBox.Show("Error parsing parameter " + parameterName + ":\r\n" + ex.Message);
				}
			}

			if (targetIndex != -1) {
				// Invoke runs AddScriptNode on the tree's thread, so the tree is changed there
				// whichever thread called AddCommand.
				this.treeViewScript.Invoke(new AddScriptNodeDel(this.AddScriptNode), new object[] { targetIndex, commandNode });
			} else {
				this.treeViewScript.Invoke(new AddScriptNodeDel(this.AddScriptNode), new object[] { -1, commandNode });
			}
		}

		private void AddScriptNode(int targetIndex, TreeNode commandNode) {
			if (targetIndex != -1) {
				this.treeViewScript.Nodes.Insert(targetIndex, commandNode);
			} else {
				this.treeViewScript.Nodes.Add(commandNode);
			}
		}

		private void treeViewScript_DragEnter(object sender, DragEventArgs e) {
			// Any other data leaves Effect at None, so the tree refuses the drop.
			if (e.Data.GetDataPresent(typeof(TreeNode))) {
				e.Effect = DragDropEffects.Copy;
			} else if (e.Data.GetDataPresent(typeof(string))) {
				e.Effect = DragDropEffects.Copy;			
			}
		}

		private void treeViewAvailableCommands_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e) {
			// Selecting on press lets MouseMove and DragDrop read the node under the pointer.
			treeViewAvailableCommands.SelectedNode = treeViewAvailableCommands.GetNodeAt(e.X, e.Y);
		}

		private void treeViewScript_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e) {
		}

		#endregion

		#region Get parameter value helpers

		// Closes the editor while its parameter is still the selected node, selects the clicked node and shows an
		// editor for it if it is a parameter
		private void treeViewScript_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e) {
			this.DisableFloatingInputs();
			treeViewScript.SelectedNode = treeViewScript.GetNodeAt(e.X, e.Y);
			if (treeViewScript.SelectedNode == null) {
				return;
			}
			this.ShowParameterInterface();
		}

		// Places a floating text box or list over the selected parameter so its value can be edited
		private void ShowParameterInterface() {
			// For the parameter "Speed = 5", st is "Speed = ", and the editor starts right after
			// its measured width. The editor is at least 125 pixels wide; paramName is "Speed" and
			// currentValue is "5".
			this.DisableFloatingInputs();

			TreeNode paramNode = this.treeViewScript.SelectedNode;
			if (paramNode == null) {
				return;
			}
			TreeNode commandNode = paramNode.Parent;
			if (commandNode == null) {
				return;
			}

			// The parent's top-level index is the command's index in the builder.
			int cpIndex = this.treeViewScript.Nodes.IndexOf(commandNode);
			Graphics g = treeViewScript.CreateGraphics();
			string st = paramNode.Text.Split('=')[0] + "= ";
			float textWidth = g.MeasureString(st, paramNode.NodeFont).Width;

			int left = paramNode.Bounds.Left + (int)textWidth;
			int inputWidth = paramNode.Bounds.Right - left;
			if (inputWidth < 125) {
				inputWidth = 125;
			}
			int top = paramNode.Bounds.Top;

			string paramName = st.Split(' ')[0];
			string typeName = this.scriptBuilder.GetParameterTypeName(this.scriptBuilder.GetCommandInfo(cpIndex).CommandName, paramName);
			string currentValue = paramNode.Text.Substring(paramNode.Text.IndexOf('=') + 1).TrimStart(' ');

			bool useList = false;
			// OnFailureJumpToLabel gets a list of the script's label names, a bool gets True and
			// False, and an "Enum::" type gets the enum's value names. Any other type gets the
			// text box.
			if (paramNode.Text.StartsWith("OnFailureJumpToLabel =")) {
				listInput.Items.Clear();
				string[] labels = this.GetLabels();
				foreach (string label in labels) {
					listInput.Items.Add(label);
				}
				if (listInput.Items.Count > 0) {
					// If the current value is not one of the labels, IndexOf gives -1 and nothing
					// is selected, so closing the list commits nothing.
					listInput.SelectedIndex = listInput.Items.IndexOf(currentValue);
				}
				useList = true;
			} else if (typeName == typeof(bool).Name) {
				listInput.Items.Clear();
				listInput.Items.Add("True");
				listInput.Items.Add("False");
				if (bool.Parse(currentValue)) {
					listInput.SelectedIndex = 0;
				} else {
					listInput.SelectedIndex = 1;
				}
				useList = true;
			} else if (typeName.StartsWith("Enum::")) {
				listInput.Items.Clear();
				string[] enumValues = this.scriptBuilder.GetParameterEnumValues(this.scriptBuilder.GetCommandInfo(cpIndex).CommandName, paramName);
				foreach (string enumValue in enumValues) {
					listInput.Items.Add(enumValue);
					if (enumValue == currentValue) {
						listInput.SelectedItem = listInput.Items[listInput.Items.Count - 1];
					}
				}
				useList = true;
			} else {
				textInput.Left = left;
				textInput.Width = inputWidth;
				textInput.Top = top;
				textInput.Visible = true;
				textInput.Text = currentValue;
				textInput.Focus();
			}

			if (useList) {
				listInput.Left = left;
				listInput.Width = inputWidth;
				listInput.Top = top;
				listInput.Visible = true;
				listInput.Focus();
			}

			g.Dispose();
			// The status bar shows the parameter's type name while it is being edited.
			statusBar1.Text = typeName;
		}

		// Gets a string list of valid labels for the current script
		private string[] GetLabels() {
			List<string> labels = new List<string>();
			// The labels are read from the builder's script, not from the tree.
			foreach (CommandInfo c in this.scriptBuilder.ScriptInfo) {
				if (c.CommandName == "Label") {
					labels.Add(scriptBuilder.GetParameterValue(c.Index, "Label"));
				}
			}

			return labels.ToArray();
		}		
		
		/// <summary>
		/// This collects the names of public fields, then public properties, that carry
		/// CommandParameterAttribute, searching inherited attributes too. For ScriptLabel, members
		/// that are not declared on ScriptLabel itself are skipped.
		/// </summary>
		private string[] GetCommandParameters(Type commandType) {
			ArrayList commandParameters = new ArrayList();
			
			// Get any matching fields ...
			FieldInfo[] fieldList = commandType.GetFields();
			foreach (FieldInfo fieldInfo in fieldList) {
				CommandParameterAttribute[] fiParams = (CommandParameterAttribute[]) fieldInfo.GetCustomAttributes(typeof(CommandParameterAttribute), true);
				if (commandType == typeof(ScriptLabel) && fieldInfo.DeclaringType != typeof(ScriptLabel)) {
					continue;
				}

				if (fiParams.Length > 0) {
					commandParameters.Add(fieldInfo.Name);
				}
			}

			// Get any matching properties ...
			PropertyInfo[] propertyList = commandType.GetProperties();
			foreach (PropertyInfo propertyInfo in propertyList) {
				CommandParameterAttribute[] piParams = (CommandParameterAttribute[]) propertyInfo.GetCustomAttributes(typeof(CommandParameterAttribute), true);
				if (commandType == typeof(ScriptLabel) && propertyInfo.DeclaringType != typeof(ScriptLabel)) {
					continue;
				}

				if (piParams.Length > 0) {
					commandParameters.Add(propertyInfo.Name);
				}
			}

			return (string[]) commandParameters.ToArray(typeof(string));
		}

		private Type GetCommandType(Type commandPinType) {
			// Get command type ...
			MethodInfo[] minfoList = commandPinType.GetMethods();
			foreach (MethodInfo minfo in minfoList) {
				if (minfo.Name == "GetInput") {
					if (minfo.DeclaringType != commandPinType) {
						continue;
					}

					ParameterInfo[] myParams = minfo.GetParameters();
					if (myParams == null || myParams.Length <= 0) {
						continue;
					}

					string paramType = myParams[0].ParameterType.ToString();

					Assembly[] assemblyList = AppDomain.CurrentDomain.GetAssemblies();
					for (int i = assemblyList.Length - 1; i >= 0; i--) {
						try {
							Assembly assembly = assemblyList[i];
							Type[] types = assembly.GetExportedTypes();
							foreach (Type type in types) {
								if (paramType.StartsWith(type.ToString())) {
									return type;
								}
							}
						} catch {
							continue;
						}
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Fields are searched before properties by name, and the value is returned as a string. An
		/// exception is thrown when the name matches neither.
		/// </summary>
		private string GetParameterValue(Command c, string parameterName) {
			FieldInfo[] fiList = c.GetType().GetFields();
			foreach (FieldInfo fi in fiList) {
				if (fi.Name == parameterName) {
					return Convert.ToString(fi.GetValue(c));
				}
			}

			PropertyInfo[] piList = c.GetType().GetProperties();
			foreach(PropertyInfo pi in piList) {
				if (pi.Name == parameterName) {
					return Convert.ToString(pi.GetValue(c, null));
				}
			}

			throw new Exception("Couldn't evaluate the specified parameter!");
		}

		private Type GetParameterType(Command c, string parameterName) {
			FieldInfo[] fiList = c.GetType().GetFields();
			foreach (FieldInfo fi in fiList) {
				if (fi.Name == parameterName) {
					return fi.FieldType;
				}
			}

			PropertyInfo[] piList = c.GetType().GetProperties();
			foreach(PropertyInfo pi in piList) {
				if (pi.Name == parameterName) {
					return pi.PropertyType;
				}
			}

			return typeof(string);
		}
		#endregion

		#region Deleting commands from the script
		private void treeViewScript_KeyUp(object sender, System.Windows.Forms.KeyEventArgs e) {
			// Delete acts only on a selected top-level command node, and any error during removal
			// is reported on the status bar.
			if (e.KeyCode == Keys.Delete &&	treeViewScript.SelectedNode != null && treeViewScript.SelectedNode.Parent == null) {
				int cpIndex = treeViewScript.Nodes.IndexOf(this.treeViewScript.SelectedNode);
				try {
					RemoveCommand(cpIndex);
				} catch {
					statusBar1.Text = "No command to delete";
				}
			}
		}

		private void RemoveCommand(int commandIndex) {
			CommandInfo cpInfo = this.scriptBuilder.GetCommandInfo(commandIndex);

			string labelName = string.Empty;
			// When a Label is removed, tree text that pointed OnFailureJumpToLabel at it is
			// cleared; only the displayed text changes here.
			if (cpInfo.CommandName == "Label") {
				labelName = this.scriptBuilder.GetParameterValue(commandIndex, "Label");
				foreach (TreeNode s in this.treeViewScript.Nodes) {
					foreach (TreeNode p in s.Nodes) {
						if (p.Text == "OnFailureJumpToLabel = " + labelName) {
							p.Text = "OnFailureJumpToLabel = ";
						}
					}
				}
			}

			// The command is removed from the builder before the tree, at the same index.
			this.scriptBuilder.RemoveCommandAt(commandIndex);
			this.treeViewScript.Nodes.RemoveAt(commandIndex);
		}

		#endregion

		#region Script Tree-Editing Features
		private void treeViewScript_AfterSelect(object sender, System.Windows.Forms.TreeViewEventArgs e) {
			if (this.treeViewScript.SelectedNode.Parent != null) {
			}
		}

		/// <summary>
		/// Hiding the list commits its selected item, but the text box is hidden without
		/// committing, since its Return handler commits the text itself. MouseDown and BeforeSelect
		/// call this while the edited parameter is still the selected node.
		/// </summary>
		private void DisableFloatingInputs() {
			this.textInput.Visible = false;

			if (listInput.Visible) {
				if (listInput.SelectedItem != null && listInput.SelectedItem.ToString() != "") {
					this.SetSelectedParameterValue(listInput.SelectedItem.ToString());
				}
				listInput.Visible = false;
			}
		}

		private void textInput_KeyUp(object sender, System.Windows.Forms.KeyEventArgs e) {
			// Escape discards the edit, and Return hides the box and then writes its text.
			if (e.KeyCode == Keys.Escape) {
				this.DisableFloatingInputs();
			} else if (e.KeyCode == Keys.Return) {
				this.DisableFloatingInputs();
				this.SetSelectedParameterValue(textInput.Text);
			}
		}

		private void textInput_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e) {
			// Enter and Esc are marked handled so the box does not act on them as typed
			// characters; KeyUp does the work.
			if (e.KeyChar == '\r' || e.KeyChar == (char)Keys.Escape) {
				e.Handled = true;
			}
		}

		private void textInput_LostFocus(object sender, System.EventArgs e) {
			// Focus is pulled back whenever the box loses it.
			textInput.Focus();
		}

		private void listInput_KeyUp(object sender, System.Windows.Forms.KeyEventArgs e) {
			if (e.KeyCode == Keys.Escape) {
				// Escape hides the list directly rather than through DisableFloatingInputs, so its
				// selection is not committed.
				listInput.Visible = false;
			} else if (e.KeyCode == Keys.Return) {
				if (listInput.SelectedItem != null && listInput.SelectedItem.ToString() != "") {
					this.SetSelectedParameterValue(listInput.SelectedItem.ToString());
				}
				this.DisableFloatingInputs();
			}
		}

		private void listInput_LostFocus(object sender, EventArgs e) {
			// Focus is pulled back whenever the list loses it.
			listInput.Focus();
		}

		/// <summary>
		/// This throws unless a parameter node is selected. For "Speed = 5", Split gives "Speed ",
		/// and Remove drops the trailing space to give "Speed", so it depends on the " = " format
		/// that AddCommand writes.
		/// </summary>
		private void SetSelectedParameterValue(string val) {
			TreeNode tNode = this.treeViewScript.SelectedNode;
			if (tNode == null || tNode.Parent == null) {
				throw new Exception("Can only change the value of command parameters!");
			}
			string paramName = tNode.Text.Split('=')[0];
			paramName = paramName.Remove(paramName.Length - 1, 1);
			int cpIndex = this.treeViewScript.Nodes.IndexOf(tNode.Parent);
			CommandInfo info = this.scriptBuilder.GetCommandInfo(cpIndex);

			// A Label cannot take any name already in the script, its own current name included;
			// such a change is refused with a message.
			if (info.CommandName == "Label") {
				string[] labels = this.GetLabels();

				foreach (string label in labels) {
					if (label == val) {
						MessageBox.Show("A label with that name already exists!");
						return;
					}
				}
			}

			// The tree text and styling change only when the builder accepts the value.
			if (this.scriptBuilder.SetParameterValue(cpIndex, paramName, val)) {
				tNode.Text = String.Format("{0} = {1}", paramName, val);
				if (paramName == "Label") {
					this.UpdateTreeLabel(cpIndex, val);
				}

				// Toggling Peek on a GoCode switches its headline between salmon italic and
				// firebrick bold, matching AddCommand.
				if (paramName == "Peek" && info.CommandName == "GoCode") {
					TreeNode parentNode = tNode.Parent;
					if (bool.Parse(val)) {
						parentNode.ForeColor = Color.Salmon;
						parentNode.NodeFont = new Font(this.Font, FontStyle.Bold | FontStyle.Italic);
					} else {
						parentNode.ForeColor = Color.Firebrick;
						parentNode.NodeFont = new Font(this.Font, FontStyle.Bold);
					}
				}

			}
		}

		private void UpdateTreeLabel(int commandIndex, string val) {
			// An empty value leaves the headline as it is, and lookup errors are swallowed.
			if (val == null || val == "") {
				return;
			}
			try {
				CommandInfo info = scriptBuilder.GetCommandInfo(commandIndex);

				TreeNode parentNode = treeViewScript.Nodes[commandIndex];
				if (info.CommandName == "Label") {
					parentNode.Text = "Label: " + val;
				} else if (info.CommandName == "GoCode") {
					parentNode.Text = "GoCode " + val;
				}
			} catch {
			}
		}
		#endregion

		#region File Menu Handling
		private void menuItemSaveAsScript_Click(object sender, System.EventArgs e) {
			if (this.saveScriptFileDialog.ShowDialog() != DialogResult.OK) {
				return;
			}
			// The builder writes the file, and the form only puts its name in the title.
			scriptBuilder.SaveScriptAs(saveScriptFileDialog.FileName);
			this.Text = "ROCIScript Studio - " + Path.GetFileName(saveScriptFileDialog.FileName);
		}

		private void menuItemOpenScript_Click(object sender, System.EventArgs e) {
			if (this.openScriptFileDialog.ShowDialog() != DialogResult.OK) {
				return;
			}
			this.OpenScript(this.openScriptFileDialog.FileName);
		}

		// Replaces the script in the editor with the one in the given file
		private void OpenScript(string scriptFileName) {
			this.DisableFloatingInputs();
			// The tree is cleared, then every CommandInfo the builder returns is re-added through
			// AddCommand, appended in order.
			this.treeViewScript.Nodes.Clear();
			foreach (CommandInfo c in this.scriptBuilder.OpenScript(scriptFileName)) {
				this.AddCommand(c.ModuleProjectName, c.ModuleAssemblyName, c.ModuleInstanceName, c.CommandName, c);
			}
			this.Text = "ROCIScript Studio - " + Path.GetFileName(scriptFileName);
		}

		#endregion

		#region Handle Plug-ins
		private void BuildAvailablePluginsList() {
			this.menuItemPlugins.MenuItems.Clear();
			ArrayList dllList = new ArrayList();
			// Subfolders of the relative "Utilities" folder matching "ScriptStudioPlugins" are
			// searched for DLLs. Every DLL whose name contains "Plug" gets a menu item, except the
			// interface assembly.
			foreach (string dir in Directory.GetDirectories("Utilities", "ScriptStudioPlugins")) {
				if (Directory.Exists(dir)) {
					dllList.AddRange(Directory.GetFiles(dir, "*.dll"));
				}
			}
			foreach (string dll in dllList) {
				string shortname = Path.GetFileNameWithoutExtension(dll);
				if (!dll.EndsWith("IScriptStudioPlugin.dll") && shortname.IndexOf("Plug") != -1) {
					this.menuItemPlugins.MenuItems.Add(new MenuItem(shortname, new EventHandler(this.RunPlugin)));
				}
			}
		}
	
		private void RunPlugin(object sender, EventArgs e) {
			string pluginName = ((MenuItem) sender).Text;
			string fullPath = string.Format("Utilities{0}ScriptStudioPlugins{1}{2}.dll", Path.DirectorySeparatorChar, Path.DirectorySeparatorChar, pluginName); 

			string fixDir = Path.GetDirectoryName(new Uri(System.Reflection.Assembly.GetExecutingAssembly().CodeBase).LocalPath);
			// The current directory is set to the executable's folder so the relative plug-in path
			// resolves there.
			Directory.SetCurrentDirectory(fixDir);


			Assembly pluginAssembly = System.Reflection.Assembly.LoadFrom(fullPath);
			Type[] assemblyTypes = pluginAssembly.GetExportedTypes();
			// Only the first exported type that implements IScriptStudioPlugin is created, through
			// its parameterless constructor. Each click creates a new instance, which is
			// registered and wired before Run.
			foreach (Type at in assemblyTypes) {
				Type pluginInterface = at.GetInterface("IScriptStudioPlugin");
				if (pluginInterface != null) {
					IScriptStudioPlugin plugin = (IScriptStudioPlugin) Activator.CreateInstance(at, null);
					this.activePlugins.Add(plugin);
					plugin.AddCommand += new CommandDelegate(this.AddPluginCommand);
					plugin.ShuttingDown += new EventHandler(this.RemovePlugin);
					plugin.Run();
					return;
				}
			}
		}

		// A plug-in hands us a command for the end of the script. Its Module comes from its PinName, as when it is
		// dragged in, and its values go in before it is drawn: we put it in the script, set them, and take it out
		// again for AddCommand to put back and draw.
		private void AddPluginCommand(Command c) {
			// A PinName of "Arm.Grip" takes instance "Arm" and its module info from the builder; a
			// PinName without a dot uses "ROCIScript" for every name.
			string instanceName = "ROCIScript";
			ModuleAssemblyInfo a = new ModuleAssemblyInfo("ROCIScript", "ROCIScript");
			if (c.PinName.IndexOf('.') != -1) {
				instanceName = c.PinName.Split('.')[0];
				a = this.scriptBuilder.GetModuleInfo(instanceName);
			}

			CommandInfo command = new CommandInfo(a.ProjectName, a.AssemblyName, instanceName, c.PinName);
			this.scriptBuilder.InsertCommandInScript(command);
			// Values are copied from the plug-in's Command object by reflection, as strings.
			foreach (string parameterName in this.GetCommandParameters(c.GetType())) {
				this.scriptBuilder.SetParameterValue(command.Index, parameterName, this.GetParameterValue(c, parameterName));
			}
			this.scriptBuilder.TakeCommandAt(command.Index);
			this.AddCommand(a.ProjectName, a.AssemblyName, instanceName, c.PinName, command);
		}

		private delegate void RemoveScriptNodeDel(int index);

		private void RemoveScriptNode(int index) {
			this.treeViewScript.Nodes.RemoveAt(index);
		}

		/// <summary>
		/// ShuttingDown drops the plug-in from the list, so focus changes and closing stop calling
		/// it.
		/// </summary>
		private void RemovePlugin(object sender, EventArgs e) {
			try {
				this.activePlugins.Remove(sender);
			} catch {
			}
		}

		ArrayList activePlugins;

		#endregion

		#region Focus handling - maintain high-light when lost
		private void treeViewAvailableCommands_Enter(object sender, System.EventArgs e) {
			this.lastFocus = FocusState.AvailableCommands;
			// Entering the commands tree clears the selection in every active plug-in and lets
			// only this tree show its highlight.
			foreach (IScriptStudioPlugin plugin in activePlugins) {
				plugin.SelectCommand(null);
			}
			this.treeViewScript.HideSelection = true;

			this.treeViewAvailableCommands.HideSelection = false;
		}

		private void treeViewScript_Enter(object sender, System.EventArgs e) {
			this.lastFocus = FocusState.Script;
			this.treeViewAvailableCommands.HideSelection = true;

			this.treeViewScript.HideSelection = false;
		}
		#endregion

		#region Keep the floating inputs in the proper place
		private void treeViewScript_CheckItemPosition(object sender, System.EventArgs e) {
			// The visible editor's Left and Top are recomputed from the selected node in the same
			// way ShowParameterInterface computes them; its width is unchanged.
			if (textInput.Visible || listInput.Visible) {
				TreeNode n = this.treeViewScript.SelectedNode;
				Graphics g = treeViewScript.CreateGraphics();
				string st = n.Text.Split('=')[0] + "= ";
				float width = g.MeasureString(st, n.NodeFont).Width;

				Rectangle r = n.Bounds;
				int left = r.Left + (int)width;

				if (textInput.Visible) {
					textInput.Left = left;
					textInput.Top = n.Bounds.Top;
				} else if (listInput.Visible) {
					listInput.Left = left;
					listInput.Top = n.Bounds.Top;
				}

				g.Dispose();
			}
		}
		#endregion

		#region Reorder Script Elements
		// Initiate a Drag and Drop if possible
		private void treeViewScript_ItemDrag(object sender, System.Windows.Forms.ItemDragEventArgs e) {
			if (	e.Button == System.Windows.Forms.MouseButtons.Left &&
				this.treeViewScript.SelectedNode != null &&
				this.treeViewScript.SelectedNode.Parent == null) {
				// Retrieve the node at the drag point

				int cpIndex = treeViewScript.Nodes.IndexOf(this.treeViewScript.SelectedNode);

				// The command is taken out of both the builder and the tree before the drag
				// starts. DoDragDrop does not return until the drag ends, and a successful drop on
				// the script clears movingCommand.
				movingCommand = this.scriptBuilder.GetCommandInfo(cpIndex);
				this.scriptBuilder.TakeCommandAt(cpIndex);

				TreeNode dragNode = this.treeViewScript.SelectedNode;
				this.treeViewScript.Nodes.Remove(treeViewScript.SelectedNode);

				this.treeViewScript.DoDragDrop(dragNode, DragDropEffects.Copy);

				// Dropped anywhere but on the script (or let go of with Esc), the command goes back where it was
				if (movingCommand != null) {
					this.treeViewScript.Nodes.Insert(cpIndex, dragNode);
					this.scriptBuilder.InsertCommandInScript(cpIndex, movingCommand);
					movingCommand = null;
				}
			}
		}
		#endregion

		#region Form Closing
		private void FormScriptEditor_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
			// The list is walked from the end so that a plug-in removing itself through
			// ShuttingDown during Shutdown does not shift entries still to be visited. Errors are
			// ignored so every plug-in is asked.
			for (int i = activePlugins.Count - 1; i >= 0; i--) {
				IScriptStudioPlugin plugin = (IScriptStudioPlugin) activePlugins[i];
				try {
					plugin.Shutdown();
				} catch {
				}
			}
		}
		#endregion

		private void treeViewScript_BeforeSelect(object sender, TreeViewCancelEventArgs e) {
			// The editor is closed before the selection moves, so any commit goes to the parameter
			// being edited.
			this.DisableFloatingInputs();
		}

		private enum FocusState {
			None,
			AvailableCommands,
			Script
		};

		/// <summary>
		/// This is the signature Invoke uses in AddCommand to add a node on the tree's thread.
		/// </summary>
		private delegate void AddScriptNodeDel(int targetIndex, TreeNode commandNode);

		private System.Windows.Forms.MenuItem menuItemExitSeparator;
		private System.Windows.Forms.MenuItem menuItemExit;
		private void menuItemExit_Click(object sender, System.EventArgs e) {
			this.Close();
		}
	}
}
