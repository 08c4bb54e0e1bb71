// Stand-in for cutil.TreeView: a TreeView that raises NodeClick for a tap on a node, before the tap
// changes the selection, so a handler can tell a tap on the selected node from a first tap.
using System.Windows.Forms;

namespace System.Windows.Forms
{
    public delegate void TreeNodeClickEventHandler(object sender, TreeNodeClickEventArgs e);

    public class TreeNodeClickEventArgs : EventArgs
    {
        private readonly TreeNode node;

        public TreeNodeClickEventArgs(TreeNode node)
        {
            this.node = node;
        }

        public TreeNode Node
        {
            get { return node; }
        }
    }
}

namespace cutil
{
    public class TreeView : System.Windows.Forms.TreeView
    {
        public event TreeNodeClickEventHandler NodeClick;

        protected override void OnMouseDown(MouseEventArgs e)
        {
            TreeNode node = GetNodeAt(e.X, e.Y);
            if (node != null && NodeClick != null)
            {
                NodeClick(this, new TreeNodeClickEventArgs(node));
            }
            base.OnMouseDown(e);
        }
    }
}
