/*
 * Runs a borderless, initially hidden form where the user ticks which stored feeds to refresh,
 * then refreshes them on a background thread and writes the results into a SQL Server Compact
 * database. Other processes talk to it through "true"/"false" string values under EventKey, which
 * timer1 polls and clears, and through process id values under RegKey. A refresh first downloads a
 * remote configuration, merges it with the local copy and updates the OPML, ads and picture files
 * it lists. It then downloads each ticked RSS, Atom or RDF feed and replaces that feed's stored
 * items through a staging table. The worker shares aryFeeds, iProgress, sProgress and bUpdating
 * with the UI, and reaches controls only through Invoke calls to Progress_Changed and
 * Progress_Completed, while tree node Tag arrays carry each row's id, stored refresh flag and URL.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Drawing;
using System.Collections;
using System.Data;
using System.Text;
using System.Xml;
using System.Windows.Forms;
using System.Data.SqlServerCe;
using STD.MsgBox;

namespace RalvaNex
{
	/// <summary>
	/// The constructor leaves the window with no border and a zero client size; the first timer1
	/// tick gives it a border and the menu, so it stays out of sight until the timer has run once.
	/// </summary>
	public class RalvaNex : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components;

		#region "Global Variables"

		//My Globals
		string AppName = "TorsaLio";
		/// <summary>
		/// Put into ConnString by GetDataSource, next to the database path read from the registry.
		/// </summary>
		string Password = "<database-password>";
		/// <summary>
		/// Registry key under LocalMachine holding DataSource, the RF_* refresh settings and the
		/// SyncEXE and TickerEXE process id values.
		/// </summary>
		string RegKey = @"\SOFTWARE\Mobile-News\TorsaLio";
		/// <summary>
		/// Holds the event flags shared with other processes; each is the string "true" or "false",
		/// and only the exact text "true" counts as raised.
		/// </summary>
		string EventKey = @"\SOFTWARE\Mobile-News\TorsaLio\Events";
		/// <summary>
		/// Fetched by Synchronize through LoadXml at the start of every refresh.
		/// </summary>
		string ConfigUrl = "http://config.example/rss/config.xml";

		/// <summary>
		/// Local copy of the configuration, kept in DataPath and compared with the downloaded one
		/// by Synchronize.
		/// </summary>
		string ConfigFile = "config.xml";
		/// <summary>
		/// Merged ads and pictures lists that GenTempFiles writes into TempPath.
		/// </summary>
		string TempAdsFile = "ads.tmp";
		string TempPicsFile = "pics.tmp";
		/// <summary>
		/// Set in the constructor: TempPath and DataPath end with a backslash so file names can be
		/// appended directly, while ImgPath does not.
		/// </summary>
		string AppPath = string.Empty;
		string TempPath = string.Empty;
		string DataPath = string.Empty;
		string ImgPath = string.Empty;
		/// <summary>
		/// Refresh once whenever Network.IsActiveSync() reports a connection; checked on each
		/// timer1 tick.
		/// </summary>
		bool RF_Sync = true;
		/// <summary>
		/// Turns timerRefresh on or off for periodic refreshes.
		/// </summary>
		bool RF_Every = true;
		/// <summary>
		/// Period of timerRefresh in milliseconds: 3 h × 60 min × 60 s × 1000 ms = 10,800,000.
		/// </summary>
		int RF_Value = 10800000; //3H
		/// <summary>
		/// Saved to the registry together with RF_Value.
		/// </summary>
		string RF_Text = "3 Hours";

		/// <summary>
		/// Both are rebuilt by GetDataSource, at start-up and whenever the SyncDataSourceChanged
		/// flag is raised.
		/// </summary>
		string DataSource = string.Empty;
		string ConnString = string.Empty;

		/// <summary>
		/// Scale of the current screen relative to a 240×320 layout, from GetScreenOffset; Offset
		/// multiplies design pixel values by it.
		/// </summary>
		float ScreenOffset  = 1;

		/// <summary>
		/// Holds string[3] entries {feed id, title, xmlUrl}, rebuilt by LoadFeeds on the UI thread
		/// before the worker starts and then read by that worker.
		/// </summary>
		ArrayList aryFeeds  = new ArrayList();
		/// <summary>
		/// Percentage for one half-step of progress, set by LoadFeeds; the config sync and each
		/// feed are worth two half-steps.
		/// </summary>
		double dProgress    = 0;
		/// <summary>
		/// Written by the worker and shown by Progress_Changed on the UI thread; sProgress holds
		/// the whole log text, newest entry first.
		/// </summary>
		int iProgress       = 0;
		string sProgress    = string.Empty;
		/// <summary>
		/// Raised when a checkbox changes; Deactivate then writes the ticks to the database.
		/// </summary>
		bool bSaveSelection = false;
		/// <summary>
		/// True while the worker runs; StartUpdate refuses a second start, and the progress
		/// handlers ignore late calls once it is false.
		/// </summary>
		bool bUpdating      = false;
		/// <summary>
		/// Set from StartUpdate's argument so the worker knows whether to show and later clear the
		/// message box.
		/// </summary>
		bool bMsgBox        = false;
		/// <summary>
		/// Marks aryFeeds as out of date; raised whenever the tree is reloaded or a tick changes,
		/// so LoadFeeds rebuilds the list only then.
		/// </summary>
		bool bLoadFeeds     = true;
		/// <summary>
		/// Makes the first timer1 tick run the one-time setup.
		/// </summary>
		bool bFirstLoad     = true;
		/// <summary>
		/// Latch so a connection reported by Network.IsActiveSync() starts at most one refresh,
		/// until the connection drops or RF_Sync goes off.
		/// </summary>
		bool bRefreshed     = false;
		/// <summary>
		/// Count of failed PopulateTreeView attempts per raised flag; at 3 the flag is cleared
		/// anyway, so a bad database does not cause endless reloads.
		/// </summary>
		int errDS           = 0;
		int errFeed         = 0;

		/// <summary>
		/// coredll.dll is the Windows CE system library; these two calls let ShowToday bring the
		/// desktop window forward.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("coredll.dll")]
		private static extern int FindWindow(string lpClassName, string lpWindowName);

		[System.Runtime.InteropServices.DllImport("coredll.dll")]
		private static extern bool SetForegroundWindow(int hwnd);

		#endregion

		#region "Windows Form Designer generated code"

		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.ImageList imageList1;
		private System.Windows.Forms.Panel pnlProgress;
		private System.Windows.Forms.Label lblStatus;
		private System.Windows.Forms.TextBox txtProgress;
		private System.Windows.Forms.Label lblProgress;
		private System.Windows.Forms.ProgressBar progressBar1;
		private System.Windows.Forms.Panel pnlSelection;
		private System.Windows.Forms.TreeView tvSelection;
		private System.Windows.Forms.Panel line1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Button btnRefresh;
		private System.Windows.Forms.Panel line2;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Button btnCancel;
		private System.Windows.Forms.Timer timer1;
		private System.Windows.Forms.Timer timerRefresh;
		private System.Windows.Forms.ImageList imageList2;
		private System.Windows.Forms.Label lblSeparator;
		private System.Windows.Forms.LinkLabel lnkDeselectAll;
		private System.Windows.Forms.LinkLabel lnkSelectAll;
		/// <summary>
		/// Worker running UpdateFeeds; StartUpdate aborts and replaces it, and CancelUpdate and
		/// Closing abort it.
		/// </summary>
		private System.Threading.Thread updateThread;

		/// <summary>
		/// Order matters: GetDataSource must run before PopulateTreeView, which needs ConnString,
		/// and GetRefreshSettings sets timerRefresh before any tick. The process id is stored as
		/// SyncEXE so other processes can see that this form is running; Closed clears it again.
		/// </summary>
		public RalvaNex()
		{
			InitializeComponent();

			// Together with the zero ClientSize set next, the borderless style keeps the form out
			// of view until timer1's first tick restores the border.
			FormBorderStyle = FormBorderStyle.None;

			//Reset Size
			ClientSize = new Size(0, 0);

			//Set Sync Process Id
			Registry.SetString(Registry.RootKey.LocalMachine, RegKey, "SyncEXE", Process.GetCurrentProcess().Id.ToString());

			//Get Data and Temp Path
			AppPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
			// Built without a trailing separator first because Directory.Exists and
			// CreateDirectory are given the bare folder; the backslash is appended afterwards.
			TempPath = AppPath + @"\temp";
			DataPath = AppPath + @"\data";

			if(!Directory.Exists(TempPath))
			{
				Directory.CreateDirectory(TempPath);
			}

			if(!Directory.Exists(DataPath))
			{
				Directory.CreateDirectory(DataPath);
			}

			// From here on, file names are appended straight to these paths, as in DataPath +
			// ConfigFile.
			TempPath += @"\";
			DataPath += @"\";
			// ImgPath gets no trailing separator; CombineInFolder adds one when joining picture
			// names.
			ImgPath = DataPath + @"images";

			if(!Directory.Exists(ImgPath))
			{
				Directory.CreateDirectory(ImgPath);
			}

			//Get Database Path
			GetDataSource();

			//Get Refresh Settings
			GetRefreshSettings();

			//Get Screen Offset
			ScreenOffset = GetScreenOffset();

			//Set correct icon size
			if(ScreenOffset >= 2)
			{
				// The threshold of 2 gives screens such as 480×640 (offset 2) and 600×800 (offset
				// 2.5) the 32×32 icons from imageList2, while 240×320 keeps imageList1.
				tvSelection.ImageList = imageList2;
			}
			else
			{
				tvSelection.ImageList = imageList1;
			}

			//Initial TreeView
			if(!PopulateTreeView())
			{
				// A failed load raises SyncFeedChanged so that timer1 retries the load, up to
				// three times.
				Registry.SetString(Registry.RootKey.LocalMachine, EventKey, "SyncFeedChanged", "true");
			}

			//Start Timer
			timer1.Enabled = true;
		}
		#endregion

		#region "Disposal"
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		#endregion

	    #region "Windows Form Designer Initialization"
		/// <summary>
		/// Both panels dock Fill over the same 240×294 area, and only one is visible at a time:
		/// pnlSelection for choosing feeds, pnlProgress during and after a refresh. timer1 starts
		/// at 1 s and becomes 3 s after the first tick; timerRefresh gets its interval from
		/// GetRefreshSettings.
		/// </summary>
		private void InitializeComponent()
		{
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(RalvaNex));
            this.mainMenu1 = new System.Windows.Forms.MainMenu();
            this.imageList1 = new System.Windows.Forms.ImageList();
            this.pnlProgress = new System.Windows.Forms.Panel();
            this.btnCancel = new System.Windows.Forms.Button();
            this.line2 = new System.Windows.Forms.Panel();
            this.label3 = new System.Windows.Forms.Label();
            this.lblStatus = new System.Windows.Forms.Label();
            this.txtProgress = new System.Windows.Forms.TextBox();
            this.lblProgress = new System.Windows.Forms.Label();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.pnlSelection = new System.Windows.Forms.Panel();
            this.lblSeparator = new System.Windows.Forms.Label();
            this.lnkDeselectAll = new System.Windows.Forms.LinkLabel();
            this.lnkSelectAll = new System.Windows.Forms.LinkLabel();
            this.btnRefresh = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.line1 = new System.Windows.Forms.Panel();
            this.label2 = new System.Windows.Forms.Label();
            this.tvSelection = new System.Windows.Forms.TreeView();
            this.timer1 = new System.Windows.Forms.Timer();
            this.timerRefresh = new System.Windows.Forms.Timer();
            this.imageList2 = new System.Windows.Forms.ImageList();
            this.pnlProgress.SuspendLayout();
            this.pnlSelection.SuspendLayout();
            this.SuspendLayout();
            // 
            // imageList1
            // 
            this.imageList1.Images.Clear();
            this.imageList1.Images.Add(((System.Drawing.Image)(resources.GetObject("resource"))));
            this.imageList1.Images.Add(((System.Drawing.Image)(resources.GetObject("resource1"))));
            // 
            // pnlProgress
            // 
            this.pnlProgress.Controls.Add(this.btnCancel);
            this.pnlProgress.Controls.Add(this.line2);
            this.pnlProgress.Controls.Add(this.label3);
            this.pnlProgress.Controls.Add(this.lblStatus);
            this.pnlProgress.Controls.Add(this.txtProgress);
            this.pnlProgress.Controls.Add(this.lblProgress);
            this.pnlProgress.Controls.Add(this.progressBar1);
            this.pnlProgress.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlProgress.Location = new System.Drawing.Point(0, 0);
            this.pnlProgress.Name = "pnlProgress";
            this.pnlProgress.Size = new System.Drawing.Size(240, 294);
            this.pnlProgress.Visible = false;
            this.pnlProgress.Resize += new System.EventHandler(this.pnlProgress_Resize);
            // 
            // btnCancel
            // 
            this.btnCancel.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Bold);
            this.btnCancel.Location = new System.Drawing.Point(170, 242);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(60, 19);
            this.btnCancel.TabIndex = 10;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // line2
            // 
            this.line2.BackColor = System.Drawing.Color.RoyalBlue;
            this.line2.Location = new System.Drawing.Point(10, 24);
            this.line2.Name = "line2";
            this.line2.Size = new System.Drawing.Size(220, 1);
            // 
            // label3
            // 
            this.label3.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Bold);
            this.label3.ForeColor = System.Drawing.Color.Navy;
            this.label3.Location = new System.Drawing.Point(10, 5);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(110, 14);
            this.label3.Text = "Refresh Feeds";
            // 
            // lblStatus
            // 
            this.lblStatus.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
            this.lblStatus.Location = new System.Drawing.Point(10, 30);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(174, 14);
            this.lblStatus.Text = "Cannot connect to the Internet";
            // 
            // txtProgress
            // 
            this.txtProgress.BackColor = System.Drawing.Color.White;
            this.txtProgress.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
            this.txtProgress.Location = new System.Drawing.Point(10, 73);
            this.txtProgress.Multiline = true;
            this.txtProgress.Name = "txtProgress";
            this.txtProgress.ReadOnly = true;
            this.txtProgress.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.txtProgress.Size = new System.Drawing.Size(220, 164);
            this.txtProgress.TabIndex = 3;
            this.txtProgress.WordWrap = false;
            // 
            // lblProgress
            // 
            this.lblProgress.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
            this.lblProgress.Location = new System.Drawing.Point(190, 30);
            this.lblProgress.Name = "lblProgress";
            this.lblProgress.Size = new System.Drawing.Size(40, 14);
            this.lblProgress.Text = "100%";
            this.lblProgress.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(10, 47);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(220, 20);
            // 
            // pnlSelection
            // 
            this.pnlSelection.Controls.Add(this.lblSeparator);
            this.pnlSelection.Controls.Add(this.lnkDeselectAll);
            this.pnlSelection.Controls.Add(this.lnkSelectAll);
            this.pnlSelection.Controls.Add(this.btnRefresh);
            this.pnlSelection.Controls.Add(this.label1);
            this.pnlSelection.Controls.Add(this.line1);
            this.pnlSelection.Controls.Add(this.label2);
            this.pnlSelection.Controls.Add(this.tvSelection);
            this.pnlSelection.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlSelection.Location = new System.Drawing.Point(0, 0);
            this.pnlSelection.Name = "pnlSelection";
            this.pnlSelection.Size = new System.Drawing.Size(240, 294);
            this.pnlSelection.Resize += new System.EventHandler(this.pnlSelection_Resize);
            // 
            // lblSeparator
            // 
            this.lblSeparator.Location = new System.Drawing.Point(58, 238);
            this.lblSeparator.Name = "lblSeparator";
            this.lblSeparator.Size = new System.Drawing.Size(10, 14);
            this.lblSeparator.Text = "|";
            // 
            // lnkDeselectAll
            // 
            this.lnkDeselectAll.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Underline);
            this.lnkDeselectAll.Location = new System.Drawing.Point(67, 238);
            this.lnkDeselectAll.Name = "lnkDeselectAll";
            this.lnkDeselectAll.Size = new System.Drawing.Size(62, 14);
            this.lnkDeselectAll.TabIndex = 17;
            this.lnkDeselectAll.Text = "Deselect All";
            this.lnkDeselectAll.Click += new System.EventHandler(this.lnkDeselectAll_Click);
            // 
            // lnkSelectAll
            // 
            this.lnkSelectAll.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Underline);
            this.lnkSelectAll.Location = new System.Drawing.Point(10, 238);
            this.lnkSelectAll.Name = "lnkSelectAll";
            this.lnkSelectAll.Size = new System.Drawing.Size(51, 14);
            this.lnkSelectAll.TabIndex = 16;
            this.lnkSelectAll.Text = "Select All";
            this.lnkSelectAll.Click += new System.EventHandler(this.lnkSelectAll_Click);
            // 
            // btnRefresh
            // 
            this.btnRefresh.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Bold);
            this.btnRefresh.Location = new System.Drawing.Point(170, 242);
            this.btnRefresh.Name = "btnRefresh";
            this.btnRefresh.Size = new System.Drawing.Size(60, 20);
            this.btnRefresh.TabIndex = 9;
            this.btnRefresh.Text = "Refresh";
            this.btnRefresh.Click += new System.EventHandler(this.btnRefresh_Click);
            // 
            // label1
            // 
            this.label1.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
            this.label1.Location = new System.Drawing.Point(10, 30);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(180, 14);
            this.label1.Text = "Select feeds to refresh";
            // 
            // line1
            // 
            this.line1.BackColor = System.Drawing.Color.RoyalBlue;
            this.line1.Location = new System.Drawing.Point(10, 24);
            this.line1.Name = "line1";
            this.line1.Size = new System.Drawing.Size(220, 1);
            // 
            // label2
            // 
            this.label2.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Bold);
            this.label2.ForeColor = System.Drawing.Color.Navy;
            this.label2.Location = new System.Drawing.Point(10, 5);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(110, 14);
            this.label2.Text = "Refresh Feeds";
            // 
            // tvSelection
            // 
            this.tvSelection.CheckBoxes = true;
            this.tvSelection.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
            this.tvSelection.ImageIndex = 0;
            this.tvSelection.ImageList = this.imageList1;
            this.tvSelection.Location = new System.Drawing.Point(10, 47);
            this.tvSelection.Name = "tvSelection";
            this.tvSelection.SelectedImageIndex = 0;
            this.tvSelection.Size = new System.Drawing.Size(220, 190);
            this.tvSelection.TabIndex = 1;
            this.tvSelection.AfterCheck += new System.Windows.Forms.TreeViewEventHandler(this.tvSelection_AfterCheck);
            // 
            // timer1
            // 
            this.timer1.Interval = 1000;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // timerRefresh
            // 
            this.timerRefresh.Tick += new System.EventHandler(this.timerRefresh_Tick);
            // 
            // imageList2
            // 
            this.imageList2.ImageSize = new System.Drawing.Size(32, 32);
            this.imageList2.Images.Clear();
            this.imageList2.Images.Add(((System.Drawing.Image)(resources.GetObject("resource2"))));
            this.imageList2.Images.Add(((System.Drawing.Image)(resources.GetObject("resource3"))));
            // 
            // RalvaNex
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(240, 294);
            this.Controls.Add(this.pnlSelection);
            this.Controls.Add(this.pnlProgress);
            this.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
            this.Name = "RalvaNex";
            this.Deactivate += new System.EventHandler(this.RalvaNex_Deactivate);
            this.Closed += new System.EventHandler(this.RalvaNex_Closed);
            this.Closing += new System.ComponentModel.CancelEventHandler(this.RalvaNex_Closing);
            this.pnlProgress.ResumeLayout(false);
            this.pnlSelection.ResumeLayout(false);
            this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The timer is disabled while this runs so a slow pass cannot overlap the next tick, and
		/// it is re-enabled after the catch, so an exception in any step skips the rest of this
		/// pass but polling goes on.
		/// </summary>
		private void timer1_Tick(object sender, System.EventArgs e)
		{
			timer1.Enabled = false;
			try
			{
				//Restore Ticker To Today
				if(bFirstLoad)
				{
					// One-time setup: shows the desktop's today screen, tells the ticker to show,
					// then gives the form its border and menu and hooks Activated. The Activated
					// hook is added only now, so its panel switching starts after this setup.
					ShowToday();
					Registry.SetString(Registry.RootKey.LocalMachine, EventKey, "ShowTicker", "true");

					//Update Form
					FormBorderStyle = FormBorderStyle.FixedSingle;
					Menu = mainMenu1;
					Activated += new EventHandler(RalvaNex_Activated);
					timer1.Interval = 3000;
					bFirstLoad = false;
				}

				//Datasource Changed
				string sDS = Registry.GetString(Registry.RootKey.LocalMachine, EventKey, "SyncDataSourceChanged");
				// Trace: a failing reload leaves the flag raised, so tick 1 sets errDS to 1, tick
				// 2 to 2, and tick 3 to 3, which clears the flag and resets the counter; a success
				// at any tick clears both.
				if(sDS == "true")
				{
					GetDataSource();
					errDS += 1;
					if(PopulateTreeView())
					{
						errDS = 0;
						Registry.SetString(Registry.RootKey.LocalMachine, EventKey, "SyncDataSourceChanged", "false");
					}
					else if(errDS >= 3)
					{
						errDS = 0;
						Registry.SetString(Registry.RootKey.LocalMachine, EventKey, "SyncDataSourceChanged", "false");
					}
				}

				//Feed Changed
				string sFeed = Registry.GetString(Registry.RootKey.LocalMachine, EventKey, "SyncFeedChanged");
				// Same three-attempt rule as the data source flag, with its own counter, but the
				// connection string is not rebuilt.
				if(sFeed == "true")
				{
					errFeed += 1;
					if(PopulateTreeView())
					{
						errFeed = 0;
						Registry.SetString(Registry.RootKey.LocalMachine, EventKey, "SyncFeedChanged", "false");
					}
					else if(errFeed >= 3)
					{
						errFeed = 0;
						Registry.SetString(Registry.RootKey.LocalMachine, EventKey, "SyncFeedChanged", "false");
					}
				}

				//Refresh Settings Changed
				string sRefresh = Registry.GetString(Registry.RootKey.LocalMachine, EventKey, "SyncRefreshChanged");
				if(sRefresh == "true")
				{
					// Reapplies the interval and Enabled state of timerRefresh from the registry.
					GetRefreshSettings();
					Registry.SetString(Registry.RootKey.LocalMachine, EventKey, "SyncRefreshChanged", "false");
				}

				//Refresh Feeds Now
				string sRefreshNow = Registry.GetString(Registry.RootKey.LocalMachine, EventKey, "RefreshFeeds");
				if(sRefreshNow == "true")
				{
					// The flag is cleared even when StartUpdate does nothing because a refresh is
					// already running.
					StartUpdate(true);
					Registry.SetString(Registry.RootKey.LocalMachine, EventKey, "RefreshFeeds", "false");
				}

				// bRefreshed stays true while the connection lasts, so only one refresh starts per
				// connection; when Network.IsInternet() is false the latch stays open and the next
				// tick tries again.
				if(RF_Sync && Network.IsActiveSync())
				{
					if(!bRefreshed)
					{
						if(Network.IsInternet())
						{
							StartUpdate(true);
							bRefreshed = true;
						}
					}
				}
				else
				{
					bRefreshed = false;
				}
			}
			catch
			{
			}

			timer1.Enabled = true;
		}

		/// <summary>
		/// Rebuilds the tree from the Folders and Feeds tables and returns false on any database
		/// error, in which case the tree may hold only the nodes added before the failure.
		/// AfterCheck is detached while nodes get their stored ticks, so loading neither cascades
		/// ticks nor marks the selection as changed; the finally block reattaches it and updates
		/// the Refresh button on both outcomes.
		/// </summary>
		private bool PopulateTreeView()
		{
			// The nodes are replaced, so the feed list built from the old nodes must be rebuilt on
			// the next refresh.
			bLoadFeeds = true;
			tvSelection.AfterCheck -= new TreeViewEventHandler(tvSelection_AfterCheck);
			tvSelection.Nodes.Clear();

			SqlCeConnection conn = new SqlCeConnection(ConnString);
			SqlCeDataAdapter da = new SqlCeDataAdapter();
			DataTable folders;
			TreeNode folderNode = null;
			TreeNode feedNode = null;
			DataTable feeds;
			DataTable dt;

			bool result;
			string tv_refresh;
			string[] folderRecord;
			string[] feedRecord;

			try
			{
				#region "Folders" 

				// One command object and its @folder parameter are reused for every query below;
				// only CommandText and the parameter value change between fills.
				da.SelectCommand = new SqlCeCommand("SELECT id, name, refresh FROM Folders ORDER BY name", conn);
				da.SelectCommand.Parameters.Add("@folder", SqlDbType.BigInt);
				folders = new DataTable();
				da.Fill(folders);

				foreach(DataRow dr in folders.Rows)
				{
					// Folder nodes carry Tag {id, refresh} and feed nodes {id, refresh, xmlUrl};
					// refresh is "T" or "F" and is later compared by SaveSelection to find
					// changes.
					tv_refresh = dr["refresh"].ToString();

					folderRecord = new string[2];
					folderRecord[0] = dr["id"].ToString();
					folderRecord[1] = tv_refresh;

					folderNode = tvSelection.Nodes.Add(dr["name"].ToString());
					folderNode.Tag = folderRecord;

					if(tv_refresh == "T")
					{
						folderNode.Checked = true;
					}

					// ImageIndex 0 marks folders and 1 marks feeds; SaveSelection and LoadFeeds
					// use it, not the child count, to tell top-level nodes apart.
					folderNode.ImageIndex = 0;
					folderNode.SelectedImageIndex = folderNode.ImageIndex;

					//Feeds Under Folder
					da.SelectCommand.CommandText = "SELECT id, title, xmlUrl, refresh FROM Feeds WHERE folder = @folder";
					// Changing the command text here does not affect the folders table, which was
					// filled before the loop began.
					da.SelectCommand.Parameters["@folder"].Value = dr["id"].ToString();
					feeds = new DataTable();
					da.Fill(feeds);

					foreach(DataRow feedRow in feeds.Rows)
					{
						tv_refresh = feedRow["refresh"].ToString();

						feedRecord = new string[3];
						feedRecord[0] = feedRow["id"].ToString();
						feedRecord[1] = tv_refresh;
						feedRecord[2] = feedRow["xmlUrl"].ToString();

						feedNode = folderNode.Nodes.Add(feedRow["title"].ToString());
						feedNode.Tag = feedRecord;

						if(tv_refresh == "T")
						{
							feedNode.Checked = true;
						}

						feedNode.ImageIndex = 1;
						feedNode.SelectedImageIndex = feedNode.ImageIndex;
					}

					feeds.Dispose();
				}

				folders.Dispose();

				#endregion

				#region "Ungrouped" 

				// Feeds with folder 0 belong to no folder and are added at the top level beside
				// the folders.
				da.SelectCommand.CommandText = "SELECT id, title, xmlUrl, refresh FROM Feeds WHERE folder = 0";
				dt = new DataTable();
				da.Fill(dt);

				foreach(DataRow dr in dt.Rows)
				{
					tv_refresh = dr["refresh"].ToString();

					feedRecord = new string[3];
					feedRecord[0] = dr["id"].ToString();
					feedRecord[1] = tv_refresh;
					feedRecord[2] = dr["xmlUrl"].ToString();

					feedNode = tvSelection.Nodes.Add(dr["title"].ToString());
					feedNode.Tag = feedRecord;

					if(tv_refresh == "T")
					{
						feedNode.Checked = true;
					}

					feedNode.ImageIndex = 1;
					feedNode.SelectedImageIndex = feedNode.ImageIndex;
				}

				dt.Dispose();

				#endregion

				result = true;
			}
			catch
			{
				result = false;
			}
			finally
			{
				// Runs on both outcomes, so the handler is reattached even after a failed load.
				if(da.SelectCommand != null)
				{
					da.SelectCommand.Dispose();
				}

				da.Dispose();

				conn.Dispose();

				tvSelection.AfterCheck += new TreeViewEventHandler(tvSelection_AfterCheck);
				EnableRefresh();
			}

			return result;
		}

		/// <summary>
		/// Each setting is read on its own; a missing or unparsable value is replaced by the
		/// current field value, which is also written back, filling the registry with defaults.
		/// RF_Value and RF_Text fall back together to 3 hours.
		/// </summary>
		private void GetRefreshSettings()
		{
			try
			{
				RF_Sync = bool.Parse(Registry.GetString(Registry.RootKey.LocalMachine, RegKey, "RF_Sync"));
			}
			catch
			{
				Registry.SetString(Registry.RootKey.LocalMachine, RegKey, "RF_Sync", RF_Sync.ToString());
			}

			try
			{
				RF_Every = bool.Parse(Registry.GetString(Registry.RootKey.LocalMachine, RegKey, "RF_Every"));
			}
			catch
			{
				Registry.SetString(Registry.RootKey.LocalMachine, RegKey, "RF_Every", RF_Every.ToString());
			}

			try
			{
				RF_Value = int.Parse(Registry.GetString(Registry.RootKey.LocalMachine, RegKey, "RF_Value"));
				RF_Text = Registry.GetString(Registry.RootKey.LocalMachine, RegKey, "RF_Text");
			}
			catch
			{
				RF_Value = 10800000; //3H
				RF_Text = "3 Hours";
				Registry.SetString(Registry.RootKey.LocalMachine, RegKey, "RF_Value", RF_Value.ToString());
				Registry.SetString(Registry.RootKey.LocalMachine, RegKey, "RF_Text", RF_Text);
			}

			// Applied at the end, so values read from the registry and fallback values take effect
			// the same way; with RF_Every false the timer is stopped.
			timerRefresh.Interval = RF_Value;
			timerRefresh.Enabled = RF_Every;
		}

		private void GetDataSource()
		{
			DataSource = Registry.GetString(Registry.RootKey.LocalMachine, RegKey, "DataSource");
			// The path is re-read from the registry each time, so a changed database takes effect
			// after the SyncDataSourceChanged flag; both values are placed between single quotes.
			ConnString = "Data Source='" + DataSource + "'; Password='" + Password + "';";
		}

		/// <summary>
		/// Square screens scale by height against 240, e.g. 480×480 gives 2. Other screens use the
		/// square root of their area over 240×320 = 76,800 pixels: 480×640 = 307,200 gives √4 = 2,
		/// and 800×600 = 480,000 gives √6.25 = 2.5, matching the table.
		/// </summary>
		private float GetScreenOffset()
		{
			// Screen Resolution  Scale Factor
			// ----------------------------------
			// 240 x 320          1
			// 320 x 240          1
			// 480 x 640          2
			// 640 x 480          2
			// 600 x 800          2.5
			// 800 x 600          2.5

			if(Screen.PrimaryScreen.Bounds.Width == Screen.PrimaryScreen.Bounds.Height)
			{
				return Screen.PrimaryScreen.Bounds.Height / 240f; //240
			}
			else
			{
				return (float)Math.Sqrt((Screen.PrimaryScreen.Bounds.Width * Screen.PrimaryScreen.Bounds.Height) / 76800.0); //76800
			}
		}

		/// <summary>
		/// Rounds up, so a scaled margin is never smaller than the exact product; e.g. 5 at offset
		/// 2.5 gives 12.5 and then 13.
		/// </summary>
		private int Offset(int value)
		{
			return (int)Math.Ceiling(value * ScreenOffset);
		}

		/// <summary>
		/// Periodic refreshes run only while a non-empty TickerEXE value is registered; otherwise
		/// the tick does nothing and waits for the next interval.
		/// </summary>
		private void timerRefresh_Tick(object sender, EventArgs e)
		{
			string TickerRunning = Registry.GetString(Registry.RootKey.LocalMachine, RegKey, "TickerEXE");
			if(TickerRunning != string.Empty)
			{
				StartUpdate(true);
			}
		}

		/// <summary>
		/// A manual refresh passes false, so no message box is shown.
		/// </summary>
		private void btnRefresh_Click(object sender, EventArgs e)
		{
			StartUpdate(false);
		}

		/// <summary>
		/// The button reads "Cancel" while a refresh runs and "Finish" once it has ended; Finish
		/// returns to the today screen and raises ShowTicker.
		/// </summary>
		private void btnCancel_Click(object sender, EventArgs e)
		{
			if(btnCancel.Text == "Cancel")
			{
				CancelUpdate();
			}
			else
			{
				ShowToday();
				Registry.SetString(Registry.RootKey.LocalMachine, EventKey, "ShowTicker", "true");
			}
		}

		/// <summary>
		/// Looks up the desktop window by class and title and brings it to the foreground.
		/// </summary>
		private void ShowToday()
		{
			//Notify Win32 App to reveal today
			SetForegroundWindow(FindWindow("DesktopExplorerWindow", "Desktop"));
		}

		/// <summary>
		/// The title is set only while the form is active and cleared on Deactivate; during a
		/// refresh the progress panel stays in view instead of switching back.
		/// </summary>
		private void RalvaNex_Activated(object sender, System.EventArgs e)
		{
			Text = AppName;

			if(!bUpdating)
			{
				pnlSelection.Visible = true;
				pnlProgress.Visible = false;
			}
		}

		/// <summary>
		/// Leaving the form is when ticks are saved, and only when at least one changed since the
		/// last save.
		/// </summary>
		private void RalvaNex_Deactivate(object sender, System.EventArgs e)
		{
			Text = string.Empty;

			if(bSaveSelection)
			{
				bSaveSelection = false;
				SaveSelection();
			}
		}

		/// <summary>
		/// Writes back only nodes whose tick differs from the "T"/"F" flag in their Tag: a cleared
		/// tick becomes "F" and a new tick "T". Top-level nodes are split by ImageIndex: folders
		/// update their Folders row and then each child feed, while loose feeds update Feeds.
		/// Database errors are swallowed, the connection is closed, and the tree is reloaded either
		/// way.
		/// </summary>
		private void SaveSelection()
		{
			string sql_folder = "UPDATE Folders SET refresh = @refresh WHERE id = @id";
			string sql_feed = "UPDATE Feeds SET refresh = @refresh WHERE id = @id";

			SqlCeConnection conn = new SqlCeConnection(ConnString);
			SqlCeCommand cmd = new SqlCeCommand();
			cmd.Connection = conn;
			cmd.Parameters.Add("@id", SqlDbType.BigInt);
			// The "T" given here is only a starting value; every execute sets @refresh first.
			cmd.Parameters.Add("@refresh", "T");

			try
			{
				conn.Open();

				string[] tag;
				foreach(TreeNode folderNode in tvSelection.Nodes)
				{
					if(folderNode.ImageIndex == 0)
					{
						tag = (string[])folderNode.Tag;

						if(tag[1] == "T" && !folderNode.Checked)
						{
							cmd.CommandText = sql_folder;
							cmd.Parameters["@id"].Value = tag[0];
							cmd.Parameters["@refresh"].Value = "F";
							cmd.ExecuteNonQuery();
						}
						else if(tag[1] == "F" && folderNode.Checked)
						{
							cmd.CommandText = sql_folder;
							cmd.Parameters["@id"].Value = tag[0];
							cmd.Parameters["@refresh"].Value = "T";
							cmd.ExecuteNonQuery();
						}

						foreach(TreeNode feedNode in folderNode.Nodes)
						{
							tag = (string[])feedNode.Tag;

							if(tag[1] == "T" && !feedNode.Checked)
							{
								cmd.CommandText = sql_feed;
								cmd.Parameters["@id"].Value = tag[0];
								cmd.Parameters["@refresh"].Value = "F";
								cmd.ExecuteNonQuery();
							}
							else if(tag[1] == "F" && feedNode.Checked)
							{
								cmd.CommandText = sql_feed;
								cmd.Parameters["@id"].Value = tag[0];
								cmd.Parameters["@refresh"].Value = "T";
								cmd.ExecuteNonQuery();
							}
						}
					}
					else if(folderNode.ImageIndex == 1)
					{
						tag = (string[])folderNode.Tag;

						if(tag[1] == "T" && !folderNode.Checked)
						{
							cmd.CommandText = sql_feed;
							cmd.Parameters["@id"].Value = tag[0];
							cmd.Parameters["@refresh"].Value = "F";
							cmd.ExecuteNonQuery();
						}
						else if(tag[1] == "F" && folderNode.Checked)
						{
							cmd.CommandText = sql_feed;
							cmd.Parameters["@id"].Value = tag[0];
							cmd.Parameters["@refresh"].Value = "T";
							cmd.ExecuteNonQuery();
						}
					}
				}
			}
			catch{}
			finally
			{
				conn.Close();
			}

			// The node tags now hold the saved flags, so a later change is compared with them.
			PopulateTreeView();
		}

		/// <summary>
		/// Stops both timers and aborts the worker before the window is destroyed, so neither timer
		/// ticks into a closing form.
		/// </summary>
		private void RalvaNex_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			if(timer1 != null)
			{
				timer1.Dispose();
			}

			if(timerRefresh != null)
			{
				timerRefresh.Dispose();
			}

			if(updateThread != null)
			{
				updateThread.Abort();
				updateThread = null;
			}
		}

		/// <summary>
		/// Clears SyncEXE so other processes no longer see this form as running.
		/// </summary>
		private void RalvaNex_Closed(object sender, EventArgs e)
		{
			Registry.SetString(Registry.RootKey.LocalMachine, RegKey, "SyncEXE", string.Empty);
		}

		private void pnlSelection_Resize(object sender, System.EventArgs e)
		{
			AdjustControls();
		}

		private void pnlProgress_Resize(object sender, System.EventArgs e)
		{
			AdjustControls();
		}

		/// <summary>
		/// Sizes come from the screen, not the panel, scaled from a 240×320 design. On 240×320 with
		/// offset 1, widths become 240 − 20 = 220, the tree 320 − 130 = 190 high and the log 320 −
		/// 156 = 164 high, which are the designer's own values.
		/// </summary>
		private void AdjustControls()
		{
			int width = Screen.PrimaryScreen.Bounds.Width - Offset(20);
			line1.Width = width;
			line2.Width = width;
			tvSelection.Width = width;
			progressBar1.Width = width;
			txtProgress.Width = width;

			tvSelection.Height = Screen.PrimaryScreen.Bounds.Height - Offset(130);

			// The links sit just under the tree, and each button is aligned to the right edge of
			// the control above it.
			lnkSelectAll.Top = tvSelection.Bottom + Offset(1);
			lblSeparator.Top = lnkSelectAll.Top;
			lnkDeselectAll.Top = lnkSelectAll.Top;

			txtProgress.Height = Screen.PrimaryScreen.Bounds.Height - Offset(156);

			btnRefresh.Top = tvSelection.Bottom + Offset(5);
			btnCancel.Top = txtProgress.Bottom + Offset(5);

			btnRefresh.Left = tvSelection.Right - btnRefresh.Width;
			btnCancel.Left = txtProgress.Right - btnCancel.Width;

			lblProgress.Left = txtProgress.Right - lblProgress.Width;
		}

		/// <summary>
		/// Each Checked assignment raises AfterCheck, which cascades and sets bSaveSelection and
		/// bLoadFeeds, so the change is saved on Deactivate.
		/// </summary>
		private void lnkDeselectAll_Click(object sender, System.EventArgs e)
		{
			foreach(TreeNode folderNode in tvSelection.Nodes)
			{
				folderNode.Checked = false;

				foreach(TreeNode feedNode in folderNode.Nodes)
				{
					feedNode.Checked = false;
				}
			}
		}

		/// <summary>
		/// Ticking every node goes through AfterCheck the same way, so the Refresh button becomes
		/// enabled whenever the tree has nodes.
		/// </summary>
		private void lnkSelectAll_Click(object sender, System.EventArgs e)
		{
			foreach(TreeNode folderNode in tvSelection.Nodes)
			{
				folderNode.Checked = true;

				foreach(TreeNode feedNode in folderNode.Nodes)
				{
					feedNode.Checked = true;
				}
			}
		}

		/// <summary>
		/// Detaches itself while it sets other nodes' Checked values, since each of those
		/// assignments would otherwise re-enter this handler. A node with children passes its tick
		/// down to all of them; a node without children ticks its parent when any sibling, itself
		/// included, is ticked. A folder with no feeds takes the leaf branch and, having no parent,
		/// changes nothing else.
		/// </summary>
		private void tvSelection_AfterCheck(object sender, System.Windows.Forms.TreeViewEventArgs e)
		{
			// Any tick change invalidates aryFeeds and marks the selection for saving.
			bLoadFeeds = true;
			bSaveSelection = true;

			tvSelection.AfterCheck -= new TreeViewEventHandler(tvSelection_AfterCheck);

			if(e.Node.Nodes.Count > 0)
			{
				//Folder Node
				foreach(TreeNode feedNode in e.Node.Nodes)
				{
					feedNode.Checked = e.Node.Checked;
				}
			}
			else
			{
				//Feed Node
				if(e.Node.Parent != null)
				{
					bool isChecked = false;
					foreach(TreeNode siblingNode in e.Node.Parent.Nodes)
					{
						if(siblingNode.Checked)
						{
							isChecked = true;
							break;
						}
					}

					e.Node.Parent.Checked = isChecked;
				}
			}

			tvSelection.AfterCheck += new TreeViewEventHandler(tvSelection_AfterCheck);

			EnableRefresh();
		}

		/// <summary>
		/// Looks only at top-level nodes; a folder is ticked whenever any of its feeds is, so this
		/// also covers feeds inside folders. With no nodes the button is disabled.
		/// </summary>
		private void EnableRefresh()
		{
			foreach(TreeNode folderNode in tvSelection.Nodes)
			{
				if(folderNode.Checked)
				{
					btnRefresh.Enabled = true;
					return;
				}
			}

			btnRefresh.Enabled = false;
		}

		/// <summary>
		/// Ignored while a refresh runs. LoadFeeds is called on the UI thread before the worker
		/// starts, so the worker reads a list built from the current ticks. The worker is a
		/// background thread and does not keep the process alive.
		/// </summary>
		private void StartUpdate(bool showMsgBox)
		{
			if(!bUpdating)
			{
				//Update GUI
				lblStatus.Text = "Refreshing feeds...";
				// Resets the display to 0% and shows the progress panel in place of the selection.
				lblProgress.Text = "0%";
				progressBar1.Value = 0;
				txtProgress.Text = string.Empty;
				btnCancel.Text = "Cancel";
				pnlSelection.Visible = false;
				pnlProgress.Visible = true;

				//Feeds to be updated
				LoadFeeds();

				// A thread object left from an earlier run is aborted before the field is
				// replaced.
				if(updateThread != null)
				{
					updateThread.Abort();
					updateThread = null;
				}

				// Read by UpdateFeeds and CancelUpdate to decide on MsgBox.Show and MsgBox.Clear.
				bMsgBox = showMsgBox;
				updateThread = new System.Threading.Thread(new System.Threading.ThreadStart(UpdateFeeds));
				updateThread.IsBackground = true;
				updateThread.Start();
			}
		}

		/// <summary>
		/// Setting bUpdating to false makes Progress_Changed and Progress_Completed ignore any call
		/// still queued from the aborted worker, so the "Cancelled" text stays in place.
		/// </summary>
		private void CancelUpdate()
		{
			if(updateThread != null)
			{
				updateThread.Abort();
				updateThread = null;
			}

			lblStatus.Text = "Cancelled";
			progressBar1.Value = 100;
			txtProgress.Text = "Refresh cancelled" + "\r\n\r\n" + txtProgress.Text;
			btnCancel.Text = "Finish";

			bUpdating = false;
			if(bMsgBox)
			{
				MsgBox.Clear();
			}
		}

		/// <summary>
		/// Skipped when bLoadFeeds is false, reusing the previous list and dProgress. Folders
		/// contribute their ticked children and loose feeds contribute themselves; unticked nodes
		/// are left out.
		/// </summary>
		private void LoadFeeds()
		{
			if(bLoadFeeds)
			{
				bLoadFeeds = false;

				aryFeeds.Clear();

				string[] tag;
				string[] data;
				foreach(TreeNode folderNode in tvSelection.Nodes)
				{
					//Folder Node
					if(folderNode.ImageIndex == 0)
					{
						foreach(TreeNode feedNode in folderNode.Nodes)
						{
							//Feed
							if(feedNode.Checked)
							{
								tag = (string[])feedNode.Tag;

								data = new string[3];
								data[0] = tag[0];
								data[1] = feedNode.Text;
								data[2] = tag[2];
								aryFeeds.Add(data);
							}
						}
					}
					//Feed Node
					else if(folderNode.ImageIndex == 1)
					{
						if(folderNode.Checked)
						{
							tag = (string[])folderNode.Tag;

							data = new string[3];
							data[0] = tag[0];
							data[1] = folderNode.Text;
							data[2] = tag[2];
							aryFeeds.Add(data);
						}
					}
				}

				// The config sync counts as one extra item and each item as two half-steps: with 3
				// feeds, 100 / ((3 + 1) × 2) = 12.5 percent per half-step. With no ticked feeds it
				// is 100 / 2 = 50.
				dProgress = 100d / ((aryFeeds.Count + 1) * 2);
			}
		}

		/// <summary>
		/// Runs on the worker thread. A "No Network" exception from Synchronize ends the run with
		/// an error; any other exception from it is ignored, and the feeds are still refreshed.
		/// </summary>
		private void UpdateFeeds()
		{
			bUpdating = true;

			if(bMsgBox)
			{
				MsgBox.Show("Refreshing feeds...", AppName, MessageIcon.Information);
			}

			//Synchronize to download latest config.xml
			try
			{
				Synchronize();
			}
			catch(Exception ex)
			{
				if(ex.Message == "No Network")
				{
					this.Invoke(
						new EventHandler(Progress_Completed), 
						new object[]{"Cannot connect to the Internet;Refresh failed:\r\nCannot connect to the Internet", EventArgs.Empty}
						);
					bUpdating = false;
					if(bMsgBox)
					{
						MsgBox.Clear();
					}
					return;
				}
			}

			// Taken once, so every item stored during this run gets the same created value.
			DateTime created = DateTime.Now;

			//Connection to update feeds
			try
			{
				SqlCeConnection conn = new SqlCeConnection(ConnString);

				try
				{
					conn.Open();

					string[] feed;
					int feedId;
					// Each feed has its own try, so a bad id or an exception from one feed moves
					// on to the next.
					for(int c = 0; c < aryFeeds.Count; c++)
					{
						try
						{
							feed = (string[])aryFeeds[c];
							feedId = int.Parse(feed[0]);
							UpdateFeedData(conn, feedId, feed[1], feed[2], created);
						}
						catch
						{
						}
					}

					conn.Close();
				}
				finally
				{
					if(conn != null)
					{
						conn.Dispose();
					}
				}
			}
			catch(SqlCeException ex)
			{
				// Two native error codes get their own message; any other database error shows its
				// own text. The text before ';' becomes the status label in Progress_Completed.
				string sMessage = string.Empty;

				//Handle other than No Network error
				if(ex.NativeError == 25046)
				{
					sMessage = "Refresh failed:\r\nDatabase cannot be found. Please check your Database settings";
				}
				else if(ex.NativeError == 25017)
				{
					sMessage = "Refresh failed:\r\nDatabase is corrupted. Please create a new database";
				}
				else
				{
					sMessage = "Refresh failed:\r\n" + ex.Message;
				}

				this.Invoke(
					new EventHandler(Progress_Completed), 
					new object[]{"Unable to refresh;" + sMessage, EventArgs.Empty}
					);
				bUpdating = false;
				if(bMsgBox)
				{
					MsgBox.Clear();
				}
				return;
			}
			catch(Exception ex)
			{
				// Any other exception reports its message under the same "Unable to refresh"
				// status.
				string sMessage = "Refresh failed:\r\n" + ex.Message;

				this.Invoke(
					new EventHandler(Progress_Completed), 
					new object[]{"Unable to refresh;" + sMessage, EventArgs.Empty}
					);
				bUpdating = false;
				if(bMsgBox)
				{
					MsgBox.Clear();
				}
				return;
			}

			// The "status;details" text travels as the sender argument, and Progress_Completed
			// splits it on ';'.
			this.Invoke(
				new EventHandler(Progress_Completed), 
				new object[]{"Completed;Refresh completed", EventArgs.Empty}
				);

			// Cleared only after the completion call, which Invoke runs synchronously on the UI
			// thread, so the handler still sees bUpdating as true.
			bUpdating = false;
			if(bMsgBox)
			{
				MsgBox.Clear();
			}
		}

		/// <summary>
		/// Runs through Invoke on the UI thread and shows whatever the worker last stored in
		/// iProgress and sProgress.
		/// </summary>
		private void Progress_Changed(object sender, System.EventArgs e)
		{
			//Update GUI
			if(bUpdating)
			{
				lblProgress.Text = iProgress.ToString() + "%";
				progressBar1.Value = iProgress;
				txtProgress.Text = sProgress;
			}
		}

		/// <summary>
		/// Splits on ';': part 0 goes to the status label and part 1 goes on top of the log, e.g.
		/// "Completed;Refresh completed". Only a completed run raises the two reload flags for the
		/// other processes.
		/// </summary>
		private void Progress_Completed(object sender, System.EventArgs e)
		{
			//Update GUI
			if(bUpdating)
			{
				string[] result = sender.ToString().Split(';');
				lblStatus.Text = result[0];
				txtProgress.Text = result[1] + "\r\n\r\n" + txtProgress.Text;
				progressBar1.Value = 100;
				btnCancel.Text = "Finish";

				if(lblStatus.Text == "Completed")
				{
					lblProgress.Text = "100%";

					//Notify Ticker To Reload Data
					Registry.SetString(Registry.RootKey.LocalMachine, EventKey, "TickerFeedDataChanged", "true");

					//Notify RSS To Reload Data
					Registry.SetString(Registry.RootKey.LocalMachine, EventKey, "RssFeedDataChanged", "true");
				}
			}
		}

		/// <summary>
		/// Downloads one feed and, when its content looks new, replaces its stored items. Progress
		/// holds the log from before this feed, and each status rewrites this feed's entry on top
		/// of it, so the log keeps one entry per feed, newest first. A feed adds two half-steps of
		/// dProgress whatever the result: one after the download and one at the end, or both at
		/// once when nothing was downloaded.
		/// </summary>
		private void UpdateFeedData(SqlCeConnection conn, int id, string title, string xmlUrl, DateTime date)
		{
			//Update Progress
			string Progress = sProgress;
			string Prefix = title + "\r\nStatus: ";
			sProgress = Prefix + "Downloading...\r\n\r\n" + Progress;
			this.Invoke(new EventHandler(Progress_Changed));

			//Get RSS Feed
			string lastModified = GetModifiedDate(conn, id);
			int length = 0;
			bool notModified = false;
			// The stored Last-Modified text is sent as If-Modified-Since; DownloadFeed updates
			// lastModified and length only on a successful download.
			XmlDocument feedXml = DownloadFeed(xmlUrl, ref lastModified, ref length, ref notModified);

			// A second try is made only when the first failed for a reason other than "not
			// modified".
			if(feedXml == null && !notModified)
			{
				//Try again
				feedXml = DownloadFeed(xmlUrl, ref lastModified, ref length, ref notModified);
			}

			if(feedXml == null)
			{
				// A 304 reply counts as up to date, and the stored items stay as they are.
				if(notModified)
				{
					//Update Progress
					iProgress = (int)Math.Floor(iProgress + dProgress * 2);
					sProgress = Prefix + "Updated\r\n\r\n" + Progress;
					this.Invoke(new EventHandler(Progress_Changed));
					return;
				}
				else
				{
					//Update Progress
					iProgress = (int)Math.Floor(iProgress + dProgress * 2);
					sProgress = Prefix + "Cannot connect to " + xmlUrl + "\r\n\r\n" + Progress;
					this.Invoke(new EventHandler(Progress_Changed));
					return;
				}
			}

			//Update Progress
			iProgress = (int)Math.Floor(iProgress + dProgress);
			sProgress = Prefix + "Updating...\r\n\r\n" + Progress;
			this.Invoke(new EventHandler(Progress_Changed));

			//Process RSS Data
			try
			{
				// The root element name picks the parser; the three branches run the same staging
				// steps with different XPath.
				string doc_element = feedXml.DocumentElement.Name;

				if(doc_element == "rss")
				{
					//RSS Data
					string chk_update = length.ToString() + " " + feedXml.SelectSingleNode(@"//channel/item[1]/title").InnerText;
					// The change key is the downloaded text length plus the first item's title,
					// e.g. "5321 Top story"; when it matches the stored key, the feed is treated
					// as unchanged and reported as updated without touching the database. A feed
					// with no items makes SelectSingleNode return null, so reading InnerText
					// throws and the feed is reported as unable to update.
					if(CheckUpdate(conn, id, chk_update))
					{
						// The staging table is emptied first, so the count and the copy below see
						// only this feed's items.
						DeleteTempFeedData(conn);
						ProcessRSSData(conn, feedXml, id, date);
						if(GetTempFeedDataCount(conn) > 0)
						{
							// Old items are removed only when staging has rows, so a parse that
							// yields nothing keeps the previous items.
							DeleteOldFeedData(conn, id);
							InsertNewFeedData(conn);
							// The check key and the modified date are stored only after a
							// successful replace, so a feed that yielded no items is downloaded
							// and parsed again on the next refresh.
							UpdateCheck(conn, id, chk_update);
							SetModifiedDate(conn, id, lastModified);
						}
					}
				}
				else if(doc_element == "feed")
				{
					//ATOM Data
					XmlNamespaceManager nsmgr = CreateNsMgr(feedXml, "atom");
					// Atom elements are matched through the "atom" prefix that CreateNsMgr binds
					// to the root's namespace.
					string chk_update = length.ToString() + " " + feedXml.SelectSingleNode(@"//atom:entry[1]/atom:title", nsmgr).InnerText;
					if(CheckUpdate(conn, id, chk_update))
					{
						DeleteTempFeedData(conn);
						ProcessATOMData(conn, feedXml, nsmgr, id, date);
						if(GetTempFeedDataCount(conn) > 0)
						{
							DeleteOldFeedData(conn, id);
							InsertNewFeedData(conn);
							UpdateCheck(conn, id, chk_update);
							SetModifiedDate(conn, id, lastModified);
						}
					}
				}
				else if(doc_element == "rdf:RDF")
				{
					//RDF Data
					XmlNamespaceManager nsmgr = CreateNsMgr(feedXml, "rss");
					// RDF items are matched through an "rss" prefix bound to the root's default
					// namespace or to an explicit xmlns:rss.
					string chk_update = length.ToString() + " " + feedXml.SelectSingleNode(@"//rss:item[1]/rss:title", nsmgr).InnerText;
					if(CheckUpdate(conn, id, chk_update))
					{
						DeleteTempFeedData(conn);
						ProcessRDFData(conn, feedXml, nsmgr, id, date);
						if(GetTempFeedDataCount(conn) > 0)
						{
							DeleteOldFeedData(conn, id);
							InsertNewFeedData(conn);
							UpdateCheck(conn, id, chk_update);
							SetModifiedDate(conn, id, lastModified);
						}
					}
				}
				else
				{
					// Any other root goes to the catch below and is reported as unable to update.
					throw new Exception("Invalid file format.");
				}
			}
			catch
			{
				//Update Progress
				iProgress = (int)Math.Floor(iProgress + dProgress);
				sProgress = Prefix + "Unable to update\r\n\r\n" + Progress;
				this.Invoke(new EventHandler(Progress_Changed));
				return;
			}

			//Update Progress
			iProgress = (int)Math.Floor(iProgress + dProgress);
			sProgress = Prefix + "Updated\r\n\r\n" + Progress;
			this.Invoke(new EventHandler(Progress_Changed));
		}

		/// <summary>
		/// Returns the parsed feed, or null after a timeout, an HTTP error, a "not modified" reply
		/// or content without a known root; notModified tells the 304 case apart. A document is
		/// loaded only for status 200, and only then do lastModified and length change.
		/// </summary>
		private XmlDocument DownloadFeed(string url, ref string lastModified, ref int length, ref bool notModified)
		{
			notModified = false;

			XmlDocument xmlFeed = new XmlDocument();
			xmlFeed.XmlResolver = null;
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
			request.Timeout = 10000; //10s

			if(lastModified != string.Empty)
			{
				// The stored text was written by response.LastModified.ToString() below and is
				// parsed back here.
				request.IfModifiedSince = DateTime.Parse(lastModified);
			}

			HttpWebResponse response = null;

			try
			{
				response = (HttpWebResponse)request.GetResponse();

				if(response.StatusCode == HttpStatusCode.OK)
				{
					Stream stream = response.GetResponseStream();
					// Read whole first, so the text is decoded in the encoding that the feed's
					// XML declaration names.
					MemoryStream bytes = new MemoryStream();
					byte[] buffer = new byte[4096];
					for(int read; (read = stream.Read(buffer, 0, buffer.Length)) > 0; )
						bytes.Write(buffer, 0, read);
					// Writing left the position at the end, so without this rewind the reader
					// would read nothing.
					bytes.Position = 0;
					// DeclaredEncoding inspects a copy of the raw bytes, and the reader then
					// decodes the same bytes from the start.
					StreamReader sr = new StreamReader(bytes, DeclaredEncoding(bytes.ToArray()));

					string xmlData = sr.ReadToEnd();
					sr.Close();
					stream.Close();

					//Check for rss, feed or rdf element
					int xmlIndex = xmlData.IndexOf("<rss");
					// The search order is rss, then feed, then rdf:RDF, each over the whole text;
					// anything before the match, such as the original declaration, a byte order
					// mark or a stylesheet instruction, is dropped.
					if(xmlIndex == -1)
					{
						xmlIndex = xmlData.IndexOf("<feed");
						if(xmlIndex == -1)
						{
							xmlIndex = xmlData.IndexOf("<rdf:RDF");
							if(xmlIndex == -1)
							{
								throw new Exception("Invalid file format.");
							}
						}
					}

					// The text is already decoded, so a fresh utf-8 declaration replaces the
					// dropped one; LoadXml parses the string and does not decode it again.
					xmlFeed.LoadXml(@"<?xml version=""1.0"" encoding=""utf-8"" ?>" + xmlData.Substring(xmlIndex));
					// Stored by UpdateFeedData only after a successful replace; length counts
					// decoded characters, not bytes.
					lastModified = response.LastModified.ToString();
					length = xmlData.Length;
				}
			}
			catch(WebException web_ex)
			{
				// HttpWebRequest reports a 304 reply as a WebException whose Response carries the
				// status; any other status or a timeout leaves notModified false.
				response = (HttpWebResponse)web_ex.Response;

				if(response != null && response.StatusCode == HttpStatusCode.NotModified)
				{
					notModified = true; //Not A Error, Feed Not Modified
				}

				//Set To Null
				xmlFeed = null;
			}
			catch
			{
				xmlFeed = null;
			}
			finally
			{
				// Abort and Close release the connection on every path out of the try.
				request.Abort();
				if(response != null)
				{
					response.Close();
				}
			}

			return xmlFeed;
		}

		/// <summary>
		/// The encoding that an XML declaration at the start of the data names, or UTF-8 when there
		/// is none or the name is not known. A byte order mark still wins in the reader.
		/// </summary>
		private static Encoding DeclaredEncoding(byte[] data)
		{
			// Only the first 200 bytes are read, as ASCII, and only text without '<' may come
			// before "<?xml"; e.g. encoding="ISO-8859-1" there yields that encoding, while a
			// declaration beyond 200 bytes is not seen.
			System.Text.RegularExpressions.Match declared = System.Text.RegularExpressions.Regex.Match(Encoding.ASCII.GetString(data, 0, Math.Min(data.Length, 200)), @"^[^<]*<\?xml[^>]*encoding\s*=\s*[""']([^""']+)[""']");
			try
			{
				// Encoding.GetEncoding throws ArgumentException for a name the platform does not
				// know, which falls back to UTF-8.
				return declared.Success ? Encoding.GetEncoding(declared.Groups[1].Value) : Encoding.UTF8;
			}
			catch(ArgumentException)
			{
				return Encoding.UTF8;
			}
		}

		/// <summary>
		/// Builds the prefix map used by all XPath in the Atom and RDF parsers: prefix is bound to
		/// the root's default namespace or to an explicit xmlns:prefix, and a dc declaration on the
		/// root is registered as "dc". Declarations placed below the root are not read.
		/// </summary>
		private XmlNamespaceManager CreateNsMgr(XmlDocument doc, string prefix)
		{
			XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
			foreach(XmlAttribute attr in doc.DocumentElement.Attributes)
			{
				//Check For Either "xmlns" Or "xmlns:atom"
				if(attr.LocalName == "xmlns" || (attr.LocalName == prefix && attr.Prefix == "xmlns"))
				{
					nsmgr.AddNamespace(prefix, attr.Value);
				}
				else if(attr.LocalName == "dc" && attr.Prefix == "xmlns")
				{
					//Check For Dublin Core Namespace
					nsmgr.AddNamespace(attr.LocalName, attr.Value);
				}
			}
			return nsmgr;
		}

		/// <summary>
		/// Drops "\n" and shrinks runs of spaces by replacing three spaces with one, then two with
		/// one, twice. Five spaces trace as 5 → 3 → 2 → 1.
		/// </summary>
		private string FormatTitle(string title)
		{
			title = title.Replace("\n", "");
			title = title.Replace("   ", " ");
			title = title.Replace("  ", " ");
			title = title.Replace("  ", " ");
			return title;
		}

		/// <summary>
		/// Each item's pubDate falls back to the channel's; items without a title are skipped, and
		/// items with an enclosure go through the overload that also stores its url, length and
		/// type. The channel argument is the feed id stored with each row.
		/// </summary>
		private void ProcessRSSData(SqlCeConnection conn, XmlDocument doc, int channel, DateTime date)
		{
			string chnl_pubdate = string.Empty;
			XmlNode node_pubDate = doc.SelectSingleNode(@"//channel/pubDate");
			if(node_pubDate != null)
			{
				chnl_pubdate = node_pubDate.InnerText.Trim();
			}

			XmlNodeList nodes = doc.SelectNodes(@"//channel/item");
			string title;
			string link;
			string description;
			string pubdate;
			string source;
			string enclosure_url;
			string enclosure_length;
			string enclosure_type;

			foreach(XmlNode node in nodes)
			{
				title = string.Empty;
				link = string.Empty;
				description = string.Empty;
				pubdate = string.Empty;
				source = string.Empty;

				XmlNode node_title = node.SelectSingleNode("title");
				XmlNode node_link = node.SelectSingleNode("link");
				XmlNode node_description = node.SelectSingleNode("description");
				XmlNode node_pubDateitem = node.SelectSingleNode("pubDate");
				XmlNode node_source = node.SelectSingleNode("source");
				XmlNode node_enclosure = node.SelectSingleNode("enclosure");

				if(node_title != null)
				{
					title = node_title.InnerText.Trim();
				}

				if(node_link != null)
				{
					link = node_link.InnerText.Trim();
				}

				if(node_description != null)
				{
					description = node_description.InnerText.Trim();
				}

				if(node_pubDateitem != null)
				{
					pubdate = node_pubDateitem.InnerText.Trim();
				}
				else
				{
					pubdate = chnl_pubdate;
				}

				if(node_source != null)
				{
					source = node_source.InnerText.Trim();
				}

				if(node_enclosure != null)
				{
					enclosure_url = string.Empty;
					enclosure_length = string.Empty;
					enclosure_type = string.Empty;

					if(node_enclosure.Attributes["url"] != null)
					{
						enclosure_url = node_enclosure.Attributes["url"].Value.Trim();
					}

					if(node_enclosure.Attributes["length"] != null)
					{
						enclosure_length = node_enclosure.Attributes["length"].Value.Trim();
					}

					if(node_enclosure.Attributes["type"] != null)
					{
						enclosure_type = node_enclosure.Attributes["type"].Value.Trim();
					}

					if(title != string.Empty)
					{
						InsertTempFeedData(conn, channel, FormatTitle(title), link, description, pubdate, source, enclosure_url, enclosure_length, enclosure_type, date);
					}
				}
				else if(title != string.Empty)
				{
					InsertTempFeedData(conn, channel, FormatTitle(title), link, description, pubdate, source, date);
				}
			}
		}

		/// <summary>
		/// The feed date is the first match of updated, then modified, then published, then issued,
		/// searched over the whole document. For entries, the first entry decides which date
		/// element is used and every later entry reads only that kind; "none" matches no case, so
		/// later entries fall back to the feed date.
		/// </summary>
		private void ProcessATOMData(SqlCeConnection conn, XmlDocument doc, XmlNamespaceManager nsmgr, int channel, DateTime date)
		{
			string feed_date = string.Empty;
			XmlNode feed_updated = doc.SelectSingleNode(@"//atom:updated", nsmgr);
			if(feed_updated == null)
			{
				feed_updated = doc.SelectSingleNode(@"//atom:modified", nsmgr);
				if(feed_updated == null)
				{
					feed_updated = doc.SelectSingleNode(@"//atom:published", nsmgr);
					if(feed_updated == null)
					{
						feed_updated = doc.SelectSingleNode(@"//atom:issued", nsmgr);
					}
				}
			}
			if(feed_updated != null)
			{
				feed_date = feed_updated.InnerText.Trim();
			}

			string entry_datetype = string.Empty;
			XmlNodeList nodes = doc.SelectNodes(@"//atom:entry", nsmgr);
			string title;
			string link;
			string description;
			string content;
			string pubDate;
			string source;
			string enclosure_url;
			string enclosure_length;
			string enclosure_type;

			foreach(XmlNode node in nodes)
			{
				title = string.Empty;
				link = string.Empty;
				description = string.Empty;
				content = string.Empty;
				pubDate = string.Empty;
				source = string.Empty;

				XmlNode node_title = node.SelectSingleNode("atom:title", nsmgr);
				// Prefers the rel="alternate" link and falls back to the first link element.
				XmlNode node_link = node.SelectSingleNode("atom:link[@rel='alternate']", nsmgr);
				if(node_link == null)
				{
					node_link = node.SelectSingleNode("atom:link", nsmgr);
				}
				XmlNode node_summary = node.SelectSingleNode("atom:summary", nsmgr);
				XmlNode node_content = node.SelectSingleNode("atom:content", nsmgr);
				XmlNode node_pubDate = null;
				if(entry_datetype == string.Empty)
				{
					entry_datetype = "updated";
					node_pubDate = node.SelectSingleNode("atom:updated", nsmgr);
					if(node_pubDate == null)
					{
						entry_datetype = "modified";
						node_pubDate = node.SelectSingleNode("atom:modified", nsmgr);
						if(node_pubDate == null)
						{
							entry_datetype = "published";
							node_pubDate = node.SelectSingleNode("atom:published", nsmgr);
							if(node_pubDate == null)
							{
								entry_datetype = "issued";
								node_pubDate = node.SelectSingleNode("atom:issued", nsmgr);
								if(node_pubDate == null)
								{
									entry_datetype = "none";
								}
							}
						}
					}
				}
				else
				{
					switch(entry_datetype)
					{
						case "updated":
							node_pubDate = node.SelectSingleNode("atom:updated", nsmgr);
							break;

						case "modified":
							node_pubDate = node.SelectSingleNode("atom:modified", nsmgr);
							break;

						case "published":
							node_pubDate = node.SelectSingleNode("atom:published", nsmgr);
							break;

						case "issued":
							node_pubDate = node.SelectSingleNode("atom:issued", nsmgr);
							break;
					}
				}
				XmlNode node_source = node.SelectSingleNode("atom:source", nsmgr);
				XmlNode node_enclosure = node.SelectSingleNode("atom:link[@rel='enclosure']", nsmgr);

				if(node_title != null)
				{
					title = node_title.InnerText.Trim();
				}

				if(node_link != null)
				{
					if(node_link.Attributes["href"] != null)
					{
						link = node_link.Attributes["href"].Value.Trim();
					}
				}

				if(node_summary != null)
				{
					description = node_summary.InnerText.Trim();
				}

				if(node_content != null)
				{
					content = node_content.InnerText.Trim();
				}

				if(node_pubDate != null)
				{
					pubDate = node_pubDate.InnerText.Trim();
				}
				else
				{
					pubDate = feed_date;
				}

				if(node_source != null)
				{
					XmlNode source_title = node_source.SelectSingleNode("atom:title", nsmgr);
					if(source_title != null)
					{
						source = source_title.InnerText.Trim();
					}
				}

				if(node_enclosure != null)
				{
					enclosure_url = string.Empty;
					enclosure_length = string.Empty;
					enclosure_type = string.Empty;

					if(node_enclosure.Attributes["href"] != null)
					{
						enclosure_url = node_enclosure.Attributes["href"].Value.Trim();
					}

					if(node_enclosure.Attributes["length"] != null)
					{
						enclosure_length = node_enclosure.Attributes["length"].Value.Trim();
					}

					if(node_enclosure.Attributes["type"] != null)
					{
						enclosure_type = node_enclosure.Attributes["type"].Value.Trim();
					}

					if(title != string.Empty)
					{
						//Set description
						if(description != string.Empty && content != string.Empty)
						{
							description = "Summary:<br>" + description + "<br><br>" + content;
						}
						else
						{
							description = description + content;
						}

						InsertTempFeedData(conn, channel, FormatTitle(title), link, description, pubDate, source, enclosure_url, enclosure_length, enclosure_type, date);
					}
				}
				else if(title != string.Empty)
				{
					//Set description
					if(description != string.Empty && content != string.Empty)
					{
						description = "Summary:<br>" + description + "<br><br>" + content;
					}
					else
					{
						description = description + content;
					}

					InsertTempFeedData(conn, channel, FormatTitle(title), link, description, pubDate, source, date);
				}
			}
		}

		/// <summary>
		/// The channel's dc:date is the fallback for items without one; RDF items carry no
		/// enclosure, so the short overload is used.
		/// </summary>
		private void ProcessRDFData(SqlCeConnection conn, XmlDocument doc, XmlNamespaceManager nsmgr, int channel, DateTime date)
		{
			string chnl_date = string.Empty;
			XmlNode channel_date = doc.SelectSingleNode(@"//rss:channel/dc:date", nsmgr);
			if(channel_date != null)
			{
				chnl_date = channel_date.InnerText.Trim();
			}

			XmlNodeList nodes = doc.SelectNodes(@"//rss:item", nsmgr);
			string title;
			string link;
			string description;
			string date_item;
			string source;

			foreach(XmlNode node in nodes)
			{
				title = string.Empty;
				link = string.Empty;
				description = string.Empty;
				date_item = string.Empty;
				source = string.Empty;

				XmlNode node_title = node.SelectSingleNode("rss:title", nsmgr);
				XmlNode node_link = node.SelectSingleNode("rss:link", nsmgr);
				XmlNode node_description = node.SelectSingleNode("rss:description", nsmgr);
				XmlNode node_date = node.SelectSingleNode("dc:date", nsmgr);
				XmlNode node_source = node.SelectSingleNode("dc:source", nsmgr);

				if(node_title != null)
				{
					title = node_title.InnerText.Trim();
				}

				if(node_link != null)
				{
					link = node_link.InnerText.Trim();
				}

				if(node_description != null)
				{
					description = node_description.InnerText.Trim();
				}

				if(node_date != null)
				{
					date_item = node_date.InnerText.Trim();
				}
				else
				{
					date_item = chnl_date;
				}

				if(node_source != null)
				{
					source = node_source.InnerText.Trim();
				}

				if(title != string.Empty)
				{
					InsertTempFeedData(conn, channel, FormatTitle(title), link, description, date_item, source, date);
				}
			}
		}

		/// <summary>
		/// ExecuteScalar gives null when no row matches, and a NULL column comes back as DBNull,
		/// whose ToString is empty, so both cases mean no If-Modified-Since header.
		/// </summary>
		private string GetModifiedDate(SqlCeConnection conn, int id)
		{
			string sql = "SELECT lastModified FROM Feeds WHERE id = @id";

			SqlCeCommand cmd = new SqlCeCommand(sql, conn);
			cmd.Parameters.Add("@id", id);

			object val = cmd.ExecuteScalar();
			if(val != null)
			{
				return val.ToString();
			}
			else
			{
				return string.Empty;
			}
		}

		private void SetModifiedDate(SqlCeConnection conn, int id, string lastModified)
		{
			string sql = "UPDATE Feeds SET lastModified = @lastModified WHERE id = @id";

			SqlCeCommand cmd = new SqlCeCommand(sql, conn);
			cmd.Parameters.Add("@id", id);
			cmd.Parameters.Add("@lastModified", lastModified);

			cmd.ExecuteNonQuery();
		}

		/// <summary>
		/// Clears the whole staging table, not one feed's rows; feeds are processed one at a time,
		/// so only the current feed's items can be in it afterwards.
		/// </summary>
		private void DeleteTempFeedData(SqlCeConnection conn)
		{
			string sql = "DELETE Temp_Feed_Data";

			SqlCeCommand cmd = new SqlCeCommand(sql, conn);

			cmd.ExecuteNonQuery();
		}

		/// <summary>
		/// True when the feed's stored key differs from the new one, including when no key is
		/// stored yet.
		/// </summary>
		private bool CheckUpdate(SqlCeConnection conn, int id, string checkUpdate)
		{
			string sql = "SELECT COUNT(*) FROM Feeds WHERE id = @id AND checkUpdate = @checkUpdate";

			SqlCeCommand cmd = new SqlCeCommand(sql, conn);
			cmd.Parameters.Add("@id", id);
			cmd.Parameters.Add("@checkUpdate", checkUpdate);

			return int.Parse(cmd.ExecuteScalar().ToString()) == 0;
		}

		private void UpdateCheck(SqlCeConnection conn, int id, string checkUpdate)
		{
			string sql = "UPDATE Feeds SET checkUpdate = @checkUpdate WHERE id = @id";

			SqlCeCommand cmd = new SqlCeCommand(sql, conn);
			cmd.Parameters.Add("@id", id);
			cmd.Parameters.Add("@checkUpdate", checkUpdate);

			cmd.ExecuteNonQuery();
		}

		/// <summary>
		/// Used for items without an enclosure; the enclosure columns are not set.
		/// </summary>
		private void InsertTempFeedData(SqlCeConnection conn, int channel, string title, string link, string description, string pubdate, string source, DateTime date)
		{
			string sql = @"INSERT INTO Temp_Feed_Data (channel, title, link, description, pubdate, source, created)
							 			VALUES (@channel, @title, @link, @description, @pubdate, @source, @created)";

			SqlCeCommand cmd = new SqlCeCommand(sql, conn);
			cmd.Parameters.Add("@channel", channel);
			cmd.Parameters.Add("@title", title);
			cmd.Parameters.Add("@link", link);
			cmd.Parameters.Add("@description", description);
			cmd.Parameters.Add("@pubdate", pubdate);
			cmd.Parameters.Add("@source", source);
			cmd.Parameters.Add("@created", date);

			cmd.ExecuteNonQuery();
		}

		/// <summary>
		/// Enclosure length is stored as text in decimal megabytes rounded to two places: "1234567"
		/// → 1.234567 → "1.23MB". A value that does not parse, such as an empty string, is kept
		/// with " bytes" appended.
		/// </summary>
		private void InsertTempFeedData(SqlCeConnection conn, int channel, string title, string link, string description, string pubdate, string source, string enclosure_url, string enclosure_length, string enclosure_type, DateTime date)
		{
			try
			{
				//Save Size in MB
				decimal size = decimal.Parse(enclosure_length);
				size = decimal.Round(size / 1000000, 2);
				enclosure_length = size.ToString() + "MB";
			}
			catch
			{
				enclosure_length += " bytes";
			}

			string sql = @"INSERT INTO Temp_Feed_Data (channel, title, link, description, pubdate, source, enclosure_url, enclosure_length, enclosure_type, created)
							 			VALUES (@channel, @title, @link, @description, @pubdate, @source, @enclosure_url, @enclosure_length, @enclosure_type, @created)";

			SqlCeCommand cmd = new SqlCeCommand(sql, conn);
			cmd.Parameters.Add("@channel", channel);
			cmd.Parameters.Add("@title", title);
			cmd.Parameters.Add("@link", link);
			cmd.Parameters.Add("@description", description);
			cmd.Parameters.Add("@pubdate", pubdate);
			cmd.Parameters.Add("@source", source);
			cmd.Parameters.Add("@enclosure_url", enclosure_url);
			cmd.Parameters.Add("@enclosure_length", enclosure_length);
			cmd.Parameters.Add("@enclosure_type", enclosure_type);
			cmd.Parameters.Add("@created", date);
			
			cmd.ExecuteNonQuery();
		}

		/// <summary>
		/// Read after parsing to decide whether this feed's stored items are replaced.
		/// </summary>
		private int GetTempFeedDataCount(SqlCeConnection conn)
		{
			string sql = "SELECT COUNT(*) FROM Temp_Feed_Data";

			SqlCeCommand cmd = new SqlCeCommand(sql, conn);

			return int.Parse(cmd.ExecuteScalar().ToString());
		}

		/// <summary>
		/// Removes every stored item of one feed; called just before the staging copy.
		/// </summary>
		private void DeleteOldFeedData(SqlCeConnection conn, int channel)
		{
			string sql = "DELETE FROM Feed_Data WHERE channel = @channel";

			SqlCeCommand cmd = new SqlCeCommand(sql, conn);
			cmd.Parameters.Add("@channel", channel);
			
			cmd.ExecuteNonQuery();
		}

		/// <summary>
		/// Copies the whole staging table, which holds only the current feed's rows because
		/// DeleteTempFeedData ran before parsing.
		/// </summary>
		private void InsertNewFeedData(SqlCeConnection conn)
		{
			string sql = @"INSERT INTO Feed_Data (channel, title, link, description, pubdate, source, enclosure_url, enclosure_length, enclosure_type, created)
                            SELECT channel, title, link, description, pubdate, source, enclosure_url, enclosure_length, enclosure_type, created FROM Temp_Feed_Data";

			SqlCeCommand cmd = new SqlCeCommand(sql, conn);
			cmd.ExecuteNonQuery();
		}

		/// <summary>
		/// Downloads the remote configuration and merges it with the local copy, carrying over each
		/// country's "selected" value from the local copy. The root's children are a "default" node
		/// and country nodes, whose opml, ads and pics sub-nodes hold a file URL as text and a
		/// local file name in "name". Throws "No Network" only when the download failed and a
		/// network check fails; other problems are logged and return normally, so UpdateFeeds goes
		/// on to the feeds.
		/// </summary>
		private void Synchronize()
		{
			//Update Progress
			iProgress = 0;
			// Starts progress from 0; like a feed, the sync adds two half-steps: one after loading
			// and one at the end, or both at once when the download failed.
			string Prefix = "config.example\r\n" + "Status: ";
			sProgress = Prefix + "Connecting...";
			this.Invoke(new EventHandler(Progress_Changed));

			//Load Config File
			XmlDocument newConfigXml = LoadXml(ConfigUrl);

			// A failed download on a working network leaves the local configuration and files
			// unchanged and counts both half-steps at once.
			if(newConfigXml == null)
			{
				//Check Network
				if(!Network.IsConnected())
				{
					sProgress = Prefix + "Unable to connect";
					this.Invoke(new EventHandler(Progress_Changed));
					throw new Exception("No Network");
				}

				if(!Network.IsInternet())
				{
					sProgress = Prefix + "Unable to connect";
					this.Invoke(new EventHandler(Progress_Changed));
					throw new Exception("No Network");
				}

				//Update Progress								
				iProgress = (int)Math.Floor(iProgress + dProgress * 2);
				sProgress = Prefix + "Unable to connect";
				this.Invoke(new EventHandler(Progress_Changed));
				return;
			}
			else
			{
				//Update Progress
				iProgress = (int)Math.Floor(iProgress + dProgress);
				sProgress = Prefix + "Synchronizing...";
				this.Invoke(new EventHandler(Progress_Changed));

				//Western, Asian, etc...
				XmlNodeList region_nodes = newConfigXml.DocumentElement.ChildNodes;
				// A configuration without children writes nothing and is still reported as
				// synchronized.
				if(region_nodes.Count > 0)
				{
					try
					{
						//Check That Image Folder Exists
						if(!Directory.Exists(ImgPath))
						{
							Directory.CreateDirectory(ImgPath);
						}					

						//Load Existing Config File
						XmlDocument oldConfigXml = LoadXml(DataPath + ConfigFile);
						if(oldConfigXml != null)
						{
							XmlNodeList region_children = oldConfigXml.DocumentElement.ChildNodes;
							if(region_children.Count > 0)
							{
								// Starts with every country name from the local copy; names found
								// again in the new configuration are removed, and the rest have
								// their files deleted after the loop.
								ArrayList unMatch = new ArrayList();

								//Build Country Name List To Delete Missing Country Files
								foreach(XmlNode old_country_node in region_children)
								{
									//Only Add Countries, Not Default Files
									if(old_country_node.LocalName != "default")
									{
										unMatch.Add(old_country_node.Attributes["name"].Value);
									}
								}

								//Record To Be Added/Updated
								foreach(XmlNode new_country_node in region_nodes)
								{
									//Processing Default First
									if(new_country_node.LocalName == "default")
									{
										// The default node's ads and pictures are kept up to date
										// whether or not any country is selected.
										XmlNode default_node = oldConfigXml.SelectSingleNode("//default");
										if(default_node != null)
										{
											//Update/New Files
											UpdateSubNode("opml", new_country_node, default_node);
											UpdateSubNode("ads", new_country_node, default_node);
											UpdatePicsFile("pics", new_country_node, default_node);
										}
										else
										{
											UpdateSubNode("opml", new_country_node);
											UpdateSubNode("ads", new_country_node);
											UpdatePicsFile("pics", new_country_node);
										}
									}
									else //Country Node
									{
										// Country names go through XPathString, so a name with
										// quotes still forms a valid XPath literal.
										XmlNode country_node = oldConfigXml.SelectSingleNode("//country[@name=" + XPathString(new_country_node.Attributes["name"].Value) + "]");
										// A known country has its OPML refreshed; its ads and
										// pictures are kept only when the local copy has
										// selected="true", which is copied into the new node, and
										// otherwise their files are deleted and their nodes
										// removed from the new configuration.
										if(country_node != null)
										{
											//Country Exist in Old Config.xml	
											unMatch.Remove(new_country_node.Attributes["name"].Value); //Remove From Delete Name List

											//Update/New OPMLs
											UpdateSubNode("opml", new_country_node, country_node);

											//Country Selected
											if(country_node.Attributes["selected"].Value == "true")
											{
												//Update Country Node
												new_country_node.Attributes["selected"].Value = "true";

												//Update/New Country Ads
												UpdateSubNode("ads", new_country_node, country_node);

												//Update/New Country Pictures
												UpdatePicsFile("pics", new_country_node, country_node);
											}
											else //Country Not Selected
											{
												//Delete Any Ads or Pictures Files
												XmlNode country_ad_node = country_node.SelectSingleNode("ads");
												XmlNode country_pic_node = country_node.SelectSingleNode("pics");

												if(country_ad_node != null)
												{
													DeleteFile(CombineInFolder(DataPath, country_ad_node.Attributes["name"].Value));
												}

												if(country_pic_node != null)
												{
													DeletePicsFile(CombineInFolder(DataPath, country_pic_node.Attributes["name"].Value));
												}

												//Remove Any New Ads or Pictures Nodes
												XmlNode new_country_ads_node = new_country_node.SelectSingleNode("ads");
												XmlNode new_country_pics_node = new_country_node.SelectSingleNode("pics");

												if(new_country_ads_node != null)
												{
													new_country_node.RemoveChild(new_country_ads_node);
												}

												if(new_country_pics_node != null)
												{
													new_country_node.RemoveChild(new_country_pics_node);
												}
											}
										}
										else //Country Does Not Exist in Old Config.xml
										{
											//Update/New OPMLs
											UpdateSubNode("opml", new_country_node);

											//Remove Any Ads or Pictures Nodes
											XmlNode new_country_ads_node = new_country_node.SelectSingleNode("ads");
											XmlNode new_country_pics_node = new_country_node.SelectSingleNode("pics");

											if(new_country_ads_node != null)
											{
												new_country_node.RemoveChild(new_country_ads_node);
											}

											if(new_country_pics_node != null)
											{
												new_country_node.RemoveChild(new_country_pics_node);
											}
										}
									}
								}

								//Delete Old Country Files
								for(int i = 0; i < unMatch.Count; i++)
								{
									DeleteOldFiles(unMatch[i].ToString(), oldConfigXml);
								}
							}
							else //Local Config.xml Is Empty
							{
								// Same handling as having no local copy: every country is new, so
								// only its OPML is fetched and its ads and pictures nodes are
								// dropped, and only the default node keeps them.
								foreach(XmlNode new_country_node in region_nodes)
								{
									//Update/New OPMLs
									UpdateSubNode("opml", new_country_node);

									if(new_country_node.LocalName == "default")
									{
										//Update/New Default Ads
										UpdateSubNode("ads", new_country_node);

										//Update/New Default Pictures
										UpdatePicsFile("pics", new_country_node);
									}
									else
									{
										//Remove Any Ads or Pictures Nodes
										XmlNode new_country_ads_node = new_country_node.SelectSingleNode("ads");
										XmlNode new_country_pics_node = new_country_node.SelectSingleNode("pics");

										if(new_country_ads_node != null)
										{
											new_country_node.RemoveChild(new_country_ads_node);
										}

										if(new_country_pics_node != null)
										{
											new_country_node.RemoveChild(new_country_pics_node);
										}
									}									
								}
							}
						}
						else //No Local Copy Of Config.xml
						{
							foreach(XmlNode new_country_node in region_nodes)
							{
								//Update/New OPMLs
								UpdateSubNode("opml", new_country_node);

								if(new_country_node.LocalName == "default")
								{
									//Update/New Default Ads
									UpdateSubNode("ads", new_country_node);

									//Update/New Default Pictures
									UpdatePicsFile("pics", new_country_node);
								}
								else
								{
									//Remove Any Ads or Pictures Nodes
									XmlNode new_country_ads_node = new_country_node.SelectSingleNode("ads");
									XmlNode new_country_pics_node = new_country_node.SelectSingleNode("pics");

									if(new_country_ads_node != null)
									{
										new_country_node.RemoveChild(new_country_ads_node);
									}

									if(new_country_pics_node != null)
									{
										new_country_node.RemoveChild(new_country_pics_node);
									}
								}
							}
						}

						//Save New Config.xml
						newConfigXml.Save(DataPath + ConfigFile);

						//Generate Advertisements and Pictures Filenames List
						GenTempFiles(region_nodes);
					}
					catch
					{
						//Update Progress
						iProgress = (int)Math.Floor(iProgress + dProgress);
						// An exception during the merge is logged and counted as one half-step;
						// the return skips the final "Synchronized" step.
						sProgress = Prefix + "Unable to synchronize";
						this.Invoke(new EventHandler(Progress_Changed));
						return;
					}
				}
			}

			//Update Progress
			iProgress = (int)Math.Floor(iProgress + dProgress);
			sProgress = Prefix + "Synchronized";
			this.Invoke(new EventHandler(Progress_Changed));
		}

		/// <summary>
		/// Merges the ads files of the default node and of selected countries into one file, and
		/// the pictures lists the same way, by joining each file root's inner XML under a new
		/// &lt;root&gt;. A listed file that does not load is skipped. A failure to parse or save
		/// the merged text is swallowed, and the file from an earlier run is left as it was.
		/// </summary>
		private void GenTempFiles(XmlNodeList nodes)
		{
			//Verfiy that temp folder exists
			if(!Directory.Exists(TempPath))
			{
				Directory.CreateDirectory(TempPath);
			}

			ArrayList aryAds = new ArrayList();
			ArrayList aryPics = new ArrayList();

			foreach(XmlNode node in nodes)
			{
				if(node.LocalName == "default")
				{
					XmlNode node_ads = node.SelectSingleNode("ads");
					if(node_ads != null)
					{
						aryAds.Add(node_ads.Attributes["name"].Value);
					}

					XmlNode node_pics = node.SelectSingleNode("pics");
					if(node_pics != null)
					{
						aryPics.Add(node_pics.Attributes["name"].Value);
					}
				}
				else
				{
					// Countries need selected="true", the value Synchronize carried over from the
					// local copy.
					if(node.Attributes["selected"].Value == "true")
					{
						XmlNode country_ad_node = node.SelectSingleNode("ads");
						if(country_ad_node != null)
						{
							aryAds.Add(country_ad_node.Attributes["name"].Value);
						}

						XmlNode country_pic_node = node.SelectSingleNode("pics");
						if(country_pic_node != null)
						{
							aryPics.Add(country_pic_node.Attributes["name"].Value);
						}
					}
				}
			}

			XmlDocument doc = null;

			//Consolidate Ads
			StringBuilder ads = new StringBuilder();
			ads.Append(@"<?xml version=""1.0"" encoding=""utf-8"" ?><root>");
			for(int i = 0; i < aryAds.Count; i++)
			{
				XmlDocument adsDoc = LoadXml(CombineInFolder(DataPath, aryAds[i].ToString()));
				if(adsDoc != null)
				{
					// The last loaded document object is reused to parse and save the merged text.
					doc = adsDoc;
					ads.Append(doc.DocumentElement.InnerXml);
				}
			}
			ads.Append("</root>");

			try
			{
				doc.LoadXml(ads.ToString());
				doc.Save(TempPath + TempAdsFile);
			}
			catch
			{
			}

			//Consolidate Pictures
			StringBuilder pics = new StringBuilder();
			pics.Append(@"<?xml version=""1.0"" encoding=""utf-8"" ?><root>");
			for(int i = 0; i < aryPics.Count; i++)
			{
				XmlDocument picsDoc = LoadXml(CombineInFolder(DataPath, aryPics[i].ToString()));
				if(picsDoc != null)
				{
					doc = picsDoc;
					pics.Append(doc.DocumentElement.InnerXml);
				}
			}
			pics.Append("</root>");

			try
			{
				doc.LoadXml(pics.ToString());
				doc.Save(TempPath + TempPicsFile);
			}
			catch
			{
			}
		}

		/// <summary>
		/// Compares one sub-node, opml or ads, between the new and old configuration. When its
		/// update value differs or its file is missing, the file is downloaded from the node's text
		/// and saved under the new name, and a renamed old file is deleted. If the download fails,
		/// the old update, name and URL are copied into the new node, so the saved configuration
		/// still matches the file on disk. A vanished sub-node has its file deleted; one with no
		/// old counterpart is handled as new.
		/// </summary>
		private void UpdateSubNode(string subNodeName, XmlNode newNode, XmlNode oldNode)
		{
			XmlNode old_node = oldNode.SelectSingleNode(subNodeName);
			if(old_node != null)
			{
				XmlNode new_node = newNode.SelectSingleNode(subNodeName);
				if(new_node != null)
				{
					//Check If Name Is Different
					string NewFile = new_node.Attributes["name"].Value;
					string NewPath = CombineInFolder(DataPath, NewFile);

					//Process File
					if(IsUpdated(new_node, old_node) || !File.Exists(NewPath))
					{
						//Load OPML/ADS
						XmlDocument NewDoc = LoadXml(new_node.InnerText);

						//If Loaded Sucessfully
						if(NewDoc != null)
						{
							//Save OPML/ADS
							NewDoc.Save(NewPath);

							//Name Different, Then Delete Old File
							string OldFile = old_node.Attributes["name"].Value;
							if(NewFile != OldFile)
							{
								//Delete Old File
								DeleteFile(CombineInFolder(DataPath, OldFile));
							}
						}
						else
						{
							//Use Old File Without Updating Attributes
							new_node.Attributes["update"].Value = old_node.Attributes["update"].Value;
							new_node.Attributes["name"].Value = old_node.Attributes["name"].Value;
							new_node.InnerText = old_node.InnerText;
						}
					}
				}
				else
				{
					//Delete Old File Since It Is No Longer Used
					DeleteFile(CombineInFolder(DataPath, old_node.Attributes["name"].Value));
				}
			}
			else
			{
				//Process New File
				UpdateSubNode(subNodeName, newNode);
			}
		}

		/// <summary>
		/// Same merge rules as UpdateSubNode, but success also requires every changed or new
		/// picture to download through SavePictures. When the list is unchanged and its file
		/// exists, CheckPictures only fetches images missing from ImgPath. A dropped pics node has
		/// its list and images deleted.
		/// </summary>
		private void UpdatePicsFile(string subNodeName, XmlNode newNode, XmlNode oldNode)
		{
			XmlNode old_node = oldNode.SelectSingleNode(subNodeName);
			if(old_node != null)
			{
				XmlNode new_node = newNode.SelectSingleNode(subNodeName);
				if(new_node != null)
				{
					//Check If Name Is Different
					string NewFile = new_node.Attributes["name"].Value;
					string NewPath = CombineInFolder(DataPath, NewFile);

					//Process Pictures
					if(IsUpdated(new_node, old_node) || !File.Exists(NewPath))
					{
						//Load Pictures Xml
						XmlDocument NewDoc = LoadXml(new_node.InnerText);

						//If Loaded Sucessfully
						if(NewDoc != null)
						{
							string OldFile = old_node.Attributes["name"].Value;

							//Download Pictures
							if(SavePictures(NewDoc, OldFile))
							{
								//Save Pictures Xml
								NewDoc.Save(NewPath);

								//Name Different, Then Delete Old File
								if(NewFile != OldFile)
								{
									//Delete Old File
									DeleteFile(CombineInFolder(DataPath, OldFile));
								}
							}
							else
							{
								//Use Old File Without Updating Attributes
								new_node.Attributes["update"].Value = old_node.Attributes["update"].Value;
								new_node.Attributes["name"].Value = old_node.Attributes["name"].Value;
								new_node.InnerText = old_node.InnerText;
							}
						}
						else
						{
							//Use Old File Without Updating Attributes
							new_node.Attributes["update"].Value = old_node.Attributes["update"].Value;
							new_node.Attributes["name"].Value = old_node.Attributes["name"].Value;
							new_node.InnerText = old_node.InnerText;
						}
					}
					else
					{
						//Verify Existing Pictures
						CheckPictures(NewPath);
					}
				}
				else
				{
					//Delete Old File Since It Is No Longer Used
					DeletePicsFile(CombineInFolder(DataPath, old_node.Attributes["name"].Value));
				}
			}
			else
			{
				//Process New Pictures
				UpdatePicsFile(subNodeName, newNode);
			}
		}

		/// <summary>
		/// For a sub-node with no old counterpart, downloads the file named by the node's text and
		/// saves it in DataPath; if it cannot be loaded the node is removed, so the saved
		/// configuration does not list a file that was never written.
		/// </summary>
		private void UpdateSubNode(string subNodeName, XmlNode newNode)
		{
			XmlNode sub_node = newNode.SelectSingleNode(subNodeName);
			if(sub_node != null)
			{
				//Load Ads/OPML
				XmlDocument sub_doc = LoadXml(sub_node.InnerText);

				//If Loaded Sucessfully
				if(sub_doc != null)
				{
					//Save Ads/OPML
					sub_doc.Save(CombineInFolder(DataPath, sub_node.Attributes["name"].Value));
				}
				else
				{
					//Remove Ads/OPML Node
					newNode.RemoveChild(sub_node);
				}
			}
		}

		/// <summary>
		/// The node is kept only when both the list and all its pictures were downloaded; otherwise
		/// it is removed from the new configuration, while images already saved stay in ImgPath.
		/// </summary>
		private void UpdatePicsFile(string subNodeName, XmlNode newNode)
		{
			XmlNode sub_node = newNode.SelectSingleNode(subNodeName);
			if(sub_node != null)
			{
				//Load Pictures Xml
				XmlDocument sub_doc = LoadXml(sub_node.InnerText);

				//If Loaded Sucessfully
				if(sub_doc != null)
				{
					//Download Pictures
					if(SavePictures(sub_doc))
					{
						//Save Pictures Xml
						sub_doc.Save(CombineInFolder(DataPath, sub_node.Attributes["name"].Value));
					}
					else
					{
						//Remove Pictures Node
						newNode.RemoveChild(sub_node);
					}
				}
				else
				{
					//Remove Pictures Node
					newNode.RemoveChild(sub_node);
				}
			}
		}

		/// <summary>
		/// Each child of the list root is read as a picture with name and url attributes; only
		/// files missing from ImgPath are downloaded, and a failed download is left for the next
		/// run.
		/// </summary>
		private void CheckPictures(string path)
		{
			XmlDocument doc = LoadXml(path);
			if(doc != null)
			{
				XmlNodeList pics_nodes = doc.DocumentElement.ChildNodes;
				string NewPath;
				string url;

				foreach(XmlNode pics_node in pics_nodes)
				{
					NewPath = CombineInFolder(ImgPath, pics_node.Attributes["name"].Value);
					if(!File.Exists(NewPath))
					{
						url = pics_node.Attributes["url"].Value;
						DownloadPicture(url, NewPath);
					}
				}
			}
		}

		/// <summary>
		/// Downloads only pictures that are new, have a changed update value or lack a file,
		/// matching old and new entries by name among the old list's file elements. The first
		/// failed download returns false at once, before any image is deleted; once all succeed,
		/// images named only in the old list are deleted. With no old list, or an empty one,
		/// everything is downloaded.
		/// </summary>
		private bool SavePictures(XmlDocument newDoc, string oldFilename)
		{
			XmlDocument oldDoc = LoadXml(CombineInFolder(DataPath, oldFilename));

			if(oldDoc != null)
			{
				XmlNodeList old_pictures = oldDoc.DocumentElement.ChildNodes;
				if(old_pictures.Count > 0)
				{
					ArrayList unMatch = new ArrayList();

					foreach(XmlNode old_node in old_pictures)
					{
						unMatch.Add(old_node.Attributes["name"].Value);
					}

					XmlNodeList new_pictures = newDoc.DocumentElement.ChildNodes;

					string new_name;
					XmlNode old_pics_node;
					string url;
					string NewPath;

					foreach(XmlNode new_pics_node in new_pictures)
					{
						new_name = new_pics_node.Attributes["name"].Value;
						old_pics_node = oldDoc.SelectSingleNode(@"//file[@name='" + new_name + "']");
					
						if(old_pics_node != null)
						{
							unMatch.Remove(new_name);

							NewPath = CombineInFolder(ImgPath, new_name);
							if(!IsUpdated(new_pics_node, old_pics_node) && File.Exists(NewPath))
							{
								//Same, Do Not Download
								continue;
							}
							
							url = new_pics_node.Attributes["url"].Value;
							if(!DownloadPicture(url, NewPath))
							{
								return false;
							}
						}
						else
						{
							//New Picture, Download
							url = new_pics_node.Attributes["url"].Value;
							NewPath = CombineInFolder(ImgPath, new_name);
							if(!DownloadPicture(url, NewPath))
							{
								return false;
							}
						}
					}

					//Delete Pictures That Are Not Used Anymore
					for(int n = 0; n < unMatch.Count; n++)
					{
						DeleteFile(CombineInFolder(ImgPath, unMatch[n].ToString()));
					}

					return true;
				}
				else
				{
					return SavePictures(newDoc);
				}
			}
			else
			{
				return SavePictures(newDoc);
			}
		}

		/// <summary>
		/// Downloads every picture in order and stops at the first failure, returning false;
		/// pictures saved before that stay on disk.
		/// </summary>
		private bool SavePictures(XmlDocument newDoc)
		{
			XmlNodeList new_pictures = newDoc.DocumentElement.ChildNodes;
			string url;
			string path;

			foreach(XmlNode node in new_pictures)
			{
				url = node.Attributes["url"].Value;
				path = CombineInFolder(ImgPath, node.Attributes["name"].Value);

				if(!DownloadPicture(url, path))
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Any difference in the update attribute counts as a change; the values are compared as
		/// text, not ordered.
		/// </summary>
		private bool IsUpdated(XmlNode newNode, XmlNode oldNode)
		{
			return newNode.Attributes["update"].Value != oldNode.Attributes["update"].Value;
		}

		/// <summary>
		/// Takes a local path or a URL. A null XmlResolver stops the document from fetching
		/// external DTDs or entities while loading. Any failure gives null, which callers treat as
		/// "not available".
		/// </summary>
		private XmlDocument LoadXml(string path)
		{
			XmlDocument xml = new XmlDocument();
			xml.XmlResolver = null;
			try
			{
				xml.Load(path);
			}
			catch
			{
				xml = null;
			}
			return xml;
		}

		/// <summary>
		/// Decodes the downloaded image with Bitmap and writes it as BMP at dest, whatever the
		/// source format, overwriting an existing file; any exception returns false.
		/// </summary>
		private bool DownloadPicture(string source, string dest)
		{
			try
			{
				WebRequest rq = WebRequest.Create(source);
				WebResponse rs = rq.GetResponse();

				using(Stream stream = rs.GetResponseStream())
				using(Bitmap img = new Bitmap(stream))
				using(FileStream fs = new FileStream(dest, FileMode.Create, FileAccess.Write))
				{
					img.Save(fs, System.Drawing.Imaging.ImageFormat.Bmp);
				}

				rs.Close();
			}
			catch
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Quotes a country name as an XPath string literal. XPath has no escapes, so a name with an
		/// apostrophe goes in double quotes, and one with both kinds is joined with concat().
		/// </summary>
		private static string XPathString(string value)
		{
			if(value.IndexOf('\'') < 0) return "'" + value + "'";
			if(value.IndexOf('"') < 0) return "\"" + value + "\"";
			// For example, O'Neil "Jr" becomes concat('O', "'", 'Neil "Jr"'): each apostrophe
			// closes the single-quoted part, is inserted as "'", and a new part opens.
			return "concat('" + value.Replace("'", "', \"'\", '") + "')";
		}

		/// <summary>
		/// Looks up the country in the old configuration and deletes its OPML and ads files and its
		/// pictures list together with all listed images.
		/// </summary>
		private void DeleteOldFiles(string countryName, XmlDocument oldDoc)
		{
			XmlNode country_node = oldDoc.SelectSingleNode("//country[@name=" + XPathString(countryName) + "]");
			XmlNode opml_node = country_node.SelectSingleNode("opml");
			XmlNode ads_node = country_node.SelectSingleNode("ads");
			XmlNode pics_node = country_node.SelectSingleNode("pics");

			if(opml_node != null)
			{
				DeleteFile(CombineInFolder(DataPath, opml_node.Attributes["name"].Value));
			}

			if(ads_node != null)
			{
				DeleteFile(CombineInFolder(DataPath, ads_node.Attributes["name"].Value));
			}

			if(pics_node != null)
			{
				DeletePicsFile(CombineInFolder(DataPath, pics_node.Attributes["name"].Value));
			}
		}

		/// <summary>
		/// Deletes every image listed in the pictures file, then the file itself; if the list does
		/// not load, only the list file is deleted.
		/// </summary>
		private void DeletePicsFile(string path)
		{
			XmlDocument doc = LoadXml(path);
			if(doc != null)
			{
				XmlNodeList pic_nodes = doc.DocumentElement.ChildNodes;
				if(pic_nodes.Count > 0)
				{
					foreach(XmlNode node in pic_nodes)
					{
						DeleteFile(CombineInFolder(ImgPath, node.Attributes["name"].Value));
					}
				}
			}

			DeleteFile(path);
		}

		/// <summary>
		/// Resolves name inside folder and throws IOException when the result lands outside it: for
		/// folder \App\data and name ..\x.xml the full path is \App\x.xml, which does not start
		/// with \App\data\ and is rejected. The base ends in exactly one separator, so data and
		/// data\ give the same base, and a sibling such as data2 does not match; case is ignored.
		/// Inside Synchronize the exception surfaces as "Unable to synchronize".
		/// </summary>
		private string CombineInFolder(string folder, string name)
		{
			string baseDir = Path.GetFullPath(folder).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
			string full = Path.GetFullPath(Path.Combine(baseDir, name));
			if(!full.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
			{
				throw new IOException("Invalid file name.");
			}
			return full;
		}

		/// <summary>
		/// Checks existence first, so a missing file is simply skipped.
		/// </summary>
		private void DeleteFile(string path)
		{
			if(File.Exists(path))
			{
				File.Delete(path);
			}
		}
	}
}
