/*
 * Shows the app's main window. One panel holds a tree with a "Promotions" node and a "Feeds" root,
 * which holds folders and feeds read from a SQL Server Compact database. The other panel lists a
 * feed's items, or the promotion rows, when one of those nodes is opened. The constructor checks
 * registration, creates the data folders, connects to the database, and loads the tree, the
 * promotions table and the picture ads before starting a one-second timer. Each tick polls
 * "true"/"false" flags under App.EventKey in the registry, reloads what a raised flag names,
 * resets it, and rotates the picture ad. Toolbar edits write the database first, then patch the
 * tree in place and raise "SyncFeedChanged".
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Data;
using System.Data.SqlServerCe;
using System.Xml;
using System.IO;
using System.Reflection;
using System.Threading;
using Resco.Controls.AdvancedList;
using cutil;

namespace TorsaLio
{
	/// <summary>
	/// Main window listing the feed folders, feeds and their items.
	/// </summary>
	public class Main : System.Windows.Forms.Form
	{
        private System.ComponentModel.IContainer components;
		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.MenuItem mnuMenu;
		private System.Windows.Forms.ImageList imageList1;
		private System.Windows.Forms.Panel pnlMain;
		private cutil.TreeView tvMain;
		private System.Windows.Forms.MenuItem mnuAddFeeds;
		private System.Windows.Forms.MenuItem mnuSettings;
		private System.Windows.Forms.MainMenu mainMenu2;
		private System.Windows.Forms.MenuItem mnuClose;
		private System.Windows.Forms.Panel pnlList;
		private System.Windows.Forms.Panel pnlAdvList;
		private System.Windows.Forms.Panel pnlChannel;
		private System.Windows.Forms.Label lblChannel;
		private System.Windows.Forms.Timer timer1;
		/// <summary>
		/// Both start at 0, so the first timer tick always sees a size change and calls
		/// AdjustControls to lay out for the real screen.
		/// </summary>
		private int ScreenWidth, ScreenHeight;
		private Resco.Controls.AdvancedList.AdvancedList advList;
		/// <summary>
		/// Set whenever PopulateTreeView fails, so that timer1_Tick retries the rebuild on later
		/// ticks.
		/// </summary>
		private bool bPopulateTreeView = false;
		/// <summary>
		/// Set after a tapped node opens its list. The list's first focus loss then pulls focus
		/// back once.
		/// </summary>
		private bool bLostFocus = false;
		/// <summary>
		/// True only while at least one folder exists. tvMain_AfterSelect copies it into the Move
		/// button for feed nodes.
		/// </summary>
		private bool bMove = false;
		/// <summary>
		/// Number of folder rows. PopulateTreeView sets it, and NewFolder and DeleteFolder keep it
		/// in step.
		/// </summary>
		private int folderCount = 0;
		/// <summary>
		/// Counts consecutive failed tree rebuilds in timer1_Tick. It is reset to 0 on success or
		/// after the third failure.
		/// </summary>
		private int err = 0;
		/// <summary>
		/// Set by a successful feed or folder delete. Main_Deactivate turns it into one
		/// "TickerFeedChanged" signal.
		/// </summary>
		private bool bDeleted = false;
		/// <summary>
		/// Lets Main_Closing close the form even while the item list is showing. It is used when
		/// startup fails.
		/// </summary>
		private bool bForceClose = false;
		private System.Windows.Forms.ToolBar toolBar1;
		private System.Windows.Forms.ToolBarButton tbRename;
		private System.Windows.Forms.ToolBarButton tbDelete;
		private System.Windows.Forms.ToolBarButton tbMove;
		private System.Windows.Forms.ToolBarButton tbNew;
		private System.Windows.Forms.ToolBarButton tbRefresh;
		private System.Windows.Forms.ToolBarButton toolBarButton1;
		private System.Windows.Forms.MenuItem mnuRead;
		private System.Windows.Forms.ToolBarButton toolBarButton2;

		/// <summary>
		/// Promotion rows with the same four columns the cell templates bind to. It is bound to
		/// advList when the Promotions node is opened.
		/// </summary>
		private DataTable dtAds;
		private Resco.Controls.AdvancedList.TextCell txtId;
		private Resco.Controls.AdvancedList.TextCell txtTitle;
		private Resco.Controls.AdvancedList.TextCell txtDate;
		private Resco.Controls.AdvancedList.TextCell txtEnclosure;
		/// <summary>
		/// The list uses six templates in this order: three unselected ones (0–2) for titles 15, 28
		/// and 41 pixels tall, then their selected versions (3–5).
		/// </summary>
		private Resco.Controls.AdvancedList.RowTemplate rowTemplate;
		private Resco.Controls.AdvancedList.TextCell txtId1;
		private Resco.Controls.AdvancedList.TextCell txtTitle1;
		private Resco.Controls.AdvancedList.TextCell txtDate1;
		private Resco.Controls.AdvancedList.TextCell txtEnclosure1;
		private Resco.Controls.AdvancedList.RowTemplate rowTemplate1;
		private Resco.Controls.AdvancedList.TextCell txtId2;
		private Resco.Controls.AdvancedList.TextCell txtTitle2;
		private Resco.Controls.AdvancedList.TextCell txtDate2;
		private Resco.Controls.AdvancedList.TextCell txtEnclosure2;
		private Resco.Controls.AdvancedList.RowTemplate rowTemplate2;
		private Resco.Controls.AdvancedList.TextCell txtIdS;
		private Resco.Controls.AdvancedList.TextCell txtTitleS;
		private Resco.Controls.AdvancedList.TextCell txtDateS;
		private Resco.Controls.AdvancedList.TextCell txtEnclosureS;
		private Resco.Controls.AdvancedList.RowTemplate rowTemplateS;
		private Resco.Controls.AdvancedList.TextCell txtIdS1;
		private Resco.Controls.AdvancedList.TextCell txtTitleS1;
		private Resco.Controls.AdvancedList.TextCell txtDateS1;
		private Resco.Controls.AdvancedList.TextCell txtEnclosureS1;
		private Resco.Controls.AdvancedList.RowTemplate rowTemplateS1;
		private Resco.Controls.AdvancedList.TextCell txtIdS2;
		private Resco.Controls.AdvancedList.TextCell txtTitleS2;
		private Resco.Controls.AdvancedList.TextCell txtDateS2;
		private Resco.Controls.AdvancedList.TextCell txtEnclosureS2;
		private Resco.Controls.AdvancedList.RowTemplate rowTemplateS2;
		/// <summary>
		/// Set when a tap lands on a row that is not yet selected. advList_RowSelect consumes it to
		/// open that row.
		/// </summary>
		private bool bOpenItem = false;
		private System.Windows.Forms.PictureBox picBox;
		/// <summary>
		/// Link of the picture ad now shown. When it is empty, tapping the picture does nothing.
		/// </summary>
		private string sPicUrl = String.Empty;
		/// <summary>
		/// Child nodes of the pictures XML. Each node supplies "name", "link" and "duration"
		/// attributes.
		/// </summary>
		private XmlNodeList picsNodes;
		/// <summary>
		/// Timer ticks the current picture has been shown. It is compared against iDuration.
		/// </summary>
		private int iTick = 0;
		/// <summary>
		/// Number of ticks the current picture stays up. It is read from the picture's "duration"
		/// attribute.
		/// </summary>
		private int iDuration = 3;
		/// <summary>
		/// Index of the next picture to show. RotatePicAd wraps it to 0 after the last node.
		/// </summary>
		private int iIndex = 0;
		private System.Windows.Forms.MenuItem menuItem1;
		private System.Windows.Forms.MenuItem mnuHelp;
		private System.Windows.Forms.MenuItem mnuHelpTopics;
		private System.Windows.Forms.MenuItem mnuSupport;
		private System.Windows.Forms.MenuItem mnuFeedBack;
		private System.Windows.Forms.MenuItem menuItem10;
		private System.Windows.Forms.MenuItem mnuActivate;
		private System.Windows.Forms.MenuItem menuItem2;
		private System.Windows.Forms.MenuItem mnuUpgrade;
		private System.Windows.Forms.MenuItem mnuAbout;
		private System.Windows.Forms.ImageList imageList2;
		private System.Windows.Forms.ImageList imageList3;

		public Main()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			// Must follow InitializeComponent, because it places advList into pnlAdvList and sizes
			// cells from this.Width.
			InitializeAdvList();

			App.DeviceID = Utility.GetDeviceID();

			// When the registration check fails, the form closes at once with bForceClose set, so
			// Main_Closing does not cancel the close.
			if (CheckAppStatus())
			{
                // save process ID in registry
                Registry.SetString(Registry.RootKey.LocalMachine, App.RegKey, "MainEXE", System.Diagnostics.Process.GetCurrentProcess().Id.ToString());

				// The temp and data folders sit beside the executable and are created on first
				// run.
				App.Path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
				App.TempPath = App.Path + "\\temp";
				App.DataPath = App.Path + "\\data";
	
				if(!Directory.Exists(App.TempPath))
				{
					Directory.CreateDirectory(App.TempPath);
				}				
				if(!Directory.Exists(App.DataPath))
				{
					Directory.CreateDirectory(App.DataPath);
				}
				
				// Trailing backslashes are added only after the existence checks. Later code then
				// joins file names directly, as in App.TempPath + App.AdsFile.
				App.TempPath = App.TempPath + "\\";
				App.DataPath = App.DataPath + "\\";

				// Images live under the data folder, for example <exe folder>\data\images\.
				App.ImgPath = App.DataPath + "images";

				if(!Directory.Exists(App.ImgPath))
				{
					Directory.CreateDirectory(App.ImgPath);
				}

				App.ImgPath = App.ImgPath + "\\";
	
				// An offset of 2 or more selects the 32×32 icon list (imageList2). Otherwise the
				// default-size imageList3 is used, for both the toolbar and the tree.
				App.ScreenOffset = App.GetScreenOffset(); 
				if(App.ScreenOffset >= 2)
				{
					toolBar1.ImageList = imageList2;
                    tvMain.ImageList = imageList2;
				}
				else
				{
					toolBar1.ImageList = imageList3;
					tvMain.ImageList = imageList3;
				}

				App.GetSettings();

				// If the connection fails, the form closes with bForceClose so the Closing handler
				// lets it go.
				if(!Database.Connect())
				{
					MessageBox.Show("Database not found. Please check your database settings.", App.Name);
					bForceClose = true;
					this.Close();
				}
				else
				{
					// A failed first load is not fatal; the timer retries it.
					if(!PopulateTreeView())
						bPopulateTreeView = true;

					// CreateTable must run before LoadTable, which clears and fills dtAds. The
					// timer starts last so its first tick sees loaded state.
					LoadPicAds();
					CreateTable();
					LoadTable();
					timer1.Enabled = true;
				}
			}
			else
			{
				bForceClose = true;
				this.Close();
			}
						
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Disposes the designer container only for an explicit dispose, then lets the base
			// Form release the window.
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Main));
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.mnuMenu = new System.Windows.Forms.MenuItem();
			this.mnuAddFeeds = new System.Windows.Forms.MenuItem();
			this.mnuSettings = new System.Windows.Forms.MenuItem();
			this.menuItem1 = new System.Windows.Forms.MenuItem();
			this.mnuHelp = new System.Windows.Forms.MenuItem();
			this.mnuHelpTopics = new System.Windows.Forms.MenuItem();
			this.mnuSupport = new System.Windows.Forms.MenuItem();
			this.mnuFeedBack = new System.Windows.Forms.MenuItem();
			this.menuItem10 = new System.Windows.Forms.MenuItem();
			this.mnuActivate = new System.Windows.Forms.MenuItem();
			this.menuItem2 = new System.Windows.Forms.MenuItem();
			this.mnuUpgrade = new System.Windows.Forms.MenuItem();
			this.mnuAbout = new System.Windows.Forms.MenuItem();
			this.imageList1 = new System.Windows.Forms.ImageList();
			this.pnlMain = new System.Windows.Forms.Panel();
			this.picBox = new System.Windows.Forms.PictureBox();
			this.tvMain = new cutil.TreeView();
			this.mainMenu2 = new System.Windows.Forms.MainMenu();
			this.mnuRead = new System.Windows.Forms.MenuItem();
			this.mnuClose = new System.Windows.Forms.MenuItem();
			this.pnlList = new System.Windows.Forms.Panel();
			this.pnlAdvList = new System.Windows.Forms.Panel();
			this.pnlChannel = new System.Windows.Forms.Panel();
			this.lblChannel = new System.Windows.Forms.Label();
			this.timer1 = new System.Windows.Forms.Timer();
			this.toolBar1 = new System.Windows.Forms.ToolBar();
			this.toolBarButton2 = new System.Windows.Forms.ToolBarButton();
			this.tbRename = new System.Windows.Forms.ToolBarButton();
			this.tbDelete = new System.Windows.Forms.ToolBarButton();
			this.tbMove = new System.Windows.Forms.ToolBarButton();
			this.tbNew = new System.Windows.Forms.ToolBarButton();
			this.toolBarButton1 = new System.Windows.Forms.ToolBarButton();
			this.tbRefresh = new System.Windows.Forms.ToolBarButton();
			this.imageList3 = new System.Windows.Forms.ImageList();
			this.imageList2 = new System.Windows.Forms.ImageList();
			this.pnlMain.SuspendLayout();
			this.pnlList.SuspendLayout();
			this.pnlChannel.SuspendLayout();
			this.SuspendLayout();
			// 
			// mainMenu1
			// 
			this.mainMenu1.MenuItems.Add(this.mnuMenu);
			// 
			// mnuMenu
			// 
			this.mnuMenu.MenuItems.Add(this.mnuAddFeeds);
			this.mnuMenu.MenuItems.Add(this.mnuSettings);
			this.mnuMenu.MenuItems.Add(this.menuItem1);
			this.mnuMenu.MenuItems.Add(this.mnuHelp);
			this.mnuMenu.Text = "Menu";
			// 
			// mnuAddFeeds
			// 
			this.mnuAddFeeds.Text = "Add Feeds";
			this.mnuAddFeeds.Click += new System.EventHandler(this.mnuAddFeeds_Click);
			// 
			// mnuSettings
			// 
			this.mnuSettings.Text = "Settings";
			this.mnuSettings.Click += new System.EventHandler(this.mnuSettings_Click);
			// 
			// menuItem1
			// 
			this.menuItem1.Text = "-";
			// 
			// mnuHelp
			// 
			this.mnuHelp.MenuItems.Add(this.mnuHelpTopics);
			this.mnuHelp.MenuItems.Add(this.mnuSupport);
			this.mnuHelp.MenuItems.Add(this.mnuFeedBack);
			this.mnuHelp.MenuItems.Add(this.menuItem10);
			this.mnuHelp.MenuItems.Add(this.mnuActivate);
			this.mnuHelp.MenuItems.Add(this.menuItem2);
			this.mnuHelp.MenuItems.Add(this.mnuUpgrade);
			this.mnuHelp.MenuItems.Add(this.mnuAbout);
			this.mnuHelp.Text = "Help";
			// 
			// mnuHelpTopics
			// 
			this.mnuHelpTopics.Text = "Help Topics";
			this.mnuHelpTopics.Click += new System.EventHandler(this.mnuHelpTopics_Click);
			// 
			// mnuSupport
			// 
			this.mnuSupport.Text = "User Support";
			this.mnuSupport.Click += new System.EventHandler(this.mnuSupport_Click);
			// 
			// mnuFeedBack
			// 
			this.mnuFeedBack.Text = "Feedback";
			this.mnuFeedBack.Click += new System.EventHandler(this.mnuFeedBack_Click);
			// 
			// menuItem10
			// 
			this.menuItem10.Text = "-";
			// 
			// mnuActivate
			// 
			this.mnuActivate.Text = "Activate Product";
			this.mnuActivate.Click += new System.EventHandler(this.mnuActivate_Click);
			// 
			// menuItem2
			// 
			this.menuItem2.Text = "-";
			// 
			// mnuUpgrade
			// 
			this.mnuUpgrade.Text = "Check for Updates";
			this.mnuUpgrade.Click += new System.EventHandler(this.mnuUpgrade_Click);
			// 
			// mnuAbout
			// 
			this.mnuAbout.Text = "About TorsaLio";
			this.mnuAbout.Click += new System.EventHandler(this.mnuAbout_Click);
			// 
			// imageList1
			// 
			this.imageList1.Images.Clear();
			this.imageList1.Images.Add(((System.Drawing.Icon)(resources.GetObject("resource"))));
			this.imageList1.Images.Add(((System.Drawing.Icon)(resources.GetObject("resource1"))));
			this.imageList1.Images.Add(((System.Drawing.Icon)(resources.GetObject("resource2"))));
			this.imageList1.Images.Add(((System.Drawing.Icon)(resources.GetObject("resource3"))));
			this.imageList1.Images.Add(((System.Drawing.Icon)(resources.GetObject("resource4"))));
			this.imageList1.Images.Add(((System.Drawing.Image)(resources.GetObject("resource5"))));
			this.imageList1.Images.Add(((System.Drawing.Image)(resources.GetObject("resource6"))));
			this.imageList1.Images.Add(((System.Drawing.Image)(resources.GetObject("resource7"))));
			this.imageList1.Images.Add(((System.Drawing.Icon)(resources.GetObject("resource8"))));
			this.imageList1.Images.Add(((System.Drawing.Image)(resources.GetObject("resource9"))));
			// 
			// pnlMain
			// 
			this.pnlMain.Controls.Add(this.picBox);
			this.pnlMain.Controls.Add(this.tvMain);
			this.pnlMain.Dock = System.Windows.Forms.DockStyle.Fill;
			this.pnlMain.Location = new System.Drawing.Point(0, 0);
			this.pnlMain.Name = "pnlMain";
			this.pnlMain.Size = new System.Drawing.Size(240, 268);
			// 
			// picBox
			// 
			this.picBox.Location = new System.Drawing.Point(5, 221);
			this.picBox.Name = "picBox";
			this.picBox.Size = new System.Drawing.Size(230, 44);
			this.picBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
			this.picBox.Click += new System.EventHandler(this.picBox_Click);
			// 
			// tvMain
			// 
			this.tvMain.ImageList = this.imageList1;
			this.tvMain.Location = new System.Drawing.Point(5, 5);
			this.tvMain.Name = "tvMain";
			this.tvMain.Size = new System.Drawing.Size(230, 213);
			this.tvMain.TabIndex = 4;
			this.tvMain.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.tvMain_AfterSelect);
			this.tvMain.KeyDown += new System.Windows.Forms.KeyEventHandler(this.tvMain_KeyDown);
			this.tvMain.NodeClick += new System.Windows.Forms.TreeNodeClickEventHandler(this.tvMain_NodeClick);
			// 
			// mainMenu2
			// 
			this.mainMenu2.MenuItems.Add(this.mnuRead);
			this.mainMenu2.MenuItems.Add(this.mnuClose);
			// 
			// mnuRead
			// 
			this.mnuRead.Text = "Read";
			this.mnuRead.Click += new System.EventHandler(this.mnuRead_Click);
			// 
			// mnuClose
			// 
			this.mnuClose.Text = "Close";
			this.mnuClose.Click += new System.EventHandler(this.mnuClose_Click);
			// 
			// pnlList
			// 
			this.pnlList.Controls.Add(this.pnlAdvList);
			this.pnlList.Controls.Add(this.pnlChannel);
			this.pnlList.Dock = System.Windows.Forms.DockStyle.Fill;
			this.pnlList.Location = new System.Drawing.Point(0, 0);
			this.pnlList.Name = "pnlList";
			this.pnlList.Size = new System.Drawing.Size(240, 268);
			this.pnlList.Visible = false;
			// 
			// pnlAdvList
			// 
			this.pnlAdvList.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.pnlAdvList.Location = new System.Drawing.Point(0, 20);
			this.pnlAdvList.Name = "pnlAdvList";
			this.pnlAdvList.Size = new System.Drawing.Size(240, 248);
			// 
			// pnlChannel
			// 
			this.pnlChannel.BackColor = System.Drawing.SystemColors.Control;
			this.pnlChannel.Controls.Add(this.lblChannel);
			this.pnlChannel.Dock = System.Windows.Forms.DockStyle.Top;
			this.pnlChannel.Location = new System.Drawing.Point(0, 0);
			this.pnlChannel.Name = "pnlChannel";
			this.pnlChannel.Size = new System.Drawing.Size(240, 20);
			// 
			// lblChannel
			// 
			this.lblChannel.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Bold);
			this.lblChannel.Location = new System.Drawing.Point(5, 3);
			this.lblChannel.Name = "lblChannel";
			this.lblChannel.Size = new System.Drawing.Size(230, 14);
			// 
			// timer1
			// 
			this.timer1.Interval = 1000;
			this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
			// 
			// toolBar1
			// 
			this.toolBar1.Buttons.Add(this.toolBarButton2);
			this.toolBar1.Buttons.Add(this.tbRename);
			this.toolBar1.Buttons.Add(this.tbDelete);
			this.toolBar1.Buttons.Add(this.tbMove);
			this.toolBar1.Buttons.Add(this.tbNew);
			this.toolBar1.Buttons.Add(this.toolBarButton1);
			this.toolBar1.Buttons.Add(this.tbRefresh);
			this.toolBar1.ImageList = this.imageList3;
			this.toolBar1.Name = "toolBar1";
			this.toolBar1.ButtonClick += new System.Windows.Forms.ToolBarButtonClickEventHandler(this.toolBar1_ButtonClick);
			// 
			// toolBarButton2
			// 
			this.toolBarButton2.Style = System.Windows.Forms.ToolBarButtonStyle.Separator;
			// 
			// tbRename
			// 
			this.tbRename.ImageIndex = 3;
			this.tbRename.ToolTipText = "Rename";
			// 
			// tbDelete
			// 
			this.tbDelete.ImageIndex = 0;
			this.tbDelete.ToolTipText = "Delete";
			// 
			// tbMove
			// 
			this.tbMove.ImageIndex = 1;
			this.tbMove.ToolTipText = "Move to Folder...";
			// 
			// tbNew
			// 
			this.tbNew.ImageIndex = 4;
			this.tbNew.ToolTipText = "New Folder";
			// 
			// toolBarButton1
			// 
			this.toolBarButton1.Style = System.Windows.Forms.ToolBarButtonStyle.Separator;
			// 
			// tbRefresh
			// 
			this.tbRefresh.ImageIndex = 8;
			this.tbRefresh.ToolTipText = "Refresh Feeds";
			// 
			// imageList3
			// 
			this.imageList3.Images.Clear();
			this.imageList3.Images.Add(((System.Drawing.Icon)(resources.GetObject("resource10"))));
			this.imageList3.Images.Add(((System.Drawing.Icon)(resources.GetObject("resource11"))));
			this.imageList3.Images.Add(((System.Drawing.Icon)(resources.GetObject("resource12"))));
			this.imageList3.Images.Add(((System.Drawing.Icon)(resources.GetObject("resource13"))));
			this.imageList3.Images.Add(((System.Drawing.Icon)(resources.GetObject("resource14"))));
			this.imageList3.Images.Add(((System.Drawing.Image)(resources.GetObject("resource15"))));
			this.imageList3.Images.Add(((System.Drawing.Image)(resources.GetObject("resource16"))));
			this.imageList3.Images.Add(((System.Drawing.Image)(resources.GetObject("resource17"))));
			this.imageList3.Images.Add(((System.Drawing.Icon)(resources.GetObject("resource18"))));
			this.imageList3.Images.Add(((System.Drawing.Image)(resources.GetObject("resource19"))));
			// 
			// imageList2
			// 
			this.imageList2.ImageSize = new System.Drawing.Size(32, 32);
			this.imageList2.Images.Clear();
			this.imageList2.Images.Add(((System.Drawing.Icon)(resources.GetObject("resource20"))));
			this.imageList2.Images.Add(((System.Drawing.Icon)(resources.GetObject("resource21"))));
			this.imageList2.Images.Add(((System.Drawing.Icon)(resources.GetObject("resource22"))));
			this.imageList2.Images.Add(((System.Drawing.Icon)(resources.GetObject("resource23"))));
			this.imageList2.Images.Add(((System.Drawing.Icon)(resources.GetObject("resource24"))));
			this.imageList2.Images.Add(((System.Drawing.Image)(resources.GetObject("resource25"))));
			this.imageList2.Images.Add(((System.Drawing.Image)(resources.GetObject("resource26"))));
			this.imageList2.Images.Add(((System.Drawing.Image)(resources.GetObject("resource27"))));
			this.imageList2.Images.Add(((System.Drawing.Icon)(resources.GetObject("resource28"))));
			this.imageList2.Images.Add(((System.Drawing.Image)(resources.GetObject("resource29"))));
			// 
			// Main
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.ClientSize = new System.Drawing.Size(240, 268);
			this.Controls.Add(this.toolBar1);
			this.Controls.Add(this.pnlMain);
			this.Controls.Add(this.pnlList);
			this.Menu = this.mainMenu1;
			this.Name = "Main";
			this.Deactivate += new System.EventHandler(this.Main_Deactivate);
			this.Closed += new System.EventHandler(this.Main_Closed);
			this.Activated += new System.EventHandler(this.Main_Activated);
			this.Closing += new System.ComponentModel.CancelEventHandler(this.Main_Closing);
			this.pnlMain.ResumeLayout(false);
			this.pnlList.ResumeLayout(false);
			this.pnlChannel.ResumeLayout(false);
			this.ResumeLayout(false);
		}
		#endregion

		/// <summary>
		/// The timer is stopped while the handler runs and restarted at the end. A slow tick
		/// (database reload, one-second sleep) therefore never overlaps the next one. The outer
		/// catch guarantees the restart.
		/// </summary>
		private void timer1_Tick(object sender, System.EventArgs e)
		{
			timer1.Enabled = false;
			try
			{
				//check current screen resolution
				if(ScreenWidth != Screen.PrimaryScreen.Bounds.Width || ScreenHeight != Screen.PrimaryScreen.Bounds.Height)
				{
					// The new size is stored before AdjustControls runs, because that method sizes
					// everything from these fields.
					ScreenWidth = Screen.PrimaryScreen.Bounds.Width;
					ScreenHeight = Screen.PrimaryScreen.Bounds.Height;
					AdjustControls();
				}

				//check for RSS speed changes
				string SpeedChanged = Registry.GetString(Registry.RootKey.LocalMachine, App.EventKey, "RssSpeedChanged");
				if(SpeedChanged == "true")
				{
					try
					{
						// If the stored speed does not parse as an integer, the current App.Speed
						// is written back. The change flag is cleared either way.
						App.Speed = int.Parse(Registry.GetString(Registry.RootKey.LocalMachine, App.RegKey, "Speed"));
					}
					catch
					{
						Registry.SetString(Registry.RootKey.LocalMachine, App.RegKey, "Speed", App.Speed.ToString());
					}
					Registry.SetString(Registry.RootKey.LocalMachine, App.EventKey, "RssSpeedChanged", "false");
				}

				string RefreshChanged = Registry.GetString(Registry.RootKey.LocalMachine, App.EventKey, "RssRefreshChanged");
				// A raised refresh flag reloads all settings through App.GetSettings, then clears
				// the flag.
				if(RefreshChanged == "true")
				{
					App.GetSettings();
					Registry.SetString(Registry.RootKey.LocalMachine, App.EventKey, "RssRefreshChanged", "false");
				}

				if(bPopulateTreeView)
				{
					// Retry rule: each tick with a pending rebuild counts one attempt. Success
					// stops the retries. So does a third failure (err reaches 3), which resets the
					// counter. Otherwise the handler sleeps a second on the UI thread. Example:
					// failures on ticks 1, 2 and 3 leave the tree as the last partial attempt left
					// it.
					err++;
					if(PopulateTreeView())
					{
						err = 0;
						bPopulateTreeView = false;
					}
					else if(err >= 3)
					{
						err = 0;
						bPopulateTreeView = false;
					}
					else
					{
						Thread.Sleep(1000);
					}
				}

				string DataSourceChanged = Registry.GetString(Registry.RootKey.LocalMachine, App.EventKey, "RssDataSourceChanged");
				if(DataSourceChanged == "true")
				{
					// The data-source flag is cleared only after Database.Connect succeeds, so a
					// failed connect is tried again on the next tick.
					if(Database.Connect())
					{
						if(!PopulateTreeView())
							bPopulateTreeView = true;
						Registry.SetString(Registry.RootKey.LocalMachine, App.EventKey, "RssDataSourceChanged", "false");
					}

				}

				string FeedDataChanged = Registry.GetString(Registry.RootKey.LocalMachine, App.EventKey, "RssFeedDataChanged");
				if(FeedDataChanged == "true")
				{
					// The tree is rebuilt, so the view first returns to it from any open item
					// list. Then the picture ads and promotion rows are reloaded from their XML
					// files.
					if(!pnlMain.Visible)
					{
						ShowTreeView();
					}

					if(!PopulateTreeView())
						bPopulateTreeView = true;

					LoadPicAds();
					LoadTable();

					Registry.SetString(Registry.RootKey.LocalMachine, App.EventKey, "RssFeedDataChanged", "false");
				}

				// Runs on every tick, so picture durations are counted in timer intervals (1000 ms
				// each).
				RotatePicAd();
			}
			catch
			{
				//do nothing
			}

			timer1.Enabled = true;
		}

		private void Main_Activated(object sender, System.EventArgs e)
		{
			// The title is App.Name only while the form is active; Main_Deactivate blanks it.
			// Focus goes to the control of whichever panel is visible.
			this.Text = App.Name;
			if(pnlMain.Visible)
				tvMain.Focus();
			else
				advList.Focus();
		}

		private void Main_Deactivate(object sender, System.EventArgs e)
		{
			this.Text = String.Empty;
			// Raises the ticker signal once per delete, at the moment the user leaves the form,
			// rather than on each delete.
			if(bDeleted)
			{
				bDeleted = false;
				Registry.SetString(Registry.RootKey.LocalMachine, App.EventKey, "TickerFeedChanged", "true");
			}
		}

		private void Main_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// While the item list is visible, closing means going back to the tree, so the close
			// is cancelled. Only a real close (tree visible, or bForceClose) disposes the timer.
			if(!pnlMain.Visible && !bForceClose)
			{
				ShowTreeView();
				e.Cancel = true;
			}
			else
			{
				timer1.Dispose();
			}
		}

		/// <summary>
		/// Clears the process ID that the constructor saved under App.RegKey, once the form has
		/// really closed.
		/// </summary>
		private void Main_Closed(object sender, System.EventArgs e)
		{
            // clear process ID in registry
            Registry.SetString(Registry.RootKey.LocalMachine, App.RegKey, "MainEXE", String.Empty);
		}

		/// <summary>
		/// Reads the default value under App.EventKey and passes it through Utility.Decrypt. A
		/// result of exactly 7 characters becomes App.ProdID, marks the app registered, loads
		/// EvromexID and disables the Activate menu. A result of any other length is wiped from the
		/// registry. An empty value returns false without decrypting.
		/// </summary>
		private bool CheckAppStatus()
		{
			string License = Registry.GetString(Registry.RootKey.LocalMachine, App.EventKey, String.Empty);

            if (License != String.Empty)
            {
                License = Utility.Decrypt(License, 0);
                if (License.Length == 7)
                {
                    App.ProdID = License;
                    App.Registered = true;
                    App.EvromexID = Registry.GetString(Registry.RootKey.LocalMachine, App.RegKey, "EvromexID");
                    mnuActivate.Enabled = false;
                }
                else
                    Registry.SetString(Registry.RootKey.LocalMachine, App.EventKey, String.Empty, String.Empty);

                // Returns App.Registered rather than a local result. A wrong-length value
                // therefore yields whatever App.Registered already held.
                return App.Registered;
            }

			return false;

		}

		/// <summary>
		/// The column names match the CellSource names of every template. Binding this table
		/// therefore fills the same cells as the feed query, which aliases enclosure_url as
		/// "enclosure".
		/// </summary>
		private void CreateTable()
		{
			dtAds = new DataTable();
			DataColumn dcId = new DataColumn("id");
			dtAds.Columns.Add(dcId);

			DataColumn dcTitle = new DataColumn("title");
			dtAds.Columns.Add(dcTitle);			
		
			DataColumn dcDate = new DataColumn("pubdate");
			dtAds.Columns.Add(dcDate);

			DataColumn dcEnc = new DataColumn("enclosure");
			dtAds.Columns.Add(dcEnc);							
		}

		private void LoadTable()
		{			
			// Cleared first, so a missing or unreadable file leaves an empty promotions list
			// rather than stale rows.
			dtAds.Clear();
			try
			{
				XmlDocument xDoc = App.LoadXml(App.TempPath + App.AdsFile);
				if(xDoc != null)
				{
					// Each child of the root element becomes one row. The "id" comes from its
					// attribute and the title from the decoded text of its first child; "pubdate"
					// and "enclosure" stay empty. Any exception stops the loop and keeps the rows
					// added so far.
					XmlNodeList ItemNodes = xDoc.DocumentElement.ChildNodes;
					if(ItemNodes.Count > 0)
					{
						for( int i=0; i < ItemNodes.Count; i++)
						{
							DataRow dr = dtAds.NewRow();	
							dr["id"] = ItemNodes[i].Attributes["id"].Value;
							dr["title"] = App.XMLDecode(ItemNodes[i].ChildNodes[0].InnerText);
							dtAds.Rows.Add(dr);							
						}
					}
				}
			}
			catch
			{
				//do nothing
			}						
		}	

		private void AdjustControls()
		{
			// The tree leaves room for the menu area (Offset(63)) and the 44-pixel picture box.
			// Example: if Offset returns its argument on a 240×320 screen, the tree is 320−63−44 =
			// 213 tall and 230 wide, and the picture's top is 5+213+3 = 221. These match the
			// designer sizes.
			tvMain.Height = ScreenHeight - App.Offset(63) - 44; 
			tvMain.Width = ScreenWidth - App.Offset(10); 
			
			picBox.Width = ScreenWidth - App.Offset(10); 
			picBox.Height = 44; 
			picBox.Top = tvMain.Bottom + App.Offset(3);


			// With the same assumption, the list area is 320−20−52 = 248 tall, below the 20-pixel
			// channel header.
			pnlAdvList.Height = ScreenHeight - pnlChannel.Height - App.Offset(52); 
			// The list is re-laid out only when it is on screen. Otherwise OpenFeed calls SetWidth
			// before the next load.
			if(pnlList.Visible)
			{
				SetWidth();
				advList.Reload();
                advList.Focus();
			}
		}

		/// <summary>
		/// Swaps in the tree panel, toolbar and main menu. Main_Closing tests pnlMain.Visible to
		/// decide whether a close only returns here.
		/// </summary>
		private void ShowTreeView()
		{
			this.pnlMain.Visible = true;
			this.pnlList.Visible = false;
			this.MinimizeBox = true;
			this.Controls.Add(this.toolBar1);
			this.Menu = this.mainMenu1;
			tvMain.Focus();
		}

		/// <summary>
		/// Swaps in the item list with the Read/Close menu. The toolbar is removed because its
		/// buttons act on tree nodes. MinimizeBox is turned off.
		/// </summary>
		private void ShowAdvList()
		{
			this.pnlMain.Visible = false;
			this.pnlList.Visible = true;
			this.MinimizeBox = false;
			this.Controls.Remove(this.toolBar1);
			this.Menu = this.mainMenu2;
            advList.Focus();
			this.Update();
		}

		private void CheckCanMove()
		{
			if(folderCount > 0)
				bMove = true;
			else
				bMove = false;
		}

		/// <summary>
		/// Builds the six row templates in the order their indices are used by
		/// advList_ValidateData: 0–2 normal, 3–5 selected. It then creates advList, docks it in
		/// pnlAdvList and wires its events. SetWidth runs before the cell setup so the
		/// title/date/enclosure bounds already follow the form width.
		/// </summary>
		private void InitializeAdvList()
		{
			this.txtId = new Resco.Controls.AdvancedList.TextCell();
			this.txtTitle = new Resco.Controls.AdvancedList.TextCell();
			this.txtDate = new Resco.Controls.AdvancedList.TextCell();
			this.txtEnclosure = new Resco.Controls.AdvancedList.TextCell();
			this.rowTemplate = new Resco.Controls.AdvancedList.RowTemplate();
			this.txtId1 = new Resco.Controls.AdvancedList.TextCell();
			this.txtTitle1 = new Resco.Controls.AdvancedList.TextCell();
			this.txtDate1 = new Resco.Controls.AdvancedList.TextCell();
			this.txtEnclosure1 = new Resco.Controls.AdvancedList.TextCell();
			this.rowTemplate1 = new Resco.Controls.AdvancedList.RowTemplate();
			this.txtId2 = new Resco.Controls.AdvancedList.TextCell();
			this.txtTitle2 = new Resco.Controls.AdvancedList.TextCell();
			this.txtDate2 = new Resco.Controls.AdvancedList.TextCell();
			this.txtEnclosure2 = new Resco.Controls.AdvancedList.TextCell();
			this.rowTemplate2 = new Resco.Controls.AdvancedList.RowTemplate();
			this.txtIdS = new Resco.Controls.AdvancedList.TextCell();
			this.txtTitleS = new Resco.Controls.AdvancedList.TextCell();
			this.txtDateS = new Resco.Controls.AdvancedList.TextCell();
			this.txtEnclosureS = new Resco.Controls.AdvancedList.TextCell();
			this.rowTemplateS = new Resco.Controls.AdvancedList.RowTemplate();
			this.txtIdS1 = new Resco.Controls.AdvancedList.TextCell();
			this.txtTitleS1 = new Resco.Controls.AdvancedList.TextCell();
			this.txtDateS1 = new Resco.Controls.AdvancedList.TextCell();
			this.txtEnclosureS1 = new Resco.Controls.AdvancedList.TextCell();
			this.rowTemplateS1 = new Resco.Controls.AdvancedList.RowTemplate();
			this.txtIdS2 = new Resco.Controls.AdvancedList.TextCell();
			this.txtTitleS2 = new Resco.Controls.AdvancedList.TextCell();
			this.txtDateS2 = new Resco.Controls.AdvancedList.TextCell();
			this.txtEnclosureS2 = new Resco.Controls.AdvancedList.TextCell();
			this.rowTemplateS2 = new Resco.Controls.AdvancedList.RowTemplate();
			this.pnlAdvList.SuspendLayout();
			this.pnlList.SuspendLayout();
			this.SuspendLayout();

			SetWidth();

			// 
			// txtId
			// 
			this.txtId.Bounds = new System.Drawing.Rectangle(0,0,0,0);
			// A zero-size id cell is not drawn, but it keeps "id" bound to each row so handlers
			// can read DataRow["id"].
			this.txtId.CellSource.ColumnName = "id";
			// 
			// txtTitle
			// 
			this.txtTitle.TextFont = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Bold);
			this.txtTitle.CellSource.ColumnName = "title";
			// 
			// txtDate
			// 
			this.txtDate.ForeColor = System.Drawing.Color.Gray;
			this.txtDate.CellSource.ColumnName = "pubdate";
			
			// 
			// txtEnclosure
			// 
			this.txtEnclosure.ForeColor = System.Drawing.Color.Orange;
			this.txtEnclosure.CellSource.ColumnName = "enclosure";
			// 
			// rowTemplate
			// 
			this.rowTemplate.CellTemplates.Add(this.txtId);
			this.rowTemplate.CellTemplates.Add(this.txtTitle);
			this.rowTemplate.CellTemplates.Add(this.txtDate);
			this.rowTemplate.CellTemplates.Add(this.txtEnclosure);			
			// 
			// txtId1
			// 
			this.txtId1.Bounds = new System.Drawing.Rectangle(0,0,0,0);
			this.txtId1.CellSource.ColumnName = "id";
			// 
			// txtTitle1
			// 
			this.txtTitle1.TextFont = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Bold);
			this.txtTitle1.CellSource.ColumnName = "title";
			// 
			// txtDate1
			// 
			this.txtDate1.ForeColor = System.Drawing.Color.Gray;
			this.txtDate1.CellSource.ColumnName = "pubdate";
			
			// 
			// txtEnclosure1
			// 
			this.txtEnclosure1.ForeColor = System.Drawing.Color.Orange;
			this.txtEnclosure1.CellSource.ColumnName = "enclosure";
			// 
			// rowTemplate1
			// 
			this.rowTemplate1.CellTemplates.Add(this.txtId1);
			this.rowTemplate1.CellTemplates.Add(this.txtTitle1);
			this.rowTemplate1.CellTemplates.Add(this.txtDate1);
			this.rowTemplate1.CellTemplates.Add(this.txtEnclosure1);			
			// 
			// txtId2
			// 
			this.txtId2.Bounds = new System.Drawing.Rectangle(0,0,0,0);
			this.txtId2.CellSource.ColumnName = "id";
			// 
			// txtTitle2
			// 
			this.txtTitle2.TextFont = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Bold);
			this.txtTitle2.CellSource.ColumnName = "title";
			// 
			// txtDate2
			// 
			this.txtDate2.ForeColor = System.Drawing.Color.Gray;
			this.txtDate2.CellSource.ColumnName = "pubdate";
			
			// 
			// txtEnclosure2
			// 
			this.txtEnclosure2.ForeColor = System.Drawing.Color.Orange;
			this.txtEnclosure2.CellSource.ColumnName = "enclosure";
			// 
			// rowTemplate2
			// 
			this.rowTemplate2.CellTemplates.Add(this.txtId2);
			this.rowTemplate2.CellTemplates.Add(this.txtTitle2);
			this.rowTemplate2.CellTemplates.Add(this.txtDate2);
			this.rowTemplate2.CellTemplates.Add(this.txtEnclosure2);

			// 
			// txtIdS
			// 
			this.txtIdS.Bounds = new System.Drawing.Rectangle(0,0,0,0);
			this.txtIdS.CellSource.ColumnName = "id";
			// 
			// txtTitleS
			// 
			this.txtTitleS.TextFont = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Bold);
			this.txtTitleS.CellSource.ColumnName = "title";
			// 
			// txtDateS
			// 
			this.txtDateS.CellSource.ColumnName = "pubdate";
			
			// 
			// txtEnclosureS
			// 
			this.txtEnclosureS.CellSource.ColumnName = "enclosure";
			// Selected templates reuse the same cells but draw with system highlight colours.
			this.rowTemplateS.BackColor = System.Drawing.SystemColors.Highlight;
			this.rowTemplateS.ForeColor = System.Drawing.SystemColors.HighlightText;
			// 
			// rowTemplateS
			// 
			this.rowTemplateS.CellTemplates.Add(this.txtIdS);
			this.rowTemplateS.CellTemplates.Add(this.txtTitleS);
			this.rowTemplateS.CellTemplates.Add(this.txtDateS);
			this.rowTemplateS.CellTemplates.Add(this.txtEnclosureS);			
			// 
			// txtIdS1
			// 
			this.txtIdS1.Bounds = new System.Drawing.Rectangle(0,0,0,0);
			this.txtIdS1.CellSource.ColumnName = "id";
			// 
			// txtTitleS1
			// 
			this.txtTitleS1.TextFont = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Bold);
			this.txtTitleS1.CellSource.ColumnName = "title";
			// 
			// txtDateS1
			// 
			this.txtDateS1.CellSource.ColumnName = "pubdate";
			
			// 
			// txtEnclosureS1
			// 
			this.txtEnclosureS1.CellSource.ColumnName = "enclosure";
			this.rowTemplateS1.BackColor = System.Drawing.SystemColors.Highlight;
			this.rowTemplateS1.ForeColor = System.Drawing.SystemColors.HighlightText;
			// 
			// rowTemplateS1
			// 
			this.rowTemplateS1.CellTemplates.Add(this.txtIdS1);
			this.rowTemplateS1.CellTemplates.Add(this.txtTitleS1);
			this.rowTemplateS1.CellTemplates.Add(this.txtDateS1);
			this.rowTemplateS1.CellTemplates.Add(this.txtEnclosureS1);			
			// 
			// txtIdS2
			// 
			this.txtIdS2.Bounds = new System.Drawing.Rectangle(0,0,0,0);
			this.txtIdS2.CellSource.ColumnName = "id";
			// 
			// txtTitleS2
			// 
			this.txtTitleS2.TextFont = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Bold);
			this.txtTitleS2.CellSource.ColumnName = "title";
			// 
			// txtDateS2
			// 
			this.txtDateS2.CellSource.ColumnName = "pubdate";
			
			// 
			// txtEnclosureS2
			// 
			this.txtEnclosureS2.CellSource.ColumnName = "enclosure";
			this.rowTemplateS2.BackColor = System.Drawing.SystemColors.Highlight;
			this.rowTemplateS2.ForeColor = System.Drawing.SystemColors.HighlightText;
			// 
			// rowTemplateS2
			// 
			this.rowTemplateS2.CellTemplates.Add(this.txtIdS2);
			this.rowTemplateS2.CellTemplates.Add(this.txtTitleS2);
			this.rowTemplateS2.CellTemplates.Add(this.txtDateS2);
			this.rowTemplateS2.CellTemplates.Add(this.txtEnclosureS2);

			// 
			// advList
			// 
			this.advList = new Resco.Controls.AdvancedList.AdvancedList();
			this.advList.BackColor = System.Drawing.Color.White;
			this.advList.Dock = System.Windows.Forms.DockStyle.Fill;
			this.advList.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.advList.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			// Adding order fixes the template indices (0,1,2 normal; 3,4,5 selected) that
			// ValidateData assigns.
			this.advList.Templates.Add(this.rowTemplate);
			this.advList.Templates.Add(this.rowTemplate1);
			this.advList.Templates.Add(this.rowTemplate2);
			this.advList.Templates.Add(this.rowTemplateS);
			this.advList.Templates.Add(this.rowTemplateS1);
			this.advList.Templates.Add(this.rowTemplateS2);
			this.advList.Click += new System.EventHandler(this.advList_Click);
			this.advList.RowSelect += new Resco.Controls.AdvancedList.RowEventHandler(this.advList_RowSelect);
			this.advList.ValidateData += new Resco.Controls.AdvancedList.ValidateDataEventHandler(this.advList_ValidateData);
			this.advList.KeyDown += new System.Windows.Forms.KeyEventHandler(this.advList_KeyDown);
			this.advList.LostFocus += new System.EventHandler(this.advList_LostFocus);

			// 
			// pnlAdvList
			// 
			this.pnlAdvList.Controls.Add(this.advList);			
			this.pnlAdvList.ResumeLayout(false);
			this.pnlList.ResumeLayout(false);	
			this.ResumeLayout(false);
		}

		private void SetWidth()
		{
			// Every cell is the form width minus 15 wide and 3 pixels in, and each date sits right
			// under its title. Example: a 240-wide form gives 225-wide cells, and template 1's
			// date starts at y=28.
			int width = this.Width;
			// Only this template-0 title uses AutoHeight. ValidateData measures it to choose a
			// row's template.
			this.txtTitle.Bounds = new System.Drawing.Rectangle(3, 0, width - 15, 15);
			this.txtTitle.AutoHeight = true;
			this.txtDate.Bounds = new System.Drawing.Rectangle(3, txtTitle.Bounds.Bottom,width - 15, 15);
			this.txtDate.AutoHeight = true;
			this.txtEnclosure.Bounds = new System.Drawing.Rectangle(3, txtDate.Bounds.Bottom, width - 15, 0);
			this.txtEnclosure.AutoHeight = true;

			// Templates 1 and 2 fix the title at 28 and 41 pixels, the heights ValidateData maps
			// to them.
			this.txtTitle1.Bounds = new System.Drawing.Rectangle(3, 0, width - 15, 28);
			this.txtDate1.Bounds = new System.Drawing.Rectangle(3, txtTitle1.Bounds.Bottom,width - 15, 15);
			this.txtDate1.AutoHeight = true;
			this.txtEnclosure1.Bounds = new System.Drawing.Rectangle(3, txtDate1.Bounds.Bottom, width - 15, 0);
			this.txtEnclosure1.AutoHeight = true;

			this.txtTitle2.Bounds = new System.Drawing.Rectangle(3, 0, width - 15, 41);
			this.txtDate2.Bounds = new System.Drawing.Rectangle(3, txtTitle2.Bounds.Bottom,width - 15, 15);
			this.txtDate2.AutoHeight = true;
			this.txtEnclosure2.Bounds = new System.Drawing.Rectangle(3, txtDate2.Bounds.Bottom, width - 15, 0);
			this.txtEnclosure2.AutoHeight = true;

			this.txtTitleS.Bounds = new System.Drawing.Rectangle(3, 0, width - 15, 15);
			this.txtDateS.Bounds = new System.Drawing.Rectangle(3, txtTitleS.Bounds.Bottom,width - 15, 15);
			this.txtDateS.AutoHeight = true;
			this.txtEnclosureS.Bounds = new System.Drawing.Rectangle(3, txtDateS.Bounds.Bottom, width - 15, 0);
			this.txtEnclosureS.AutoHeight = true;

			this.txtTitleS1.Bounds = new System.Drawing.Rectangle(3, 0, width - 15, 28);
			this.txtDateS1.Bounds = new System.Drawing.Rectangle(3, txtTitleS1.Bounds.Bottom,width - 15, 15);
			this.txtDateS1.AutoHeight = true;
			this.txtEnclosureS1.Bounds = new System.Drawing.Rectangle(3, txtDateS1.Bounds.Bottom, width - 15, 0);
			this.txtEnclosureS1.AutoHeight = true;

			this.txtTitleS2.Bounds = new System.Drawing.Rectangle(3, 0, width - 15, 41);
			this.txtDateS2.Bounds = new System.Drawing.Rectangle(3, txtTitleS2.Bounds.Bottom,width - 15, 15);
			this.txtDateS2.AutoHeight = true;
			this.txtEnclosureS2.Bounds = new System.Drawing.Rectangle(3, txtDateS2.Bounds.Bottom, width - 15, 0);
			this.txtEnclosureS2.AutoHeight = true;

		}

		private void OpenFeed(TreeNode node)
		{
			// Cell widths are refreshed first, so a list opened after a screen change lays out
			// correctly.
			this.SetWidth();
			if(node.ImageIndex == (int)Library.ImageType.Item)
			{
				Cursor.Current = Cursors.WaitCursor;
				
				this.lblChannel.Text = node.Text;
				string id = node.Tag.ToString();

				string qry;
				// Feed items come straight from Feed_Data, filtered by the node's channel id when
				// its tag is non-empty and ordered by id. advList loads them through its own
				// connector using Database.ConnString.
				qry = "SELECT id, title, pubdate, enclosure_url as enclosure FROM Feed_Data";
				if(id != String.Empty)
				{
					// The tag must parse as a long. Anything else throws here.
					long channel = long.Parse(id);
					qry = qry + " WHERE channel = " + channel.ToString();
				}
				qry = qry + " ORDER BY id";

				advList.DataRows.Clear();
				advList.DbConnector.CommandText = qry;
				advList.DbConnector.ConnectionString = Database.ConnString;
				advList.LoadData();
				// Activates the first row only when rows loaded. An empty feed shows an empty
				// list.
				if(advList.DataRows.Count > 0)
				{
					advList.ActiveRowIndex = 0;
				}

				Cursor.Current = Cursors.Default;				

				ShowAdvList();
			}
			else if(node.ImageIndex == (int)Library.ImageType.Ad)
			{
				Cursor.Current = Cursors.WaitCursor;
				
				// Promotions come from the in-memory dtAds table rather than the database.
				this.lblChannel.Text = "Promotions";

                advList.DataRows.Clear();
				advList.DataSource = dtAds;
                if (advList.DataRows.Count > 0)
                {
                    advList.ActiveRowIndex = 0;
                }

                Cursor.Current = Cursors.Default;

				ShowAdvList();
			}						
		}

		/// <summary>
		/// Dispatches on the id's first character. "P" drops it and opens type "P", so "P42" calls
		/// ShowBrowser("42","P"). "S" keeps the whole id as type "P". "L" passes the id to
		/// App.OpenLink. "A" opens type "A". Anything else opens type "N". An empty id throws in
		/// Substring, which is swallowed, so nothing opens.
		/// </summary>
		private void OpenItem(string id)
		{
			try
			{
				switch(id.Substring(0,1))
				{
					case "P":
						this.ShowBrowser(id.Remove(0,1),"P");
						break;
					case "S":
						this.ShowBrowser(id,"P");
						break;
					case "L":
						App.OpenLink(id);
						break;
					case "A"://ad item
						this.ShowBrowser(id,"A");
						break;
					default://standard item
						this.ShowBrowser(id,"N");
						break;
				}
			}
			catch
			{
				//do nothing
			}
		}

		/// <summary>
		/// The wait cursor covers only the Browser constructor. The dialog is modal, and
		/// this.Show() brings the main window back before the Browser is disposed.
		/// </summary>
		private void ShowBrowser(string id, string type)
		{
			Cursor.Current = Cursors.WaitCursor;
			Browser browser = new Browser(id, type);
			Cursor.Current = Cursors.Default;
			browser.ShowDialog();
			this.Show();
			browser.Dispose();
		}

		/// <summary>
		/// Runs for each row as advList loads it. The measured auto-height of the title in template
		/// 0 picks the pair of templates. Example: 15 → normal 0 / selected 3; 28 → 1 / 4; any
		/// other height → 2 / 5.
		/// </summary>
		private void advList_ValidateData(object sender, Resco.Controls.AdvancedList.ValidateDataArgs e)
		{
			int iHeight = this.advList.Templates[0].CellTemplates[1].GetAutoHeight(e.DataRow, e.InsertIndex);
			if(iHeight == 15)
			{
				e.DataRow.TemplateIndex = 0;
				e.DataRow.SelectedTemplateIndex = 3;
			}
			else if(iHeight == 28)
			{
				e.DataRow.TemplateIndex = 1;
				e.DataRow.SelectedTemplateIndex = 4;
			}
			else
			{
				e.DataRow.TemplateIndex = 2;
				e.DataRow.SelectedTemplateIndex = 5;
			}					
			// Titles are XML-decoded here for database rows, matching what LoadTable does for
			// promotion rows.
			e.DataRow["title"] = App.XMLDecode(e.DataRow["title"].ToString());

			string filename = e.DataRow["enclosure"].ToString();
			// A non-empty enclosure path is shown as the value App.GetFilename returns for it.
			// Empty enclosures stay blank.
			if(filename != String.Empty)
			{
				e.DataRow["enclosure"] = App.GetFilename(filename);
			}

		}

		/// <summary>
		/// A tap on the row that is already selected opens it now. A tap on another row only sets
		/// bOpenItem, so the RowSelect handler opens that row once it becomes selected.
		/// </summary>
		private void advList_Click(object sender, System.EventArgs e)
		{
			this.advList.Focus();
			Resco.Controls.AdvancedList.CellEventArgs args = this.advList.GetCellAtPoint(this.advList.PointToClient(Control.MousePosition));
			if(args != null)
			{
				if(args.DataRow.Selected)
				{
					OpenItem(args.DataRow["id"].ToString());
				}
				else
				{
					bOpenItem = true;
				}
			}
		}

		private void advList_RowSelect(object sender, Resco.Controls.AdvancedList.RowEventArgs e)
		{
			if(this.bOpenItem)
			{	
				// The flag is cleared before opening, so later selections that did not come from a
				// tap do not open items.
				this.bOpenItem = false;
				OpenItem(e.DataRow["id"].ToString());	
			}
		}

		private void advList_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			switch(e.KeyCode)
			{
				case Keys.Down:
					// Up and Down are clamped to the first and last rows. Enter opens the selected
					// row, like the Read menu.
					if(this.advList.ActiveRowIndex < this.advList.DataRows.Count - 1)
						this.advList.ActiveRowIndex +=1;
					break;
				case Keys.Up:
					if(this.advList.ActiveRowIndex > 0)
						this.advList.ActiveRowIndex -= 1;
					break;
				case Keys.Enter:
					if(this.advList.SelectedRow != null)
						OpenItem(this.advList.SelectedRow["id"].ToString());	
					break;
				case Keys.Right:
					break;
				default:
					break;
			}
		}

		private void advList_LostFocus(object sender, System.EventArgs e)
		{
			// Reclaims focus only once after a tap opened the list, then clears the flag.
			if(this.bLostFocus)
			{
				this.advList.Focus();
				this.bLostFocus = false;
			}
		}

		private bool PopulateTreeView()
		{
			bool status = false;			
			
			// Rebuilds from scratch. Nodes[0] is always "Promotions" and Nodes[1] is always
			// "Feeds", and other methods index Nodes[1] directly. Root tags are the int 0; folder
			// and feed tags are their id strings.
			tvMain.Nodes.Clear();

			TreeNode adsNode = tvMain.Nodes.Add("Promotions");
			adsNode.Tag = 0;
			adsNode.ImageIndex = (int)Library.ImageType.Ad;
			adsNode.SelectedImageIndex = (int)Library.ImageType.Ad;

			TreeNode nodeFolder = tvMain.Nodes.Add("Feeds");
			nodeFolder.Tag = 0;
			nodeFolder.ImageIndex = (int)Library.ImageType.Feed;
			nodeFolder.SelectedImageIndex = (int)Library.ImageType.Feed;

			SqlCeConnection cn = new SqlCeConnection(Database.ConnString);
			SqlCeDataAdapter adp = new SqlCeDataAdapter();

			try
			{
				adp.SelectCommand = new SqlCeCommand("SELECT id, name FROM Folders ORDER BY name", cn);
				// The @folder parameter is added up front and reused for every per-folder feed
				// query in the loop. The first SELECT does not reference it.
				adp.SelectCommand.Parameters.Add("@folder",SqlDbType.BigInt);

				DataTable dt = new DataTable();	
				adp.Fill(dt);

				TreeNode nodeGrp = null;
				TreeNode nodeFeed = null;
				
				if(dt.Rows.Count > 0)
				{
					foreach(DataRow r in dt.Rows)
					{
						// Folders come first, sorted by name, each with its own feeds. Feeds with
						// folder = 0 are appended after all folders. NewFolder and MoveToFolder
						// keep that order.
						nodeGrp = nodeFolder.Nodes.Add(r["name"].ToString());
						nodeGrp.Tag = r["id"].ToString();
						nodeGrp.ImageIndex = (int)Library.ImageType.Folder;
						nodeGrp.SelectedImageIndex = (int)Library.ImageType.Folder;
                        
						adp.SelectCommand.CommandText = "SELECT id, title FROM Feeds WHERE folder = @folder";
						adp.SelectCommand.Parameters["@folder"].Value = r["id"].ToString();

						DataTable dt2 = new DataTable();							
						adp.Fill(dt2);

						foreach(DataRow r2 in dt2.Rows)
						{
							nodeFeed = nodeGrp.Nodes.Add(r2["title"].ToString());
							nodeFeed.Tag = r2["id"].ToString();
							nodeFeed.ImageIndex = (int)Library.ImageType.Item;
							nodeFeed.SelectedImageIndex = (int)Library.ImageType.Item;
						}
						dt2.Dispose();
					}
				}
				// The folder count is updated before the root-level feeds load, so Move
				// availability holds even if that last query fails.
				folderCount = dt.Rows.Count;
				CheckCanMove();
				dt.Dispose();

				adp.SelectCommand.CommandText = "SELECT id, title FROM Feeds WHERE folder = 0";
				DataTable dt3 = new DataTable();	
				adp.Fill(dt3);

				foreach(DataRow r in dt3.Rows)
				{
					nodeFeed = nodeFolder.Nodes.Add(r["title"].ToString());
					nodeFeed.Tag = r["id"].ToString();
					nodeFeed.ImageIndex = (int)Library.ImageType.Item;
					nodeFeed.SelectedImageIndex = (int)Library.ImageType.Item;
				}				
				dt3.Dispose();
				status = true;
			}
			catch(SqlCeException e)
			{
				// Two native error codes are reported as "not found" and "corrupted". Any other
				// failure is silent, and the method returns false.
				if(e.NativeError == 25046)
				{
					MessageBox.Show("Database not found. Please check your database settings.", App.Name);
				}
				else if(e.NativeError == 25017)
				{
					MessageBox.Show("Database is corrupted. Please create a new database.", App.Name);
				}
			}
			catch
			{
				//do nothing				
			}
			finally
			{
				// Runs even after a failure, so whatever part of the tree was built is expanded
				// and the Feeds root is selected.
				if(adp.SelectCommand != null)
					adp.SelectCommand.Dispose();
				adp.Dispose();
				cn.Dispose();
				nodeFolder.Expand();
				tvMain.SelectedNode = nodeFolder;						
			}
			return status;

		}

		/// <summary>
		/// Enables toolbar buttons by node type. A feed can do everything, with Move allowed only
		/// when bMove is set. A folder can do everything but Move. The Feeds root can only create a
		/// folder. Promotions can do nothing.
		/// </summary>
		private void tvMain_AfterSelect(object sender, System.Windows.Forms.TreeViewEventArgs e)
		{
			if(e.Node.ImageIndex == (int)Library.ImageType.Item)
			{
				this.tbRename.Enabled = true;
				this.tbDelete.Enabled = true;
				this.tbMove.Enabled = this.bMove;
				this.tbNew.Enabled = true;
			}
			else if(e.Node.ImageIndex == (int)Library.ImageType.Folder)
			{
				this.tbRename.Enabled = true;
				this.tbDelete.Enabled = true;
				this.tbMove.Enabled = false;
				this.tbNew.Enabled = true;
			}
			else if(e.Node.ImageIndex == (int)Library.ImageType.Feed)
			{
				this.tbRename.Enabled = false;
				this.tbDelete.Enabled = false;
				this.tbMove.Enabled = false;
				this.tbNew.Enabled = true;
			}
			else if(e.Node.ImageIndex == (int)Library.ImageType.Ad)
			{
				this.tbRename.Enabled = false;
				this.tbDelete.Enabled = false;
				this.tbMove.Enabled = false;
				this.tbNew.Enabled = false;
			}		
		}

		private void tvMain_NodeClick(object sender, System.Windows.Forms.TreeNodeClickEventArgs e)
		{
			// Only a tap on the already-selected node opens it. The first tap selects, the second
			// opens.
			if(e.Node.IsSelected)
			{
				if(e.Node.ImageIndex == (int)Library.ImageType.Item || e.Node.ImageIndex == (int)Library.ImageType.Ad)
				{
					OpenFeed(e.Node);	
					this.bLostFocus = true;
				}
			}
		}

		private void tvMain_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			// Enter opens a feed or Promotions, and toggles expansion on any other node.
			if(e.KeyCode == Keys.Enter)
			{
				TreeNode node = this.tvMain.SelectedNode;
				if(node.ImageIndex == (int)Library.ImageType.Item || node.ImageIndex == (int)Library.ImageType.Ad)
				{
					OpenFeed(node);	
				}
				else
				{
					if(node.IsExpanded)
					{
						node.Collapse();
					}
					else
					{
						node.Expand();
					}
				}					
			}
		}

		private void toolBar1_ButtonClick(object sender, System.Windows.Forms.ToolBarButtonClickEventArgs e)
		{
			// Dispatch is by tooltip text, so these strings must match the ToolTipText values set
			// in InitializeComponent.
			switch(e.Button.ToolTipText)
			{
				case "Rename":
					Rename();
					break;
				case "Delete":
					Delete();
					break;
				case "Move to Folder...":
					MoveToFolder();
					break;
				case "New Folder":
					NewFolder();
					break;
				case "Refresh Feeds":
					App.Refresh();
					break;
			}	

		}

		private void Open()
		{
			TreeNode node = this.tvMain.SelectedNode;
			if(node.ImageIndex == (int)Library.ImageType.Item || node.ImageIndex == (int)Library.ImageType.Ad)
			{
				OpenFeed(node);	
			}
			else
			{
				node.Expand();									
			}
		
		}
		
		/// <summary>
		/// Rename and Delete act only on feed and folder nodes. The root and Promotions fall
		/// through unchanged.
		/// </summary>
		private void Rename()
		{
			TreeNode node = this.tvMain.SelectedNode;
			if(node.ImageIndex == (int)Library.ImageType.Item)
			{
				RenameFeed(node);
			}
			else if(node.ImageIndex == (int)Library.ImageType.Folder)
			{
				RenameFolder(node);
			}
		}

		private void Delete()
		{
			TreeNode node = this.tvMain.SelectedNode;
			if(node.ImageIndex == (int)Library.ImageType.Item)
			{
				DeleteFeed(node);
			}
			else if(node.ImageIndex == (int)Library.ImageType.Folder)
			{
				DeleteFolder(node);
			}
		}

		/// <summary>
		/// The dialog receives the current parent's tag ("0" for the root, otherwise a folder id).
		/// The tree is patched only after the UPDATE changes a row: the node leaves the root or its
		/// folder and joins the target. For "0" it is appended at the end of the root, after the
		/// folders.
		/// </summary>
		private void MoveToFolder()
		{
			TreeNode node = this.tvMain.SelectedNode;
			
			Cursor.Current = Cursors.WaitCursor;
			
			MoveDialog mvDialog = new MoveDialog(node.Parent.Tag.ToString());

			Cursor.Current = Cursors.Default;

			if(mvDialog.ShowDialog() == DialogResult.OK)
			{
				string folder = mvDialog.Folder;				

				string qry = "UPDATE Feeds SET folder = @folder WHERE id = @id";

				SqlCeConnection cn = new SqlCeConnection(Database.ConnString);
				SqlCeCommand cmd = new SqlCeCommand(qry, cn);

				cmd.Parameters.Add("@folder", folder);
				cmd.Parameters.Add("@id", node.Tag.ToString());
				try
				{
					cn.Open();
					if(cmd.ExecuteNonQuery() > 0)
					{
						//check root level
						if(tvMain.Nodes[1].Nodes.Contains(node))
						{
							tvMain.Nodes[1].Nodes.Remove(node);
						}
						else
						{
							//check folders
							foreach(TreeNode n in tvMain.Nodes[1].Nodes)
							{
								if(n.ImageIndex == (int)Library.ImageType.Folder)
								{
									if(n.Nodes.Contains(node))
									{
										n.Nodes.Remove(node);
										break;
									}
								}
							}
						}
						// copy to new folder

						//check root level
						if(folder == "0")
						{
							tvMain.Nodes[1].Nodes.Add(node);
						}
						else
						{
							//check all folders
							foreach(TreeNode n in tvMain.Nodes[1].Nodes)
							{
								if(n.ImageIndex == (int)Library.ImageType.Folder)
								{
									if(n.Tag.ToString() == folder)
									{
										n.Nodes.Add(node);
										break;
									}	
								}
							}
						}

						tvMain.SelectedNode = node;
						tvMain.SelectedNode.EnsureVisible();
						tvMain.Focus();

						// Raised only on a successful move, so other components reload feed data.
						Registry.SetString(Registry.RootKey.LocalMachine, App.EventKey, "SyncFeedChanged", "true");
					}
				}
				catch
				{
					//do nothing
				}
				finally
				{
					cn.Close();
				}					
			}
			this.Show();
			mvDialog.Dispose();
		}
		
		/// <summary>
		/// Adds the folder, then reads its id back by name. A duplicate name raises the native
		/// error shown as "already exists". The new node goes before the first feed directly under
		/// the root, so folders stay above root-level feeds. Example: root [A, B, Feed1] puts it at
		/// index 2. With no root feeds it goes last, and under an empty root at index 0.
		/// </summary>
		private void NewFolder()
		{
			NewFolderDialog fnDialog = new NewFolderDialog();
			if(fnDialog.ShowDialog() == DialogResult.OK)
			{
				string name = fnDialog.FolderName;				

				string qry = "INSERT INTO Folders (name) VALUES (@name)";
					
				SqlCeConnection cn = new SqlCeConnection(Database.ConnString);
				SqlCeCommand cmd = new SqlCeCommand(qry, cn);

				cmd.Parameters.Add("@name", name);

				try
				{
					cn.Open();

					if(cmd.ExecuteNonQuery() > 0)
					{
						cmd.CommandText = "SELECT id FROM Folders WHERE name = @name";
					
						object id = cmd.ExecuteScalar();
						if(id != null)
						{
							if(tvMain.Nodes[1].Nodes.Count > 0)
							{
								bool inserted = false;

								foreach(TreeNode n in tvMain.Nodes[1].Nodes)
								{
									if(n.ImageIndex == (int)Library.ImageType.Item)
									{														
										TreeNode nodeFolder = new TreeNode(name);
										nodeFolder.Tag = id.ToString();
										nodeFolder.ImageIndex = (int)Library.ImageType.Folder;
										nodeFolder.SelectedImageIndex = (int)Library.ImageType.Folder;
										
										tvMain.Nodes[1].Nodes.Insert(n.Index, nodeFolder);
										tvMain.SelectedNode = nodeFolder;
										tvMain.SelectedNode.EnsureVisible();
										tvMain.Focus();

										inserted = true;
										break;
									}								
								}
								if(!inserted)
								{
									TreeNode nodeFolder = new TreeNode(name);
									nodeFolder.Tag = id.ToString();
									nodeFolder.ImageIndex = (int)Library.ImageType.Folder;
									nodeFolder.SelectedImageIndex = (int)Library.ImageType.Folder;
								
									tvMain.Nodes[1].Nodes.Insert(tvMain.Nodes[1].Nodes.Count, nodeFolder);
									tvMain.SelectedNode = nodeFolder;
									tvMain.SelectedNode.EnsureVisible();
									tvMain.Focus();		
								}						
							}
							else
							{	
								TreeNode nodeFolder = new TreeNode(name);
								nodeFolder.Tag = id.ToString();
								nodeFolder.ImageIndex = (int)Library.ImageType.Folder;
								nodeFolder.SelectedImageIndex = (int)Library.ImageType.Folder;							

								tvMain.Nodes[1].Nodes.Insert(0,nodeFolder);
								tvMain.SelectedNode = nodeFolder;
								tvMain.SelectedNode.EnsureVisible();
								tvMain.Focus();
							}
							// Kept in step with the database so Move becomes available as soon as
							// the first folder exists.
							folderCount = folderCount + 1;
							CheckCanMove();
						}
						// Raised after any successful insert, even if the id lookup returned
						// nothing.
						Registry.SetString(Registry.RootKey.LocalMachine, App.EventKey, "SyncFeedChanged", "true");
					}
				}
				catch(SqlCeException e)
				{
					if(e.NativeError == 25016)
					{
						MessageBox.Show("A folder named '" + name + "' already exists.", App.Name);
					}
				}											
				catch
				{
					//do nothing
				}
				finally
				{
					cn.Close();
				}					
			}
			this.Show();
			fnDialog.Dispose();
		}

		private void RenameFeed(TreeNode node)
		{
			RenameDialog rnDialog = new RenameDialog("Rename Feed",node.Text);
			if(rnDialog.ShowDialog() == DialogResult.OK)
			{
				string newName = rnDialog.NewName;

				// An unchanged name skips the database. The node text changes only when the UPDATE
				// touched a row.
				if(rnDialog.NewName != node.Text)
				{
					string qry = "UPDATE Feeds SET title = @name WHERE id = @id";
					
					SqlCeConnection cn = new SqlCeConnection(Database.ConnString);
					SqlCeCommand cmd = new SqlCeCommand(qry, cn);

					cmd.Parameters.Add("@name", newName);
					cmd.Parameters.Add("@id", node.Tag.ToString());

					try
					{
						cn.Open();
						if(cmd.ExecuteNonQuery() > 0)
						{							
							node.Text = newName;
							Registry.SetString(Registry.RootKey.LocalMachine, App.EventKey, "SyncFeedChanged", "true");
						}
					}
					catch(SqlCeException e)
					{
						// This native error is reported as a duplicate feed name. Other failures
						// leave the name as it was, silently.
						if(e.NativeError == 25016)
						{
							MessageBox.Show("A feed named '" + newName + "' already exists.", App.Name);
						}
					}
					catch
					{
						//do nothing
					}
					finally
					{
						cn.Close();
					}
				}
			}			
			this.Show();
			rnDialog.Dispose();
		}

		private void RenameFolder(TreeNode node)
		{
			RenameDialog rnDialog = new RenameDialog("Rename Folder", node.Text);
			if(rnDialog.ShowDialog() == DialogResult.OK)
			{
				string newName = rnDialog.NewName;

				// Same flow as RenameFeed, but against the Folders table.
				if(rnDialog.NewName != node.Text)
				{
					string qry = "UPDATE Folders SET name = @name WHERE id = @id";
					
					SqlCeConnection cn = new SqlCeConnection(Database.ConnString);
					SqlCeCommand cmd = new SqlCeCommand(qry, cn);

					cmd.Parameters.Add("@name", newName);
					cmd.Parameters.Add("@id", node.Tag.ToString());

					try
					{
						cn.Open();
						if(cmd.ExecuteNonQuery() > 0)
						{							
							node.Text = newName;	
							Registry.SetString(Registry.RootKey.LocalMachine, App.EventKey, "SyncFeedChanged", "true");
						}
					}
					catch(SqlCeException e)
					{
						if(e.NativeError == 25016)
						{
							MessageBox.Show("A folder named '" + newName + "' already exists.", App.Name);
						}
					}
					catch
					{
						//do nothing
					}
					finally
					{
						cn.Close();
					}
				}
			}
			this.Show();
			rnDialog.Dispose();
		}

		private void DeleteFeed(TreeNode node)
		{
			// The confirmation defaults to No (Button2).
			if(MessageBox.Show("Are you sure you want to delete '" + node.Text + "' feed?","Delete Feed", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
			{								
				string qry = "DELETE FROM Feed_Data WHERE channel = @id";
				
				SqlCeConnection cn = new SqlCeConnection(Database.ConnString);
				SqlCeTransaction trans = null;
				SqlCeCommand cmd = new SqlCeCommand(qry, cn);

				cmd.Parameters.Add("@id", node.Tag.ToString());
				try
				{
					cn.Open();
					// Deletes the feed's items and then the feed row in one transaction.
					// Everything commits only if the feed row was removed; otherwise, or on any
					// exception, the item deletes roll back too.
					trans = cn.BeginTransaction();
					cmd.Transaction = trans;
					cmd.ExecuteNonQuery();
					//delete feed
					cmd.CommandText = "DELETE FROM Feeds WHERE id = @id";	
					if(cmd.ExecuteNonQuery() > 0)
					{
						trans.Commit();
						// The node leaves whichever parent holds it, root or folder. bDeleted
						// defers the ticker signal until the form deactivates.
						node.Parent.Nodes.Remove(node);						
						Registry.SetString(Registry.RootKey.LocalMachine, App.EventKey, "SyncFeedChanged", "true");
						this.bDeleted = true;
					}
					else
					{
						trans.Rollback();
					}									
				}
				catch
				{
					if(trans != null)
						trans.Rollback();
				}
				finally
				{
					if(trans != null)
						trans.Dispose();
					cn.Close();
				}
			}
		}

		private void DeleteFolder(TreeNode node)
		{
			if(MessageBox.Show("Are you sure you want to delete '" + node.Text + "' folder?","Delete Folder", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
			{			
				string qry = "DELETE FROM Feed_Data WHERE channel IN (SELECT id FROM Feeds WHERE folder = @id)";
				
				SqlCeConnection cn = new SqlCeConnection(Database.ConnString);
				SqlCeTransaction trans = null;
				// The transaction is still null here. It is attached through cmd.Transaction after
				// BeginTransaction.
				SqlCeCommand cmd = new SqlCeCommand(qry, cn, trans);

				cmd.Parameters.Add("@id", node.Tag.ToString());

				try
				{					
					cn.Open();
					// Removes in dependency order: items of every feed in the folder, then those
					// feeds, then the folder. Commit happens only if the folder row itself was
					// deleted; otherwise all three steps roll back.
					trans = cn.BeginTransaction();
					cmd.Transaction = trans;
					cmd.ExecuteNonQuery();

					//delete all feed inside folder
					cmd.CommandText = "DELETE FROM Feeds WHERE folder = @id";	
					cmd.ExecuteNonQuery();

					//delete selected folder
					cmd.CommandText = "DELETE FROM Folders WHERE id = @id";	
					if(cmd.ExecuteNonQuery() > 0)
					{
						trans.Commit();
						// Dropping the count to 0 disables Move for feeds through CheckCanMove.
						folderCount = folderCount - 1;
						CheckCanMove();
						//delete node in treeview
						tvMain.Nodes[1].Nodes.Remove(node);
						Registry.SetString(Registry.RootKey.LocalMachine, App.EventKey, "SyncFeedChanged", "true");
						this.bDeleted = true;
					}
					else
					{
						trans.Rollback();
					}
				}
				catch
				{
					if(trans != null)
						trans.Rollback();
				}
				finally
				{
					if(trans != null)
						trans.Dispose();
					cn.Close();
				}
			}
		}

		private void LoadPicAds()
		{
			// A missing or unreadable file leaves picsNodes unchanged and shows no new picture.
			XmlDocument doc =  App.LoadXml(App.TempPath + App.PicsFile); 
			if(doc != null)
			{					
				picsNodes = doc.DocumentElement.ChildNodes;
				if(picsNodes.Count > 0)
				{										
					// Starts at a random picture, taken from Utility.Random(count) minus one, so
					// the rotation does not always begin at the first node. iIndex then advances
					// to the next picture.
					iIndex = Utility.Random(picsNodes.Count) - 1;
					try
					{
						string picPath = App.ImgPath + picsNodes[iIndex].Attributes["name"].Value;
						this.sPicUrl = picsNodes[iIndex].Attributes["link"].Value;
						iDuration = int.Parse(picsNodes[iIndex].Attributes["duration"].Value);
						// The old bitmap is disposed only after the new one is assigned, so the
						// picture box never holds a disposed image.
						System.Drawing.Image oldImage = this.picBox.Image;
						this.picBox.Image = new Bitmap(picPath);
						if(oldImage != null)
							oldImage.Dispose();
						iTick = 0;					
					}
					catch{iTick = iDuration;}			
					iIndex = iIndex + 1;						
				}
			}
		}

		/// <summary>
		/// Called once per timer tick. Example: with duration 3 after a swap resets iTick to 0,
		/// ticks 1 and 2 keep the picture and tick 3 reaches 3 and shows the next one. When iIndex
		/// has passed the last node, it wraps to 0 before loading.
		/// </summary>
		private void RotatePicAd()
		{			
			if(picsNodes != null && picsNodes.Count > 0)
			{
				iTick = iTick + 1;
				
				if(iTick >= this.iDuration)
				{
					if(iIndex == picsNodes.Count)
					{
						iIndex = 0;
					}
					
					try
					{
						string picPath = App.ImgPath + picsNodes[iIndex].Attributes["name"].Value;
						this.sPicUrl = picsNodes[iIndex].Attributes["link"].Value;
						iDuration = int.Parse(picsNodes[iIndex].Attributes["duration"].Value);
						System.Drawing.Image oldImage = this.picBox.Image;
						this.picBox.Image = new Bitmap(picPath);
						if(oldImage != null)
							oldImage.Dispose();
						iTick = 0;					
					}
					catch{iTick = iDuration;}	
					iIndex = iIndex + 1;						
				}
			}
		}	

		private void picBox_Click(object sender, System.EventArgs e)
		{
			// Tapping opens the current ad's link through App.OpenIE. No picture loaded means no
			// link.
			if(sPicUrl != String.Empty)
			{
				App.OpenIE(sPicUrl);
			}
		}

		private void mnuRead_Click(object sender, System.EventArgs e)
		{
			// Same as Enter in the list: opens the selected row if there is one.
			if(this.advList.SelectedRow != null)
				this.OpenItem(this.advList.SelectedRow["id"].ToString());
		}

		private void mnuClose_Click(object sender, System.EventArgs e)
		{
			// The Close menu only returns to the tree. The form stays open.
			this.ShowTreeView();
		}				

		private void mnuAddFeeds_Click(object sender, System.EventArgs e)
		{
			// Repaints first so the closing menu is cleared before the wait cursor shows.
			this.Update();
			Cursor.Current = Cursors.WaitCursor;
			Subscriptions subs = new Subscriptions();
			Cursor.Current = Cursors.Default;
			DialogResult dRes = subs.ShowDialog();
			this.Show();
			subs.Dispose();
			// The subscriptions dialog returns Yes when the tree must be rebuilt. SyncFeedChanged
			// is then raised for other components.
			if(dRes == DialogResult.Yes)
			{
				Cursor.Current = Cursors.WaitCursor;

				if(!PopulateTreeView())
					bPopulateTreeView = true;

				Cursor.Current = Cursors.Default;								
				Registry.SetString(Registry.RootKey.LocalMachine, App.EventKey, "SyncFeedChanged", "true");
			}
		}

		private void mnuSettings_Click(object sender, System.EventArgs e)
		{
			this.Update();
			Cursor.Current = Cursors.WaitCursor;

			Settings settings = new Settings();
			
			Cursor.Current = Cursors.Default;			
			settings.ShowDialog();
			this.Show();
			// The change flags are read before Dispose. A data-source change rebuilds the tree and
			// raises both ticker and sync data-source signals. Speed and feed changes are only
			// forwarded as ticker signals.
			bool bDataChanged = settings.DataSourceChanged;
			bool bSpeedChanged = settings.TickerSpeedChanged;
			bool bFeedChanged = settings.TickerFeedChanged;
			settings.Dispose();
			if(bDataChanged)
			{
				Cursor.Current = Cursors.WaitCursor;
				if(!PopulateTreeView())
					bPopulateTreeView = true;
				Cursor.Current = Cursors.Default;
				Registry.SetString(Registry.RootKey.LocalMachine, App.EventKey, "TickerDataSourceChanged", "true");
				Registry.SetString(Registry.RootKey.LocalMachine, App.EventKey, "SyncDataSourceChanged", "true");
			}		
			if(bSpeedChanged)
				Registry.SetString(Registry.RootKey.LocalMachine, App.EventKey, "TickerSpeedChanged", "true");
			if(bFeedChanged)
				Registry.SetString(Registry.RootKey.LocalMachine, App.EventKey, "TickerFeedChanged", "true");
		}

		private void mnuHelpTopics_Click(object sender, System.EventArgs e)
		{
			HelpTopics help = new HelpTopics();
			help.ShowDialog();
			help.Dispose();
		}

		private void mnuSupport_Click(object sender, System.EventArgs e)
		{
			// Opens a Browser page of type "P" chosen by its fixed id.
			Browser browser = new Browser("13","P");
			browser.ShowDialog();
			browser.Dispose();
		}

		private void mnuFeedBack_Click(object sender, System.EventArgs e)
		{
			Browser browser = new Browser("12","P");
			browser.ShowDialog();
			browser.Dispose();
		}

		private void mnuActivate_Click(object sender, System.EventArgs e)
		{
			Cursor.Current = Cursors.WaitCursor;
			Activate activate = new Activate();
			Cursor.Current = Cursors.Default;
			activate.ShowDialog();
			activate.Dispose();
			// Registration state after the dialog decides the menu: registered reloads EvromexID
			// and disables Activate, otherwise Activate stays available.
			if(App.Registered)
			{
				App.EvromexID = Registry.GetString(Registry.RootKey.LocalMachine, App.RegKey, "EvromexID");
                mnuActivate.Enabled = false;
			}
			else
				mnuActivate.Enabled = true;
		}

		private void mnuUpgrade_Click(object sender, System.EventArgs e)
		{
			// Update checks are handled entirely by App.CheckUpdates.
			App.CheckUpdates();
		}

		private void mnuAbout_Click(object sender, System.EventArgs e)
		{
			About about = new About();
			about.ShowDialog();
			about.Dispose();
		}	
		
	}
}
