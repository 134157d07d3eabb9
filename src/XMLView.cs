/*
 * A user control renders an XmlDocument as a tree, with a footer of expand and collapse buttons
 * and an error label. SetXML clears the tree and labels the root with the document element's name
 * and attributes. It then lets the recursive AddNode build the rest while counting nodes, and that
 * count decides whether the whole tree or only the root is expanded. Ctrl+C and the context menu
 * copy the selected node's text or send it to TextWizard, Space or Insert toggles a yellow
 * highlight, and ShowError writes to the footer label.
 */
using System;
using System.Drawing;
using System.Runtime;
using System.Runtime.InteropServices.ComTypes;
using System.Security;
using System.Security.Permissions;
using System.Windows.Forms;

using System.Xml;

namespace Standard
{
public class XMLView : System.Windows.Forms.UserControl
{
	/// <summary>
	/// Internal so that the inspectors can change its font directly.
	/// </summary>
	internal NoToolTipTreeView tvXML;
	private System.Windows.Forms.Panel pnlFooter;
	private System.Windows.Forms.TextBox txtSearch;
	private System.Windows.Forms.Button btnCollapseAll;
	private System.Windows.Forms.Button btnExpandAll;
    private System.Windows.Forms.ContextMenuStrip mnuXMLTree;
    private System.Windows.Forms.ToolStripMenuItem tsmiCopyNode;
    private System.Windows.Forms.ToolStripMenuItem tsmiSendNodeToTextWizard;
    private System.Windows.Forms.Label lblError;
	/// <summary> 
	/// Required designer variable.
	/// </summary>
	private System.ComponentModel.IContainer components;

	public XMLView()
	{
		// This call is required by the Windows.Forms Designer.
		InitializeComponent();
        
		// Replaces the designer's AliceBlue background with the configured color, which
		// ToggleNodeHighlight later restores when it removes a highlight.
		tvXML.BackColor = Fiddler.CONFIG.colorDisabledEdit;

		Fiddler.Utilities.SetCueText(txtSearch, "Search...");

		if (Fiddler.CONFIG.flFontSize != tvXML.Font.Size)
		{
			tvXML.Font = new Font(tvXML.Font.FontFamily, Fiddler.CONFIG.flFontSize);
		}
	}

	/// <summary>
	/// Must be paired with EndUpdate; Clear, SetXML and both footer buttons do so.
	/// </summary>
	public void BeginUpdate()
	{
		tvXML.BeginUpdate();
		tvXML.SuspendLayout();
	}
	public void EndUpdate()
	{
		tvXML.EndUpdate();
		tvXML.ResumeLayout();
	}
	public void Clear()
	{
		BeginUpdate();
		tvXML.Nodes.Clear();
		EndUpdate();
        // Clearing also blanks any error left over from an earlier failed load.
        ShowError(String.Empty);
	}

	/// <summary>
	/// Adds one tree node for each XML child, labelled with the child's name and any attributes,
	/// then recurses into it. A node with no children instead has its own label replaced by its
	/// trimmed OuterXml. For &lt;a x="1"&gt;&lt;b&gt;hi&lt;/b&gt;&lt;c/&gt;&lt;/a&gt;, b's text
	/// child shows "hi", and c shows "&lt;c /&gt;" rather than its name. iNodeCount counts every
	/// node added below the root.
	/// </summary>
	private void AddNode(XmlNode inXmlNode, TreeNode inTreeNode, ref uint iNodeCount)
	{
		if (inXmlNode.HasChildNodes) 
		{
			int nodeCount = inXmlNode.ChildNodes.Count;
			for (int i = 0; i < nodeCount; i++)
			{
				XmlNode xNode = inXmlNode.ChildNodes[i];
                string sNodeText = xNode.Name;
                if ((xNode.Attributes != null) && (xNode.Attributes.Count > 0))
                {
                    sNodeText += " [";
                    foreach (XmlAttribute x in xNode.Attributes)
                    {
                        sNodeText += " " + x.Name + "=" + x.Value;
                    }
                    sNodeText += " ]";
                }

                TreeNode newNode = new TreeNode();
                CommonMethods.SetTreeNodeLimitedText(newNode, sNodeText);
				inTreeNode.Nodes.Add(newNode);
				iNodeCount++;
                AddNode(xNode, newNode, ref iNodeCount);
			}
		} 
		else 
		{
            CommonMethods.SetTreeNodeLimitedText(inTreeNode, inXmlNode.OuterXml.Trim());
		}
	}

