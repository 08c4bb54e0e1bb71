/*
 * Shows the product name, version and registration id, read from App when the form is built. Close
 * sets DialogResult to OK.
 */
using System;
using System.Windows.Forms;

namespace TorsaLio
{
	/// <summary>
	/// Shows the product name, its version and the registration id (App.EvromexID).
	/// </summary>
	public class About : System.Windows.Forms.Form
	{
		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.MenuItem mnuClose;
		private System.Windows.Forms.Label lblName;
		private System.Windows.Forms.Label lblVersion;
		private System.Windows.Forms.Label lblId;

		public About()
		{
			InitializeComponent();
			lblName.Text = App.ProdName;
			lblVersion.Text = "Version " + App.ProdVersion;
			lblId.Text = "Registration ID: " + App.EvromexID;
		}

		private void InitializeComponent()
		{
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.mnuClose = new System.Windows.Forms.MenuItem();
			this.lblName = new System.Windows.Forms.Label();
			this.lblVersion = new System.Windows.Forms.Label();
			this.lblId = new System.Windows.Forms.Label();
			this.SuspendLayout();
			this.mainMenu1.MenuItems.Add(this.mnuClose);
			this.mnuClose.Text = "Close";
			this.mnuClose.Click += new System.EventHandler(this.mnuClose_Click);
			this.lblName.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Bold);
			this.lblName.ForeColor = System.Drawing.Color.Navy;
			this.lblName.Location = new System.Drawing.Point(10, 10);
			this.lblName.Size = new System.Drawing.Size(220, 14);
			this.lblVersion.Location = new System.Drawing.Point(10, 30);
			this.lblVersion.Size = new System.Drawing.Size(220, 14);
			this.lblId.Location = new System.Drawing.Point(10, 50);
			this.lblId.Size = new System.Drawing.Size(220, 14);
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.ClientSize = new System.Drawing.Size(240, 268);
			this.Controls.Add(this.lblId);
			this.Controls.Add(this.lblVersion);
			this.Controls.Add(this.lblName);
			this.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.Menu = this.mainMenu1;
			this.Text = App.Name;
			this.ResumeLayout(false);
		}

		private void mnuClose_Click(object sender, EventArgs e)
		{
			// Setting DialogResult closes a form opened with ShowDialog and hands OK back to the
			// caller.
			this.DialogResult = DialogResult.OK;
		}
	}
}
