/*
 * Shows a caption and a text box filled with the current name and fully selected, so typing
 * replaces it. OK trims the text into NewName. An empty or all-space result brings up a message
 * and keeps the dialog open. Cancel returns Cancel.
 */
using System;
using System.Windows.Forms;

namespace TorsaLio
{
	/// <summary>
	/// Asks for a new name in place of the current one; NewName holds the trimmed text on OK.
	/// NewFolderDialog is this dialog with an empty name.
	/// </summary>
	public class RenameDialog : System.Windows.Forms.Form
	{
		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.MenuItem mnuOK;
		private System.Windows.Forms.MenuItem mnuCancel;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TextBox txtName;

		public string NewName = String.Empty;

		public RenameDialog(string caption, string name)
		{
			InitializeComponent();
			label1.Text = caption;
			txtName.Text = name;
			txtName.SelectAll();
		}

		private void InitializeComponent()
		{
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.mnuOK = new System.Windows.Forms.MenuItem();
			this.mnuCancel = new System.Windows.Forms.MenuItem();
			this.label1 = new System.Windows.Forms.Label();
			this.txtName = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
			this.mainMenu1.MenuItems.Add(this.mnuOK);
			this.mainMenu1.MenuItems.Add(this.mnuCancel);
			this.mnuOK.Text = "OK";
			this.mnuOK.Click += new System.EventHandler(this.mnuOK_Click);
			this.mnuCancel.Text = "Cancel";
			this.mnuCancel.Click += new System.EventHandler(this.mnuCancel_Click);
			this.label1.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Bold);
			this.label1.ForeColor = System.Drawing.Color.Navy;
			this.label1.Location = new System.Drawing.Point(10, 5);
			this.label1.Size = new System.Drawing.Size(220, 14);
			this.txtName.Location = new System.Drawing.Point(10, 27);
			this.txtName.Size = new System.Drawing.Size(220, 21);
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.ClientSize = new System.Drawing.Size(240, 268);
			this.Controls.Add(this.txtName);
			this.Controls.Add(this.label1);
			this.Menu = this.mainMenu1;
			this.Text = App.Name;
			this.ResumeLayout(false);
		}

		private void mnuOK_Click(object sender, EventArgs e)
		{
			// NewName is assigned before the check, so after a refused OK it holds an empty
			// string.
			NewName = txtName.Text.Trim();
			if (NewName == String.Empty)
			{
				MessageBox.Show("Please enter a name.", App.Name);
				txtName.Focus();
				return;
			}
			this.DialogResult = DialogResult.OK;
		}

		private void mnuCancel_Click(object sender, EventArgs e)
		{
			this.DialogResult = DialogResult.Cancel;
		}
	}
}
