/*
 * Asks a web service whether a newer version of the product exists and, if one is offered,
 * downloads and runs its installers from a small device form. On load the stored version is read
 * from the registry and sent, encoded, in an asynchronous call while a timer animates the status
 * text. The callback decodes the reply and hands it to the UI thread. An empty reply means up to
 * date; otherwise the form closes the processes whose IDs are stored in the registry and starts a
 * background thread. That thread parses the reply as XML, downloads each listed file into a temp
 * folder, runs each install item in turn, and reports progress through Invoke, while Cancel aborts
 * whatever is still pending.
 */
using System;
using System.Xml;
using System.Web;
using System.Web.Services.Protocols;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using WellaTec.Service;

namespace TorsaLioUpdate
{
	public class TorsaLioUpdate : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.Panel pnlChecking;
		private System.Windows.Forms.Timer timerUpdates;
		private System.Windows.Forms.Label lblMessage;
		private System.Windows.Forms.ProgressBar progBar;
		private int iTickCount;
		/// <summary>
		/// Registry path under LocalMachine holding the installed Version and the process IDs
		/// stored as SyncEXE, MainEXE and TickerEXE.
		/// </summary>
		private string RegKey = @"\SOFTWARE\Mobile-News\TorsaLio";
		private string ProdName = "TorsaLio (F)";
		/// <summary>
		/// Folder that receives downloaded files and from which installers are run; it is deleted
		/// after the update thread finishes and again on close.
		/// </summary>
		private string sPath = Path.GetTempPath()+"\\TorsaLio";
		private string AppName = "TorsaLio";
		System.Windows.Forms.Button btnFinish;
		System.Windows.Forms.Label label1;
		/// <summary>
		/// Handle of the pending web-service call, kept so Cancel can abort it.
		/// </summary>
		private IAsyncResult asyncResult;
		/// <summary>
		/// Request of the download in progress, shared with Cancel, which aborts it from the UI
		/// thread.
		/// </summary>
		private HttpWebRequest req;
		/// <summary>
		/// Installer currently being waited on, kept so Cancel can kill it.
		/// </summary>
		private Process mProcess;
		private ppcws objReg = new ppcws();
		/// <summary>
		/// Set by Cancel so the completion callback stays silent when the call fails because it was
		/// aborted.
		/// </summary>
		private bool bCancel;
		/// <summary>
		/// Decoded server reply, stored on the UI thread before the worker thread starts and later
		/// read by it as XML.
		/// </summary>
		private string sRespond = string.Empty;
		private System.Threading.Thread workerThread;
		/// <summary>
		/// Running progress total; it starts at 0 for downloads and is reset to 0 before installs.
		/// </summary>
		private int iProgBarValue;
		/// <summary>
		/// Set once the update thread starts, so the Closing handler relaunches ticker.exe.
		/// </summary>
		private bool bRun;

		public TorsaLioUpdate()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		private void TorsaLioUpdate_Load(object sender, System.EventArgs e)
		{
			// Get registry values
			string sVersion = Registry.GetString(Registry.RootKey.LocalMachine, RegKey, "Version");
			// Check for EXE version first
			if(sVersion == string.Empty)
			{
				// Default to 1.0 if did not previously install using EXE
				sVersion = "1.0";
				// Storing the default means the next check finds a version value.
				Registry.SetString(Registry.RootKey.LocalMachine, RegKey, "Version", sVersion);
			}

			// Start checking for updates
			timerUpdates.Enabled = true;
			// Start Web Service
			objReg.Credentials = CredentialCache.DefaultCredentials;
			// The service reads credentials from a SOAP header, each value encoded by
			// Utility.Encrypt with the argument shown.
			AuthHeader auth = new AuthHeader();
			auth.UserName = Utility.Encrypt("YOUR_SERVICE_USER", 5);
			auth.Password = Utility.Encrypt("YOUR_SERVICE_PASSWORD", 6);
			objReg.AuthHeaderValue = auth;
			
			try
			{
				AsyncCallback callBack = new AsyncCallback(OnUpdateVersionComplete);
				// Returns at once; OnUpdateVersionComplete runs when the reply arrives or the call
				// fails. If the call cannot even start, the error is swallowed and the timer keeps
				// animating.
				asyncResult = objReg.BeginUpdateVersion_Process(Utility.Encrypt(ProdName, 2), Utility.Encrypt(sVersion, 2), callBack, null);
			}
			catch
			{
			}
		}

