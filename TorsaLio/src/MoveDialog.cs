/*
 * Builds the folder choices for moving a feed. The root entry comes first unless the feed is
 * already at the root, then each row of the Folders table in name order, except the feed's current
 * folder. aryFolder holds the folder ids at the same positions as the combo box texts, so OK maps
 * the selected index back to an id, stores it in Folder and returns OK. Cancel returns Cancel and
 * leaves Folder as it was.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlServerCe;
using System.Windows.Forms;

namespace TorsaLio
{
	/// <summary>
	/// Asks for the folder a feed moves to: "(Feeds)" (id 0) and the folders of the database, as
	/// Subscriptions lists them, less the folder the feed is in now. Folder holds the chosen id.
	/// </summary>
	public class MoveDialog : System.Windows.Forms.Form
	{
		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.MenuItem mnuOK;
		private System.Windows.Forms.MenuItem mnuCancel;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.ComboBox cboFolder;
		private ArrayList aryFolder = new ArrayList();

		public string Folder = "0";

		public MoveDialog(string currentFolderTag)
		{
			InitializeComponent();

			// aryFolder runs parallel to the combo items, as in Subscriptions.LoadFolders.
			if (currentFolderTag != "0")
			{
				// The root entry goes first, so index 0 maps to id "0". A feed in folder 3 sees
				// (Feeds) followed by every folder except 3.
				aryFolder.Add("0");
				cboFolder.Items.Add("(Feeds)");
			}

			SqlCeConnection conn = new SqlCeConnection(Database.ConnString);
			SqlCeDataAdapter da = new SqlCeDataAdapter("SELECT id, name FROM Folders ORDER BY name", conn);
			DataTable dt = new DataTable();
			try
			{
				// If the query throws, the catch drops the exception and the list keeps only the
				// root entry added above, if any.
				da.Fill(dt);
				foreach (DataRow dr in dt.Rows)
				{
					// Ids are compared as strings, so currentFolderTag must be the id's string
					// form for the current folder to be left out.
					if (dr["id"].ToString() != currentFolderTag)
					{
						aryFolder.Add(dr["id"].ToString());
						cboFolder.Items.Add(dr["name"].ToString());
					}
				}
			}
			catch
			{
			}
			finally
			{
				dt.Dispose();
				da.Dispose();
				conn.Dispose();
			}

			if (cboFolder.Items.Count > 0)
			{
				cboFolder.SelectedIndex = 0;
			}
			// With nothing to choose, as for a root feed when no folders exist, OK stays disabled.
			// mnuOK_Click then cannot run with SelectedIndex -1.
			mnuOK.Enabled = cboFolder.Items.Count > 0;
		}

		private void InitializeComponent()
		{
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.mnuOK = new System.Windows.Forms.MenuItem();
			this.mnuCancel = new System.Windows.Forms.MenuItem();
			this.label1 = new System.Windows.Forms.Label();
			this.cboFolder = new System.Windows.Forms.ComboBox();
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
			this.label1.Text = "Move to Folder";
			this.cboFolder.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cboFolder.Location = new System.Drawing.Point(10, 27);
			this.cboFolder.Size = new System.Drawing.Size(220, 22);
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.ClientSize = new System.Drawing.Size(240, 268);
			this.Controls.Add(this.cboFolder);
			this.Controls.Add(this.label1);
			this.Menu = this.mainMenu1;
			this.Text = App.Name;
			this.ResumeLayout(false);
		}

		private void mnuOK_Click(object sender, EventArgs e)
		{
			Folder = aryFolder[cboFolder.SelectedIndex].ToString();
			this.DialogResult = DialogResult.OK;
		}

		private void mnuCancel_Click(object sender, EventArgs e)
		{
			this.DialogResult = DialogResult.Cancel;
		}
	}
}
