using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Fiddler;

namespace Standard
{
    /// <summary>
    /// The view behind the Headers tabs: a title, the start line, the header tree and an Edit All
    /// link. While its owner is not read-only, a header label, the start line and Edit All edit
    /// the stored headers and set m_bDirty.
    /// </summary>
    internal class HeaderView : System.Windows.Forms.UserControl
    {
        internal Label lblTitle;
        internal LinkLabel lnkEditAll;
        internal TextBox txtHeadline;
        internal TreeView tvHeaders;
        private Panel pnlTop;
        private System.ComponentModel.Container components = null;
        private Inspector2 m_owner;

        internal bool m_bDirty;
        internal HTTPHeaders m_headers;
        internal Color colorCriticalHeader = Color.Red;

        public HeaderView(Inspector2 oOwner)
        {
            // This call is required by the Windows.Forms Designer.
            InitializeComponent();
            m_owner = oOwner;

            // The owners start read-only and change the colours only when that changes.
            tvHeaders.BackColor = CONFIG.colorDisabledEdit;
            txtHeadline.BackColor = CONFIG.colorDisabledEdit;
        }

        /// <summary>
        /// Group nodes stay bold and header nodes regular, at the new size.
        /// </summary>
        public void SetFontSize(float flSizeInPoints)
        {
            tvHeaders.Font = new Font(tvHeaders.Font.FontFamily, flSizeInPoints, FontStyle.Bold);
            txtHeadline.Font = new Font(txtHeadline.Font.FontFamily, flSizeInPoints);
            Font oRegularFont = new Font(tvHeaders.Font, FontStyle.Regular);
            foreach (TreeNode oGroup in tvHeaders.Nodes)
            {
                foreach (TreeNode oNode in oGroup.Nodes) oNode.NodeFont = oRegularFont;
            }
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
            this.pnlTop = new System.Windows.Forms.Panel();
            this.lblTitle = new System.Windows.Forms.Label();
            this.lnkEditAll = new System.Windows.Forms.LinkLabel();
            this.txtHeadline = new System.Windows.Forms.TextBox();
            this.tvHeaders = new System.Windows.Forms.TreeView();
            this.pnlTop.SuspendLayout();
            this.SuspendLayout();
            //
            // pnlTop
            //
            this.pnlTop.Controls.Add(this.lblTitle);
            this.pnlTop.Controls.Add(this.lnkEditAll);
            this.pnlTop.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnlTop.Name = "pnlTop";
            this.pnlTop.Size = new System.Drawing.Size(560, 20);
            this.pnlTop.TabIndex = 0;
            //
            // lblTitle
            //
            this.lblTitle.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblTitle.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.TabIndex = 0;
            this.lblTitle.Text = "No Data";
            this.lblTitle.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            //
            // lnkEditAll
            //
            this.lnkEditAll.AutoSize = true;
            this.lnkEditAll.Dock = System.Windows.Forms.DockStyle.Right;
            this.lnkEditAll.Enabled = false;
            this.lnkEditAll.Name = "lnkEditAll";
            this.lnkEditAll.TabIndex = 1;
            this.lnkEditAll.TabStop = true;
            this.lnkEditAll.Text = "Edit All";
            this.lnkEditAll.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.lnkEditAll.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkEditAll_LinkClicked);
            //
            // txtHeadline
            //
            this.txtHeadline.Dock = System.Windows.Forms.DockStyle.Top;
            this.txtHeadline.Name = "txtHeadline";
            this.txtHeadline.ReadOnly = true;
            this.txtHeadline.TabIndex = 1;
            this.txtHeadline.Validating += new System.ComponentModel.CancelEventHandler(this.txtHeadline_Validating);
            //
            // tvHeaders
            //
            this.tvHeaders.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tvHeaders.HideSelection = false;
            this.tvHeaders.Name = "tvHeaders";
            this.tvHeaders.TabIndex = 2;
            this.tvHeaders.BeforeLabelEdit += new System.Windows.Forms.NodeLabelEditEventHandler(this.tvHeaders_BeforeLabelEdit);
            this.tvHeaders.AfterLabelEdit += new System.Windows.Forms.NodeLabelEditEventHandler(this.tvHeaders_AfterLabelEdit);
            //
            // HeaderView
            //
            this.Controls.Add(this.tvHeaders);
            this.Controls.Add(this.txtHeadline);
            this.Controls.Add(this.pnlTop);
            this.Name = "HeaderView";
            this.Size = new System.Drawing.Size(560, 408);
            this.pnlTop.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion

