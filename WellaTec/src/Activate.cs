/*
 * Activates the product from the Activate menu item. The device id and the entered key, each
 * passed through Utility.Encrypt, go to the ppcws service's activation call. The returned id is
 * decrypted, and on acceptance the licence and id are written to the registry and App is updated.
 * Any exception from the call or the writes is caught, so a failure ends in the status message.
 * The dialog returns OK when App.Registered is true after the attempt, and Cancel from Close.
 */
using System;
using System.Drawing;
using System.Net;
using System.Windows.Forms;
using WellaTec.Service;

namespace WellaTec
{
	/// <summary>
	/// Licence dialog: asks the licence service to activate the product key the user enters. On
	/// success the licence is stored as the default value of App.EventKey (encrypted with key 0),
	/// the service's id as EvromexID, and App.Registered is set; otherwise it stays false.
	/// </summary>
	public class Activate : System.Windows.Forms.Form
	{
		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.MenuItem mnuActivate;
		private System.Windows.Forms.MenuItem mnuClose;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Panel line1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.TextBox txtKey;
		private System.Windows.Forms.Label lblStatus;

		public Activate()
		{
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.mnuActivate = new System.Windows.Forms.MenuItem();
			this.mnuClose = new System.Windows.Forms.MenuItem();
			this.label1 = new System.Windows.Forms.Label();
			this.line1 = new System.Windows.Forms.Panel();
			this.label2 = new System.Windows.Forms.Label();
			this.txtKey = new System.Windows.Forms.TextBox();
			this.lblStatus = new System.Windows.Forms.Label();
			this.SuspendLayout();
			this.mainMenu1.MenuItems.Add(this.mnuActivate);
			this.mainMenu1.MenuItems.Add(this.mnuClose);
			this.mnuActivate.Text = "Activate";
			this.mnuActivate.Click += new System.EventHandler(this.mnuActivate_Click);
			this.mnuClose.Text = "Close";
			this.mnuClose.Click += new System.EventHandler(this.mnuClose_Click);
			this.label1.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Bold);
			this.label1.ForeColor = System.Drawing.Color.Navy;
			this.label1.Location = new System.Drawing.Point(10, 5);
			this.label1.Size = new System.Drawing.Size(220, 14);
			this.label1.Text = "Activate Product";
			this.line1.BackColor = System.Drawing.Color.RoyalBlue;
			this.line1.Location = new System.Drawing.Point(10, 24);
			this.line1.Size = new System.Drawing.Size(220, 1);
			this.label2.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.label2.Location = new System.Drawing.Point(10, 32);
			this.label2.Size = new System.Drawing.Size(220, 42);
			this.label2.Text = "Enter your product key, then tap Activate. The device must be connected to the Internet.";
			this.txtKey.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.txtKey.Location = new System.Drawing.Point(10, 78);
			this.txtKey.MaxLength = 7;
			this.txtKey.Size = new System.Drawing.Size(220, 21);
			this.lblStatus.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.lblStatus.Location = new System.Drawing.Point(10, 106);
			this.lblStatus.Size = new System.Drawing.Size(220, 56);
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.ClientSize = new System.Drawing.Size(240, 268);
			this.Controls.Add(this.lblStatus);
			this.Controls.Add(this.txtKey);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.line1);
			this.Controls.Add(this.label1);
			this.Menu = this.mainMenu1;
			this.Text = App.Name;
			this.ResumeLayout(false);
		}

		private void mnuActivate_Click(object sender, EventArgs e)
		{
			Cursor.Current = Cursors.WaitCursor;
			lblStatus.Text = "Activating...";
			// Update repaints the label at once, because the blocking service call below keeps the
			// message loop from painting it.
			lblStatus.Update();

			string key = txtKey.Text.Trim();
			try
			{
				// The request is built as the other ppcws callers build theirs.
				ppcws objReg = new ppcws();
				objReg.Credentials = CredentialCache.DefaultCredentials;
				AuthHeader ah = new AuthHeader();
				ah.UserName = Utility.Encrypt("SERVICE_USERNAME", 5);
				ah.Password = Utility.Encrypt("SERVICE_PASSWORD", 6);
				objReg.AuthHeaderValue = ah;

				string id = Utility.Decrypt(objReg.ppcActivation_Process(Utility.Encrypt(App.DeviceID, 2), Utility.Encrypt(key, 2)), 3);
				// The key is accepted only if it has exactly seven characters, the text box's
				// MaxLength, and the service returned a non-empty id.
				if (key.Length == 7 && id != string.Empty)
				{
					Registry.SetString(Registry.RootKey.LocalMachine, App.EventKey, string.Empty, Utility.Encrypt(key, 0));
					Registry.SetString(Registry.RootKey.LocalMachine, App.RegKey, "EvromexID", id);
					App.ProdID = key;
					App.Registered = true;
				}
			}
			catch
			{
			}

			Cursor.Current = Cursors.Default;
			if (App.Registered)
			{
				this.DialogResult = DialogResult.OK;
			}
			else
			{
				lblStatus.Text = "Activation failed. Please check the product key and the Internet connection, then try again.";
			}
		}

		private void mnuClose_Click(object sender, EventArgs e)
		{
			this.DialogResult = DialogResult.Cancel;
		}
	}
}
