/*
 * Hosts the read-only rich text box that the analyzers write their reports into. It applies the
 * shared colour and font settings and opens clicked links through Utilities.
 */
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using Fiddler;

namespace Standard
{
	internal class AnalyzerViewer : System.Windows.Forms.UserControl
	{
		public RichTextBox txtAnalysis;
		private System.ComponentModel.Container components = null;
    private Inspector2 m_owner;

		public AnalyzerViewer(Inspector2 o)
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
      m_owner = o;

      // Overrides the designer's LightGray background after InitializeComponent, so the configured
      // colour wins.
      txtAnalysis.BackColor = CONFIG.colorDisabledEdit; 

      float size = CONFIG.flFontSize; 
      // Replaces the font only when the configured size differs from the designer's 8.25 pt,
      // keeping the font family.
      if (size!= txtAnalysis.Font.Size)
      {
        txtAnalysis.Font = new Font(txtAnalysis.Font.FontFamily, size);
      }
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// The component container is released only on explicit disposal, not from a finalizer.
			if (disposing)
			{
				if (components != null)
				{
					components.Dispose();
				}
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
            this.txtAnalysis = new RichTextBox();
            this.SuspendLayout();
            // 
            // txtAnalysis
            // 
            this.txtAnalysis.BackColor = Color.LightGray;
            this.txtAnalysis.Dock = System.Windows.Forms.DockStyle.Fill;
            this.txtAnalysis.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtAnalysis.HideSelection = false;
            this.txtAnalysis.Location = new System.Drawing.Point(0, 0);
            this.txtAnalysis.Name = "txtAnalysis";
            this.txtAnalysis.ReadOnly = true;
            this.txtAnalysis.Size = new System.Drawing.Size(560, 408);
            this.txtAnalysis.TabIndex = 2;
            this.txtAnalysis.Text = "";
            this.txtAnalysis.LinkClicked += new System.Windows.Forms.LinkClickedEventHandler(this.txtAnalysis_LinkClicked);
            // 
            // AnalyzerViewer
            // 
            this.Controls.Add(this.txtAnalysis);
            this.Name = "AnalyzerViewer";
            this.Size = new System.Drawing.Size(560, 408);
            this.ResumeLayout(false);

		}
		#endregion

    /// <summary>
    /// Fires for URLs the rich text box detects in the report text, such as the reference links the
    /// caching report appends.
    /// </summary>
    private void txtAnalysis_LinkClicked(object sender, System.Windows.Forms.LinkClickedEventArgs e)
    {
      Utilities.LaunchHyperlink(e.LinkText);
    }
	}
}
