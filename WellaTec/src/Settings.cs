/*
 * A Windows CE settings dialog that edits the ticker's scrolling speed, which folders and feeds
 * appear on the ticker, the automatic refresh options, the selected countries, and which SQL
 * Server CE database file is in use. The constructor fills every control from values held in App
 * and from the Folders, Feeds and Countries tables. Controls keep their loaded state in Tag
 * fields, and on OK, Settings_Closing writes only the differences back to the registry, the
 * database tables and an XML config file, raising flags under App.EventKey. A one-second timer
 * re-lays out the controls when the screen size changes. After a database is created or attached,
 * the same timer starts a background reload. A ten-second timer cancels the dialog if it stays
 * deactivated.
 */
using System;
using System.IO;
using System.Data;
using System.Data.SqlServerCe;
using System.Threading;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Xml;

namespace WellaTec
{
	public class Settings : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.MainMenu mainMenu1;
        private System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.Timer timer2;
        private System.Windows.Forms.TabPage tpDatabase;
        private System.Windows.Forms.TabPage tpRefresh;
        private System.Windows.Forms.CheckBox chkEvery;
        private System.Windows.Forms.ComboBox cboInterval;
        private System.Windows.Forms.NumericUpDown nudInterval;
        private System.Windows.Forms.CheckBox chkActiveSync;
        private System.Windows.Forms.CheckBox chkStartup;
        private System.Windows.Forms.TabPage tpTicker;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TreeView tvTicker;
        private System.Windows.Forms.ComboBox cboSpeed;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.TabControl tcSettings;
        private Microsoft.WindowsCE.Forms.InputPanel inputPanel1;
        private System.Windows.Forms.Label lblName;
        private System.Windows.Forms.TextBox txtDBName;
        private System.Windows.Forms.TextBox txtCurrentDB;
        private System.Windows.Forms.Label lblLocation;
        private System.Windows.Forms.Button btnBrowse;
        private System.Windows.Forms.Button btnApply;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox txtDBLocation;
        private System.Windows.Forms.RadioButton rbAttachDB;
        private System.Windows.Forms.RadioButton rbCreateDB;
        private System.Windows.Forms.Label hidDatabase;
        private System.Windows.Forms.Label hidRefresh;
        private System.Windows.Forms.Label hidTicker;
        private System.Windows.Forms.ImageList imageList1;
        private System.Windows.Forms.MenuItem mnuOK;
        private System.Windows.Forms.MenuItem mnuCancel;
        private System.Windows.Forms.ImageList imageList2;
        private System.Windows.Forms.Label lblSeparator;
        private System.Windows.Forms.LinkLabel lnkDeselectAll;
        private System.Windows.Forms.LinkLabel lnkSelectAll;
        private System.Windows.Forms.TabPage tpCountry;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.ListView lvCountry;
        private System.Windows.Forms.ColumnHeader columnHeader1;
        private System.Windows.Forms.Label hidCountry;

        /// <summary>
        /// Read by the caller after the dialog closes. Settings_Closing clears the first two on any
        /// result other than OK, and TickerFeedChanged ends up true only if UpdateTicker actually
        /// wrote a row.
        /// </summary>
        public bool TickerSpeedChanged;
        public bool TickerFeedChanged;
        /// <summary>
        /// Set when a database is created or attached and never cleared in this class, so it stays
        /// true even if the dialog is then cancelled.
        /// </summary>
        public bool DataSourceChanged;

        /// <summary>
        /// Last screen size seen by timer1_Tick; both start at zero, so the first tick always runs
        /// AdjustControls.
        /// </summary>
        private int ScreenWidth;
        private int ScreenHeight;
        /// <summary>
        /// Background thread running RefreshSettings; an earlier one still alive is aborted before
        /// a new one starts.
        /// </summary>
        private Thread workerThread;

        /// <summary>
        /// One-shot signal from btnApply_Click to timer1_Tick, cleared as soon as the tick consumes
        /// it; DataSourceChanged is the lasting record.
        /// </summary>
        private bool bDataSourceChanged;

		/// <summary>
		/// Set by any check toggle in lvCountry; SaveCountrySettings does nothing while it is
		/// false.
		/// </summary>
		private bool bCountryChanged;
        /// <summary>
        /// Set when the XML config file was written by UpdateConfig or SaveCountrySettings; on OK
        /// it makes Settings_Closing raise the RefreshFeeds flag.
        /// </summary>
        private bool bConfigChanged;

