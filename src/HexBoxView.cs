/*
 * Hosts a hex box for a HexView tab, with a context menu holding a Show Headers toggle and a
 * status strip label. The number of bytes per row is recomputed from the font and the width each
 * time the box resizes or SetFontSize swaps its font. The label follows the box's insert mode only
 * while the box is editable.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Be.Windows.Forms;
using Fiddler;

namespace Standard
{
    /// <summary>
    /// The view behind the HexView tabs: the hex box, its Show Headers menu item, and a status
    /// strip that tells Readonly, Insert or Overwrite.
    /// </summary>
    internal class HexBoxView : System.Windows.Forms.UserControl
    {
        internal HexBox hexViewer;
        internal ToolStripMenuItem tsmiShowHeaders;
        internal ToolStripStatusLabel sbpInsertMode;
        private ContextMenuStrip mnuHexBox;
        private StatusStrip ssHexBox;
        private System.ComponentModel.IContainer components = null;
        private Inspector2 m_owner;

        public HexBoxView(Inspector2 oOwner)
        {
            // This call is required by the Windows.Forms Designer.
            InitializeComponent();
            m_owner = oOwner;

            // The designer font is 8.25 points, and a new Font is made only when the configured
            // size differs from it.
            if (CONFIG.flFontSize != hexViewer.Font.Size)
            {
                hexViewer.Font = new Font(hexViewer.Font.FontFamily, CONFIG.flFontSize);
            }
        }

        public void SetFontSize(float flSizeInPoints)
        {
            hexViewer.Font = new Font(hexViewer.Font.FontFamily, flSizeInPoints);
            // A new font changes the character width, so the row length has to be measured again.
            UpdateBytesPerLine();
        }

        /// <summary>
        /// Fits as many bytes on a line as the width holds: each byte takes four characters (hex
        /// and text), after the ten-character offset column and a separator.
        /// </summary>
        public void UpdateBytesPerLine()
        {
            int iCharWidth = TextRenderer.MeasureText("0", hexViewer.Font, Size.Empty, TextFormatFlags.NoPadding).Width;
            int iWidth = hexViewer.ClientSize.Width - SystemInformation.VerticalScrollBarWidth;
            // Integer division floors each step. For example, a 560-pixel box with a 17-pixel
            // scroll bar and 7-pixel digits gives 543 / 7 = 77 characters and (77 - 11) / 4 = 16
            // bytes per line; Max keeps at least one byte when the box is very narrow.
            hexViewer.BytesPerLine = Math.Max(1, (iWidth / iCharWidth - 11) / 4);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.hexViewer = new Be.Windows.Forms.HexBox();
            this.mnuHexBox = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.tsmiShowHeaders = new System.Windows.Forms.ToolStripMenuItem();
            this.ssHexBox = new System.Windows.Forms.StatusStrip();
            this.sbpInsertMode = new System.Windows.Forms.ToolStripStatusLabel();
            this.mnuHexBox.SuspendLayout();
            this.ssHexBox.SuspendLayout();
            this.SuspendLayout();
            //
            // hexViewer
            //
            this.hexViewer.ContextMenuStrip = this.mnuHexBox;
            this.hexViewer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.hexViewer.Font = new System.Drawing.Font(System.Drawing.FontFamily.GenericMonospace, 8.25F);
            this.hexViewer.Name = "hexViewer";
            this.hexViewer.Size = new System.Drawing.Size(560, 386);
            this.hexViewer.TabIndex = 0;
            this.hexViewer.InsertActiveChanged += new System.EventHandler(this.hexViewer_InsertActiveChanged);
            this.hexViewer.Resize += new System.EventHandler(this.hexViewer_Resize);
            //
            // mnuHexBox
            //
            this.mnuHexBox.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsmiShowHeaders});
            this.mnuHexBox.Name = "mnuHexBox";
            //
            // tsmiShowHeaders
            //
            this.tsmiShowHeaders.CheckOnClick = true;
            this.tsmiShowHeaders.Name = "tsmiShowHeaders";
            this.tsmiShowHeaders.Text = "Show Headers";
            //
            // ssHexBox
            //
            this.ssHexBox.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.sbpInsertMode});
            this.ssHexBox.Name = "ssHexBox";
            this.ssHexBox.TabIndex = 1;
            //
            // sbpInsertMode
            //
            this.sbpInsertMode.Name = "sbpInsertMode";
            this.sbpInsertMode.Text = "Overwrite";
            //
            // HexBoxView
            //
            this.Controls.Add(this.hexViewer);
            this.Controls.Add(this.ssHexBox);
            this.Name = "HexBoxView";
            this.Size = new System.Drawing.Size(560, 408);
            this.mnuHexBox.ResumeLayout(false);
            this.ssHexBox.ResumeLayout(false);
            this.ssHexBox.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion

        private void hexViewer_InsertActiveChanged(object sender, EventArgs e)
        {
            // While read-only the label keeps saying Readonly.
            if (!hexViewer.ReadOnly)
            {
                sbpInsertMode.Text = hexViewer.InsertActive ? "Insert" : "Overwrite";
            }
        }

        private void hexViewer_Resize(object sender, EventArgs e)
        {
            UpdateBytesPerLine();
        }
    }
}