        private void tvHeaders_BeforeLabelEdit(object sender, NodeLabelEditEventArgs e)
        {
            // Group nodes carry no header item and are not editable.
            e.CancelEdit = !(e.Node.Tag is HTTPHeaderItem);
        }

        /// <summary>
        /// A label "Name: Value" renames and revalues the node's header. A label without a colon
        /// is refused and the header stays as it was.
        /// </summary>
        private void tvHeaders_AfterLabelEdit(object sender, NodeLabelEditEventArgs e)
        {
            if (e.Label == null) return;
            int iColon = e.Label.IndexOf(':');
            if (iColon < 1)
            {
                e.CancelEdit = true;
                return;
            }
            HTTPHeaderItem oItem = (HTTPHeaderItem)e.Node.Tag;
            oItem.Name = e.Label.Substring(0, iColon).Trim();
            oItem.Value = e.Label.Substring(iColon + 1).Trim();
            m_bDirty = true;
        }

        /// <summary>
        /// Once the box is validated (focus leaves it, or its window closes), a start line that
        /// parses and differs from the stored one replaces method, path and version (request) or
        /// version and status (response). A line that does not parse changes nothing.
        /// </summary>
        private void txtHeadline_Validating(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (txtHeadline.ReadOnly || m_headers == null) return;
            try
            {
                HTTPRequestHeaders oRequest = m_headers as HTTPRequestHeaders;
                if (oRequest != null)
                {
                    HTTPRequestHeaders oLine = Parser.ParseRequest(txtHeadline.Text);
                    if (oLine.HTTPMethod == oRequest.HTTPMethod && oLine.RequestPath == oRequest.RequestPath && oLine.HTTPVersion == oRequest.HTTPVersion) return;
                    oRequest.HTTPMethod = oLine.HTTPMethod;
                    oRequest.RequestPath = oLine.RequestPath;
                    oRequest.HTTPVersion = oLine.HTTPVersion;
                }
                else
                {
                    HTTPResponseHeaders oResponse = (HTTPResponseHeaders)m_headers;
                    HTTPResponseHeaders oLine = Parser.ParseResponse(txtHeadline.Text);
                    if (oLine.HTTPVersion == oResponse.HTTPVersion && oLine.HTTPResponseStatus == oResponse.HTTPResponseStatus) return;
                    oResponse.HTTPVersion = oLine.HTTPVersion;
                    oResponse.HTTPResponseStatus = oLine.HTTPResponseStatus;
                }
                m_bDirty = true;
            }
            catch (InvalidDataException)
            {
            }
        }

        /// <summary>
        /// Shows every header line as text. While the owner is editable, OK replaces the headers
        /// and rebuilds the tree through the owner's headers setter.
        /// </summary>
        private void lnkEditAll_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            bool bReadOnly = ((IBaseInspector2)m_owner).bReadOnly;
            using (Form oForm = new Form())
            {
                TextBox txtAll = new TextBox { Multiline = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill, Font = txtHeadline.Font, ReadOnly = bReadOnly };
                txtAll.Text = string.Join("\r\n", m_headers.Select(h => h.Name + ": " + h.Value));
                Button btnOK = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
                oForm.Controls.Add(txtAll);
                oForm.Controls.Add(btnOK);
                oForm.Text = lblTitle.Text;
                oForm.Size = new Size(600, 400);
                if (oForm.ShowDialog(this) != DialogResult.OK || bReadOnly) return;

                string sHeaders = txtHeadline.Text + "\r\n" + txtAll.Text;
                try
                {
                    if (m_owner is IRequestInspector2)
                    {
                        ((IRequestInspector2)m_owner).headers = Parser.ParseRequest(sHeaders);
                    }
                    else
                    {
                        ((IResponseInspector2)m_owner).headers = Parser.ParseResponse(sHeaders);
                    }
                }
                catch (InvalidDataException eX)
                {
                    MessageBox.Show(eX.Message, "Unable to parse headers");
                    return;
                }
                m_bDirty = true;
            }
        }
    }
}
