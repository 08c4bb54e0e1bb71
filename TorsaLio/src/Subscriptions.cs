/*
 * A step-by-step wizard form that adds feed subscriptions to the local SQL Server CE database. It
 * adds either one feed by URL, or a checked subset of the feeds read from an OPML document taken
 * from a local file, a web URL or the OPML files named in the configuration file. The constructor
 * registers five page panels in aryPanel, and ShowPanel makes one of them visible at a time; the
 * Next and Back handlers move between pages and carry state in fields such as xmlDoc, the checked
 * list items and sFolderId. Confirming the folder page swaps pnlMain for pnlProgress and starts a
 * background thread running AddFeed or AddFeeds, which write to the database and report through
 * iProgress and sProgress, marshalled back with Invoke to Progress_Changed and Progress_Completed.
 * bAdding marks a running job, and bAdded tells the caller through DialogResult on closing that
 * something was stored.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Net;
using System.IO;
using System.Text;
using System.Xml;
using System.Data;
using System.Data.SqlServerCe;
using System.Threading;

namespace TorsaLio
{
	public class Subscriptions : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.MainMenu mainMenu1;
		/// <summary>
		/// Last screen size seen by timer1_Tick. Both start at 0, so the first tick sees a change
		/// and runs AdjustControls.
		/// </summary>
		private int ScreenWidth;
		private int ScreenHeight;
		private System.Windows.Forms.OpenFileDialog openFileDialog1;
		private System.Windows.Forms.Panel pnlMain;

		/// <summary>
		/// Wizard pages switched by ShowPanel. A panel not in this list, such as pnlProgress, is
		/// not shown or hidden by ShowPanel.
		/// </summary>
		private ArrayList aryPanel = new ArrayList();
		private System.Windows.Forms.Label lblHelp;
		private System.Windows.Forms.Panel line2;
		private System.Windows.Forms.Panel line1;
		private System.Windows.Forms.Label label7;
		private System.Windows.Forms.Panel pnlOptions;
		private System.Windows.Forms.Button btnNext;
		private System.Windows.Forms.RadioButton rbImport;
		private System.Windows.Forms.RadioButton rbSelect;
		private System.Windows.Forms.RadioButton rbAdd;
		private System.Windows.Forms.Panel pnlOPML;
		private System.Windows.Forms.Button btnOPMLBack;
		private System.Windows.Forms.Button btnOPMLNext;
		private System.Windows.Forms.LinkLabel lnkOPML;
		private System.Windows.Forms.Button btnBrowse;
		private System.Windows.Forms.RadioButton rbWeb;
		private System.Windows.Forms.RadioButton rbLocal;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.TextBox txtOPML;
		private System.Windows.Forms.Label lblOPML;
		private System.Windows.Forms.Panel pnlUrl;
		private System.Windows.Forms.Button btnUrlNext;
		private System.Windows.Forms.Button btnUrlBack;
		private System.Windows.Forms.LinkLabel lnkUrl;
		private System.Windows.Forms.TextBox txtUrl;
		private System.Windows.Forms.Label label1;
		/// <summary>
		/// Feed document downloaded and parsed by btnUrlNext_Click on the UI thread and read later
		/// by AddFeed on the worker thread, so the single-feed path downloads the feed only once.
		/// </summary>
		private XmlDocument xmlDoc;
		/// <summary>
		/// Thread running AddFeed or AddFeeds. It is null before the first run and after an abort;
		/// a run that ends normally leaves its finished Thread here until the next start replaces
		/// it, and Abort on a finished thread has no effect.
		/// </summary>
		private Thread workerThread = null;

		private System.Windows.Forms.Panel pnlFeeds;
		private System.Windows.Forms.Button btnFeedsBack;
		private System.Windows.Forms.Button btnFeedsNext;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.LinkLabel lnkDeselectAll;
		private System.Windows.Forms.LinkLabel lnkSelectAll;

		/// <summary>
		/// Folder ids from the Folders table, index-aligned with cboExisting.Items and filled only
		/// by LoadFolders.
		/// </summary>
		private ArrayList aryFolder = new ArrayList();
		private System.Windows.Forms.Panel pnlFolder;
		private System.Windows.Forms.Button btnFolderBack;
		private System.Windows.Forms.Button btnFolderNext;
		private System.Windows.Forms.RadioButton rbNew;
		private System.Windows.Forms.RadioButton rbExisting;
		private System.Windows.Forms.TextBox txtNew;
		private System.Windows.Forms.ComboBox cboExisting;
		private System.Windows.Forms.Label label3;
		/// <summary>
		/// Target folder id as a string, passed to App.InsertFeed. "0" is the id that LoadFolders
		/// puts at index 0 for the "(Feeds)" entry, and the value AddFolder returns on failure.
		/// </summary>
		private string sFolderId = "0";

		private System.Windows.Forms.Panel pnlProgress;
		private System.Windows.Forms.Label lblStatus;
		private System.Windows.Forms.ProgressBar progressBar1;
		private System.Windows.Forms.Button btnCancel;
		private System.Windows.Forms.TextBox txtProgress;

		/// <summary>
		/// Size of one progress step in percent for AddFeeds, set once per run from the number of
		/// checked feeds.
		/// </summary>
		private double dProgress = 0;
		/// <summary>
		/// Running percentage shown by Progress_Changed. The code elsewhere sets the bar to 100 to
		/// mean done, so this value is on a 0 to 100 scale.
		/// </summary>
		private int iProgress = 0;
		private System.Windows.Forms.ListView lvFeeds;
		private System.Windows.Forms.ColumnHeader columnHeader2;
		/// <summary>
		/// Titles and URLs of the checked feeds, copied from lvFeeds before the worker starts so
		/// that the worker reads these lists and not the control. Entry i of one list belongs to
		/// entry i of the other.
		/// </summary>
		private ArrayList aryFeedTitle = new ArrayList();
		private ArrayList aryFeedUrl = new ArrayList();
		private System.Windows.Forms.Timer timer1;
		private System.Windows.Forms.Label lblProgress;
		private System.Windows.Forms.Label label2;

		/// <summary>
		/// URL handed to AddFeed for the single-feed path, set from txtUrl in btnFolderNext_Click.
		/// </summary>
		private string sXmlUrl = "0";
		/// <summary>
		/// Text that Progress_Changed writes to txtProgress. In AddFeeds it grows by one status
		/// block per feed.
		/// </summary>
		private string sProgress = string.Empty;
		/// <summary>
		/// True while a worker run is active. It is set and cleared on the worker and by
		/// btnCancel_Click, and read by the closing handler and both progress callbacks.
		/// </summary>
		private bool bAdding = false;
		private bool bAdded = false;

		public Subscriptions()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			// Every page sits at the same location (15, 26) inside pnlMain, so the pages overlap
			// and only visibility tells them apart.
			aryPanel.Add(pnlOptions);
			aryPanel.Add(pnlOPML);
			aryPanel.Add(pnlUrl);
			aryPanel.Add(pnlFeeds);
			aryPanel.Add(pnlFolder);

			// The designer leaves all five pages visible, so this call is what hides the other
			// four.
			ShowPanel(pnlOptions.Name);
			// Focusing the panel raises pnlOptions_GotFocus, which moves focus to the checked
			// option, and that option's GotFocus handler fills lblHelp.
			pnlOptions.Focus();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Builds the controls of every page. pnlProgress is added to the form beside pnlMain, not
		/// inside it, and starts hidden, so the wizard and the progress view are switched by
		/// toggling the two panels' Visible properties.
		/// </summary>
		private void InitializeComponent()
		{
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
			this.pnlMain = new System.Windows.Forms.Panel();
			this.line2 = new System.Windows.Forms.Panel();
			this.line1 = new System.Windows.Forms.Panel();
			this.label7 = new System.Windows.Forms.Label();
			this.lblHelp = new System.Windows.Forms.Label();
			this.pnlFolder = new System.Windows.Forms.Panel();
			this.btnFolderNext = new System.Windows.Forms.Button();
			this.btnFolderBack = new System.Windows.Forms.Button();
			this.rbNew = new System.Windows.Forms.RadioButton();
			this.rbExisting = new System.Windows.Forms.RadioButton();
			this.txtNew = new System.Windows.Forms.TextBox();
			this.cboExisting = new System.Windows.Forms.ComboBox();
			this.label3 = new System.Windows.Forms.Label();
			this.pnlFeeds = new System.Windows.Forms.Panel();
			this.lvFeeds = new System.Windows.Forms.ListView();
			this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
			this.btnFeedsNext = new System.Windows.Forms.Button();
			this.btnFeedsBack = new System.Windows.Forms.Button();
			this.label5 = new System.Windows.Forms.Label();
			this.lnkDeselectAll = new System.Windows.Forms.LinkLabel();
			this.lnkSelectAll = new System.Windows.Forms.LinkLabel();
			this.pnlUrl = new System.Windows.Forms.Panel();
			this.btnUrlNext = new System.Windows.Forms.Button();
			this.btnUrlBack = new System.Windows.Forms.Button();
			this.lnkUrl = new System.Windows.Forms.LinkLabel();
			this.txtUrl = new System.Windows.Forms.TextBox();
			this.label1 = new System.Windows.Forms.Label();
			this.pnlOPML = new System.Windows.Forms.Panel();
			this.btnOPMLNext = new System.Windows.Forms.Button();
			this.btnOPMLBack = new System.Windows.Forms.Button();
			this.lnkOPML = new System.Windows.Forms.LinkLabel();
			this.btnBrowse = new System.Windows.Forms.Button();
			this.rbWeb = new System.Windows.Forms.RadioButton();
			this.rbLocal = new System.Windows.Forms.RadioButton();
			this.label4 = new System.Windows.Forms.Label();
			this.txtOPML = new System.Windows.Forms.TextBox();
			this.lblOPML = new System.Windows.Forms.Label();
			this.pnlOptions = new System.Windows.Forms.Panel();
			this.btnNext = new System.Windows.Forms.Button();
			this.rbImport = new System.Windows.Forms.RadioButton();
			this.rbSelect = new System.Windows.Forms.RadioButton();
			this.rbAdd = new System.Windows.Forms.RadioButton();
			this.pnlProgress = new System.Windows.Forms.Panel();
			this.btnCancel = new System.Windows.Forms.Button();
			this.label2 = new System.Windows.Forms.Label();
			this.lblStatus = new System.Windows.Forms.Label();
			this.txtProgress = new System.Windows.Forms.TextBox();
			this.lblProgress = new System.Windows.Forms.Label();
			this.progressBar1 = new System.Windows.Forms.ProgressBar();
			this.timer1 = new System.Windows.Forms.Timer();
			this.pnlMain.SuspendLayout();
			this.pnlFolder.SuspendLayout();
			this.pnlFeeds.SuspendLayout();
			this.pnlUrl.SuspendLayout();
			this.pnlOPML.SuspendLayout();
			this.pnlOptions.SuspendLayout();
			this.pnlProgress.SuspendLayout();
			this.SuspendLayout();
			// 
			// openFileDialog1
			// 
			this.openFileDialog1.Filter = "OPML files (*.opml)|*.opml|All files (*.*)|*.*";
			// 
			// pnlMain
			// 
			this.pnlMain.AutoScroll = true;
			this.pnlMain.Controls.Add(this.lblHelp);
			this.pnlMain.Controls.Add(this.line2);
			this.pnlMain.Controls.Add(this.line1);
			this.pnlMain.Controls.Add(this.label7);
			this.pnlMain.Controls.Add(this.pnlOPML);
			this.pnlMain.Controls.Add(this.pnlOptions);
			this.pnlMain.Controls.Add(this.pnlFolder);
			this.pnlMain.Controls.Add(this.pnlFeeds);
			this.pnlMain.Controls.Add(this.pnlUrl);
			this.pnlMain.Dock = System.Windows.Forms.DockStyle.Fill;
			this.pnlMain.Location = new System.Drawing.Point(0, 0);
			this.pnlMain.Name = "pnlMain";
			this.pnlMain.Size = new System.Drawing.Size(240, 268);
			// 
			// line2
			// 
			this.line2.BackColor = System.Drawing.Color.RoyalBlue;
			this.line2.Location = new System.Drawing.Point(15, 197);
			this.line2.Name = "line2";
			this.line2.Size = new System.Drawing.Size(210, 1);
			// 
			// line1
			// 
			this.line1.BackColor = System.Drawing.Color.RoyalBlue;
			this.line1.Location = new System.Drawing.Point(15, 24);
			this.line1.Name = "line1";
			this.line1.Size = new System.Drawing.Size(210, 1);
			// 
			// label7
			// 
			this.label7.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Bold);
			this.label7.ForeColor = System.Drawing.Color.Navy;
			this.label7.Location = new System.Drawing.Point(15, 5);
			this.label7.Name = "label7";
			this.label7.Size = new System.Drawing.Size(100, 14);
			this.label7.Text = "Add Feeds";
			// 
			// lblHelp
			// 
			this.lblHelp.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.lblHelp.ForeColor = System.Drawing.Color.DimGray;
			this.lblHelp.Location = new System.Drawing.Point(15, 201);
			this.lblHelp.Name = "lblHelp";
			this.lblHelp.Size = new System.Drawing.Size(210, 42);
			// 
			// pnlFolder
			// 
			this.pnlFolder.Controls.Add(this.btnFolderNext);
			this.pnlFolder.Controls.Add(this.btnFolderBack);
			this.pnlFolder.Controls.Add(this.rbNew);
			this.pnlFolder.Controls.Add(this.rbExisting);
			this.pnlFolder.Controls.Add(this.txtNew);
			this.pnlFolder.Controls.Add(this.cboExisting);
			this.pnlFolder.Controls.Add(this.label3);
			this.pnlFolder.Location = new System.Drawing.Point(15, 26);
			this.pnlFolder.Name = "pnlFolder";
			this.pnlFolder.Size = new System.Drawing.Size(210, 170);
			// 
			// btnFolderNext
			// 
			this.btnFolderNext.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.btnFolderNext.Location = new System.Drawing.Point(150, 147);
			this.btnFolderNext.Name = "btnFolderNext";
			this.btnFolderNext.Size = new System.Drawing.Size(55, 18);
			this.btnFolderNext.TabIndex = 37;
			this.btnFolderNext.Text = "Next";
			this.btnFolderNext.Click += new System.EventHandler(this.btnFolderNext_Click);
			// 
			// btnFolderBack
			// 
			this.btnFolderBack.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.btnFolderBack.Location = new System.Drawing.Point(89, 147);
			this.btnFolderBack.Name = "btnFolderBack";
			this.btnFolderBack.Size = new System.Drawing.Size(55, 18);
			this.btnFolderBack.TabIndex = 36;
			this.btnFolderBack.Text = "Back";
			this.btnFolderBack.Click += new System.EventHandler(this.btnFolderBack_Click);
			// 
			// rbNew
			// 
			this.rbNew.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.rbNew.Location = new System.Drawing.Point(5, 71);
			this.rbNew.Name = "rbNew";
			this.rbNew.Size = new System.Drawing.Size(100, 20);
			this.rbNew.TabIndex = 13;
			this.rbNew.TabStop = false;
			this.rbNew.Text = "New Folder";
			this.rbNew.CheckedChanged += new System.EventHandler(this.rbNew_CheckedChanged);
			// 
			// rbExisting
			// 
			this.rbExisting.Checked = true;
			this.rbExisting.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.rbExisting.Location = new System.Drawing.Point(5, 24);
			this.rbExisting.Name = "rbExisting";
			this.rbExisting.Size = new System.Drawing.Size(100, 20);
			this.rbExisting.TabIndex = 12;
			this.rbExisting.Text = "Existing Folder";
			this.rbExisting.CheckedChanged += new System.EventHandler(this.rbExisting_CheckedChanged);
			// 
			// txtNew
			// 
			this.txtNew.Enabled = false;
			this.txtNew.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.txtNew.Location = new System.Drawing.Point(25, 92);
			this.txtNew.MaxLength = 30;
			this.txtNew.Name = "txtNew";
			this.txtNew.Size = new System.Drawing.Size(180, 19);
			this.txtNew.TabIndex = 11;
			this.txtNew.GotFocus += new System.EventHandler(this.txtNew_GotFocus);
			// 
			// cboExisting
			// 
			this.cboExisting.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.cboExisting.Items.Add("(default)");
			this.cboExisting.Location = new System.Drawing.Point(25, 45);
			this.cboExisting.Name = "cboExisting";
			this.cboExisting.Size = new System.Drawing.Size(180, 20);
			this.cboExisting.TabIndex = 10;
			this.cboExisting.GotFocus += new System.EventHandler(this.cboExisting_GotFocus);
			// 
			// label3
			// 
			this.label3.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.label3.ForeColor = System.Drawing.Color.Navy;
			this.label3.Location = new System.Drawing.Point(5, 7);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(95, 14);
			this.label3.Text = "Add to";
			// 
			// pnlFeeds
			// 
			this.pnlFeeds.Controls.Add(this.lvFeeds);
			this.pnlFeeds.Controls.Add(this.btnFeedsNext);
			this.pnlFeeds.Controls.Add(this.btnFeedsBack);
			this.pnlFeeds.Controls.Add(this.label5);
			this.pnlFeeds.Controls.Add(this.lnkDeselectAll);
			this.pnlFeeds.Controls.Add(this.lnkSelectAll);
			this.pnlFeeds.Location = new System.Drawing.Point(15, 26);
			this.pnlFeeds.Name = "pnlFeeds";
			this.pnlFeeds.Size = new System.Drawing.Size(210, 170);
			// 
			// lvFeeds
			// 
			this.lvFeeds.CheckBoxes = true;
			this.lvFeeds.Columns.Add(this.columnHeader2);
			this.lvFeeds.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.lvFeeds.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
			this.lvFeeds.Location = new System.Drawing.Point(5, 5);
			this.lvFeeds.Name = "lvFeeds";
			this.lvFeeds.Size = new System.Drawing.Size(200, 118);
			this.lvFeeds.TabIndex = 39;
			this.lvFeeds.View = System.Windows.Forms.View.Details;
			this.lvFeeds.ItemCheck += new System.Windows.Forms.ItemCheckEventHandler(this.lvFeeds_ItemCheck);
			this.lvFeeds.GotFocus += new System.EventHandler(this.lvFeeds_GotFocus);
			// 
			// columnHeader2
			// 
			this.columnHeader2.Text = "Feed";
			this.columnHeader2.Width = 320;
			// 
			// btnFeedsNext
			// 
			this.btnFeedsNext.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.btnFeedsNext.Location = new System.Drawing.Point(150, 147);
			this.btnFeedsNext.Name = "btnFeedsNext";
			this.btnFeedsNext.Size = new System.Drawing.Size(55, 18);
			this.btnFeedsNext.TabIndex = 37;
			this.btnFeedsNext.Text = "Next";
			this.btnFeedsNext.Click += new System.EventHandler(this.btnFeedsNext_Click);
			// 
			// btnFeedsBack
			// 
			this.btnFeedsBack.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.btnFeedsBack.Location = new System.Drawing.Point(89, 147);
			this.btnFeedsBack.Name = "btnFeedsBack";
			this.btnFeedsBack.Size = new System.Drawing.Size(55, 18);
			this.btnFeedsBack.TabIndex = 36;
			this.btnFeedsBack.Text = "Back";
			this.btnFeedsBack.Click += new System.EventHandler(this.btnFeedsBack_Click);
			// 
			// label5
			// 
			this.label5.Location = new System.Drawing.Point(53, 124);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(10, 14);
			this.label5.Text = "|";
			// 
			// lnkDeselectAll
			// 
			this.lnkDeselectAll.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Underline);
			this.lnkDeselectAll.Location = new System.Drawing.Point(62, 124);
			this.lnkDeselectAll.Name = "lnkDeselectAll";
			this.lnkDeselectAll.Size = new System.Drawing.Size(62, 14);
			this.lnkDeselectAll.TabIndex = 3;
			this.lnkDeselectAll.Text = "Deselect All";
			this.lnkDeselectAll.Click += new System.EventHandler(this.lnkDeselectAll_Click);
			// 
			// lnkSelectAll
			// 
			this.lnkSelectAll.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Underline);
			this.lnkSelectAll.Location = new System.Drawing.Point(5, 124);
			this.lnkSelectAll.Name = "lnkSelectAll";
			this.lnkSelectAll.Size = new System.Drawing.Size(51, 14);
			this.lnkSelectAll.TabIndex = 2;
			this.lnkSelectAll.Text = "Select All";
			this.lnkSelectAll.Click += new System.EventHandler(this.lnkSelectAll_Click);
			// 
			// pnlUrl
			// 
			this.pnlUrl.Controls.Add(this.btnUrlNext);
			this.pnlUrl.Controls.Add(this.btnUrlBack);
			this.pnlUrl.Controls.Add(this.lnkUrl);
			this.pnlUrl.Controls.Add(this.txtUrl);
			this.pnlUrl.Controls.Add(this.label1);
			this.pnlUrl.Location = new System.Drawing.Point(15, 26);
			this.pnlUrl.Name = "pnlUrl";
			this.pnlUrl.Size = new System.Drawing.Size(210, 170);
			// 
			// btnUrlNext
			// 
			this.btnUrlNext.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.btnUrlNext.Location = new System.Drawing.Point(150, 147);
			this.btnUrlNext.Name = "btnUrlNext";
			this.btnUrlNext.Size = new System.Drawing.Size(55, 18);
			this.btnUrlNext.TabIndex = 35;
			this.btnUrlNext.Text = "Next";
			this.btnUrlNext.Click += new System.EventHandler(this.btnUrlNext_Click);
			// 
			// btnUrlBack
			// 
			this.btnUrlBack.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.btnUrlBack.Location = new System.Drawing.Point(89, 147);
			this.btnUrlBack.Name = "btnUrlBack";
			this.btnUrlBack.Size = new System.Drawing.Size(55, 18);
			this.btnUrlBack.TabIndex = 34;
			this.btnUrlBack.Text = "Back";
			this.btnUrlBack.Click += new System.EventHandler(this.btnUrlBack_Click);
			// 
			// lnkUrl
			// 
			this.lnkUrl.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Underline);
			this.lnkUrl.Location = new System.Drawing.Point(5, 86);
			this.lnkUrl.Name = "lnkUrl";
			this.lnkUrl.Size = new System.Drawing.Size(116, 20);
			this.lnkUrl.TabIndex = 25;
			this.lnkUrl.Text = "Paste from Clipboard";
			this.lnkUrl.Click += new System.EventHandler(this.lnkUrl_Click);
			// 
			// txtUrl
			// 
			this.txtUrl.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.txtUrl.HideSelection = false;
			this.txtUrl.Location = new System.Drawing.Point(5, 25);
			this.txtUrl.Multiline = true;
			this.txtUrl.Name = "txtUrl";
			this.txtUrl.Size = new System.Drawing.Size(200, 60);
			this.txtUrl.TabIndex = 1;
			this.txtUrl.Text = "http://www.";
			this.txtUrl.GotFocus += new System.EventHandler(this.txtUrl_GotFocus);
			// 
			// label1
			// 
			this.label1.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.label1.ForeColor = System.Drawing.Color.Navy;
			this.label1.Location = new System.Drawing.Point(5, 10);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(100, 14);
			this.label1.Text = "Feed URL";
			// 
			// pnlOPML
			// 
			this.pnlOPML.Controls.Add(this.btnOPMLNext);
			this.pnlOPML.Controls.Add(this.btnOPMLBack);
			this.pnlOPML.Controls.Add(this.lnkOPML);
			this.pnlOPML.Controls.Add(this.btnBrowse);
			this.pnlOPML.Controls.Add(this.rbWeb);
			this.pnlOPML.Controls.Add(this.rbLocal);
			this.pnlOPML.Controls.Add(this.label4);
			this.pnlOPML.Controls.Add(this.txtOPML);
			this.pnlOPML.Controls.Add(this.lblOPML);
			this.pnlOPML.Location = new System.Drawing.Point(15, 26);
			this.pnlOPML.Name = "pnlOPML";
			this.pnlOPML.Size = new System.Drawing.Size(210, 170);
			// 
			// btnOPMLNext
			// 
			this.btnOPMLNext.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.btnOPMLNext.Location = new System.Drawing.Point(150, 147);
			this.btnOPMLNext.Name = "btnOPMLNext";
			this.btnOPMLNext.Size = new System.Drawing.Size(55, 18);
			this.btnOPMLNext.TabIndex = 33;
			this.btnOPMLNext.Text = "Next";
			this.btnOPMLNext.Click += new System.EventHandler(this.btnOPMLNext_Click);
			// 
			// btnOPMLBack
			// 
			this.btnOPMLBack.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.btnOPMLBack.Location = new System.Drawing.Point(89, 147);
			this.btnOPMLBack.Name = "btnOPMLBack";
			this.btnOPMLBack.Size = new System.Drawing.Size(55, 18);
			this.btnOPMLBack.TabIndex = 32;
			this.btnOPMLBack.Text = "Back";
			this.btnOPMLBack.Click += new System.EventHandler(this.btnOPMLBack_Click);
			// 
			// lnkOPML
			// 
			this.lnkOPML.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Underline);
			this.lnkOPML.Location = new System.Drawing.Point(5, 111);
			this.lnkOPML.Name = "lnkOPML";
			this.lnkOPML.Size = new System.Drawing.Size(116, 20);
			this.lnkOPML.TabIndex = 22;
			this.lnkOPML.Text = "Paste from Clipboard";
			this.lnkOPML.Click += new System.EventHandler(this.lnkOPML_Click);
			// 
			// btnBrowse
			// 
			this.btnBrowse.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.btnBrowse.Location = new System.Drawing.Point(155, 113);
			this.btnBrowse.Name = "btnBrowse";
			this.btnBrowse.Size = new System.Drawing.Size(50, 18);
			this.btnBrowse.TabIndex = 23;
			this.btnBrowse.Text = "Browse";
			this.btnBrowse.Visible = false;
			this.btnBrowse.Click += new System.EventHandler(this.btnBrowse_Click);
			// 
			// rbWeb
			// 
			this.rbWeb.Checked = true;
			this.rbWeb.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.rbWeb.Location = new System.Drawing.Point(28, 25);
			this.rbWeb.Name = "rbWeb";
			this.rbWeb.Size = new System.Drawing.Size(45, 20);
			this.rbWeb.TabIndex = 20;
			this.rbWeb.Text = "Web";
			this.rbWeb.CheckedChanged += new System.EventHandler(this.rbWeb_CheckedChanged);
			// 
			// rbLocal
			// 
			this.rbLocal.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.rbLocal.Location = new System.Drawing.Point(108, 25);
			this.rbLocal.Name = "rbLocal";
			this.rbLocal.Size = new System.Drawing.Size(75, 20);
			this.rbLocal.TabIndex = 19;
			this.rbLocal.TabStop = false;
			this.rbLocal.Text = "Local File";
			this.rbLocal.CheckedChanged += new System.EventHandler(this.rbLocal_CheckedChanged);
			// 
			// label4
			// 
			this.label4.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.label4.ForeColor = System.Drawing.Color.Navy;
			this.label4.Location = new System.Drawing.Point(5, 7);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(139, 14);
			this.label4.Text = "Import from";
			// 
			// txtOPML
			// 
			this.txtOPML.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.txtOPML.Location = new System.Drawing.Point(5, 65);
			this.txtOPML.Multiline = true;
			this.txtOPML.Name = "txtOPML";
			this.txtOPML.Size = new System.Drawing.Size(200, 45);
			this.txtOPML.TabIndex = 21;
			this.txtOPML.GotFocus += new System.EventHandler(this.txtOPML_GotFocus);
			// 
			// lblOPML
			// 
			this.lblOPML.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.lblOPML.ForeColor = System.Drawing.Color.Navy;
			this.lblOPML.Location = new System.Drawing.Point(5, 50);
			this.lblOPML.Name = "lblOPML";
			this.lblOPML.Size = new System.Drawing.Size(150, 14);
			this.lblOPML.Text = "URL";
			// 
			// pnlOptions
			// 
			this.pnlOptions.Controls.Add(this.btnNext);
			this.pnlOptions.Controls.Add(this.rbImport);
			this.pnlOptions.Controls.Add(this.rbSelect);
			this.pnlOptions.Controls.Add(this.rbAdd);
			this.pnlOptions.Location = new System.Drawing.Point(15, 26);
			this.pnlOptions.Name = "pnlOptions";
			this.pnlOptions.Size = new System.Drawing.Size(210, 170);
			this.pnlOptions.GotFocus += new System.EventHandler(this.pnlOptions_GotFocus);
			// 
			// btnNext
			// 
			this.btnNext.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.btnNext.Location = new System.Drawing.Point(150, 147);
			this.btnNext.Name = "btnNext";
			this.btnNext.Size = new System.Drawing.Size(55, 18);
			this.btnNext.TabIndex = 34;
			this.btnNext.Text = "Next";
			this.btnNext.Click += new System.EventHandler(this.btnNext_Click);
			// 
			// rbImport
			// 
			this.rbImport.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.rbImport.Location = new System.Drawing.Point(5, 62);
			this.rbImport.Name = "rbImport";
			this.rbImport.Size = new System.Drawing.Size(200, 20);
			this.rbImport.TabIndex = 13;
			this.rbImport.TabStop = false;
			this.rbImport.Text = "Import OPML Subscriptions";
			this.rbImport.GotFocus += new System.EventHandler(this.rbImport_GotFocus);
			// 
			// rbSelect
			// 
			this.rbSelect.Checked = true;
			this.rbSelect.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.rbSelect.Location = new System.Drawing.Point(5, 10);
			this.rbSelect.Name = "rbSelect";
			this.rbSelect.Size = new System.Drawing.Size(200, 20);
			this.rbSelect.TabIndex = 11;
			this.rbSelect.Text = "Select from Evromex Feed List";
			this.rbSelect.GotFocus += new System.EventHandler(this.rbSelect_GotFocus);
			// 
			// rbAdd
			// 
			this.rbAdd.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.rbAdd.Location = new System.Drawing.Point(5, 36);
			this.rbAdd.Name = "rbAdd";
			this.rbAdd.Size = new System.Drawing.Size(200, 20);
			this.rbAdd.TabIndex = 12;
			this.rbAdd.TabStop = false;
			this.rbAdd.Text = "Add a new Feed";
			this.rbAdd.GotFocus += new System.EventHandler(this.rbAdd_GotFocus);
			// 
			// pnlProgress
			// 
			this.pnlProgress.Controls.Add(this.btnCancel);
			this.pnlProgress.Controls.Add(this.label2);
			this.pnlProgress.Controls.Add(this.lblStatus);
			this.pnlProgress.Controls.Add(this.txtProgress);
			this.pnlProgress.Controls.Add(this.lblProgress);
			this.pnlProgress.Controls.Add(this.progressBar1);
			this.pnlProgress.Dock = System.Windows.Forms.DockStyle.Fill;
			this.pnlProgress.Location = new System.Drawing.Point(0, 0);
			this.pnlProgress.Name = "pnlProgress";
			this.pnlProgress.Size = new System.Drawing.Size(240, 268);
			this.pnlProgress.Visible = false;
			this.pnlProgress.Resize += new System.EventHandler(this.pnlProgress_Resize);
			// 
			// btnCancel
			// 
			this.btnCancel.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Bold);
			this.btnCancel.Location = new System.Drawing.Point(155, 243);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(70, 18);
			this.btnCancel.TabIndex = 4;
			this.btnCancel.Text = "Continue";
			this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(59, 247);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(100, 20);
			// 
			// lblStatus
			// 
			this.lblStatus.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.lblStatus.Location = new System.Drawing.Point(15, 15);
			this.lblStatus.Name = "lblStatus";
			this.lblStatus.Size = new System.Drawing.Size(180, 14);
			this.lblStatus.Text = "Adding feeds...";
			// 
			// txtProgress
			// 
			this.txtProgress.BackColor = System.Drawing.Color.White;
			this.txtProgress.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.txtProgress.Location = new System.Drawing.Point(15, 58);
			this.txtProgress.Multiline = true;
			this.txtProgress.Name = "txtProgress";
			this.txtProgress.ReadOnly = true;
			this.txtProgress.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.txtProgress.Size = new System.Drawing.Size(210, 179);
			this.txtProgress.TabIndex = 3;
			this.txtProgress.WordWrap = false;
			// 
			// lblProgress
			// 
			this.lblProgress.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.lblProgress.Location = new System.Drawing.Point(185, 15);
			this.lblProgress.Name = "lblProgress";
			this.lblProgress.Size = new System.Drawing.Size(40, 14);
			this.lblProgress.Text = "0%";
			this.lblProgress.TextAlign = System.Drawing.ContentAlignment.TopRight;
			// 
			// progressBar1
			// 
			this.progressBar1.Location = new System.Drawing.Point(15, 32);
			this.progressBar1.Name = "progressBar1";
			this.progressBar1.Size = new System.Drawing.Size(210, 20);
			// 
			// timer1
			// 
			this.timer1.Enabled = true;
			this.timer1.Interval = 1000;
			this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
			// 
			// Subscriptions
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.ClientSize = new System.Drawing.Size(240, 268);
			this.Controls.Add(this.pnlProgress);
			this.Controls.Add(this.pnlMain);
			this.Menu = this.mainMenu1;
			this.Name = "Subscriptions";
			this.Deactivate += new System.EventHandler(this.Subscriptions_Deactivate);
			this.Activated += new System.EventHandler(this.Subscriptions_Activated);
			this.Closing += new System.ComponentModel.CancelEventHandler(this.Subscriptions_Closing);
			this.pnlMain.ResumeLayout(false);
			this.pnlFolder.ResumeLayout(false);
			this.pnlFeeds.ResumeLayout(false);
			this.pnlUrl.ResumeLayout(false);
			this.pnlOPML.ResumeLayout(false);
			this.pnlOptions.ResumeLayout(false);
			this.pnlProgress.ResumeLayout(false);
			this.ResumeLayout(false);
		}
		#endregion

		private void timer1_Tick(object sender, System.EventArgs e)
		{
			// The timer polls the screen size every second. AdjustControls runs only when the size
			// changes, such as on rotation.
			if (ScreenWidth != Screen.PrimaryScreen.Bounds.Width || ScreenHeight != Screen.PrimaryScreen.Bounds.Height)
			{
				ScreenWidth = Screen.PrimaryScreen.Bounds.Width;
				ScreenHeight = Screen.PrimaryScreen.Bounds.Height;
				AdjustControls();
			}
		}

		/// <summary>
		/// Lays out all pages for the current ScreenWidth and ScreenHeight, using iControlLeft as
		/// the common page width and placing buttons relative to it. If App.Offset(n) returns n, a
		/// 240-pixel-wide portrait screen gives iControlLeft 210, control width 200, Back at 89 and
		/// Next at 150, the same values the designer uses.
		/// </summary>
		private void AdjustControls()
		{
			int iControlLeft = 0;

			// Landscape leaves a wider right margin than portrait.
			if (ScreenWidth > ScreenHeight)
			{
				iControlLeft = ScreenWidth - App.Offset(45);
			}
			else
			{
				iControlLeft = ScreenWidth - App.Offset(30);
			}

			int iControlWidth = iControlLeft - App.Offset(10);
			int iButtonBack = iControlLeft - App.Offset(121);
			int iButtonNext = iControlLeft - App.Offset(60);

			// Pnl Main
			line1.Width = iControlLeft;
			line2.Width = iControlLeft;
			lblHelp.Width = iControlLeft;

			pnlOptions.Width = iControlLeft;
			btnNext.Left = iButtonNext;

			pnlFolder.Width = iControlLeft;
			// The combo box and the new-name box are indented 25 from the page edge, so they are
			// 30 narrower than the page rather than 10.
			cboExisting.Width = iControlLeft - App.Offset(30);
			txtNew.Width = cboExisting.Width;
			btnFolderBack.Left = iButtonBack;
			btnFolderNext.Left = iButtonNext;

			pnlFeeds.Width = iControlLeft;
			lvFeeds.Width = iControlWidth;
			btnFeedsBack.Left = iButtonBack;
			btnFeedsNext.Left = iButtonNext;

			pnlUrl.Width = iControlLeft;
			txtUrl.Width = iControlWidth;
			btnUrlBack.Left = iButtonBack;
			btnUrlNext.Left = iButtonNext;

			pnlOPML.Width = iControlLeft;
			txtOPML.Width = iControlWidth;
			btnBrowse.Left = iControlLeft - App.Offset(55);
			btnOPMLBack.Left = iButtonBack;
			btnOPMLNext.Left = iButtonNext;

			// pnlProgress
			pnlProgress.Height = this.ClientSize.Height;
			progressBar1.Width = iControlLeft;
			txtProgress.Width = progressBar1.Width;
			txtProgress.Height = pnlProgress.Height - App.Offset(90);
			lblProgress.Left = progressBar1.Right - App.Offset(40);
			btnCancel.Left = progressBar1.Right - App.Offset(70);
			btnCancel.Top = txtProgress.Bottom + App.Offset(6);
		}

		/// <summary>
		/// A resize of the progress panel reruns the same layout, so the log box and the button
		/// follow the new height.
		/// </summary>
		private void pnlProgress_Resize(object sender, System.EventArgs e)
		{
			AdjustControls();
		}

		private void Subscriptions_Activated(object sender, System.EventArgs e)
		{
			// The window title shows the app name only while this form is active.
			this.Text = App.Name;
		}

		private void Subscriptions_Deactivate(object sender, System.EventArgs e)
		{
			this.Text = string.Empty;
		}

		/// <summary>
		/// Runs before the form closes, whether the user or code closes it. A running job needs
		/// confirmation, and declining cancels the close and leaves the job running.
		/// </summary>
		private void Subscriptions_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			if (bAdding)
			{
				DialogResult drCancel = MessageBox.Show("Are you sure you want to stop adding feeds?", App.Name, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
				if (drCancel == DialogResult.Yes)
				{
					// The worker is stopped before the form closes, because it would otherwise
					// keep calling Invoke on a disposed form.
					workerThread.Abort();
					workerThread = null;
				}
				else
				{
					e.Cancel = true;
					return;
				}
			}

			// Dispose of timer
			timer1.Dispose();

			// Yes tells the caller that something was added: a folder, a feed or both.
			if (bAdded)
			{
				DialogResult = DialogResult.Yes;
			}
		}

		private void btnCancel_Click(object sender, System.EventArgs e)
		{
			// The button's text doubles as its state: "Cancel" while a run is active, "Continue"
			// afterwards.
			if (btnCancel.Text == "Cancel")
			{
				// bAdding is cleared at the end of this branch on the UI thread, so any Invoke the
				// worker still makes is processed after this handler returns and is ignored by the
				// progress handlers.
				workerThread.Abort();
				workerThread = null;

				lblStatus.Text = "Cancelled";
				// The bar is filled after a cancel so the run reads as ended.
				progressBar1.Value = 100;
				btnCancel.Text = "Continue";

				bAdding = false;
			}
			else
			{
				// Continue restarts the wizard at its first page. The checked options and entered
				// text are kept.
				ShowPanel(pnlOptions.Name);
				pnlOptions.Focus();
				pnlMain.Visible = true;
				pnlProgress.Visible = false;
			}
		}

		/// <summary>
		/// Only the wizard pages in aryPanel are switched. pnlProgress is shown and hidden
		/// separately, by toggling pnlMain.
		/// </summary>
		private void ShowPanel(string name)
		{
			// Matching is by the Name property, so a name that is not in the list hides every
			// page.
			foreach(Panel pnl in aryPanel)
			{
				if (pnl.Name == name)
				{
					pnl.Visible = true;
				}
				else
				{
					pnl.Visible = false;
				}
			}
		}

		/// <summary>
		/// Refills the folder combo box and aryFolder from the database and reports whether the
		/// read worked. Both are cleared first, which also removes the designer's "(default)" item
		/// and stops repeated visits from adding duplicates.
		/// </summary>
		private bool LoadFolders()
		{
			aryFolder.Clear();
			cboExisting.Items.Clear();

			// aryFolder runs parallel to the combo items: index 0 is id 0 shown as "(Feeds)", and
			// each later index holds the id of the folder at the same position.
			// btnFolderNext_Click reads the id by SelectedIndex, so both lists must be filled in
			// the same order.
			aryFolder.Add(0);
			cboExisting.Items.Add("(Feeds)");
	
			DataTable dtFolders = GetFolders();
			if (dtFolders != null)
			{
				foreach(DataRow drFolder in dtFolders.Rows)
				{
					// Column 0 is the id and column 1 the name, following the column order of the
					// query in GetFolders.
					aryFolder.Add(drFolder[0]);
					cboExisting.Items.Add(drFolder[1]);
				}

				// An empty Folders table still returns true, leaving only "(Feeds)" in the list.
				// False means the database read failed and a message was already shown.
				return true;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Reads all folders into a DataTable. On any failure it shows a message and returns null,
		/// which LoadFolders turns into false. Fill opens and closes the connection itself when it
		/// is given a closed one.
		/// </summary>
		private DataTable GetFolders()
		{
			SqlCeConnection myConn = new SqlCeConnection(Database.ConnString);
			SqlCeDataAdapter myAdapter = new SqlCeDataAdapter("SELECT id, name FROM Folders", myConn);
			DataTable tbl = new DataTable();

			try
			{
				myAdapter.Fill(tbl);
				return tbl;
			}
			catch (SqlCeException sqlex)
			{
				// The native error numbers only decide which message is shown; each path returns
				// null.
				if (sqlex.NativeError == 25046)
				{
					MessageBox.Show("Database not found. Please check your database settings.", App.Name);
				}
				else if (sqlex.NativeError == 25017)
				{
					MessageBox.Show("Database is corrupted. Please create a new database.", App.Name);
				}
				else
				{
					MessageBox.Show("Unexpected database error occurred.", App.Name);
				}

				return null;
			}
			catch
			{
				MessageBox.Show("Unexpected error occurred.", App.Name);

				return null;
			}
			finally
			{
				// The adapter's select command is disposed separately from the adapter itself.
				if (myAdapter.SelectCommand != null)
				{
					myAdapter.SelectCommand.Dispose();
				}
				myAdapter.Dispose();
				myConn.Dispose();
			}
		}

		private string AddFolder(string name)
		{
			SqlCeConnection myConn = new SqlCeConnection(Database.ConnString);
			SqlCeCommand myCmd = new SqlCeCommand("INSERT INTO Folders (name) VALUES (@name)", myConn);
			myCmd.Parameters.Add("@name", name);

			try
			{
				myConn.Open();

				try
				{
					myCmd.ExecuteNonQuery();
				}
				catch (SqlCeException sqlex)
				{
					// A name that already exists fails with 25016 and is ignored. The lookup below
					// then returns the existing folder's id instead of creating a duplicate. Any
					// other failure makes the method return "0", the "(Feeds)" entry.
					if (sqlex.NativeError != 25016) //Primary key constraint violation
					{
						throw sqlex;
					}
				}

				myCmd.CommandText = "SELECT id FROM Folders WHERE name = @name";

				// If no row matches, ExecuteScalar returns null and ToString throws, and the outer
				// catch turns that into "0".
				return myCmd.ExecuteScalar().ToString();
			}
			catch 
			{
				return "0";
			}
			finally
			{
				myConn.Close();
			}
		}

		#region OPML
		/// <summary>
		/// Reads a local OPML file whole and parses it. File errors such as a missing path
		/// propagate to btnOPMLNext_Click, which reports them as "Cannot open".
		/// </summary>
		private XmlDocument LoadOPML(string path)
		{
			FileStream fin = new FileStream(path, FileMode.Open, System.IO.FileAccess.Read);
			StreamReader sr = new StreamReader(fin);
			string sOPML = sr.ReadToEnd();
			sr.Close();
			fin.Close();

			// Anything before "<opml " is dropped, including any XML declaration or leading bytes,
			// and a UTF-8 declaration is put in front. A root written as "<opml>" with no
			// attribute has no space after the name, so it is rejected.
			int iPos = sOPML.IndexOf("<opml ");
			if (iPos < 0)
			{
				// The message text is the one btnOPMLNext_Click compares against to choose its
				// error hint.
				throw new Exception("Invalid OPML subscription list.");
			}

			XmlDocument xmlOPML = new XmlDocument();
			// For example, text that begins with an ISO-8859-1 declaration followed by <opml
			// version="1.1"> is parsed as if it began <?xml version="1.0" encoding="utf-8" ?><opml
			// version="1.1">. LoadXml parses the string StreamReader has already decoded, so the
			// declaration only labels it.
			xmlOPML.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\" ?>" + sOPML.Substring(iPos));

			return xmlOPML;
		}
		#endregion

		#region Download
		/// <summary>
		/// Fetches an OPML document over HTTP and parses it like LoadOPML. Errors and timeouts from
		/// GetResponse propagate with a message other than the OPML one, so the caller shows
		/// "Cannot download"; a status other than OK that GetResponse does return raises "Cannot
		/// download" here.
		/// </summary>
		private XmlDocument DownloadOPML(string path)
		{
			HttpWebRequest httpReq = (HttpWebRequest) WebRequest.Create(path);
			// This sets a 10 second timeout on the OPML download.
			httpReq.Timeout = 10000;
			HttpWebResponse httpRes = (HttpWebResponse) httpReq.GetResponse();
			if (httpRes.StatusCode == HttpStatusCode.OK)
			{
				Stream strmStream = httpRes.GetResponseStream();
				StreamReader srStream = new StreamReader(strmStream);
				string sOPML = srStream.ReadToEnd();
				srStream.Close();
				strmStream.Close();
				// The request is released once the whole body has been read.
				httpReq.Abort();
				httpRes.Close();

				// This applies the same trimming and rejection rule as LoadOPML.
				int iPos = sOPML.IndexOf("<opml ");
				if (iPos < 0)
				{
					throw new Exception("Invalid OPML subscription list.");
				}

				XmlDocument xmlOPML = new XmlDocument();
				xmlOPML.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\" ?>" + sOPML.Substring(iPos));

				return xmlOPML;
			}
			else
			{
				throw new Exception("Cannot download");
			}
		}
		#endregion

		/// <summary>
		/// Fills lvFeeds from an OPML document. It returns false when the body has no top-level
		/// outline or anything throws during the walk. One connection is opened for the whole walk
		/// and shared by every IsExists query.
		/// </summary>
		private bool PopulateFeeds(XmlDocument doc)
		{
			try
			{
				lvFeeds.Items.Clear();

				// Only outlines directly under body are read. ProcessNode descends into nested
				// outlines.
				XmlNodeList xnlOutline = doc.SelectNodes("/opml/body/outline");
				// A body whose leaves are all already subscribed still returns true with an empty
				// list. The feeds page then shows no items, and Next stays disabled.
				if (xnlOutline.Count > 0)
				{
					using (SqlCeConnection conn = new SqlCeConnection(Database.ConnString))
					{
						conn.Open();
						foreach (XmlNode node in xnlOutline)
						{
							ProcessNode(conn, node);
						}
						conn.Close();
					}

					return true;
				}
				else
				{
					return false;
				}
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Walks one outline recursively and adds an unchecked list item for each leaf that names a
		/// feed not yet stored. The local sXmlUrl here shadows the field of the same name, which
		/// this method does not change.
		/// </summary>
		private void ProcessNode(SqlCeConnection conn, XmlNode node)
		{
			// An outline with children is treated as a group: only its leaves become list items,
			// even if the group outline has an xmlUrl of its own.
			if (node.ChildNodes.Count > 0)
			{
				foreach(XmlNode child in node.ChildNodes)
				{
					ProcessNode(conn, child);
				}
			}
			else
			{
				string sText = string.Empty;
				string sTitle = string.Empty;
				string sXmlUrl = string.Empty;

				// <outline text="Test Outline" title="Test Outline" xmlUrl="http://feeds.example/Rss.aspx" />
				if (node.Attributes["text"] != null)
				{
					sText = node.Attributes["text"].Value.Trim();
				}

				if (node.Attributes["title"] != null)
				{
					sTitle = node.Attributes["title"].Value.Trim();
				}

				if (node.Attributes["xmlUrl"] != null)
				{
					sXmlUrl = node.Attributes["xmlUrl"].Value.Trim();
				}

				// Leaves without xmlUrl are skipped. The title attribute is preferred over text, a
				// leaf with neither is skipped, and URLs already stored in Feeds are left out of
				// the list.
				if(sXmlUrl != string.Empty)
				{
					// IsExists checks only the database, not the list, so a URL listed twice in
					// the OPML shows twice, and the second insert later reports that the feed
					// already exists.
					ListViewItem newItem = null;
					if (sTitle != string.Empty)
					{
						if (!IsExists(conn, sXmlUrl))
						{
							newItem = new ListViewItem(sTitle);
							// Tag carries the URL to btnFolderNext_Click, which copies it into
							// aryFeedUrl next to the item's text.
							newItem.Tag = sXmlUrl;
							lvFeeds.Items.Add(newItem);
						}
					}	
					else if (sText != string.Empty)
					{
						if (!IsExists(conn, sXmlUrl))
						{
							newItem = new ListViewItem(sText);
							newItem.Tag = sXmlUrl;
							lvFeeds.Items.Add(newItem);
						}
					}
				}
			}
		}

		/// <summary>
		/// Counts Feeds rows with this URL on the caller's open connection, which must already be
		/// open. URLs that differ in any character, such as a trailing slash, count as different
		/// feeds.
		/// </summary>
		private bool IsExists(SqlCeConnection conn, string xmlUrl)
		{
			SqlCeCommand myCmd = new SqlCeCommand("SELECT Count(*) FROM Feeds WHERE xmlUrl = @xmlUrl", conn);
			myCmd.Parameters.Add("@xmlUrl", xmlUrl);

			// A count above zero means the URL is already subscribed.
			return (int.Parse(myCmd.ExecuteScalar().ToString()) > 0);
		}

		#region Options
		/// <summary>
		/// Forwards focus to whichever option is checked, so that option's GotFocus handler sets
		/// lblHelp.
		/// </summary>
		private void pnlOptions_GotFocus(object sender, System.EventArgs e)
		{
			if (rbSelect.Checked)
			{
				rbSelect.Focus();
			}
			else if (rbAdd.Checked)
			{
				rbAdd.Focus();
			}
			else if (rbImport.Checked)
			{
				rbImport.Focus();
			}
		}

		private void rbSelect_GotFocus(object sender, System.EventArgs e)
		{
			lblHelp.Text = "Adding new feeds by selecting from a list of feeds recommended by Evromex. The feed list is constantly updated.";
		}

		private void rbAdd_GotFocus(object sender, System.EventArgs e)
		{
			lblHelp.Text = "Adding new feed by entering a feed URL.";
		}

		private void rbImport_GotFocus(object sender, System.EventArgs e)
		{
			lblHelp.Text = "Adding new feeds by importing from an OPML subscription list.";
		}

		/// <summary>
		/// Advances from the options page according to the checked option. Select builds one OPML
		/// document from the configuration and goes to the feeds page; Add and Import only prepare
		/// a text box and show their page.
		/// </summary>
		private void btnNext_Click(object sender, System.EventArgs e)
		{
			if (rbSelect.Checked)
			{
				Cursor.Current = Cursors.WaitCursor;
				pnlOptions.Enabled = false;

				// Load configuration file
				ArrayList aryList = new ArrayList();
				XmlDocument xmlConfig = App.LoadXml(App.DataPath + App.ConfigFile);
				if (xmlConfig == null)
				{
					Cursor.Current = Cursors.Default;
					MessageBox.Show("Configuration file not found.", App.Name);
					pnlOptions.Enabled = true;

					return;
				}

				// "default" entries are always included. Any other entry is included only when a
				// Countries row with that name has selected = 'T'.
				XmlNodeList xnlCountries = xmlConfig.DocumentElement.ChildNodes;

				SqlCeConnection myConn = new SqlCeConnection(Database.ConnString);
				// The @name parameter is added once with an empty value and reassigned for each
				// configuration entry, so one command serves every lookup.
				SqlCeCommand myCmd = new SqlCeCommand("SELECT COUNT(*) FROM Countries WHERE selected = 'T' AND name = @name", myConn);
				myCmd.Parameters.Add("@name", string.Empty);
				try
				{
					myConn.Open();
					foreach (XmlNode xnCountry in xnlCountries)
					{
						if (xnCountry.LocalName == "default")
						{
							XmlNode xnOpml = xnCountry.SelectSingleNode("opml");
							if (xnOpml != null)
							{
								// Only the first opml child of each entry is used, since
								// SelectSingleNode returns one node.
								aryList.Add(xnOpml.Attributes["name"].Value);
							}
						}
						else
						{
							myCmd.Parameters["@name"].Value = xnCountry.Attributes["name"].Value;
							if (int.Parse(myCmd.ExecuteScalar().ToString()) > 0)
							{
								XmlNode xnOpml = xnCountry.SelectSingleNode("opml");
								if (xnOpml != null)
								{
									aryList.Add(xnOpml.Attributes["name"].Value);
								}
							}
						}
					}
				}
				catch {}
				finally
				{
					myConn.Close();
				}

				// Any error while reading the configuration or querying Countries ends the loop at
				// the empty catch, and the entries collected so far are still used.
				XmlDocument xmlCat = null;
				StringBuilder stb = new StringBuilder();
				// The bodies of all chosen lists are merged into one OPML document. One malformed
				// fragment makes the whole merged document fail to load below.
				stb.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?><opml><body>");

				// Find and feeds
				for (int i = 0; i < aryList.Count; i++)
				{
					// The opml name attribute is a file name relative to App.DataPath. Missing
					// files are skipped.
					xmlCat = App.LoadXml(App.DataPath + aryList[i].ToString());
					if (xmlCat != null)
					{
						XmlNode xnBody = xmlCat.DocumentElement.SelectSingleNode("body");
						if (xnBody != null)
						{
							// Only the inner XML of each body is copied, so any head section and
							// the attributes of the source opml and body elements are dropped.
							stb.Append(xnBody.InnerXml);
						}
					}
				}

				// With no list chosen or no file found, the result is an empty body. It loads, but
				// PopulateFeeds returns false and "The listing cannot be loaded" is shown.
				stb.Append("</body></opml>");

				try
				{
					xmlCat = new XmlDocument();
					xmlCat.LoadXml(stb.ToString());
				}
				catch
				{
					Cursor.Current = Cursors.Default;
					pnlOptions.Enabled = true;
					MessageBox.Show("The listing cannot be loaded.", App.Name);

					return;
				}

				if (PopulateFeeds(xmlCat))
				{
					Cursor.Current = Cursors.Default;
					pnlOptions.Enabled = true;

					lvFeeds.Focus();
					// A fresh list has nothing checked, so Next starts disabled until
					// lvFeeds_ItemCheck enables it.
					btnFeedsNext.Enabled = false;
					ShowPanel(pnlFeeds.Name);
				}
				else
				{
					Cursor.Current = Cursors.Default;
					pnlOptions.Enabled = true;
					MessageBox.Show("The listing cannot be loaded", App.Name);
				}
			}
			else if (rbAdd.Checked)
			{
				txtUrl.Text = "http://www.";
				txtUrl.SelectionStart = 11;
				txtUrl.Focus();
				ShowPanel(pnlUrl.Name);
			}
			else if (rbImport.Checked)
			{
				if (rbLocal.Checked)
				{
					txtOPML.Text = string.Empty;
				}
				else
				{
					txtOPML.Text = "http://www.";
					txtOPML.SelectionStart = 11;
				}
				txtOPML.Focus();
				ShowPanel(pnlOPML.Name);
			}
		}
		#endregion

		#region Import OPML
		/// <summary>
		/// CheckedChanged fires on both radio buttons when the choice moves, so each handler acts
		/// only when its own button has become checked. Both handlers replace whatever was typed in
		/// txtOPML.
		/// </summary>
		private void rbLocal_CheckedChanged(object sender, System.EventArgs e)
		{
			if (rbLocal.Checked)
			{
				lblOPML.Text = "File Location";
				txtOPML.Text = string.Empty;
				btnBrowse.Visible = true;
				txtOPML.Focus();
			}
		}

		private void rbWeb_CheckedChanged(object sender, System.EventArgs e)
		{
			if (rbWeb.Checked)
			{
				lblOPML.Text = "URL";
				txtOPML.Text = "http://www.";
				txtOPML.SelectionStart = 11;
				btnBrowse.Visible = false;
				txtOPML.Focus();
			}
		}

		private void txtOPML_GotFocus(object sender, System.EventArgs e)
		{
			if (rbLocal.Checked)
			{
				lblHelp.Text = "Enter the location of OPML file.";
			}
			else if (rbWeb.Checked)
			{
				lblHelp.Text = "Enter the URL of OPML subscription list.";
			}
		}

		private void btnBrowse_Click(object sender, System.EventArgs e)
		{
			Cursor.Current = Cursors.WaitCursor;

			string[] aFilterList = 
				{
					"*.opml",
					"*.xml",
				};

			FileSysDialog fd = new FileSysDialog(aFilterList);
			Cursor.Current = Cursors.Default;

			fd.Text = "Select File";
			if(fd.ShowDialog() == DialogResult.OK)
			{
				txtOPML.Text = fd.SelectedFile;
			}

			// Show() brings this form back to the front after the file dialog.
			Show(); //restore focus
			fd.Dispose();
		}

		/// <summary>
		/// Inserts clipboard text at the caret, replacing any selected text, and does nothing when
		/// the clipboard holds no text.
		/// </summary>
		private void lnkOPML_Click(object sender, System.EventArgs e)
		{
			IDataObject data = Clipboard.GetDataObject();
			if (data.GetDataPresent(DataFormats.StringFormat, true))
			{
				txtOPML.SelectedText = data.GetData(DataFormats.StringFormat, true).ToString();
			}
		}

		private void btnOPMLBack_Click(object sender, System.EventArgs e)
		{
			ShowPanel(pnlOptions.Name);
			pnlOptions.Focus();
		}

		/// <summary>
		/// Loads the OPML from the chosen source on the UI thread, then fills the feeds list. Each
		/// failure path shows a message, re-enables pnlOPML and stays on this page.
		/// </summary>
		private void btnOPMLNext_Click(object sender, System.EventArgs e)
		{
			Cursor.Current = Cursors.WaitCursor;
			pnlOPML.Enabled = false;

			// The trimmed text is written back so the box shows the exact path or URL that is
			// used, and the error message quotes the same text.
			txtOPML.Text = txtOPML.Text.Trim();

			XmlDocument xmlOPML = null;

			if (rbLocal.Checked)
			{
				lblHelp.Text = "Opening...";
				// Update repaints the label at once. The load that follows blocks the UI thread,
				// so without it the text would not appear until the load ends.
				lblHelp.Update();

				try
				{
					xmlOPML = LoadOPML(txtOPML.Text);
				}
				catch (Exception ex)
				{
					// Errors are told apart by message text, so this string must stay identical to
					// the one thrown in LoadOPML and DownloadOPML.
					if (ex.Message == "Invalid OPML subscription list.")
					{
						Cursor.Current = Cursors.Default;
						lblHelp.Text = "Please make sure you select a valid OPML file.";
						MessageBox.Show("Invalid OPML subscription list.", App.Name);
						pnlOPML.Enabled = true;
					}
					else
					{
						Cursor.Current = Cursors.Default;
						lblHelp.Text = "Please make sure the file location is correct.";
						MessageBox.Show("Cannot open '" + txtOPML.Text + "'.", App.Name);
						pnlOPML.Enabled = true;
					}

					return;
				}
			}
			else
			{
				lblHelp.Text = "Downloading...";
				lblHelp.Update();

				try
				{
					xmlOPML = DownloadOPML(txtOPML.Text);
				}
				catch (Exception ex)
				{
					if (ex.Message == "Invalid OPML subscription list.")
					{
						Cursor.Current = Cursors.Default;
						lblHelp.Text = "Please make sure the URL is correct.";
						MessageBox.Show("Invalid OPML subscription list.", App.Name);
						pnlOPML.Enabled = true;
					}
					else
					{
						Cursor.Current = Cursors.Default;
						lblHelp.Text = "Please make sure the URL is correct and the device is connected to the Internet.";
						MessageBox.Show("Cannot download '" + txtOPML.Text + "'.", App.Name);
						pnlOPML.Enabled = true;
					}

					return;
				}
			}

			// False here covers both an OPML with no top-level outlines and an error during the
			// walk, and both get the same message.
			if (PopulateFeeds(xmlOPML))
			{
				Cursor.Current = Cursors.Default;
				pnlOPML.Enabled = true;

				lvFeeds.Focus();
				btnFeedsNext.Enabled = false;
				ShowPanel(pnlFeeds.Name);
			}
			else
			{
				Cursor.Current = Cursors.Default;
				lblHelp.Text = "Please make sure you select a valid OPML subscription list.";
				MessageBox.Show("Invalid OPML subscription list.", App.Name);
				pnlOPML.Enabled = true;
			}
		}
		#endregion

		#region Feeds
		/// <summary>
		/// For example, Deselect All on three checked items: unchecking the first two still finds
		/// another checked item, and unchecking the last finds none, which disables Next.
		/// </summary>
		private void lvFeeds_ItemCheck(object sender, System.Windows.Forms.ItemCheckEventArgs e)
		{
			// ItemCheck is raised before the item's Checked value changes. That is why the clicked
			// item is excluded when looking for another checked item.
			if (e.NewValue == CheckState.Checked)
			{
				btnFeedsNext.Enabled = true;
			}
			else
			{
				foreach (ListViewItem item in lvFeeds.Items)
				{
					if (item.Checked == true && item.Index != e.Index)
					{
						btnFeedsNext.Enabled = true;
						return;
					}
				}

				btnFeedsNext.Enabled = false;
			}
		}

		private void lvFeeds_GotFocus(object sender, System.EventArgs e)
		{
			lblHelp.Text = "Select the feeds you want to add.\r\nNote: The list only displays feeds that have not been added.";
		}

		/// <summary>
		/// Setting Checked raises ItemCheck for each item, which keeps btnFeedsNext matched to the
		/// selection.
		/// </summary>
		private void lnkSelectAll_Click(object sender, System.EventArgs e)
		{
			foreach (ListViewItem item in lvFeeds.Items)
			{
				item.Checked = true;
			}
		}

		private void lnkDeselectAll_Click(object sender, System.EventArgs e)
		{
			foreach (ListViewItem item in lvFeeds.Items)
			{
				item.Checked = false;
			}
		}

		/// <summary>
		/// Only the Select and Import options lead to the feeds page, so those are the two ways
		/// back.
		/// </summary>
		private void btnFeedsBack_Click(object sender, System.EventArgs e)
		{
			if (rbSelect.Checked)
			{
				ShowPanel(pnlOptions.Name);
				pnlOptions.Focus();
			}
			else if (rbImport.Checked)
			{
				txtOPML.SelectAll();
				txtOPML.Focus();
				ShowPanel(pnlOPML.Name);
			}
		}

		/// <summary>
		/// Opens the folder page after loading folders; a database error leaves the user on the
		/// feeds page.
		/// </summary>
		private void btnFeedsNext_Click(object sender, System.EventArgs e)
		{
			Cursor.Current = Cursors.WaitCursor;
			pnlFeeds.Enabled = false;

			// Load Folders
			if (!LoadFolders())
			{
				Cursor.Current = Cursors.Default;
				pnlFeeds.Enabled = true;
				return;
			}

			Cursor.Current = Cursors.Default;
			pnlFeeds.Enabled = true;

			rbExisting.Checked = true;
			// The folder page is reset on every visit, so a folder chosen earlier is not kept.
			cboExisting.SelectedIndex = 0;
			txtNew.Text = string.Empty;
			cboExisting.Focus();
			ShowPanel(pnlFolder.Name);
		}
		#endregion

		#region Single Feed
		private void txtUrl_GotFocus(object sender, System.EventArgs e)
		{
			lblHelp.Text = "Enter the feed URL.";
		}

		private void lnkUrl_Click(object sender, System.EventArgs e)
		{
			// Same clipboard paste as lnkOPML_Click, into the feed URL box.
			IDataObject data = Clipboard.GetDataObject();
			if (data.GetDataPresent(DataFormats.StringFormat, true))
			{
				txtUrl.SelectedText = data.GetData(DataFormats.StringFormat, true).ToString();
			}
		}

		private void btnUrlBack_Click(object sender, System.EventArgs e)
		{
			ShowPanel(pnlOptions.Name);
			pnlOptions.Focus();
		}

		/// <summary>
		/// Downloads and parses the feed at once, so a bad URL is reported on this page. The feed
		/// is stored only after the folder page, by AddFeed using xmlDoc.
		/// </summary>
		private void btnUrlNext_Click(object sender, System.EventArgs e)
		{
			Cursor.Current = Cursors.WaitCursor;
			pnlUrl.Enabled = false;

			txtUrl.Text = txtUrl.Text.Trim();

			// Download
			lblHelp.Text = "Downloading...";
			lblHelp.Update();
			try
			{
				xmlDoc = App.DownloadFeed(txtUrl.Text);
			}
			catch (Exception ex)
			{
				// This branch matches on the exception message text "Invalid file format.", the
				// same text AddFeed and InsertFeed throw for an unknown root element.
				if (ex.Message == "Invalid file format.")
				{
					Cursor.Current = Cursors.Default;
					pnlUrl.Enabled = true;
					lblHelp.Text = "Please make sure the feed URL is correct.";
					MessageBox.Show("Invalid RSS/Atom feed.", App.Name);
				}
				else
				{
					Cursor.Current = Cursors.Default;
					pnlUrl.Enabled = true;
					lblHelp.Text = "Please make sure the feed URL is correct and the device is connected to the Internet.";
					MessageBox.Show("Cannot download '" + txtUrl.Text + "'.", App.Name);
				}

				return;
			}

			// Load Folders
			if (!LoadFolders())
			{
				Cursor.Current = Cursors.Default;
				pnlUrl.Enabled = true;
				return;
			}

			Cursor.Current = Cursors.Default;
			pnlUrl.Enabled = true;

			rbExisting.Checked = true;
			cboExisting.SelectedIndex = 0;
			txtNew.Text = string.Empty;
			cboExisting.Focus();
			ShowPanel(pnlFolder.Name);
		}
		#endregion

		#region Folder
		/// <summary>
		/// Only one of the combo box and the name box is enabled at a time, following the checked
		/// radio button.
		/// </summary>
		private void rbExisting_CheckedChanged(object sender, System.EventArgs e)
		{
			if (rbExisting.Checked)
			{
				cboExisting.Enabled = true;
				cboExisting.Focus();
			}
			else
			{
				cboExisting.Enabled = false;
			}
		}

		private void rbNew_CheckedChanged(object sender, System.EventArgs e)
		{
			if (rbNew.Checked)
			{
				txtNew.Enabled = true;
				txtNew.Focus();
			}
			else
			{
				txtNew.Enabled = false;
			}
		}

		private void cboExisting_GotFocus(object sender, System.EventArgs e)
		{
			lblHelp.Text = "Select the folder you want to add feed(s) to.";
		}

		private void txtNew_GotFocus(object sender, System.EventArgs e)
		{
			lblHelp.Text = "Enter the folder name.";
		}

		/// <summary>
		/// Goes back to the page the folder page was reached from: the URL page for a single feed,
		/// otherwise the feeds list.
		/// </summary>
		private void btnFolderBack_Click(object sender, System.EventArgs e)
		{
			if (rbAdd.Checked)
			{
				txtUrl.SelectAll();
				txtUrl.Focus();
				ShowPanel(pnlUrl.Name);
			}
			else
			{
				lvFeeds.Focus();
				ShowPanel(pnlFeeds.Name);
			}
		}

		/// <summary>
		/// Resolves the target folder, switches to the progress view and starts the worker for the
		/// chosen mode.
		/// </summary>
		private void btnFolderNext_Click(object sender, System.EventArgs e)
		{
			// Reset first, so an earlier run's folder never carries over.
			sFolderId = "0";

			if (rbNew.Checked)
			{
				// The name is trimmed first, so a name of only spaces counts as empty. txtNew
				// limits the name to 30 characters.
				txtNew.Text = txtNew.Text.Trim();

				if (txtNew.Text == string.Empty)
				{
					MessageBox.Show("Please enter the folder name.", App.Name);
					txtNew.Focus();
					return;
				}
				
				sFolderId = AddFolder(txtNew.Text);
				// The flag is set as soon as a folder is created, even if no feed is added
				// afterwards.
				bAdded = true;
			}
			else
			{
				// This relies on aryFolder lining up with the combo items, as filled by
				// LoadFolders.
				sFolderId = aryFolder[cboExisting.SelectedIndex].ToString();
			}

			// The counters are reset on the UI thread before the worker starts, so a new run
			// begins at 0% with an empty log.
			dProgress = 0;
			iProgress = 0;
			sProgress = string.Empty;

			lblProgress.Text = "0%";
			progressBar1.Value = 0;
			txtProgress.Text = string.Empty;
			btnCancel.Text = "Cancel";
			pnlMain.Visible = false;
			pnlProgress.Visible = true;

			// A worker left from an earlier run is stopped before a new one starts.
			if (workerThread != null)
			{
				workerThread.Abort();
				workerThread = null;
			}

			if (rbAdd.Checked)
			{
				lblStatus.Text = "Adding feed...";
				sXmlUrl = txtUrl.Text;
				// AddFeed reads sXmlUrl and xmlDoc, and AddFeeds reads the two lists filled below.
				// Both use the sFolderId set above.
				workerThread = new Thread(new ThreadStart(AddFeed));
			}
			else
			{
				// Process selected items
				aryFeedTitle.Clear();
				aryFeedUrl.Clear();
				// Items are taken in list order, and the worker adds them in that same order.
				foreach(ListViewItem lvi in lvFeeds.Items)
				{
					if (lvi.Checked)
					{
						aryFeedTitle.Add(lvi.Text);
						aryFeedUrl.Add(lvi.Tag.ToString());
					}
				}

				lblStatus.Text = "Adding feeds...";
				workerThread = new Thread(new ThreadStart(AddFeeds));
			}

			// A background thread does not keep the process alive once the form has gone.
			workerThread.IsBackground = true;
			workerThread.Start();
		}

		/// <summary>
		/// Stores the single feed already parsed into xmlDoc. Progress moves in fixed steps of 20,
		/// 40, 60 and 100, and each path ends with Progress_Completed and bAdding cleared.
		/// </summary>
		private void AddFeed()
		{
			// The flag is set on the worker thread. Closing and the progress handlers check it to
			// decide whether a run is still active.
			bAdding = true;

			// The status names the feed by its URL, since no title is known before the feed is
			// parsed.
			string sPrefix = sXmlUrl + "\r\nStatus: ";
			sProgress = sPrefix + "Processing...";
			iProgress = 20;
			// Worker code must not touch controls directly. Invoke runs the update on the UI
			// thread and waits for it, so iProgress and sProgress are read before the worker
			// changes them again.
			this.Invoke(new EventHandler(Progress_Changed));

			string sTitle = string.Empty;
			string sDescription = string.Empty;
			string sHtmlUrl = string.Empty;
			string sLanguage = "unknown";
			string sFeedFormat = "rss";
			string sFeedVersion = "RSS";
			int iFeedId = 0;

			try
			{
				// The format is chosen by the root element name. RSS 1.0 is matched only with the
				// literal prefix "rdf", so another prefix is reported as an invalid format.
				string strRoot = xmlDoc.DocumentElement.Name;

				// All three branches follow the same steps: read channel data, insert the feed
				// row, then store its items. A 25016 error on insert means the URL is already
				// stored.
				if (strRoot == "rss")
				{
					ProcessRSSFeed(xmlDoc, ref sTitle, ref sDescription, ref sHtmlUrl, ref sLanguage);
					// 40 marks the channel data as read, and 60 below marks the feed row as
					// stored.
					iProgress = 40;
					this.Invoke(new EventHandler(Progress_Changed));

					using (SqlCeConnection conn = new SqlCeConnection(Database.ConnString))
					{
						conn.Open();
						try
						{
							// sFeedFormat stays "rss" for every format; only sFeedVersion records
							// RSS, ATOM or RSS1.
							iFeedId = App.InsertFeed(conn, sTitle, sDescription, sHtmlUrl, sLanguage, sFeedFormat, sFeedVersion, sXmlUrl, sFolderId);
							// bAdded is set only after the insert returns, so a duplicate or a
							// failed insert leaves it as it was.
							bAdded = true;
						}
						catch (SqlCeException sqlex)
						{
							if (sqlex.NativeError == 25016)
							{
								iProgress = 100;
								sProgress = sPrefix + "The feed already exists";
								this.Invoke(new EventHandler(Progress_Changed));
								this.Invoke(new EventHandler(Progress_Completed));
								bAdding = false;
								return;
							}
							else
							{
								// Other database errors go to the outer catch, which reports
								// "Unable to add".
								throw sqlex;
							}
						}
						iProgress = 60;
						this.Invoke(new EventHandler(Progress_Changed));
						try
						{
							// A failure while storing items is ignored, so the feed stays added
							// even when none of its items are saved.
							App.ProcessRSSData(conn, xmlDoc, iFeedId, DateTime.Now);
						}
						catch {}

						conn.Close();
					}
				}
				else if (strRoot == "feed")
				{
					sFeedVersion = "ATOM";

					// The same namespace manager is used for both the channel reader and
					// App.ProcessATOMData.
					XmlNamespaceManager nsmgr = App.CreateNsMgr(xmlDoc, "atom");

					ProcessATOMFeed(xmlDoc, nsmgr, ref sTitle, ref sDescription, ref sHtmlUrl, ref sLanguage);
					iProgress = 40;
					this.Invoke(new EventHandler(Progress_Changed));

					using (SqlCeConnection conn = new SqlCeConnection(Database.ConnString))
					{
						conn.Open();
						try
						{
							iFeedId = App.InsertFeed(conn, sTitle, sDescription, sHtmlUrl, sLanguage, sFeedFormat, sFeedVersion, sXmlUrl, sFolderId);
							bAdded = true;
						}
						catch (SqlCeException sqlex)
						{
							if (sqlex.NativeError == 25016)
							{
								iProgress = 100;
								sProgress = sPrefix + "The feed already exists";
								this.Invoke(new EventHandler(Progress_Changed));
								this.Invoke(new EventHandler(Progress_Completed));
								bAdding = false;
								return;
							}
							else
							{
								throw sqlex;
							}
						}

						iProgress = 60;
						this.Invoke(new EventHandler(Progress_Changed));
						try
						{
							App.ProcessATOMData(conn, xmlDoc, nsmgr, iFeedId, DateTime.Now);
						}
						catch {}

						conn.Close();
					}
				}
				else if (strRoot == "rdf:RDF")
				{
					sFeedVersion = "RSS1";

					XmlNamespaceManager nsmgr = App.CreateNsMgr(xmlDoc, "rss");

					ProcessRDFFeed(xmlDoc, nsmgr, ref sTitle, ref sDescription, ref sHtmlUrl, ref sLanguage);
					iProgress = 40;
					this.Invoke(new EventHandler(Progress_Changed));

					using (SqlCeConnection conn = new SqlCeConnection(Database.ConnString))
					{
						conn.Open();
						try
						{
							iFeedId = App.InsertFeed(conn, sTitle, sDescription, sHtmlUrl, sLanguage, sFeedFormat, sFeedVersion, sXmlUrl, sFolderId);
							bAdded = true;
						}
						catch (SqlCeException sqlex)
						{
							if (sqlex.NativeError == 25016)
							{
								iProgress = 100;
								sProgress = sPrefix + "The feed already exists";
								this.Invoke(new EventHandler(Progress_Changed));
								this.Invoke(new EventHandler(Progress_Completed));
								bAdding = false;
								return;
							}
							else
							{
								throw sqlex;
							}
						}
						iProgress = 60;
						this.Invoke(new EventHandler(Progress_Changed));
						try
						{
							App.ProcessRDFData(conn, xmlDoc, nsmgr, iFeedId, DateTime.Now);
						}
						catch {}

						conn.Close();
					}
				}
				else
				{
					throw new Exception("Invalid file format.");
				}
			}
			catch
			{
				iProgress = 100;
				sProgress = sPrefix + "Unable to add";
				this.Invoke(new EventHandler(Progress_Changed));
				this.Invoke(new EventHandler(Progress_Completed));
				bAdding = false;
				return;
			}

			iProgress = 100;
			sProgress = sPrefix + "Added";
			this.Invoke(new EventHandler(Progress_Changed));
			this.Invoke(new EventHandler(Progress_Completed));
			bAdding = false;
		}

		/// <summary>
		/// Adds every checked feed over one shared connection. Download and parse failures are
		/// handled inside InsertFeed for each feed, so they do not stop the remaining feeds.
		/// </summary>
		private void AddFeeds()
		{
			bAdding = true;

			// Each feed is counted as three steps: download, insert and item processing. With 4
			// feeds each step is 100 / 12 ≈ 8.33 percent. Every step floors the running total, so
			// it can end below 100; Progress_Completed then sets the bar to 100. The feeds page
			// only enables Next while at least one item is checked, so the count here is normally
			// one or more.
			dProgress = (100.0 / (aryFeedTitle.Count * 3.0));

			// One timestamp is shared by all feeds of the run and passed on to the item
			// processing.
			DateTime date = DateTime.Now;
			
			using (SqlCeConnection conn = new SqlCeConnection(Database.ConnString))
			{
				conn.Open();

				for (int i = 0; i < aryFeedTitle.Count; i++)
				{
					InsertFeed(conn, sFolderId, aryFeedTitle[i].ToString(), aryFeedUrl[i].ToString(), date);
				}
			
				conn.Close();
			}

			// Completion is reported once after the loop; the updates for each feed come from
			// InsertFeed.
			this.Invoke(new EventHandler(Progress_Completed));
			bAdding = false;
		}

		/// <summary>
		/// Downloads, parses and stores one feed, then puts its final status at the top of the log.
		/// It returns early on a failed download or a duplicate after adding the steps it skipped.
		/// </summary>
		private void InsertFeed(SqlCeConnection conn, string folder, string title, string xmlUrl, DateTime date)
		{
			// Save progress
			string sOldProg = sProgress;

			// Show progress
			string sPrefix = title + "\r\nStatus: ";
			// The newest feed's status goes on top and the log kept in sOldProg goes below it.
			// Each later status line of this feed is rebuilt from the same sOldProg, so only one
			// line per feed stays in the log.
			sProgress = sPrefix + "Downloading...\r\n\r\n" + sOldProg;
			this.Invoke(new EventHandler(Progress_Changed));

			string sTitle = string.Empty;
			string sDescription = string.Empty;
			string sHtmlUrl = string.Empty;
			string sLanguage = "unknown";
			string sFeedFormat = "rss";
			string sFeedVersion = "RSS";
			int iFeedId = 0;

			// Download Feed
			XmlDocument xmlDoc = null;
			try
			{
				xmlDoc = App.DownloadFeed(xmlUrl);
			}
			catch
			{
				// A failed download skips the insert and item steps, so all three of this feed's
				// steps are added at once. This keeps the following feeds on the same scale.
				iProgress = (int) Math.Floor(iProgress + (dProgress * 3.0));
				// The log line names the URL, since the download is the step that failed.
				sProgress = sPrefix + "Cannot connect to " + xmlUrl + "\r\n\r\n" + sOldProg;

				this.Invoke(new EventHandler(Progress_Changed));
				return;
			}

			// Show progress
			iProgress = (int) Math.Floor(iProgress + dProgress);
			sProgress = sPrefix + "Processing...\r\n\r\n" + sOldProg;
			this.Invoke(new EventHandler(Progress_Changed));

			try
			{
				// The root-name check and the channel readers are the same as in AddFeed; only the
				// stored title and the progress steps differ.
				string strRoot = xmlDoc.DocumentElement.Name;

				// Check feed type
				if (strRoot == "rss")
				{
					ProcessRSSFeed(xmlDoc, ref sTitle, ref sDescription, ref sHtmlUrl, ref sLanguage);

					try
					{
						// The title from the list is stored, not the feed's own title. AddFeed
						// stores the title read from the feed.
						iFeedId = App.InsertFeed(conn, title, sDescription, sHtmlUrl, sLanguage, sFeedFormat, sFeedVersion, xmlUrl, folder);
						bAdded = true;
					}
					catch (SqlCeException sqlex)
					{
						if (sqlex.NativeError == 25016)
						{
							// A duplicate skips the insert and item steps, so the two remaining
							// steps are added here.
							iProgress = (int) Math.Floor(iProgress + (dProgress * 2.0));
							sProgress = sPrefix + "The feed already exists\r\n\r\n" + sOldProg;
							this.Invoke(new EventHandler(Progress_Changed));
							return;
						}
						else
						{
							throw sqlex;
						}
					}
					catch {}

					iProgress = (int) Math.Floor(iProgress + dProgress);
					this.Invoke(new EventHandler(Progress_Changed));
					try
					{
						App.ProcessRSSData(conn, xmlDoc, iFeedId, date);
					}
					catch {}
				}
				else if (strRoot == "feed")
				{
					sFeedVersion = "ATOM";

					XmlNamespaceManager nsmgr = App.CreateNsMgr(xmlDoc, "atom");

					ProcessATOMFeed(xmlDoc, nsmgr, ref sTitle, ref sDescription, ref sHtmlUrl, ref sLanguage);

					try
					{
						iFeedId = App.InsertFeed(conn, title, sDescription, sHtmlUrl, sLanguage, sFeedFormat, sFeedVersion, xmlUrl, folder);
						bAdded = true;
					}
					catch (SqlCeException sqlex)
					{
						if (sqlex.NativeError == 25016)
						{
							iProgress = (int) Math.Floor(iProgress + (dProgress * 2.0));
							sProgress = sPrefix + "The feed already exists\r\n\r\n" + sOldProg;
							this.Invoke(new EventHandler(Progress_Changed));
							return;
						}
						else
						{
							throw sqlex;
						}
					}
					catch {}

					iProgress = (int) Math.Floor(iProgress + dProgress);
					this.Invoke(new EventHandler(Progress_Changed));
					try
					{
						App.ProcessATOMData(conn, xmlDoc, nsmgr, iFeedId, date);
					}
					catch {}
				}
				else if (strRoot == "rdf:RDF")
				{
					sFeedVersion = "RSS1";

					XmlNamespaceManager nsmgr = App.CreateNsMgr(xmlDoc, "rss");

					ProcessRDFFeed(xmlDoc, nsmgr, ref sTitle, ref sDescription, ref sHtmlUrl, ref sLanguage);

					try
					{
						iFeedId = App.InsertFeed(conn, title, sDescription, sHtmlUrl, sLanguage, sFeedFormat, sFeedVersion, xmlUrl, folder);
						bAdded = true;
					}
					catch (SqlCeException sqlex)
					{
						if (sqlex.NativeError == 25016)
						{
							iProgress = (int) Math.Floor(iProgress + (dProgress * 2.0));
							sProgress = sPrefix + "The feed already exists\r\n\r\n" + sOldProg;
							this.Invoke(new EventHandler(Progress_Changed));
							return;
						}
						else
						{
							throw sqlex;
						}
					}
					catch {}

					iProgress = (int) Math.Floor(iProgress + dProgress);
					this.Invoke(new EventHandler(Progress_Changed));
					try
					{
						App.ProcessRDFData(conn, xmlDoc, nsmgr, iFeedId, date);
					}
					catch {}
				}
				else
				{
					throw new Exception("Invalid file format.");
				}
			}
			catch
			{
				// A failure after the download step adds one step here.
				iProgress = (int) Math.Floor(iProgress + (dProgress));
				sProgress = sPrefix + "Unable to add\r\n\r\n" + sOldProg;
				this.Invoke(new EventHandler(Progress_Changed));
				return;
			}

			iProgress = (int) Math.Floor(iProgress + dProgress);
			sProgress = sPrefix + "Added\r\n\r\n" + sOldProg;
			this.Invoke(new EventHandler(Progress_Changed));
		}

		#endregion

		private void Progress_Changed(object sender, System.EventArgs e)
		{
			// Updates are dropped once bAdding is false. A late Invoke after Cancel therefore
			// cannot overwrite the "Cancelled" state.
			if (bAdding)
			{
				lblProgress.Text = iProgress + "%";
				progressBar1.Value = iProgress;
				txtProgress.Text = sProgress;
			}
		}

		private void Progress_Completed(object sender, System.EventArgs e)
		{
			// This uses the same bAdding guard as Progress_Changed, so a cancelled run keeps its
			// "Cancelled" status and its "Continue" button.
			if (bAdding)
			{
				lblStatus.Text = "Completed";
				lblProgress.Text = "100%";
				progressBar1.Value = 100;
				btnCancel.Text = "Continue";
			}
		}

		/// <summary>
		/// Reads the RSS 2.0 channel fields into the ref arguments. The //channel paths match at
		/// any depth, and with several matches the first in document order is used. A missing
		/// element leaves the caller's default, such as "unknown" for language.
		/// </summary>
		private void ProcessRSSFeed(XmlDocument doc, ref string title, ref string description, ref string htmlUrl, ref string language)
		{
			XmlNode xnTitle = doc.SelectSingleNode("//channel/title");
			XmlNode xnDescription = doc.SelectSingleNode("//channel/description");
			XmlNode xnHtmlUrl = doc.SelectSingleNode("//channel/link");
			XmlNode xnLanguage = doc.SelectSingleNode("//channel/language");

			if (xnTitle != null)
			{
				title = xnTitle.InnerText.Trim();
			}

			if (xnDescription != null)
			{
				description = xnDescription.InnerText.Trim();
			}

			if (xnHtmlUrl != null)
			{
				htmlUrl = xnHtmlUrl.InnerText.Trim();
			}

			if (xnLanguage != null)
			{
				language = xnLanguage.InnerText.Trim();
			}
		}

		private void ProcessATOMFeed(XmlDocument doc, XmlNamespaceManager nsmgr, ref string title, ref string description, ref string htmlUrl, ref string language)
		{
			// SelectSingleNode returns the first atom:title in document order, which is the feed's
			// own title when it comes before the first entry.
			XmlNode xnTitle = doc.SelectSingleNode("//atom:title", nsmgr);
			XmlNode xnDescription = doc.SelectSingleNode("//atom:subtitle", nsmgr);
			if (xnDescription == null) // ATOM 0.3 supports tagline
			{
				xnDescription = doc.SelectSingleNode("//atom:tagline", nsmgr);
			}
			// The alternate link is preferred; otherwise the first link in the document is used.
			XmlNode xnHtmlUrl = doc.SelectSingleNode("//atom:link[@rel='alternate']", nsmgr);
			if (xnHtmlUrl == null)
			{
				xnHtmlUrl = doc.SelectSingleNode("//atom:link", nsmgr);
			}

			if (xnTitle != null)
			{
				title = xnTitle.InnerText.Trim();
			}

			if (xnDescription != null)
			{
				description = xnDescription.InnerText.Trim();
			}

			if (xnHtmlUrl != null)
			{
				if (xnHtmlUrl.Attributes["href"] != null)
				{
					htmlUrl = xnHtmlUrl.Attributes["href"].Value.Trim();
				}
			}

			// Atom gives its language as xml:lang on the root element. Without it the language
			// stays "unknown".
			if (doc.DocumentElement.Attributes["xml:lang"] != null)
			{
				language = doc.DocumentElement.Attributes["xml:lang"].Value.Trim();
			}
		}

		/// <summary>
		/// Reads RSS 1.0 channel fields through nsmgr, which must define the rss and dc prefixes,
		/// since an XPath with an unknown prefix throws. Such a throw reaches the caller's catch,
		/// and the feed is reported as unable to add.
		/// </summary>
		private void ProcessRDFFeed(XmlDocument doc, XmlNamespaceManager nsmgr, ref string title, ref string description, ref string htmlUrl, ref string language)
		{
			XmlNode xnTitle = doc.SelectSingleNode("//rss:channel/rss:title", nsmgr);
			XmlNode xnDescription = doc.SelectSingleNode("//rss:channel/rss:description", nsmgr);
			XmlNode xnHtmlUrl = doc.SelectSingleNode("//rss:channel/rss:link", nsmgr);
			XmlNode xnLanguage = doc.SelectSingleNode("//rss:channel/dc:language", nsmgr);

			if (xnTitle != null)
			{
				title = xnTitle.InnerText.Trim();
			}

			if (xnDescription != null)
			{
				description = xnDescription.InnerText.Trim();
			}

			if (xnHtmlUrl != null)
			{
				htmlUrl = xnHtmlUrl.InnerText.Trim();
			}

			if (xnLanguage != null)
			{
				language = xnLanguage.InnerText.Trim();
			}
		}
	}
}