	public void SetXML(XmlDocument dom) 
	{
		// Create a root node
		TreeNode tNode = new TreeNode();
        uint iNodeCount = 0; 
		try	
		{
			// Removes the previous tree and error before building, so an exception during the
			// build leaves no stale nodes behind.
			Clear();

            string sRootName = dom.DocumentElement.Name;

            // Some XML elements have attributes too...
            if ((dom.DocumentElement.Attributes != null) && (dom.DocumentElement.Attributes.Count > 0))
            {
                sRootName += " [";
                foreach (XmlAttribute x in dom.DocumentElement.Attributes)
                {
                    sRootName += " " + x.Name + "=" + x.Value;
                }
                sRootName += " ]";
            }

            tNode.Text = sRootName;
            AddNode(dom.DocumentElement, tNode, ref iNodeCount);
		} 
		catch (Exception ) {} 

		// Build failures are swallowed above, and whatever tNode holds at that point, even a bare
		// root, is still added here.
		try
		{
			BeginUpdate();
			tvXML.Nodes.Add(tNode);
            // With up to 1999 descendants the whole tree is expanded, and from 2000 on only the
            // root opens; for example, 1500 nodes expand fully while 2500 show just the top level.
            if (iNodeCount < 2000)        {		        tvXML.Nodes[0].ExpandAll();		    }		    else       {		        tvXML.Nodes[0].Expand();           }			        tvXML.Nodes[0].EnsureVisible();
		}
		finally
		{
			EndUpdate();
		}
	}

	/// <summary> 
	/// Clean up any resources being used.
	/// </summary>
	protected override void Dispose( bool disposing )
	{
		if( disposing )
		{
			if( components != null )
				components.Dispose();
		}
		base.Dispose( disposing );
	}

