using System;
using System.Windows.Forms;

namespace ROCIScriptStudio
{
	// The script tree. Its items move when it scrolls, and whatever floats over one of them (the parameter editor)
	// has to follow, so we tell anyone who cares through CheckItemPosition whenever the items have moved.
	public class MyTree:TreeView
	{
		public event EventHandler CheckItemPosition;

		private int lastTop;
		private int lastLeft;

		// Selecting the item that is already selected changes nothing, so it raises no BeforeSelect (as on Windows,
		// where Mono would raise it again when the mouse button comes up, and so hide the floating editor)
		protected override void OnBeforeSelect(TreeViewCancelEventArgs e)
		{
			if (e.Node != SelectedNode)
				base.OnBeforeSelect(e);
		}

		// Whatever the message was (a scroll bar, the mouse wheel, a key), we look at where the first item is now
		protected override void WndProc(ref Message m)
		{
			base.WndProc(ref m);
			if ((!IsHandleCreated) || (Nodes.Count == 0))
				return;

			System.Drawing.Rectangle r = Nodes[0].Bounds;
			if ((r.Top != lastTop) || (r.Left != lastLeft))
			{
				lastTop = r.Top;
				lastLeft = r.Left;
				if (CheckItemPosition != null)
					CheckItemPosition(this, EventArgs.Empty);
			}
		}
	}
}