		/// <summary>
		/// Runs off the UI thread, so any work on the form is marshalled through Invoke.
		/// </summary>
		private void OnUpdateVersionComplete(IAsyncResult ar)
		{
			// Stop checking for update
			timerUpdates.Enabled = false;
			
			try
			{
				string sRespond = Utility.Decrypt(objReg.EndUpdateVersion_Process(ar), 3);
				// The reply travels in the sender slot of the EventHandler, and ShowMessage reads
				// it back with ToString.
				this.Invoke(new EventHandler(ShowMessage), new object[] {sRespond, EventArgs.Empty});
			}
			catch
			{
				// Check if cancelled
				if(!bCancel)
				{
					// An abort from Cancel also ends up here; bCancel keeps that case silent.
					MessageBox.Show("Unable to check for updates. Please make sure the device is connected to the Internet.", AppName);
					this.Invoke(new EventHandler(CloseForm));
				}
			}
		}

		private void CloseForm(object sender, System.EventArgs e)
		{
			this.Close();
		}

		/// <summary>
		/// For each of the three stored process IDs, asks that process to close its main window,
		/// then starts the update thread.
		/// </summary>
		private void ShowMessage(object sender, System.EventArgs e)
		{
			sRespond = sender.ToString();

			// See if there is any updates
			if(sRespond != string.Empty)
			{
				try
				{
					// Close Sync
					string strProcessID = Registry.GetString(Registry.RootKey.LocalMachine, RegKey, "SyncEXE");
					if(strProcessID != string.Empty)
					{
						try
						{
							Process p = Process.GetProcessById(Int32.Parse(strProcessID));
							if(!p.HasExited)
								p.CloseMainWindow();

							p.Close();
						}
						catch
						{
							// A stale ID or an unparsable value throws, and clearing it stops
							// later runs from trying it again.
							Registry.SetString(Registry.RootKey.LocalMachine, RegKey, "SyncEXE", string.Empty);
						}
					}
					// Close Main
					strProcessID = Registry.GetString(Registry.RootKey.LocalMachine, RegKey, "MainEXE");
					if(strProcessID != string.Empty)
					{
						try
						{
							Process p = Process.GetProcessById(Int32.Parse(strProcessID));
							if(!p.HasExited)
								p.CloseMainWindow();

							p.Close();
						}
						catch
						{
							Registry.SetString(Registry.RootKey.LocalMachine, RegKey, "MainEXE", string.Empty);
						}
					}
					// Close ticker
					strProcessID = Registry.GetString(Registry.RootKey.LocalMachine, RegKey, "TickerEXE");
					if(strProcessID != string.Empty)
					{
						try
						{
							Process p = Process.GetProcessById(Int32.Parse(strProcessID));
							if(!p.HasExited)
								p.CloseMainWindow();

							p.Close();
						}
						catch
						{
							Registry.SetString(Registry.RootKey.LocalMachine, RegKey, "TickerEXE", string.Empty);
						}
					}

					// Perform updates at thread
					bRun = true;
					workerThread = new System.Threading.Thread(new System.Threading.ThreadStart(PerformUpdates));
					// A background thread does not keep the application alive once the form has
					// closed.
					workerThread.IsBackground = true;
					workerThread.Start();
				}
				catch
				{
					MessageBox.Show("Unable to perform updates at this moment. Please try again later.", AppName);
					this.Invoke(new EventHandler(CloseForm));
				}
			}
			else
			{
				MessageBox.Show("Your copy of TorsaLio is up to date.", AppName);
				this.Invoke(new EventHandler(CloseForm));
			}
		}