	#region Component Designer generated code
	/// <summary> 
	/// Required method for Designer support - do not modify 
	/// the contents of this method with the code editor.
	/// </summary>
	private void InitializeComponent()
	{
        this.components = new System.ComponentModel.Container();
        this.mnuXMLTree = new System.Windows.Forms.ContextMenuStrip(this.components);
        this.tsmiCopyNode = new System.Windows.Forms.ToolStripMenuItem();
        this.tsmiSendNodeToTextWizard = new System.Windows.Forms.ToolStripMenuItem();
        this.pnlFooter = new System.Windows.Forms.Panel();
        this.lblError = new System.Windows.Forms.Label();
        this.txtSearch = new System.Windows.Forms.TextBox();
        this.btnCollapseAll = new System.Windows.Forms.Button();
        this.btnExpandAll = new System.Windows.Forms.Button();
        this.tvXML = new NoToolTipTreeView();
        this.mnuXMLTree.SuspendLayout();
        this.pnlFooter.SuspendLayout();
        this.SuspendLayout();
        // 
        // mnuXMLTree
        // 
        this.mnuXMLTree.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsmiCopyNode,
            this.tsmiSendNodeToTextWizard});
        this.mnuXMLTree.Name = "contextMenuStrip1";
        this.mnuXMLTree.Size = new System.Drawing.Size(185, 48);
        this.mnuXMLTree.Opening += new System.ComponentModel.CancelEventHandler(this.mnuXMLTree_Opening);
        // 
        // tsmiCopyNode
        // 
        this.tsmiCopyNode.Name = "tsmiCopyNode";
        this.tsmiCopyNode.Size = new System.Drawing.Size(184, 22);
        this.tsmiCopyNode.Text = "&Copy";
        this.tsmiCopyNode.Click += new System.EventHandler(this.tsmiCopyNode_Click);
        // 
        // tsmiSendNodeToTextWizard
        // 
        this.tsmiSendNodeToTextWizard.Name = "tsmiSendNodeToTextWizard";
        this.tsmiSendNodeToTextWizard.Size = new System.Drawing.Size(184, 22);
        this.tsmiSendNodeToTextWizard.Text = "S&end to TextWizard...";
        this.tsmiSendNodeToTextWizard.Click += new System.EventHandler(this.tsmiSendNodeToTextWizard_Click);
        // 
        // pnlFooter
        // 
        this.pnlFooter.Controls.Add(this.lblError);
        this.pnlFooter.Controls.Add(this.txtSearch);
        this.pnlFooter.Controls.Add(this.btnCollapseAll);
        this.pnlFooter.Controls.Add(this.btnExpandAll);
        this.pnlFooter.Dock = System.Windows.Forms.DockStyle.Bottom;
        this.pnlFooter.Location = new System.Drawing.Point(0, 272);
        this.pnlFooter.Name = "pnlFooter";
        this.pnlFooter.Size = new System.Drawing.Size(489, 25);
        this.pnlFooter.TabIndex = 1;
        // 
        // lblError
        // 
        this.lblError.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
        this.lblError.AutoSize = true;
        this.lblError.Location = new System.Drawing.Point(162, 7);
        this.lblError.Name = "lblError";
        this.lblError.Size = new System.Drawing.Size(0, 13);
        this.lblError.TabIndex = 3;
        // 
        // txtSearch
        // 
        this.txtSearch.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                    | System.Windows.Forms.AnchorStyles.Right)));
        this.txtSearch.Location = new System.Drawing.Point(162, 2);
        this.txtSearch.Name = "txtSearch";
        this.txtSearch.Size = new System.Drawing.Size(324, 21);
        this.txtSearch.TabIndex = 2;
        this.txtSearch.Visible = false;
        // 
        // btnCollapseAll
        // 
        this.btnCollapseAll.Location = new System.Drawing.Point(81, 2);
        this.btnCollapseAll.Name = "btnCollapseAll";
        this.btnCollapseAll.Size = new System.Drawing.Size(75, 23);
        this.btnCollapseAll.TabIndex = 1;
        this.btnCollapseAll.Text = "Collapse";
        this.btnCollapseAll.UseVisualStyleBackColor = true;
        this.btnCollapseAll.Click += new System.EventHandler(this.btnCollapseAll_Click);
        // 
        // btnExpandAll
        // 
        this.btnExpandAll.Location = new System.Drawing.Point(0, 2);
        this.btnExpandAll.Name = "btnExpandAll";
        this.btnExpandAll.Size = new System.Drawing.Size(75, 23);
        this.btnExpandAll.TabIndex = 0;
        this.btnExpandAll.Text = "Expand All";
        this.btnExpandAll.UseVisualStyleBackColor = true;
        this.btnExpandAll.Click += new System.EventHandler(this.btnExpandAll_Click);
        // 
        // tvXML
        // 
        this.tvXML.BackColor = System.Drawing.Color.AliceBlue;
        this.tvXML.ContextMenuStrip = this.mnuXMLTree;
        this.tvXML.Dock = System.Windows.Forms.DockStyle.Fill;
        this.tvXML.Font = new System.Drawing.Font("Tahoma", 8.25F);
        this.tvXML.Location = new System.Drawing.Point(0, 0);
        this.tvXML.Name = "tvXML";
        this.tvXML.Size = new System.Drawing.Size(489, 272);
        this.tvXML.TabIndex = 0;
        this.tvXML.KeyDown += new System.Windows.Forms.KeyEventHandler(this.tvXML_KeyDown);
        // 
        // XMLView
        // 
        this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.Controls.Add(this.tvXML);
        this.Controls.Add(this.pnlFooter);
        this.Font = new System.Drawing.Font("Tahoma", 8.25F);
        this.Name = "XMLView";
        this.Size = new System.Drawing.Size(489, 297);
        this.mnuXMLTree.ResumeLayout(false);
        this.pnlFooter.ResumeLayout(false);
        this.pnlFooter.PerformLayout();
        this.ResumeLayout(false);

    }
	#endregion

	private static void _CopyNodeText(TreeNode oTN)
	{
        // Copies the result of GetTreeNodeFullText for the node rather than reading the node's
        // Text property.
        Fiddler.Utilities.CopyToClipboard(CommonMethods.GetTreeNodeFullText(oTN));
	}

	/// <summary>
	/// Looks for CTRL+C requests
	/// </summary>
	private void tvXML_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
	{
		// Marking the key handled and suppressed keeps it from also reaching the tree's own key
		// handling.
		if ((e.KeyData == (Keys.Control | Keys.C)) && (null != tvXML.SelectedNode))
		{
			_CopyNodeText(tvXML.SelectedNode);
			e.Handled=e.SuppressKeyPress=true;
			return;
        }

        if ((Keys.Space == e.KeyData)||(Keys.Insert == e.KeyData))
        {
            ToggleNodeHighlight();
            e.Handled = e.SuppressKeyPress = true;
            return;
        }
	}

    /// <summary>
    /// Toggles highlighting (yellow backcolor) for the selected node.
    /// </summary>
    private void ToggleNodeHighlight()
    {
        if (null == tvXML.SelectedNode) return;
        if (tvXML.SelectedNode.BackColor != Color.Yellow)
        {
            tvXML.SelectedNode.BackColor = Color.Yellow;
        }
        else
        {
            // Removing a highlight restores the tree's background, not any color the node had
            // before.
            tvXML.SelectedNode.BackColor = tvXML.BackColor;
        }
    }

	/// <summary>
	/// Copies the specified node's text to the clipboard
	/// </summary>
	private void tsmiCopyNode_Click(object sender, System.EventArgs e)
	{
		if (null != tvXML.SelectedNode)
		{
			_CopyNodeText(tvXML.SelectedNode);
		}
	}

	private void btnExpandAll_Click(object sender, System.EventArgs e)
	{
		BeginUpdate();
		tvXML.ExpandAll();
		if (null != tvXML.SelectedNode)
		{
			tvXML.SelectedNode.EnsureVisible();
		}
		else
		{
			if (tvXML.Nodes.Count>0)
				tvXML.Nodes[0].EnsureVisible();
		}
		EndUpdate();
	}

	private void btnCollapseAll_Click(object sender, System.EventArgs e)
	{
		BeginUpdate();
		tvXML.CollapseAll();
		// After collapsing, a single root is reopened so that its direct children stay visible.
		if (1 == tvXML.Nodes.Count)
		{
			tvXML.Nodes[0].Expand();
		}
		EndUpdate();
	}

	private void tsmiSendNodeToTextWizard_Click(object sender, System.EventArgs e)
	{
		if (tvXML.SelectedNode!=null)
		{
			Fiddler.FiddlerApplication.UI.actShowTextWizard(CommonMethods.GetTreeNodeFullText(tvXML.SelectedNode));
		}
	}

	private void mnuXMLTree_Opening(object sender, System.ComponentModel.CancelEventArgs e)
	{
		// Selects the node under the mouse so the menu items act on the right-clicked node and not
		// on an earlier selection; both items are disabled when no node is selected.
		Point p = tvXML.PointToClient(Cursor.Position);
		TreeNode oTN = tvXML.GetNodeAt(p);
		if (null != oTN)
		{
			tvXML.SelectedNode = oTN;
		}
		tsmiCopyNode.Enabled = tsmiSendNodeToTextWizard.Enabled = (null != tvXML.SelectedNode);
	}

    internal void ShowError(string sError)
    {
        lblError.Text = sError;
    }
}
}