        // Used to hide soft keyboard
        [System.Runtime.InteropServices.DllImport("coredll.dll")]
        private static extern bool SipShowIM(int dwFlag);

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing && components != null )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

        /// <summary>
        /// Builds the four tab pages in the order Ticker, Auto Refresh, Country, Database and wires
        /// the handlers below. timer1 starts enabled at 1000 ms; timer2 starts disabled at 10000 ms
        /// and is only switched on by Settings_Deactivate. The hid labels have no text and are
        /// repositioned by AdjustControls.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Settings));
            this.mainMenu1 = new System.Windows.Forms.MainMenu();
            this.mnuOK = new System.Windows.Forms.MenuItem();
            this.mnuCancel = new System.Windows.Forms.MenuItem();
            this.timer1 = new System.Windows.Forms.Timer();
            this.timer2 = new System.Windows.Forms.Timer();
            this.tpDatabase = new System.Windows.Forms.TabPage();
            this.hidDatabase = new System.Windows.Forms.Label();
            this.lblName = new System.Windows.Forms.Label();
            this.txtDBName = new System.Windows.Forms.TextBox();
            this.txtCurrentDB = new System.Windows.Forms.TextBox();
            this.lblLocation = new System.Windows.Forms.Label();
            this.btnBrowse = new System.Windows.Forms.Button();
            this.btnApply = new System.Windows.Forms.Button();
            this.label2 = new System.Windows.Forms.Label();
            this.txtDBLocation = new System.Windows.Forms.TextBox();
            this.rbAttachDB = new System.Windows.Forms.RadioButton();
            this.rbCreateDB = new System.Windows.Forms.RadioButton();
            this.tpRefresh = new System.Windows.Forms.TabPage();
            this.hidRefresh = new System.Windows.Forms.Label();
            this.chkEvery = new System.Windows.Forms.CheckBox();
            this.cboInterval = new System.Windows.Forms.ComboBox();
            this.nudInterval = new System.Windows.Forms.NumericUpDown();
            this.chkActiveSync = new System.Windows.Forms.CheckBox();
            this.chkStartup = new System.Windows.Forms.CheckBox();
            this.tpTicker = new System.Windows.Forms.TabPage();
            this.lblSeparator = new System.Windows.Forms.Label();
            this.lnkDeselectAll = new System.Windows.Forms.LinkLabel();
            this.lnkSelectAll = new System.Windows.Forms.LinkLabel();
            this.label1 = new System.Windows.Forms.Label();
            this.tvTicker = new System.Windows.Forms.TreeView();
            this.imageList1 = new System.Windows.Forms.ImageList();
            this.cboSpeed = new System.Windows.Forms.ComboBox();
            this.label9 = new System.Windows.Forms.Label();
            this.hidTicker = new System.Windows.Forms.Label();
            this.tcSettings = new System.Windows.Forms.TabControl();
            this.tpCountry = new System.Windows.Forms.TabPage();
            this.label6 = new System.Windows.Forms.Label();
            this.lvCountry = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.hidCountry = new System.Windows.Forms.Label();
            this.inputPanel1 = new Microsoft.WindowsCE.Forms.InputPanel();
            this.imageList2 = new System.Windows.Forms.ImageList();
            this.tpDatabase.SuspendLayout();
            this.tpRefresh.SuspendLayout();
            this.tpTicker.SuspendLayout();
            this.tcSettings.SuspendLayout();
            this.tpCountry.SuspendLayout();
            this.SuspendLayout();
            // 
            // mainMenu1
            // 
            this.mainMenu1.MenuItems.Add(this.mnuOK);
            this.mainMenu1.MenuItems.Add(this.mnuCancel);
            // 
            // mnuOK
            // 
            this.mnuOK.Text = "OK";
            this.mnuOK.Click += new System.EventHandler(this.mnuOK_Click);
            // 
            // mnuCancel
            // 
            this.mnuCancel.Text = "Cancel";
            this.mnuCancel.Click += new System.EventHandler(this.mnuCancel_Click);
            // 
            // timer1
            // 
            this.timer1.Enabled = true;
            this.timer1.Interval = 1000;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // timer2
            // 
            this.timer2.Interval = 10000;
            this.timer2.Tick += new System.EventHandler(this.timer2_Tick);
            // 
            // tpDatabase
            // 
            this.tpDatabase.AutoScroll = true;
            this.tpDatabase.Controls.Add(this.hidDatabase);
            this.tpDatabase.Controls.Add(this.lblName);
            this.tpDatabase.Controls.Add(this.txtDBName);
            this.tpDatabase.Controls.Add(this.txtCurrentDB);
            this.tpDatabase.Controls.Add(this.lblLocation);
            this.tpDatabase.Controls.Add(this.btnBrowse);
            this.tpDatabase.Controls.Add(this.btnApply);
            this.tpDatabase.Controls.Add(this.label2);
            this.tpDatabase.Controls.Add(this.txtDBLocation);
            this.tpDatabase.Controls.Add(this.rbAttachDB);
            this.tpDatabase.Controls.Add(this.rbCreateDB);
            this.tpDatabase.Location = new System.Drawing.Point(0, 0);
            this.tpDatabase.Name = "tpDatabase";
            this.tpDatabase.Size = new System.Drawing.Size(240, 245);
            this.tpDatabase.Text = "Database";
            // 
            // hidDatabase
            // 
            this.hidDatabase.Location = new System.Drawing.Point(23, 215);
            this.hidDatabase.Name = "hidDatabase";
            this.hidDatabase.Size = new System.Drawing.Size(100, 20);
            // 
            // lblName
            // 
            this.lblName.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
            this.lblName.Location = new System.Drawing.Point(15, 159);
            this.lblName.Name = "lblName";
            this.lblName.Size = new System.Drawing.Size(120, 14);
            this.lblName.Text = "File Name";
            this.lblName.Visible = false;
            // 
            // txtDBName
            // 
            this.txtDBName.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
            this.txtDBName.Location = new System.Drawing.Point(15, 175);
            this.txtDBName.Name = "txtDBName";
            this.txtDBName.Size = new System.Drawing.Size(210, 19);
            this.txtDBName.TabIndex = 68;
            this.txtDBName.Visible = false;
            this.txtDBName.LostFocus += new System.EventHandler(this.txtDBName_LostFocus);
            this.txtDBName.GotFocus += new System.EventHandler(this.txtDBName_GotFocus);
            // 
            // txtCurrentDB
            // 
            this.txtCurrentDB.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
            this.txtCurrentDB.Location = new System.Drawing.Point(15, 28);
            this.txtCurrentDB.Name = "txtCurrentDB";
            this.txtCurrentDB.ReadOnly = true;
            this.txtCurrentDB.Size = new System.Drawing.Size(210, 19);
            this.txtCurrentDB.TabIndex = 70;
            this.txtCurrentDB.TabStop = false;
            // 
            // lblLocation
            // 
            this.lblLocation.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
            this.lblLocation.Location = new System.Drawing.Point(15, 114);
            this.lblLocation.Name = "lblLocation";
            this.lblLocation.Size = new System.Drawing.Size(120, 14);
            this.lblLocation.Text = "File Location";
            // 
            // btnBrowse
            // 
            this.btnBrowse.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
            this.btnBrowse.Location = new System.Drawing.Point(177, 130);
            this.btnBrowse.Name = "btnBrowse";
            this.btnBrowse.Size = new System.Drawing.Size(48, 19);
            this.btnBrowse.TabIndex = 67;
            this.btnBrowse.Text = "Browse";
            this.btnBrowse.Click += new System.EventHandler(this.btnBrowse_Click);
            // 
            // btnApply
            // 
            this.btnApply.Enabled = false;
            this.btnApply.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Bold);
            this.btnApply.Location = new System.Drawing.Point(165, 203);
            this.btnApply.Name = "btnApply";
            this.btnApply.Size = new System.Drawing.Size(60, 19);
            this.btnApply.TabIndex = 69;
            this.btnApply.Text = "Attach";
            this.btnApply.Click += new System.EventHandler(this.btnApply_Click);
            // 
            // label2
            // 
            this.label2.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
            this.label2.Location = new System.Drawing.Point(15, 12);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(150, 14);
            this.label2.Text = "Current Database Location";
            // 
            // txtDBLocation
            // 
            this.txtDBLocation.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
            this.txtDBLocation.Location = new System.Drawing.Point(15, 130);
            this.txtDBLocation.Name = "txtDBLocation";
            this.txtDBLocation.ReadOnly = true;
            this.txtDBLocation.Size = new System.Drawing.Size(161, 19);
            this.txtDBLocation.TabIndex = 66;
            this.txtDBLocation.TabStop = false;
            this.txtDBLocation.TextChanged += new System.EventHandler(this.txtDBLocation_TextChanged);
            // 
            // rbAttachDB
            // 
            this.rbAttachDB.Checked = true;
            this.rbAttachDB.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
            this.rbAttachDB.Location = new System.Drawing.Point(30, 62);
            this.rbAttachDB.Name = "rbAttachDB";
            this.rbAttachDB.Size = new System.Drawing.Size(150, 16);
            this.rbAttachDB.TabIndex = 65;
            this.rbAttachDB.Text = "Attach existing database";
            this.rbAttachDB.CheckedChanged += new System.EventHandler(this.rbAttachDB_CheckedChanged);
            // 
            // rbCreateDB
            // 
            this.rbCreateDB.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
            this.rbCreateDB.Location = new System.Drawing.Point(30, 85);
            this.rbCreateDB.Name = "rbCreateDB";
            this.rbCreateDB.Size = new System.Drawing.Size(150, 16);
            this.rbCreateDB.TabIndex = 64;
            this.rbCreateDB.TabStop = false;
            this.rbCreateDB.Text = "Create new database";
            this.rbCreateDB.CheckedChanged += new System.EventHandler(this.rbCreateDB_CheckedChanged);
            // 
            // tpRefresh
            // 
            this.tpRefresh.AutoScroll = true;
            this.tpRefresh.Controls.Add(this.hidRefresh);
            this.tpRefresh.Controls.Add(this.chkEvery);
            this.tpRefresh.Controls.Add(this.cboInterval);
            this.tpRefresh.Controls.Add(this.nudInterval);
            this.tpRefresh.Controls.Add(this.chkActiveSync);
            this.tpRefresh.Controls.Add(this.chkStartup);
            this.tpRefresh.Location = new System.Drawing.Point(0, 0);
            this.tpRefresh.Name = "tpRefresh";
            this.tpRefresh.Size = new System.Drawing.Size(232, 242);
            this.tpRefresh.Text = "Auto Refresh";
            // 
            // hidRefresh
            // 
            this.hidRefresh.Location = new System.Drawing.Point(69, 116);
            this.hidRefresh.Name = "hidRefresh";
            this.hidRefresh.Size = new System.Drawing.Size(100, 20);
            // 
            // chkEvery
            // 
            this.chkEvery.Checked = true;
            this.chkEvery.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkEvery.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
            this.chkEvery.ForeColor = System.Drawing.Color.FromArgb(((System.Byte)(0)), ((System.Byte)(0)), ((System.Byte)(0)));
            this.chkEvery.Location = new System.Drawing.Point(15, 67);
            this.chkEvery.Name = "chkEvery";
            this.chkEvery.Size = new System.Drawing.Size(210, 20);
            this.chkEvery.TabIndex = 29;
            this.chkEvery.Text = "Refresh feeds every";
            this.chkEvery.CheckStateChanged += new System.EventHandler(this.chkEvery_CheckStateChanged);
            // 
            // cboInterval
            // 
            this.cboInterval.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
            this.cboInterval.Items.Add("Hours");
            this.cboInterval.Items.Add("Minutes");
            this.cboInterval.Location = new System.Drawing.Point(116, 93);
            this.cboInterval.Name = "cboInterval";
            this.cboInterval.Size = new System.Drawing.Size(65, 20);
            this.cboInterval.TabIndex = 28;
            this.cboInterval.SelectedIndexChanged += new System.EventHandler(this.cboInterval_SelectedIndexChanged);
            // 
            // nudInterval
            // 
            this.nudInterval.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
            this.nudInterval.Location = new System.Drawing.Point(60, 93);
            this.nudInterval.Maximum = new decimal(new int[] {
            24,
            0,
            0,
            0});
            this.nudInterval.Name = "nudInterval";
            this.nudInterval.Size = new System.Drawing.Size(50, 20);
            this.nudInterval.TabIndex = 27;
            // 
            // chkActiveSync
            // 
            this.chkActiveSync.Checked = true;
            this.chkActiveSync.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkActiveSync.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
            this.chkActiveSync.ForeColor = System.Drawing.Color.FromArgb(((System.Byte)(0)), ((System.Byte)(0)), ((System.Byte)(0)));
            this.chkActiveSync.Location = new System.Drawing.Point(15, 41);
            this.chkActiveSync.Name = "chkActiveSync";
            this.chkActiveSync.Size = new System.Drawing.Size(210, 20);
            this.chkActiveSync.TabIndex = 25;
            this.chkActiveSync.Text = "Refresh feeds when ActiveSync starts";
            // 
            // chkStartup
            // 
            this.chkStartup.Checked = true;
            this.chkStartup.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkStartup.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
            this.chkStartup.ForeColor = System.Drawing.Color.FromArgb(((System.Byte)(0)), ((System.Byte)(0)), ((System.Byte)(0)));
            this.chkStartup.Location = new System.Drawing.Point(15, 15);
            this.chkStartup.Name = "chkStartup";
            this.chkStartup.Size = new System.Drawing.Size(210, 20);
            this.chkStartup.TabIndex = 24;
            this.chkStartup.Text = "Refresh feeds when program starts";
            // 
            // tpTicker
            // 
            this.tpTicker.AutoScroll = true;
            this.tpTicker.Controls.Add(this.lblSeparator);
            this.tpTicker.Controls.Add(this.lnkDeselectAll);
            this.tpTicker.Controls.Add(this.lnkSelectAll);
            this.tpTicker.Controls.Add(this.label1);
            this.tpTicker.Controls.Add(this.tvTicker);
            this.tpTicker.Controls.Add(this.cboSpeed);
            this.tpTicker.Controls.Add(this.label9);
            this.tpTicker.Controls.Add(this.hidTicker);
            this.tpTicker.Location = new System.Drawing.Point(0, 0);
            this.tpTicker.Name = "tpTicker";
            this.tpTicker.Size = new System.Drawing.Size(240, 245);
            this.tpTicker.Text = "Ticker";
            // 
            // lblSeparator
            // 
            this.lblSeparator.Location = new System.Drawing.Point(63, 223);
            this.lblSeparator.Name = "lblSeparator";
            this.lblSeparator.Size = new System.Drawing.Size(10, 14);
            this.lblSeparator.Text = "|";
            // 
            // lnkDeselectAll
            // 
            this.lnkDeselectAll.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Underline);
            this.lnkDeselectAll.Location = new System.Drawing.Point(72, 223);
            this.lnkDeselectAll.Name = "lnkDeselectAll";
            this.lnkDeselectAll.Size = new System.Drawing.Size(62, 14);
            this.lnkDeselectAll.TabIndex = 6;
            this.lnkDeselectAll.Text = "Deselect All";
            this.lnkDeselectAll.Click += new System.EventHandler(this.lnkDeselectAll_Click);
            // 
            // lnkSelectAll
            // 
            this.lnkSelectAll.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Underline);
            this.lnkSelectAll.Location = new System.Drawing.Point(15, 223);
            this.lnkSelectAll.Name = "lnkSelectAll";
            this.lnkSelectAll.Size = new System.Drawing.Size(51, 14);
            this.lnkSelectAll.TabIndex = 5;
            this.lnkSelectAll.Text = "Select All";
            this.lnkSelectAll.Click += new System.EventHandler(this.lnkSelectAll_Click);
            // 
            // label1
            // 
            this.label1.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
            this.label1.Location = new System.Drawing.Point(15, 44);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(210, 14);
            this.label1.Text = "Select feeds to display on ticker";
            // 
            // tvTicker
            // 
            this.tvTicker.CheckBoxes = true;
            this.tvTicker.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
            this.tvTicker.ImageIndex = 0;
            this.tvTicker.ImageList = this.imageList1;
            this.tvTicker.Location = new System.Drawing.Point(15, 59);
            this.tvTicker.Name = "tvTicker";
            this.tvTicker.SelectedImageIndex = 0;
            this.tvTicker.Size = new System.Drawing.Size(210, 163);
            this.tvTicker.TabIndex = 1;
            this.tvTicker.AfterCheck += new System.Windows.Forms.TreeViewEventHandler(this.tvTicker_AfterCheck);
            // 
            // imageList1
            // 
            this.imageList1.Images.Clear();
            this.imageList1.Images.Add(((System.Drawing.Image)(resources.GetObject("resource"))));
            this.imageList1.Images.Add(((System.Drawing.Image)(resources.GetObject("resource1"))));
            // 
            // cboSpeed
            // 
            this.cboSpeed.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
            this.cboSpeed.Items.Add("Slowest");
            this.cboSpeed.Items.Add("Slow");
            this.cboSpeed.Items.Add("Normal");
            this.cboSpeed.Items.Add("Fast");
            this.cboSpeed.Items.Add("Fastest");
            this.cboSpeed.Location = new System.Drawing.Point(100, 12);
            this.cboSpeed.Name = "cboSpeed";
            this.cboSpeed.Size = new System.Drawing.Size(65, 20);
            this.cboSpeed.TabIndex = 0;
            // 
            // label9
            // 
            this.label9.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
            this.label9.Location = new System.Drawing.Point(15, 14);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(80, 16);
            this.label9.Text = "Scrolling Speed";
            // 
            // hidTicker
            // 
            this.hidTicker.Location = new System.Drawing.Point(63, 223);
            this.hidTicker.Name = "hidTicker";
            this.hidTicker.Size = new System.Drawing.Size(100, 20);
            // 
            // tcSettings
            // 
            this.tcSettings.Controls.Add(this.tpTicker);
            this.tcSettings.Controls.Add(this.tpRefresh);
            this.tcSettings.Controls.Add(this.tpCountry);
            this.tcSettings.Controls.Add(this.tpDatabase);
            this.tcSettings.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tcSettings.Location = new System.Drawing.Point(0, 0);
            this.tcSettings.Name = "tcSettings";
            this.tcSettings.SelectedIndex = 0;
            this.tcSettings.Size = new System.Drawing.Size(240, 268);
            this.tcSettings.TabIndex = 0;
            // 
            // tpCountry
            // 
            this.tpCountry.AutoScroll = true;
            this.tpCountry.Controls.Add(this.label6);
            this.tpCountry.Controls.Add(this.lvCountry);
            this.tpCountry.Controls.Add(this.hidCountry);
            this.tpCountry.Location = new System.Drawing.Point(0, 0);
            this.tpCountry.Name = "tpCountry";
            this.tpCountry.Size = new System.Drawing.Size(232, 242);
            this.tpCountry.Text = "Country";
            // 
            // label6
            // 
            this.label6.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
            this.label6.Location = new System.Drawing.Point(15, 14);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(210, 14);
            this.label6.Text = "Select relevant countries";
            // 
            // lvCountry
            // 
            this.lvCountry.CheckBoxes = true;
            this.lvCountry.Columns.Add(this.columnHeader1);
            this.lvCountry.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
            this.lvCountry.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
            this.lvCountry.Location = new System.Drawing.Point(15, 31);
            this.lvCountry.Name = "lvCountry";
            this.lvCountry.Size = new System.Drawing.Size(210, 198);
            this.lvCountry.TabIndex = 40;
            this.lvCountry.View = System.Windows.Forms.View.Details;
            this.lvCountry.ItemCheck += new System.Windows.Forms.ItemCheckEventHandler(this.lvCountry_ItemCheck);
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "Country";
            this.columnHeader1.Width = 185;
            // 
            // hidCountry
            // 
            this.hidCountry.Location = new System.Drawing.Point(55, 230);
            this.hidCountry.Name = "hidCountry";
            this.hidCountry.Size = new System.Drawing.Size(100, 15);
            // 
            // inputPanel1
            // 
            this.inputPanel1.EnabledChanged += new System.EventHandler(this.inputPanel1_EnabledChanged);
            // 
            // imageList2
            // 
            this.imageList2.ImageSize = new System.Drawing.Size(32, 32);
            this.imageList2.Images.Clear();
            this.imageList2.Images.Add(((System.Drawing.Image)(resources.GetObject("resource2"))));
            this.imageList2.Images.Add(((System.Drawing.Image)(resources.GetObject("resource3"))));
            // 
            // Settings
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(240, 268);
            this.Controls.Add(this.tcSettings);
            this.Menu = this.mainMenu1;
            this.Name = "Settings";
            this.Deactivate += new System.EventHandler(this.Settings_Deactivate);
            this.Activated += new System.EventHandler(this.Settings_Activated);
            this.Closing += new System.ComponentModel.CancelEventHandler(this.Settings_Closing);
            this.tpDatabase.ResumeLayout(false);
            this.tpRefresh.ResumeLayout(false);
            this.tpTicker.ResumeLayout(false);
            this.tcSettings.ResumeLayout(false);
            this.tpCountry.ResumeLayout(false);
            this.ResumeLayout(false);

        }
		/// <summary>
		/// The image list is swapped after InitializeComponent so it replaces the designer's
		/// choice. App.Speed of 1 to 5 maps to cboSpeed index 0 to 4, so a speed of 3 shows Normal.
		/// </summary>
		public Settings()
		{
			InitializeComponent();

			// With App.ScreenOffset of 2 or more the tree uses imageList2, whose images are set to
			// 32 by 32 pixels; below that it keeps imageList1.
			if (App.ScreenOffset >= 2)
				tvTicker.ImageList = imageList2;
			else 
				tvTicker.ImageList = imageList1;

			// populate scrolling speed combo
            cboSpeed.SelectedIndex = App.Speed - 1;

            // populate feeds tree
            this.PopulateTreeView(null, null);

            // set refresh feed settings
            this.chkStartup.Checked = App.RF_Startup;
            this.chkActiveSync.Checked = App.RF_Sync;
            // This fires chkEvery_CheckStateChanged only if the value differs from the designer's
            // default of checked, so a stored false disables nudInterval and cboInterval here.
            this.chkEvery.Checked = App.RF_Every;
            // RF_Text holds a count and a unit separated by one space, as built by
            // SaveRefreshSettings; for example "15 Minutes" gives {"15", "Minutes"}. Any second
            // word other than "Hours" selects minutes.
            string[] strInterval = App.RF_Text.Split(' ');

            // Selecting the unit fires cboInterval_SelectedIndexChanged, which resets the range
            // and value of nudInterval.
            if (strInterval[1] == "Hours") this.cboInterval.SelectedIndex = 0;
            else this.cboInterval.SelectedIndex = 1;

            // Must come after the unit is selected. The stored number overwrites the default of 1
            // or 5 that the index change just set, and it has to fit the range that change set.
            this.nudInterval.Value = decimal.Parse(strInterval[0]);
 
            // display database info
            this.txtCurrentDB.Text = Database.DataSource;
            this.txtDBName.Text = Database.DefaultName;

			// populate country list
			this.LoadCountry(null, null);
		}

        /// <summary>
        /// Polls once a second. A change in screen bounds, such as turning between portrait and
        /// landscape, triggers AdjustControls. A pending data source change starts RefreshSettings,
        /// so the dialog reloads within about a second of a database being created or attached.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            if (ScreenWidth != Screen.PrimaryScreen.Bounds.Width || ScreenHeight != Screen.PrimaryScreen.Bounds.Height)
            {
                this.ScreenWidth = Screen.PrimaryScreen.Bounds.Width;
                this.ScreenHeight = Screen.PrimaryScreen.Bounds.Height;
				AdjustControls();
            }

            if (this.bDataSourceChanged)
            {
                this.bDataSourceChanged = false;

                if (this.workerThread != null)
                {
                    this.workerThread.Abort();
                    this.workerThread = null;
                }

                // RefreshSettings runs off the UI thread but does its control work through
                // tvTicker.Invoke, which marshals each step back to the UI thread.
                this.workerThread = new Thread(new ThreadStart(this.RefreshSettings));
                // As a background thread it does not keep the process alive if the application
                // exits while it runs.
                this.workerThread.IsBackground = true;
                this.workerThread.Start();
            }
        }

		/// <summary>
		/// Sizes the controls on every tab from the cached screen size. The usable width leaves a
		/// margin of App.Offset(45) in landscape and App.Offset(30) in portrait, and heights follow
		/// the form's client area.
		/// </summary>
		private void AdjustControls()
        {
			int nWidth = 0;

            if (this.ScreenWidth > this.ScreenHeight) 
				nWidth = this.ScreenWidth - App.Offset(45);
            else 
				nWidth = this.ScreenWidth - App.Offset(30);

            tvTicker.Width = nWidth;
			tvTicker.Height = this.ClientSize.Height - App.Offset(105);
			// The Select All, separator and Deselect All row sits one offset unit below the tree,
			// so it moves with the tree's new height.
			lnkSelectAll.Top = tvTicker.Bottom + App.Offset(1);
			lblSeparator.Top = lnkSelectAll.Top;
			lnkDeselectAll.Top = lnkSelectAll.Top;

			txtCurrentDB.Width = nWidth;
			// The location box shares its row with btnBrowse, so it gives up the button's width
			// plus a one-unit gap; both buttons are then right-aligned to the right edge of
			// txtCurrentDB.
			txtDBLocation.Width = nWidth - btnBrowse.Width - App.Offset(1);
			txtDBName.Width = nWidth;
			btnBrowse.Left = txtCurrentDB.Right - btnBrowse.Width;
			btnApply.Left = txtCurrentDB.Right - btnApply.Width;

			lvCountry.Width = nWidth;
			lvCountry.Height = this.ClientSize.Height - App.Offset(70);

			hidTicker.Top = tvTicker.Bottom + App.Offset(1);
			hidCountry.Top = lvCountry.Bottom + App.Offset(1);
        }

        /// <summary>
        /// Reloads the tree, the country list and the config file after the data source changed.
        /// Activated and Deactivate are detached meanwhile, so activation changes during the reload
        /// neither touch the caption nor start the ten-second cancel timer.
        /// </summary>
        private void RefreshSettings()
        {
            // unhook events
            this.Deactivate -= new System.EventHandler(this.Settings_Deactivate);
            this.Activated -= new System.EventHandler(this.Settings_Activated);

            // Order matters: UpdateConfig reads lvCountry, so LoadCountry must first refill it
            // from the new database. The three methods take sender and event arguments only so
            // they fit the EventHandler delegate that Invoke needs.
            Cursor.Current = Cursors.WaitCursor;

            // refresh the treeview 
            this.tvTicker.Invoke(new EventHandler(this.PopulateTreeView));

			// reload country list
			this.tvTicker.Invoke(new EventHandler(this.LoadCountry));

			// update refresh settings for selected countries
			this.tvTicker.Invoke(new EventHandler(this.UpdateConfig));

            Cursor.Current = Cursors.Default;

            // hook into events 
            this.Deactivate += new System.EventHandler(this.Settings_Deactivate);
            this.Activated += new System.EventHandler(this.Settings_Activated);
        }

        /// <summary>
        /// Runs ten seconds after the form was deactivated without being reactivated. Setting
        /// DialogResult closes the form as Cancel, so nothing is saved.
        /// </summary>
        private void timer2_Tick(object sender, EventArgs e)
        {
            this.timer2.Enabled = false;
            this.DialogResult = DialogResult.Cancel;
        }

        /// <summary>
        /// Restores the caption and stops the pending auto-cancel when the form becomes active
        /// again.
        /// </summary>
        private void Settings_Activated(object sender, EventArgs e)
        {
            this.Text = App.Name;
            this.timer2.Enabled = false;
        }

        private void Settings_Deactivate(object sender, EventArgs e)
        {
            // The caption is emptied while the form is inactive, and the 10000 ms countdown to
            // timer2_Tick begins.
            this.Text = String.Empty;
            this.timer2.Enabled = true;
        }

        /// <summary>
        /// Detaches the activation handlers and disposes the timers first, so neither the
        /// auto-cancel nor a new refresh thread can start while settings are being saved.
        /// </summary>
        private void Settings_Closing(object sender, CancelEventArgs e)
        {
			this.Deactivate -= new EventHandler(this.Settings_Deactivate);
			this.Activated -= new EventHandler(this.Settings_Activated);
            this.timer2.Dispose();
            this.timer1.Dispose();
			this.inputPanel1.Dispose();

            if (this.DialogResult == DialogResult.OK)
            {
                Cursor.Current = Cursors.WaitCursor;

				// Each saver writes only what differs from the loaded values. SaveCountrySettings
				// can set bConfigChanged, so the check comes after it; UpdateConfig may already
				// have set it after a database change.
				this.SaveTickerSettings();
				this.SaveRefreshSettings();
				this.SaveCountrySettings();
				if (this.bConfigChanged) 
					Registry.SetString(Registry.RootKey.LocalMachine, App.EventKey, "RefreshFeeds", "true");

				Cursor.Current = Cursors.Default;    

            }
            else
            {
                // On Cancel the caller sees no ticker change even if boxes were toggled;
                // DataSourceChanged is left untouched.
                this.TickerSpeedChanged = false;
                this.TickerFeedChanged = false;
            }
        }

        /// <summary>
        /// While the soft input panel is up, the tab control is docked to the top and cut to the
        /// visible desktop height. If the database name box is showing, the Database page scrolls
        /// toward its bottom so that box stays in view. When the panel goes away the tabs fill the
        /// form again.
        /// </summary>
        private void inputPanel1_EnabledChanged(object sender, EventArgs e)
        {
            if (inputPanel1.Enabled)
            {
                this.tcSettings.Dock = DockStyle.Top;
                this.tcSettings.Height = inputPanel1.VisibleDesktop.Height;
                this.tpTicker.AutoScroll = true;
                if (this.txtDBName.Visible) 
					this.tpDatabase.AutoScrollPosition = new Point(0, this.Height);
            }
            else 
			{
				this.tpTicker.AutoScroll = false;
                this.tcSettings.Dock = DockStyle.Fill;
			}
        }

        private void mnuOK_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.OK;
        }

        private void mnuCancel_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
        }

        /// <summary>
        /// Setting Checked on each node raises tvTicker_AfterCheck, so this marks
        /// TickerFeedChanged. Only two levels are walked, folders and their feeds, matching what
        /// PopulateTreeView builds.
        /// </summary>
        private void lnkDeselectAll_Click(object sender, EventArgs e)
        {
            foreach (TreeNode groupNode in tvTicker.Nodes)
            {
                groupNode.Checked = false;
                foreach (TreeNode feedNode in groupNode.Nodes)
                {
                    feedNode.Checked = false;
                }
            }
        }

        /// <summary>
        /// Mirror of lnkDeselectAll_Click with every node checked.
        /// </summary>
        private void lnkSelectAll_Click(object sender, EventArgs e)
        {
            foreach (TreeNode groupNode in tvTicker.Nodes)
            {
                groupNode.Checked = true;
                foreach (TreeNode feedNode in groupNode.Nodes)
                {
                    feedNode.Checked = true;
                }
            }
		}

		/// <summary>
		/// Rebuilds the ticker tree from the database: one node per folder with its feeds as
		/// children, then top-level nodes for feeds whose folder is 0. AfterCheck is detached while
		/// loaded checks are applied so loading is not counted as a user change, and it is
		/// reattached after the finally block whatever happened.
		/// </summary>
		private void PopulateTreeView(object sender, EventArgs e)
        {
            this.tvTicker.AfterCheck -= new System.Windows.Forms.TreeViewEventHandler(this.tvTicker_AfterCheck);

            tvTicker.Nodes.Clear();

            SqlCeConnection objConn = new SqlCeConnection(Database.ConnString);
            SqlCeDataAdapter objData = new SqlCeDataAdapter();

            try
            {
                // get folders
                objData.SelectCommand = new SqlCeCommand("SELECT id, name, ticker FROM Folders ORDER BY name", objConn);
                // One command object serves every query; @folder is declared now because the feed
                // query below reuses this command.
                objData.SelectCommand.Parameters.Add("@folder", SqlDbType.BigInt);
                DataTable objTable = new DataTable();
                // Fill opens and closes the connection itself when it is closed, so no explicit
                // Open is needed here.
                objData.Fill(objTable);

                TreeNode folderNode = null;
                TreeNode feedNode = null;
                foreach (DataRow dr in objTable.Rows)
                {
                    string ticker = dr["ticker"].ToString();
                    // Folder tags hold {id, ticker}, where ticker "T" means the folder was on the
                    // ticker when loaded. UpdateTicker compares this stored value with the node's
                    // current check to decide what to write.
                    string[] strTag = {dr["id"].ToString(), ticker};

                    // create folder node
                    folderNode = tvTicker.Nodes.Add(dr["name"].ToString());
                    folderNode.Tag = strTag;
                    if (ticker == "T") folderNode.Checked = true;
                    // Image index 0 marks a folder and 1 a feed. UpdateTicker tells the two apart
                    // by this index, not by whether a node has children.
                    folderNode.ImageIndex = 0;
                    folderNode.SelectedImageIndex = 0;

                    // get feeds
                    objData.SelectCommand.CommandText = "SELECT id, title, xmlUrl, ticker FROM Feeds WHERE folder = @folder";
                    objData.SelectCommand.Parameters["@folder"].Value = dr["id"].ToString();
                    DataTable objTable2 = new DataTable();
                    objData.Fill(objTable2);

                    foreach (DataRow dr2 in objTable2.Rows)
                    {
                        ticker = dr2["ticker"].ToString();
                        // Feed tags hold {id, ticker, xmlUrl}.
                        string[] strFeed = { dr2["id"].ToString(), ticker, dr2["xmlUrl"].ToString() };

                        // create node for the feed 
                        feedNode = folderNode.Nodes.Add(dr2["title"].ToString());
                        feedNode.Tag = strFeed;
                        if (ticker == "T") feedNode.Checked = true;
                        feedNode.ImageIndex = 1;
                        feedNode.SelectedImageIndex = 1;
                    }

                    objTable2.Dispose();
                }

                objTable.Dispose();

                // get standalone feeds (i.e. feeds that don't belong in a folder)
                objData.SelectCommand.CommandText = "SELECT id, title, xmlUrl, ticker FROM Feeds WHERE folder = 0";
                // Feeds with folder 0 become top-level nodes with no parent or children, so
                // AfterCheck never propagates to or from them.
                DataTable objTable3 = new DataTable();
                objData.Fill(objTable3);

                foreach (DataRow dr3 in objTable3.Rows)
                {
                    string ticker = dr3["ticker"].ToString();
                    string[] strFeed = { dr3["id"].ToString(), ticker, dr3["xmlUrl"].ToString() };

                    // create node for the feed 
                    feedNode = tvTicker.Nodes.Add(dr3["title"].ToString());
                    feedNode.Tag = strFeed;
                    if (ticker == "T") feedNode.Checked = true;
                    feedNode.ImageIndex = 1;
                    feedNode.SelectedImageIndex = 1;
                }

                objTable3.Dispose();
            }
            catch 
            {
            }
            finally
            {
                // Any database error ends loading silently, leaving whatever nodes were added so
                // far. The command, adapter and connection are released either way.
                if (objData.SelectCommand != null)
                    objData.SelectCommand.Dispose();
                objData.Dispose();
                objConn.Dispose();
            }

            this.tvTicker.AfterCheck += new System.Windows.Forms.TreeViewEventHandler(this.tvTicker_AfterCheck);
        }

        /// <summary>
        /// Keeps folder and feed checks consistent. Changing a node with children gives all its
        /// children the same state. Changing a child checks the parent if any sibling is still
        /// checked and unchecks it otherwise. For example, with feeds A and B both checked,
        /// unchecking A leaves the folder checked, and unchecking B then clears it.
        /// </summary>
        private void tvTicker_AfterCheck(object sender, TreeViewEventArgs e)
        {
            // The handler is detached while it sets other nodes, so those changes do not re-enter
            // it. A folder with no feeds falls to the leaf branch and, being top level, changes
            // nothing.
            this.TickerFeedChanged = true;

            // unhook the event
            this.tvTicker.AfterCheck -= new System.Windows.Forms.TreeViewEventHandler(this.tvTicker_AfterCheck);

            // is the node a group?
            if (e.Node.Nodes.Count > 0)
                foreach (TreeNode node in e.Node.Nodes)
                    node.Checked = e.Node.Checked;
            else
            {
                if (e.Node.Parent != null)
                {
                    bool foundCheckedChild = false;
                    foreach (TreeNode node in e.Node.Parent.Nodes)
                    {
                        if (node.Checked)
                        {
                            foundCheckedChild = true;
                            break;
                        }
                    }
                    e.Node.Parent.Checked = foundCheckedChild;
                }
            }

            // rehook to the event
            this.tvTicker.AfterCheck += new System.Windows.Forms.TreeViewEventHandler(this.tvTicker_AfterCheck);
        }

        /// <summary>
        /// Speed is the combo index plus one, so Fast at index 3 saves 4. It is written to the
        /// registry and announced through RssSpeedChanged only when it differs from App.Speed.
        /// </summary>
        private void SaveTickerSettings()
        {
            // save scrolling speed
			int nSpeed = this.cboSpeed.SelectedIndex + 1; // custom speed ranges from 1 to 5

            if (nSpeed != App.Speed)
            {
				App.Speed = nSpeed;
                Registry.SetString(Registry.RootKey.LocalMachine, App.RegKey, "Speed", App.Speed.ToString());
                this.TickerSpeedChanged = true;
                Registry.SetString(Registry.RootKey.LocalMachine, App.EventKey, "RssSpeedChanged", "true");
            }

            // save feed settings
            if (this.TickerFeedChanged)
            {
                // Cleared before UpdateTicker, which sets it again only when at least one row is
                // actually updated. Afterwards it means the database changed, not merely that a
                // box was clicked.
                this.TickerFeedChanged = false;
                this.UpdateTicker();
            }
        }
		
		/// <summary>
		/// Writes to Folders and Feeds only where a node's check differs from the ticker value
		/// stored in its Tag. Top-level nodes are split by ImageIndex into folders, whose child
		/// feeds are walked as well, and standalone feeds.
		/// </summary>
		private void UpdateTicker()
        {
			const string strFolderText = "UPDATE Folders SET ticker = @ticker WHERE id = @id";
			const string strFeedText = "UPDATE Feeds SET ticker = @ticker WHERE id = @id";

			SqlCeConnection objConn = new SqlCeConnection(Database.ConnString);
			SqlCeCommand cmdSave = new SqlCeCommand();
			cmdSave.Connection = objConn;
			cmdSave.Parameters.Add("@id", SqlDbType.BigInt);
			// One command and its two parameters are reused for every update; only the text and
			// values are swapped in.
			cmdSave.Parameters.Add("@ticker", "F");

			try
			{
				objConn.Open();

				// update the database to match changes made
				foreach (TreeNode node in tvTicker.Nodes) // folders and feeds
				{
					if (node.ImageIndex == 0) // folders
					{
						string[] strValue = (string[]) node.Tag;

						if (strValue[1] == "T" && node.Checked == false)
						{
							cmdSave.CommandText = strFolderText;
							cmdSave.Parameters["@id"].Value = strValue[0]; 
							cmdSave.Parameters["@ticker"].Value = "F";
							cmdSave.ExecuteNonQuery();
							this.TickerFeedChanged = true;
						}
						else if (strValue[1] == "F" && node.Checked == true)
						{
							cmdSave.CommandText = strFolderText;
							cmdSave.Parameters["@id"].Value = strValue[0]; 
							cmdSave.Parameters["@ticker"].Value = "T";
							cmdSave.ExecuteNonQuery();
							this.TickerFeedChanged = true;
						}

						foreach (TreeNode node2 in node.Nodes) // feeds
						{
							strValue = (string[]) node2.Tag;

							if (strValue[1] == "T" && node2.Checked == false)
							{
								cmdSave.CommandText = strFeedText;
								cmdSave.Parameters["@id"].Value = strValue[0]; 
								cmdSave.Parameters["@ticker"].Value = "F";
								cmdSave.ExecuteNonQuery();
								this.TickerFeedChanged = true;
							}
							else if (strValue[1] == "F" && node2.Checked == true)
							{
								cmdSave.CommandText = strFeedText;
								cmdSave.Parameters["@id"].Value = strValue[0]; 
								cmdSave.Parameters["@ticker"].Value = "T";
								cmdSave.ExecuteNonQuery();
								this.TickerFeedChanged = true;
							}
						}
					}
					else if (node.ImageIndex == 1) // feeds
					{
						string[] strValue = (string[]) node.Tag;

						if (strValue[1] == "T" && node.Checked == false)
						{
							cmdSave.CommandText = strFeedText;
							cmdSave.Parameters["@id"].Value = strValue[0]; 
							cmdSave.Parameters["@ticker"].Value = "F";
							cmdSave.ExecuteNonQuery();
							this.TickerFeedChanged = true;
						}
						else if (strValue[1] == "F" && node.Checked == true)
						{
							cmdSave.CommandText = strFeedText;
							cmdSave.Parameters["@id"].Value = strValue[0]; 
							cmdSave.Parameters["@ticker"].Value = "T";
							cmdSave.ExecuteNonQuery();
							this.TickerFeedChanged = true;
						}
					}
				}
			}
			catch 
			{
			}
			finally
			{
				// An exception stops the remaining updates silently. Rows already updated stay
				// updated, since no transaction is used.
				objConn.Close();
			}
		}

        /// <summary>
        /// Copies every country's check state from lvCountry into the selected attribute of the
        /// matching country element and saves the file. Countries without a matching element are
        /// skipped, and each matching element needs a selected attribute. bConfigChanged is set
        /// even when the file could not be loaded.
        /// </summary>
        private void UpdateConfig(object sender, EventArgs e)
		{
			// update the config file settings
			XmlDocument objConfig = App.LoadXml(App.DataPath + App.ConfigFile);

			if (objConfig != null) 
			{
				foreach (ListViewItem item in this.lvCountry.Items) 
				{
					// Names are matched exactly as they appear in the list.
					XmlNode objNode = objConfig.DocumentElement.SelectSingleNode("country[@name=" + XPathString(item.Text) + "]");
	
					if (objNode != null) 
					{
						if (item.Checked) 
						{
							objNode.Attributes["selected"].Value = "true";
						}
						else 
						{
							objNode.Attributes["selected"].Value = "false";
						}
					}
				}

				objConfig.Save(App.DataPath + App.ConfigFile);
			}

			this.bConfigChanged = true;
		}

		/// <summary>
		/// Quotes a country name as an XPath string literal. XPath has no escapes, so a name with an
		/// apostrophe goes in double quotes, and one with both kinds is joined with concat().
		/// </summary>
		private static string XPathString(string value)
		{
			// Names without an apostrophe go in single quotes, so France becomes 'France'.
			if (value.IndexOf('\'') < 0) return "'" + value + "'";
			// Cote d'Ivoire has an apostrophe but no double quote, so it becomes "Cote d'Ivoire".
			if (value.IndexOf('"') < 0) return "\"" + value + "\"";
			// With both kinds, each apostrophe closes the current literal, adds a double-quoted
			// apostrophe and reopens, so a'b"c becomes concat('a', "'", 'b"c').
			return "concat('" + value.Replace("'", "', \"'\", '") + "')";
		}

		/// <summary>
		/// Refills lvCountry from the Countries table in name order. Each item's Tag keeps the
		/// loaded selected value, "T" or "F", for SaveCountrySettings to compare against. ItemCheck
		/// is detached during the fill so pre-checking does not set bCountryChanged. Errors end the
		/// fill silently.
		/// </summary>
		private void LoadCountry(object sender, EventArgs e)
        {
            // unhook the event
            this.lvCountry.ItemCheck -= new ItemCheckEventHandler(this.lvCountry_ItemCheck);

            lvCountry.Items.Clear();

            SqlCeConnection objConn = new SqlCeConnection(Database.ConnString);
            SqlCeDataAdapter objData = new SqlCeDataAdapter("SELECT name, selected FROM Countries ORDER BY name", objConn);
            DataTable objTable = new DataTable();

            try
            {
                objData.Fill(objTable);

                foreach (DataRow dr in objTable.Rows)
                {
                    ListViewItem item = new ListViewItem(dr["name"].ToString());

                    if (dr["selected"].ToString() == "T")
                    {
                        item.Checked = true;
                        item.Tag = "T";
                    }
                    else 
						item.Tag = "F";

                    lvCountry.Items.Add(item);
                }

                objTable.Dispose();
            }
            catch 
            {
            }
            finally
            {
                if (objData.SelectCommand != null)
                    objData.SelectCommand.Dispose();
                objData.Dispose();
                objConn.Dispose();
            }

            this.lvCountry.ItemCheck += new ItemCheckEventHandler(this.lvCountry_ItemCheck);
        }

        /// <summary>
        /// Only raises the flag; which items changed is worked out at save time from the tags.
        /// </summary>
        private void lvCountry_ItemCheck(object sender, ItemCheckEventArgs e)
        {
			this.bCountryChanged = true;
        }

		/// <summary>
		/// Runs only if a country was toggled and the config file loads; otherwise neither the
		/// database nor the file is touched. Each item whose check differs from its Tag updates its
		/// Countries row by name and its config element, and bConfigChanged is set only when that
		/// element exists. An item toggled twice matches its Tag again and is not written.
		/// </summary>
		private void SaveCountrySettings()
		{
			// save country filter
			if (this.bCountryChanged) 
			{
				XmlDocument objConfig = App.LoadXml(App.DataPath + App.ConfigFile);

				if (objConfig != null) 
				{
					SqlCeConnection objConn = new SqlCeConnection(Database.ConnString);
					SqlCeCommand cmdSave = new SqlCeCommand("UPDATE Countries SET selected = @selected WHERE name = @name", objConn);

					cmdSave.Parameters.Add("@name", "");
					cmdSave.Parameters.Add("@selected", "F");

					try 
					{
						// now update database
						objConn.Open();

						foreach (ListViewItem item in this.lvCountry.Items) 
						{
							// if item was previously checked but now is unchecked, set value to 'false'
							if (item.Tag.ToString() == "T" && !item.Checked) 
							{
								cmdSave.Parameters["@name"].Value = item.Text;
								cmdSave.Parameters["@selected"].Value = "F";
								cmdSave.ExecuteNonQuery();

								// update config file
								XmlNode objNode = objConfig.DocumentElement.SelectSingleNode("country[@name=" + XPathString(item.Text) + "]");
	
								if (objNode != null) 
								{
									objNode.Attributes["selected"].Value = "false";
									this.bConfigChanged = true;
								}
							}
								// if item was previously unchecked but now is checked, set value to 'true'
							else if (item.Tag.ToString() == "F" && item.Checked) 
							{
								cmdSave.Parameters["@name"].Value = item.Text;
								cmdSave.Parameters["@selected"].Value = "T";
								cmdSave.ExecuteNonQuery();

								// update config file
								XmlNode objNode = objConfig.DocumentElement.SelectSingleNode("country[@name=" + XPathString(item.Text) + "]");
	
								if (objNode != null) 
								{
									objNode.Attributes["selected"].Value = "true";
									this.bConfigChanged = true;
								}
							}
						}
					}
					catch 
					{
					}
					finally 
					{
						objConn.Close();
					}

					// Saved after the loop even if a database error cut the loop short.
					objConfig.Save(App.DataPath + App.ConfigFile);
				}
			}
		}

		/// <summary>
		/// The interval inputs are usable only while periodic refresh is on.
		/// </summary>
		private void chkEvery_CheckStateChanged(object sender, System.EventArgs e)
		{
			this.nudInterval.Enabled = this.chkEvery.Checked;
			this.cboInterval.Enabled = this.chkEvery.Checked;
		}

		/// <summary>
		/// Switching unit resets the number to the smallest allowed value: 1 of 1 to 24 hours, or 5
		/// of 5 to 59 minutes.
		/// </summary>
		private void cboInterval_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			if (this.cboInterval.SelectedIndex == 0)
			{
				this.nudInterval.Minimum = 1;
				this.nudInterval.Maximum = 24;
				this.nudInterval.Value = 1;
			}
			else 
			{
				this.nudInterval.Minimum = 5;
				this.nudInterval.Maximum = 59;
				this.nudInterval.Value = 5;
			}
		}

        /// <summary>
        /// Each refresh option is compared with App. Only changes are stored in App, written under
        /// App.RegKey and flagged under App.EventKey. A change to the ActiveSync or periodic option
        /// also raises SyncRefreshChanged.
        /// </summary>
        private void SaveRefreshSettings()
		{
			// save refresh feed settings
			if (this.chkStartup.Checked != App.RF_Startup) 
			{
				App.RF_Startup = this.chkStartup.Checked;
				Registry.SetString(Registry.RootKey.LocalMachine, App.RegKey, "RF_Startup", App.RF_Startup.ToString());
				Registry.SetString(Registry.RootKey.LocalMachine, App.EventKey, "RssRefreshChanged", "true");
			}

			if (this.chkActiveSync.Checked != App.RF_Sync) 
			{
				App.RF_Sync = this.chkActiveSync.Checked;
				Registry.SetString(Registry.RootKey.LocalMachine, App.RegKey, "RF_Sync", App.RF_Sync.ToString());
				Registry.SetString(Registry.RootKey.LocalMachine, App.EventKey, "RssRefreshChanged", "true");
				Registry.SetString(Registry.RootKey.LocalMachine, App.EventKey, "SyncRefreshChanged", "true");
			}

			if (this.chkEvery.Checked != App.RF_Every) 
			{
				App.RF_Every = this.chkEvery.Checked;
				Registry.SetString(Registry.RootKey.LocalMachine, App.RegKey, "RF_Every", App.RF_Every.ToString());
				Registry.SetString(Registry.RootKey.LocalMachine, App.EventKey, "RssRefreshChanged", "true");
				Registry.SetString(Registry.RootKey.LocalMachine, App.EventKey, "SyncRefreshChanged", "true");
			}

			// The interval becomes a text form and milliseconds: 2 Hours gives "2 Hours" and
			// 7,200,000, and 15 Minutes gives "15 Minutes" and 900,000. The largest, 24 hours, is
			// 86,400,000, which fits in an int. It is saved whether or not periodic refresh is on.
			int nValue = (int) nudInterval.Value;
			string strValue = nValue.ToString() + " ";

			if (this.cboInterval.SelectedIndex == 0) // hours
            {
                strValue += "Hours";
                nValue *= 3600000;
            }
            else 
            {
                strValue += "Minutes";
                nValue *= 60000;
			}

			// The text alone decides whether anything changed, so RF_Value is only ever written
			// together with RF_Text.
			if (strValue != App.RF_Text)
			{
				App.RF_Text = strValue;
				App.RF_Value = nValue;
				Registry.SetString(Registry.RootKey.LocalMachine, App.RegKey, "RF_Text", App.RF_Text);
				Registry.SetString(Registry.RootKey.LocalMachine, App.RegKey, "RF_Value", App.RF_Value.ToString());
				Registry.SetString(Registry.RootKey.LocalMachine, App.EventKey, "RssRefreshChanged", "true");
				Registry.SetString(Registry.RootKey.LocalMachine, App.EventKey, "SyncRefreshChanged", "true");
			}
		}

		/// <summary>
		/// Both radio buttons raise CheckedChanged when the choice flips, so each handler acts only
		/// for the button that became checked. Clearing the location disables btnApply through
		/// txtDBLocation_TextChanged.
		/// </summary>
		private void rbCreateDB_CheckedChanged(object sender, EventArgs e)
		{
			if (rbCreateDB.Checked) 
			{
				lblLocation.Text = "Destination Folder";
				txtDBLocation.Text = String.Empty;
				lblName.Visible = true;
				txtDBName.Text = Database.DefaultName;
				txtDBName.Visible = true;
				btnApply.Text = "Create";
			}
		}

		/// <summary>
		/// Attach mode hides the name box; the location box then holds a full .sdf path instead of
		/// a folder.
		/// </summary>
		private void rbAttachDB_CheckedChanged(object sender, EventArgs e)
		{
			if (rbAttachDB.Checked) 
			{
				lblLocation.Text = "File Location";
				txtDBLocation.Text = String.Empty;
				lblName.Visible = false;
				txtDBName.Visible = false;
				btnApply.Text = "Attach";
			}
		}

		/// <summary>
		/// Opens FileSysDialog to pick a destination folder in create mode or a .sdf file in attach
		/// mode. Activation handlers are detached around it so the covering dialog does not start
		/// the auto-cancel, and Show brings this form back afterwards. Cancelling the picker clears
		/// the location, which disables btnApply.
		/// </summary>
		private void btnBrowse_Click(object sender, EventArgs e)
		{
			// unhook events
			this.Deactivate -= new System.EventHandler(this.Settings_Deactivate);
			this.Activated -= new System.EventHandler(this.Settings_Activated);

			if (rbCreateDB.Checked) 
			{
				Cursor.Current = Cursors.WaitCursor;
				FileSysDialog dlg = new FileSysDialog(null);
				Cursor.Current = Cursors.Default; 
				dlg.Text = "Select Folder";

				if (dlg.ShowDialog() == DialogResult.OK) 
				{
					txtDBLocation.Text =	dlg.SelectedFolder;
				}
				else 
				{
					txtDBLocation.Text =	String.Empty;
				}

				this.Show();
                dlg.Dispose();
			}
			else if (rbAttachDB.Checked) 
			{
				Cursor.Current = Cursors.WaitCursor;
                string[] strFilter = { "*.sdf" };
                FileSysDialog dlg = new FileSysDialog(strFilter);
				Cursor.Current = Cursors.Default; 
				dlg.Text = "Select File (.sdf)";

				if (dlg.ShowDialog() == DialogResult.OK) 
				{
					txtDBLocation.Text =	dlg.SelectedFile;
				}
				else 
				{
					txtDBLocation.Text =	String.Empty;
				}

				this.Show();
                dlg.Dispose();
			}

			// rehook events
			this.Deactivate += new System.EventHandler(this.Settings_Deactivate);
			this.Activated += new System.EventHandler(this.Settings_Activated);
		}

		/// <summary>
		/// Creates or attaches the database given by the location fields. Activation handlers are
		/// detached so message boxes do not start the auto-cancel, and every exit path reattaches
		/// them.
		/// </summary>
		private void btnApply_Click(object sender, EventArgs e)
		{
			// unhook events
			this.Deactivate -= new System.EventHandler(this.Settings_Deactivate);
			this.Activated -= new System.EventHandler(this.Settings_Activated);

			if (rbCreateDB.Checked) 
			{
				// Joins folder and file name with a backslash, so \Storage and feeds.sdf give
				// \Storage\feeds.sdf.
				string strDB = txtDBLocation.Text + "\\" + txtDBName.Text;

				// check if db name already exists
                if (File.Exists(strDB))
				{
					// Button2, No, is the default, so pressing the default keeps the existing
					// file.
					DialogResult reply = MessageBox.Show("'" + strDB + "' already exists. "
						+ "Would you like to replace the existing database.",
						App.Name,
						MessageBoxButtons.YesNo, 
						MessageBoxIcon.Question, 
						MessageBoxDefaultButton.Button2);

					if (reply == DialogResult.No) 
					{
						// rehook events
						this.Deactivate += new System.EventHandler(this.Settings_Deactivate);
						this.Activated += new System.EventHandler(this.Settings_Activated);

						// This early return skips the reattach at the end, which is why the
						// handlers are restored just above.
						return;
					}
				}

				Cursor.Current = Cursors.WaitCursor;

				if (Database.Create(strDB, true)) 
				{
					Cursor.Current = Cursors.Default;
					MessageBox.Show("The new database has been created successfully.", App.Name);
					txtCurrentDB.Text = Database.DataSource;
					txtDBLocation.Text = String.Empty;
					txtDBName.Text = Database.DefaultName;
					// After success the current path is reread from Database and the inputs are
					// reset. bDataSourceChanged then makes timer1_Tick reload the tree, countries
					// and config within about a second.
					this.DataSourceChanged = true;
					this.bDataSourceChanged = true; // refresh settings
				}
				else 
				{
					Cursor.Current = Cursors.Default;
					MessageBox.Show("Unable to create database.", App.Name);
				}
			}
			else if (rbAttachDB.Checked) 
			{
				Cursor.Current = Cursors.WaitCursor;
				
				if (Database.Attach(txtDBLocation.Text)) 
				{
					Cursor.Current = Cursors.Default;
					MessageBox.Show("The selected database has been attached successfully.", App.Name);
					txtCurrentDB.Text = Database.DataSource;
					txtDBLocation.Text = String.Empty;
					txtDBName.Text = Database.DefaultName;
					this.DataSourceChanged = true;
					this.bDataSourceChanged = true; // refresh settings
				}
				else 
				{
					Cursor.Current = Cursors.Default;
					MessageBox.Show("Unable to attach database.", App.Name);
				}
			}

			// rehook events
			this.Deactivate += new System.EventHandler(this.Settings_Deactivate);
			this.Activated += new System.EventHandler(this.Settings_Activated);
		}

		/// <summary>
		/// The Apply button is available only once a location has been chosen.
		/// </summary>
		private void txtDBLocation_TextChanged(object sender, EventArgs e)
		{
			if (txtDBLocation.Text == String.Empty) 
				this.btnApply.Enabled = false;
			else 
				this.btnApply.Enabled = true;
		}

		/// <summary>
		/// Ties the soft keyboard to the file name box: SipShowIM gets 1 on focus here and 0 when
		/// focus leaves in txtDBName_LostFocus.
		/// </summary>
		private void txtDBName_GotFocus(object sender, EventArgs e)
		{
            SipShowIM(1);
		}

		private void txtDBName_LostFocus(object sender, EventArgs e)
		{
            SipShowIM(0);
		}
	}
}