		private void ShowSuccessMessage(object sender, System.EventArgs e)
		{
			lblMessage.Text = "Update completed";
			MessageBox.Show("Update completed.", AppName);
			this.Close();
		}

		private void ShowFailedMessage(object sender, System.EventArgs e)
		{
			lblMessage.Text = "Update failed";
			progBar.Value = 0;
			MessageBox.Show("Update failed. Please try again later.", AppName);
			this.Close();
		}

		private void ShowLabelMessage(object sender, System.EventArgs e)
		{
			// Shows the phase text passed as sender and resets the bar for that phase.
			lblMessage.Text = sender.ToString();
			progBar.Value = 0;
		}

		private void UpdateProgressBarValue(object sender, System.EventArgs e)
		{
			// Accepts either the int running total or the string "100", since both go through
			// ToString before parsing.
			progBar.Value = Int32.Parse(sender.ToString());
		}

		private void timerUpdates_Tick(object sender, System.EventArgs e)
		{
			// Cycles 0 to 3, adding one dot per 600 ms tick and going back to none after three
			// dots.
			switch(iTickCount)
			{
				case 0:
					lblMessage.Text = "Checking for updates";
					iTickCount ++;
					break;
				case 1:
					lblMessage.Text = "Checking for updates.";
					iTickCount ++;
					break;
				case 2:
					lblMessage.Text = "Checking for updates..";
					iTickCount ++;
					break;
				case 3:
					lblMessage.Text = "Checking for updates...";
					iTickCount = 0;
					break;
				default:
					break;
			}
		}

		private void PerformUpdates()
		{
			this.Invoke(new EventHandler(ShowLabelMessage), new object[] {"Downloading updates...", EventArgs.Empty});

			// Create folder to store update file
			if(Directory.Exists(sPath))
				Directory.Delete(sPath, true);

			// Starting from an empty folder keeps leftover files from an earlier run from being
			// installed.
			Directory.CreateDirectory(sPath);
			// Load respond
			XmlDocument oXmlDoc = new XmlDocument();
			// The reply is expected to be a root element with download and install children, each
			// holding item elements.
			oXmlDoc.LoadXml(sRespond);

			// Select downloads and installation nodes
			XmlNodeList nodesDownload = oXmlDoc.SelectNodes(@"/root/download/item");
			XmlNodeList nodesInstall = oXmlDoc.SelectNodes(@"/root/install/item");

			// Calculate the ratio
			int iCount = nodesDownload.Count;
			// Each item adds an equal integer share: with 3 items iRatio is 33, so the bar reaches
			// 99 and the explicit "100" after the loop fills it. Math.Max avoids division by zero
			// when the list is empty.
			int iRatio = 100 / Math.Max(iCount, 1);
			
			// Start downloading
			bool bSuccess = true;
			foreach(XmlNode node in nodesDownload)
			{
				// The first failure skips the remaining items, although the failed item still
				// advances the bar.
				if(!bSuccess)
					break;

				// Get file to download
				string sFile = node.InnerText.Trim();
				// Start downloading
				if(sFile != string.Empty)
					bSuccess = DownloadFileBinary(sFile);

				// Update progress bar
				iProgBarValue += iRatio;
				this.Invoke(new EventHandler(UpdateProgressBarValue), new object[] {iProgBarValue, EventArgs.Empty});			
			}
			
			this.Invoke(new EventHandler(UpdateProgressBarValue), new object[] {"100", EventArgs.Empty});			

			if(bSuccess)
			{
				// Start our installations
				// Reset progress bar
				iProgBarValue = 0;
				this.Invoke(new EventHandler(ShowLabelMessage), new object[] {"Installing updates...", EventArgs.Empty});

				// Update progress bar ratio
				iCount = nodesInstall.Count;
				iRatio = 100 / Math.Max(iCount, 1);

				foreach(XmlNode node in nodesInstall)
				{
					if(!bSuccess)
						break;

					// Get file to install
					string sFile = node.InnerText.Trim();
					// Start installation
					if(sFile != string.Empty)
						bSuccess = StartProcess(sFile);

					// Update progress bar
					iProgBarValue += iRatio;
					this.Invoke(new EventHandler(UpdateProgressBarValue), new object[] {iProgBarValue, EventArgs.Empty});			
				}

				this.Invoke(new EventHandler(UpdateProgressBarValue), new object[] {"100", EventArgs.Empty});			

				if(bSuccess)
					this.Invoke(new EventHandler(ShowSuccessMessage));
				else
					this.Invoke(new EventHandler(ShowFailedMessage));
			}
			else
				this.Invoke(new EventHandler(ShowFailedMessage));
			
			// Delete installer
			if(Directory.Exists(sPath))
				Directory.Delete(sPath, true);
		}

