/*
 * Shows fixed help text in a read-only, multiline text box with a vertical scroll bar that fills
 * the form. The text is built once in the constructor from a list of lines, with App.Name in the
 * title line. Close returns OK.
 */
using System;
using System.Windows.Forms;

namespace TorsaLio
{
	/// <summary>
	/// The program's help: what each menu and toolbar item does.
	/// </summary>
	public class HelpTopics : System.Windows.Forms.Form
	{
		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.MenuItem mnuClose;
		private System.Windows.Forms.TextBox txtHelp;

		public HelpTopics()
		{
			InitializeComponent();
			// The lines are joined with CR LF because a multiline TextBox breaks lines only on
			// that pair. The empty strings give blank lines between the title and the Toolbar,
			// Menu and Reading sections.
			txtHelp.Text = String.Join("\r\n", new string[] {
				App.Name + " Help",
				"",
				"Toolbar",
				"Rename: renames the selected feed or folder.",
				"Delete: deletes the selected feed or folder with its feeds and items.",
				"Move to Folder: moves the selected feed into another folder or under Feeds.",
				"New Folder: adds a folder under Feeds.",
				"Refresh Feeds: starts the refresh program, which downloads the checked feeds.",
				"",
				"Menu",
				"Add Feeds: adds feeds from the recommended list, from a feed URL, or from an OPML subscription list.",
				"Settings: ticker speed and feeds, refresh schedule, countries, and the database.",
				"Help > Help Topics: this page.",
				"Help > User Support, Feedback: the support and feedback pages.",
				"Help > Activate Product: activates the product with your product key.",
				"Help > Check for Updates: looks for a newer version and installs it.",
				"Help > About: the product name, version and your registration id.",
				"",
				"Reading",
				"Tap a selected feed or Promotions to list its items; tap an item, or select it and tap Read, to open it. Close returns to the feed tree.",
				"Tap the picture below the tree to open its page."
			});
		}

		private void InitializeComponent()
		{
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.mnuClose = new System.Windows.Forms.MenuItem();
			this.txtHelp = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
			this.mainMenu1.MenuItems.Add(this.mnuClose);
			this.mnuClose.Text = "Close";
			this.mnuClose.Click += new System.EventHandler(this.mnuClose_Click);
			this.txtHelp.Dock = System.Windows.Forms.DockStyle.Fill;
			this.txtHelp.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.txtHelp.Multiline = true;
			this.txtHelp.ReadOnly = true;
			this.txtHelp.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.ClientSize = new System.Drawing.Size(240, 268);
			this.Controls.Add(this.txtHelp);
			this.Menu = this.mainMenu1;
			this.Text = App.Name;
			this.ResumeLayout(false);
		}

		private void mnuClose_Click(object sender, EventArgs e)
		{
			this.DialogResult = DialogResult.OK;
		}
	}
}
