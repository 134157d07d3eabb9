using System.Windows.Forms;

namespace Standard
{
    /// <summary>
    /// A TreeView that shows no tooltips for its nodes.
    /// </summary>
    internal class NoToolTipTreeView : TreeView
    {
        private const int TVS_NOTOOLTIPS = 0x80;

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.Style |= TVS_NOTOOLTIPS;
                return cp;
            }
        }
    }
}
