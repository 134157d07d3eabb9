using System.Windows.Forms;
using Fiddler;

namespace Standard
{
    /// <summary>
    /// Tree node text helpers shared by the tree views.
    /// </summary>
    internal static class CommonMethods
    {
        /// <summary>
        /// Shows at most 259 characters of the text on the node and keeps the whole text in its
        /// Tag.
        /// </summary>
        internal static void SetTreeNodeLimitedText(TreeNode oNode, string sText)
        {
            oNode.Text = Utilities.EllipsizeIfNeeded(sText, 259);
            oNode.Tag = sText;
        }

        /// <summary>
        /// The whole text of the node, for Copy and TextWizard.
        /// </summary>
        internal static string GetTreeNodeFullText(TreeNode oNode)
        {
            return (oNode.Tag as string) ?? oNode.Text;
        }
    }
}