		/// <summary>
		/// Blocks until the installer exits and returns true if it started and finished without an
		/// exception, whatever its exit code.
		/// </summary>
		private bool StartProcess(string file)
		{
			bool bReturn = false;
			try
			{
				// Launch installer and wait for it to finish
				mProcess = new Process();
				mProcess.StartInfo.FileName = sPath + "\\" + file;
			    mProcess.Start();	

				mProcess.WaitForExit();
				mProcess.Close();
				mProcess.Dispose();
				mProcess = null;

				bReturn = true;
			}
			catch
			{
			}
			return bReturn;
		}

		/// <summary>
		/// Saves the URL's content in 4 KB chunks under the name after the last slash, so a URL
		/// ending in /setup.cab becomes setup.cab in sPath. The 10 second timeout covers getting
		/// the response. Any exception gives false and can leave a partial file behind.
		/// </summary>
		public bool DownloadFileBinary(string downloadUrl)
		{
			HttpWebResponse response = null;
			Stream reader = null;
			FileStream writer = null;
			bool bReturn = false;

			try 
			{
				req = (HttpWebRequest)WebRequest.Create(downloadUrl);
				req.Timeout = 10000;
				response = (HttpWebResponse)req.GetResponse();
				reader = response.GetResponseStream();
			    writer = new FileStream(this.sPath+"\\"+downloadUrl.Substring(downloadUrl.LastIndexOf("/")+1), FileMode.Create);
				
				byte[] buff = new byte[4096];
				int iRead = reader.Read(buff, 0, buff.Length);

				while(iRead > 0)
				{
					writer.Write(buff, 0, iRead);
					iRead = reader.Read(buff, 0, buff.Length);
				}
				
				bReturn = true;
			} 
			catch 
			{
			} 
			finally 
			{
				// Runs on both success and failure; clearing req tells Cancel that no download is
				// left to abort.
				if (reader != null) 
				{
					reader.Close();
					reader = null;
				}
				if (writer != null) 
				{
					writer.Close();
					writer = null;
				}
				if (req != null) 
				{
					req.Abort();
					req = null;
				}
				if (response != null) 
				{
					response.Close();
					response = null;
				}
			}
			return bReturn;
		}

		private void btnFinish_Click(object sender, System.EventArgs e)
		{
			// The same button cancels while work is running and closes the form afterwards; its
			// text holds that state.
			if(btnFinish.Text == "Cancel")
			{
				// Set first, so a callback that the aborts below complete knows it was cancelled
				bCancel = true;
				// Abort Web Service
				if(asyncResult != null)
				{
					((WebClientAsyncResult)asyncResult).Abort();
					asyncResult = null;
				}
				// Abort downloading
				if(req != null)
				{
					req.Abort();
					req = null;
				}				
				// Abort installation
				if(mProcess != null)
				{
					try
					{
						mProcess.Kill();
						mProcess = null;
					}
					catch
					{
					}
				}
				// Abort thread
				if(workerThread != null)
				{
					workerThread.Abort();
					workerThread = null;
				}
				// Change button label
				timerUpdates.Enabled = false;
				lblMessage.Text = "Update cancelled";
				// With the bar full and the text set to Finish, the next click closes the form.
				progBar.Value = 100;
				btnFinish.Text = "Finish";
			}
			else
				this.Close();
		}
    
