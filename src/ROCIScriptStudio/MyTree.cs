using System;
using System.Windows.Forms;

namespace ROCIScriptStudio
{
	// The script tree. Its items move when it scrolls, and whatever floats over one of them (the parameter editor)
	// has to follow, so we tell anyone who cares through CheckItemPosition whenever the items have moved.
	public class MyTree:TreeView
	{
		public event EventHandler CheckItemPosition;

		/// <summary>
		/// Both start at 0, so no CheckItemPosition goes out until the first item is seen somewhere
		/// other than the top-left corner.
		/// </summary>
		private int lastTop;
		private int lastLeft;
		private bool dragging;		// While an item is dragged, the mouse belongs to the drag

		// Selecting the item that is already selected changes nothing, so it raises no BeforeSelect (as on Windows,
		// where Mono would raise it again when the mouse button comes up, and so hide the floating editor)
		protected override void OnBeforeSelect(TreeViewCancelEventArgs e)
		{
			if (e.Node != SelectedNode)
				base.OnBeforeSelect(e);
		}

		// Mono's tree follows the mouse after a press, to select the item pressed on when the button comes up. A drag
		// takes that release, and ours take the pressed item out of the tree, so while an item is dragged we leave the
		// tree's own following out, and afterwards the dragged item, wherever it is now, is the selected one.
		protected override void OnItemDrag(ItemDragEventArgs e)
		{
			dragging = true;
			base.OnItemDrag(e);
			// Cleared once the ItemDrag handlers have returned, so mouse moves after that reach
			// the tree again.
			dragging = false;
			TreeNode item = (TreeNode)e.Item;
			// When the drop took the item out of this tree, TopNode is selected instead, which is
			// null when the tree is empty.
			SelectedNode = (item.TreeView == this) ? item : TopNode;
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			if (!dragging)
				base.OnMouseMove(e);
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