		/// <summary>
		/// Runs on every close path, including the Close calls in the success and failure handlers.
		/// </summary>
		private void TorsaLioUpdate_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Delete temp if any
			if(Directory.Exists(sPath))
				Directory.Delete(sPath, true);

			if(bRun)
			{
				try
				{
					//Run ticker.exe
					string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
					Process proc = new Process();
					proc.StartInfo = new ProcessStartInfo(path+"\\ticker.exe", string.Empty);
					proc.Start();
				}
				catch
				{
				}
			}
		}
	    
		#region Windows Form Designer generated code
		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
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
		
		/// <summary>
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.pnlChecking = new System.Windows.Forms.Panel();
			this.btnFinish = new System.Windows.Forms.Button();
			this.label1 = new System.Windows.Forms.Label();
			this.progBar = new System.Windows.Forms.ProgressBar();
			this.lblMessage = new System.Windows.Forms.Label();
			this.timerUpdates = new System.Windows.Forms.Timer();
			this.pnlChecking.SuspendLayout();
			this.SuspendLayout();
			// 
			// pnlChecking
			// 
			this.pnlChecking.Controls.Add(this.btnFinish);
			this.pnlChecking.Controls.Add(this.label1);
			this.pnlChecking.Controls.Add(this.progBar);
			this.pnlChecking.Controls.Add(this.lblMessage);
			this.pnlChecking.Dock = System.Windows.Forms.DockStyle.Fill;
			this.pnlChecking.Location = new System.Drawing.Point(0, 0);
			this.pnlChecking.Name = "pnlChecking";
			this.pnlChecking.Size = new System.Drawing.Size(240, 268);
			// 
			// btnFinish
			// 
			this.btnFinish.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Bold);
			this.btnFinish.Location = new System.Drawing.Point(165, 113);
			this.btnFinish.Name = "btnFinish";
			this.btnFinish.Size = new System.Drawing.Size(60, 18);
			this.btnFinish.TabIndex = 3;
			this.btnFinish.Text = "Cancel";
			this.btnFinish.Click += new System.EventHandler(this.btnFinish_Click);
			// 
			// label1
			// 
			this.label1.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Bold);
			this.label1.ForeColor = System.Drawing.Color.Navy;
			this.label1.Location = new System.Drawing.Point(15, 25);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(210, 20);
			this.label1.Text = "TorsaLio Update";
			// 
			// progBar
			// 
			this.progBar.Location = new System.Drawing.Point(15, 78);
			this.progBar.Name = "progBar";
			this.progBar.Size = new System.Drawing.Size(210, 20);
			// 
			// lblMessage
			// 
			this.lblMessage.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.lblMessage.Location = new System.Drawing.Point(15, 50);
			this.lblMessage.Name = "lblMessage";
			this.lblMessage.Size = new System.Drawing.Size(210, 24);
			// 
			// timerUpdates
			// 
			this.timerUpdates.Interval = 600;
			this.timerUpdates.Tick += new System.EventHandler(this.timerUpdates_Tick);
			// 
			// TorsaLioUpdate
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.AutoScroll = true;
			this.ClientSize = new System.Drawing.Size(240, 268);
			this.ControlBox = false;
			this.Controls.Add(this.pnlChecking);
			this.Menu = this.mainMenu1;
			this.Name = "TorsaLioUpdate";
			this.Text = "TorsaLio";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.TorsaLioUpdate_Closing);
			this.Load += new System.EventHandler(this.TorsaLioUpdate_Load);
			this.pnlChecking.ResumeLayout(false);
			this.ResumeLayout(false);
		}
		#endregion
	}
}
