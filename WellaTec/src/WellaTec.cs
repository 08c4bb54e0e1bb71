/*
 * Runs a scrolling ticker strip along the bottom of the screen and coordinates with other
 * processes through flag values in the registry. The constructor checks the licence and starts an
 * update check, and Load sets up folders, settings and the database. A one-second timer then polls
 * event flags under App.EventKey, acts on each one set to "true" and writes it back to "false".
 * News items come from the SQL CE database and ad items from an XML file in the temp folder; both
 * are measured with the form's font and handed to the ticker as Link arrays. The toolbar, the menu
 * and the settings dialog also move, pause or reload the ticker directly.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Data;
using System.Data.SqlServerCe;
using System.Diagnostics;
using System.Threading;
using System.Net;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using WellaTec.Service;
using System.Runtime.InteropServices;

namespace WellaTec
{
    /// <summary>
    /// Summary description for WellaTec.
    /// </summary>
    public class WellaTec : System.Windows.Forms.Form
    {
        /// <summary>
        /// Returns a window handle, used with SetForegroundWindow to switch to the desktop window.
        /// </summary>
        [DllImport("coredll.dll")]
        private static extern int FindWindow(string lpClassName, string lpWindowName);

        [DllImport("coredll.dll")]
        private static extern bool SetForegroundWindow(int hwnd);

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.MainMenu mainMenu1;
        private System.Windows.Forms.MenuItem mnuMenu;
        private System.Windows.Forms.MenuItem mnuExit;
        private System.Windows.Forms.Timer timer1;
        private Ticker tickerBar;
        private System.Windows.Forms.MenuItem mnuPremium;
        private System.Windows.Forms.MenuItem menuItem2;
        private System.Windows.Forms.ImageList imageList1;
        private System.Windows.Forms.ToolBar toolBar1;
        private System.Windows.Forms.ToolBarButton btnUp;
        private System.Windows.Forms.ToolBarButton btnDown;
        private System.Windows.Forms.ToolBarButton btnPause;
        private System.Windows.Forms.ToolBarButton btnRefresh;
        private System.Windows.Forms.ToolBarButton btnHome;
        private System.Windows.Forms.ImageList imageList2;
        private System.Windows.Forms.MenuItem mnuHomepage;
        private System.Windows.Forms.MenuItem mnuSettings;
        private System.Windows.Forms.MenuItem menuItem3;

        /// <summary>
        /// Read only by Ticker_Reload; Activated sets it and Deactivate clears it, so reloads show
        /// the wait cursor only while this form is active.
        /// </summary>
        private bool bWaitCursor = true;
        /// <summary>
        /// Cleared after the first full ticker load in the timer, so Ticker_Load runs once; the
        /// settings handler also checks it before reloading.
        /// </summary>
        private bool bFirstLoad = true;
        /// <summary>
        /// Gates all feed loading in the timer; it is set by each database connect attempt and
        /// forced true after a data source change in Settings.
        /// </summary>
        private bool bDBConnected = true;
        /// <summary>
        /// Screen size recorded by Ticker_Resize; the timer compares it with the current screen to
        /// detect rotation or resolution changes.
        /// </summary>
        private int ScreenWidth;
        private int ScreenHeight;
        /// <summary>
        /// Counts consecutive timer ticks on which a data source change failed to connect; it is
        /// reset on success or after the third failure.
        /// </summary>
        private int err;

        // Web Services
        ppcws objReg = new ppcws();

        #region PC Code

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


        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(WellaTec));
            this.tickerBar = new Ticker();
            this.mainMenu1 = new System.Windows.Forms.MainMenu();
            this.mnuMenu = new System.Windows.Forms.MenuItem();
            this.mnuHomepage = new System.Windows.Forms.MenuItem();
            this.mnuPremium = new System.Windows.Forms.MenuItem();
            this.menuItem2 = new System.Windows.Forms.MenuItem();
            this.mnuSettings = new System.Windows.Forms.MenuItem();
            this.menuItem3 = new System.Windows.Forms.MenuItem();
            this.mnuExit = new System.Windows.Forms.MenuItem();
            this.timer1 = new System.Windows.Forms.Timer();
            this.imageList1 = new System.Windows.Forms.ImageList();
            this.toolBar1 = new System.Windows.Forms.ToolBar();
            this.btnUp = new System.Windows.Forms.ToolBarButton();
            this.btnDown = new System.Windows.Forms.ToolBarButton();
            this.btnPause = new System.Windows.Forms.ToolBarButton();
            this.btnRefresh = new System.Windows.Forms.ToolBarButton();
            this.btnHome = new System.Windows.Forms.ToolBarButton();
            this.imageList2 = new System.Windows.Forms.ImageList();
            this.SuspendLayout();
            // 
            // tickerBar
            // 
            this.tickerBar.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Bold);
            this.tickerBar.ForeColor = System.Drawing.Color.White;
            this.tickerBar.Gap = 30;
            this.tickerBar.Location = new System.Drawing.Point(0, 0);
            this.tickerBar.Name = "tickerBar";
            this.tickerBar.Size = new System.Drawing.Size(240, 36);
            this.tickerBar.TabIndex = 0;
            this.tickerBar.TabStop = false;
            // 
            // mainMenu1
            // 
            this.mainMenu1.MenuItems.Add(this.mnuMenu);
            // 
            // mnuMenu
            // 
            this.mnuMenu.MenuItems.Add(this.mnuHomepage);
            this.mnuMenu.MenuItems.Add(this.mnuPremium);
            this.mnuMenu.MenuItems.Add(this.menuItem2);
            this.mnuMenu.MenuItems.Add(this.mnuSettings);
            this.mnuMenu.MenuItems.Add(this.menuItem3);
            this.mnuMenu.MenuItems.Add(this.mnuExit);
            this.mnuMenu.Text = "Menu";
            // 
            // mnuHomepage
            // 
            this.mnuHomepage.Text = "Evromex.com";
            this.mnuHomepage.Click += new System.EventHandler(this.mnuHomepage_Click);
            // 
            // mnuPremium
            // 
            this.mnuPremium.Text = "Premium Services";
            this.mnuPremium.Click += new System.EventHandler(this.mnuPremium_Click);
            // 
            // menuItem2
            // 
            this.menuItem2.Text = "-";
            // 
            // mnuSettings
            // 
            this.mnuSettings.Text = "Settings";
            this.mnuSettings.Click += new System.EventHandler(this.mnuSettings_Click);
            // 
            // menuItem3
            // 
            this.menuItem3.Text = "-";
            // 
            // mnuExit
            // 
            this.mnuExit.Text = "Exit";
            this.mnuExit.Click += new System.EventHandler(this.mnuExit_Click);
            // 
            // timer1
            // 
            this.timer1.Interval = 1000;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // imageList1
            // 
            this.imageList1.Images.Clear();
            this.imageList1.Images.Add((System.Drawing.Icon)(resources.GetObject("resource")));
            this.imageList1.Images.Add((System.Drawing.Icon)(resources.GetObject("resource1")));
            this.imageList1.Images.Add((System.Drawing.Icon)(resources.GetObject("resource2")));
            this.imageList1.Images.Add((System.Drawing.Icon)(resources.GetObject("resource3")));
            this.imageList1.Images.Add((System.Drawing.Icon)(resources.GetObject("resource4")));
            this.imageList1.Images.Add((System.Drawing.Icon)(resources.GetObject("resource5")));
            // 
            // toolBar1
            // 
            this.toolBar1.Buttons.Add(this.btnUp);
            this.toolBar1.Buttons.Add(this.btnDown);
            this.toolBar1.Buttons.Add(this.btnPause);
            this.toolBar1.Buttons.Add(this.btnRefresh);
            this.toolBar1.Buttons.Add(this.btnHome);
            this.toolBar1.ImageList = this.imageList1;
            this.toolBar1.Name = "toolBar1";
            this.toolBar1.ButtonClick += new System.Windows.Forms.ToolBarButtonClickEventHandler(this.toolBar1_ButtonClick);
            // 
            // btnUp
            // 
            this.btnUp.ImageIndex = 0;
            this.btnUp.Tag = "Move Up";
            this.btnUp.ToolTipText = "Move Up";
            // 
            // btnDown
            // 
            this.btnDown.ImageIndex = 1;
            this.btnDown.Tag = "Move Down";
            this.btnDown.ToolTipText = "Move Down";
            // 
            // btnPause
            // 
            this.btnPause.ImageIndex = 2;
            this.btnPause.Tag = "Pause/Resume";
            this.btnPause.ToolTipText = "Pause";
            // 
            // btnRefresh
            // 
            this.btnRefresh.ImageIndex = 4;
            this.btnRefresh.Tag = "Refresh Feed Data";
            this.btnRefresh.ToolTipText = "Refresh Feeds";
            // 
            // btnHome
            // 
            this.btnHome.ImageIndex = 5;
            this.btnHome.Tag = "Home";
            this.btnHome.ToolTipText = "Home";
            // 
            // imageList2
            // 
            this.imageList2.ImageSize = new System.Drawing.Size(32, 32);
            this.imageList2.Images.Clear();
            this.imageList2.Images.Add((System.Drawing.Icon)(resources.GetObject("resource6")));
            this.imageList2.Images.Add((System.Drawing.Icon)(resources.GetObject("resource7")));
            this.imageList2.Images.Add((System.Drawing.Icon)(resources.GetObject("resource8")));
            this.imageList2.Images.Add((System.Drawing.Icon)(resources.GetObject("resource9")));
            this.imageList2.Images.Add((System.Drawing.Icon)(resources.GetObject("resource10")));
            this.imageList2.Images.Add((System.Drawing.Icon)(resources.GetObject("resource11")));
            // 
            // WellaTec
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(240, 40);
            this.ControlBox = false;
            this.Controls.Add(this.toolBar1);
            this.Controls.Add(this.tickerBar);
            this.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Bold);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Menu = this.mainMenu1;
            this.Name = "WellaTec";
            this.Deactivate += new System.EventHandler(this.WellaTec_Deactivate);
            this.Closed += new System.EventHandler(this.WellaTec_Closed);
            this.Activated += new System.EventHandler(this.WellaTec_Activated);
            this.Closing += new System.ComponentModel.CancelEventHandler(this.WellaTec_Closing);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.WellaTec_KeyDown);
            this.Load += new System.EventHandler(this.WellaTec_Load);
            this.ResumeLayout(false);

        }
        #endregion

        #endregion

        #region Pocket PC Code

        /// <summary>
        /// The registry calls here run before Load, so the process id is published even when the
        /// licence check then closes the form.
        /// </summary>
        public WellaTec()
        {
            InitializeComponent();
            this.Text = App.Name;

            // Get Device ID
            App.DeviceID = Utility.GetDeviceID();

            // Set the Ticker Registry Event Key to current process
            Registry.SetString(Registry.RootKey.LocalMachine, App.RegKey, "TickerEXE", Process.GetCurrentProcess().Id.ToString());

            // Check Application Status
            if (CheckAppStatus())
            {
                // Check updates
                CheckUpdates();
            }
            else
            {
                // Closing from the constructor ends startup; Main checks IsDisposed after
                // construction and only runs the form if it is still alive.
                this.Close();
            }
        }

        /// <summary>
        /// Returns true when a stored licence decrypts to a seven-character product id, or when the
        /// Activate dialog leaves App.Registered set; otherwise returns false.
        /// </summary>
        private Boolean CheckAppStatus()
        {
            // An empty value name reads the key's default value; GetString returns an empty string
            // when the key or value is missing or cannot be read.
            String sValue = Registry.GetString(Registry.RootKey.LocalMachine, App.EventKey, string.Empty);

            if (sValue != string.Empty)
            {
                // Only a result of exactly seven characters is accepted as a product id; anything
                // else counts as invalid.
                sValue = Utility.Decrypt(sValue, 0);
                if (sValue.Length == 7)
                {
                    // Set product id
                    App.ProdID = sValue;
                    // Set Registration Flag to true
                    App.Registered = true;
                }
                else
                {
                    // Clears the invalid stored value so that later starts do not try to decrypt
                    // it again.
                    Registry.SetString(Registry.RootKey.LocalMachine, App.EventKey, string.Empty, string.Empty);
                }
            }

            if (!App.Registered)
            {
                Activate act = new Activate();
                act.ShowDialog();
                act.Dispose();

                // The result depends only on what App.Registered holds once the Activate dialog
                // has closed.
                return App.Registered;
            }

            return true;
        }

        /// <summary>
        /// Ticker Timer
        /// Triggers the event on interval
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            // Disable the timer
            this.timer1.Enabled = false;

            // Every step shares one try, so an exception skips the rest of this tick; the finally
            // block still re-enables the timer so polling continues on the next tick.
            try
            {
                // Triggered event: Show the ticker window
                String sShowTicker = Registry.GetString(Registry.RootKey.LocalMachine, App.EventKey, "ShowTicker");
                // Missing values read as an empty string and so never match "true"; each flag is
                // acted on once and then reset to "false".
                if (sShowTicker == "true")
                {
                    this.Show();

                    // Set Show Ticker Registry Event Key to false
                    Registry.SetString(Registry.RootKey.LocalMachine, App.EventKey, "ShowTicker", "false");
                }

                // Set Ticker properties when Screen Size has changed
                if (ScreenWidth != Screen.PrimaryScreen.Bounds.Width || ScreenHeight != Screen.PrimaryScreen.Bounds.Height)
                {
                    // Repositions the form and stores the new screen size, so this branch runs
                    // once per change.
                    Ticker_Resize();
                    tickerBar.AdjustSize();
                }

                // If the database was missing at Load, the first load and both feed flags wait
                // here until a data source change connects.
                if (bDBConnected)
                {
                    // First load
                    if (bFirstLoad)
                    {
                        // Loads the news and ad links and starts scrolling, then calls
                        // App.RefreshEx; after that only the change flags cause reloads.
                        Ticker_Load();
                        App.RefreshEx();
                        bFirstLoad = false;
                    }

                    // Triggered event: Ticker Feed Changed
                    String sFeedChanged = Registry.GetString(Registry.RootKey.LocalMachine, App.EventKey, "TickerFeedChanged");
                    // A feed list change reloads news links only ("N").
                    if (sFeedChanged == "true")
                    {
                        Ticker_Reload("N");

                        // Set Ticker Feed Changed Registry Event Key to false
                        Registry.SetString(Registry.RootKey.LocalMachine, App.EventKey, "TickerFeedChanged", "false");
                    }

                    // Triggered event: Ticker Feed Data Changed
                    String sFeedDataChanged = Registry.GetString(Registry.RootKey.LocalMachine, App.EventKey, "TickerFeedDataChanged");
                    // A feed data change passes an empty option, which falls to the default case
                    // and reloads both news and ads.
                    if (sFeedDataChanged == "true")
                    {
                        Ticker_Reload(string.Empty);

                        // Set Ticker Feed Data Changed Registry Event Key to false
                        Registry.SetString(Registry.RootKey.LocalMachine, App.EventKey, "TickerFeedDataChanged", "false");
                    }
                }

                // Triggered event: Ticker Speed Changed
                String sSpeedChanged = Registry.GetString(Registry.RootKey.LocalMachine, App.EventKey, "TickerSpeedChanged");
                if (sSpeedChanged == "true")
                {
                    // Load new speed
                    try
                    {
                        // The new speed is read from App.RegKey, not from the event key; a missing
                        // or non-numeric value throws here.
                        App.Speed = int.Parse(Registry.GetString(Registry.RootKey.LocalMachine, App.RegKey, "Speed"));
                    }
                    catch
                    {
                        // On a parse failure the current in-memory speed is written back, so the
                        // registry again holds a valid number.
                        Registry.SetString(Registry.RootKey.LocalMachine, App.RegKey, "Speed", App.Speed.ToString());
                    }

                    tickerBar.SetSpeed(App.Speed);

                    // Set Ticker Speed Changed Registry Event Key to false
                    Registry.SetString(Registry.RootKey.LocalMachine, App.EventKey, "TickerSpeedChanged", "false");
                }

                // Triggered event: Ticker Refresh Changed
                String sRefreshChanged = Registry.GetString(Registry.RootKey.LocalMachine, App.EventKey, "TickerRefreshChanged");
                if (sRefreshChanged == "true")
                {
                    // Load RF Settings
                    App.GetSettings();

                    // Set Ticker Refresh Changed Registry Event Key to false
                    Registry.SetString(Registry.RootKey.LocalMachine, App.EventKey, "TickerRefreshChanged", "false");

                }

                // Triggered event: Ticker Data Source Changed
                String sDataSourceChanged = Registry.GetString(Registry.RootKey.LocalMachine, App.EventKey, "TickerDataSourceChanged");
                if (sDataSourceChanged == "true")
                {
                    // Counts this attempt before connecting; a success resets it to zero.
                    err++;

                    if (Database.Connect())
                    {
                        // New database file
                        bDBConnected = true;
                        err = 0;

                        Ticker_Reload("N");

                        // Set Data Source Changed flag to false
                        Registry.SetString(Registry.RootKey.LocalMachine, App.EventKey, "TickerDataSourceChanged", "false");
                    }
                    else
                    {
                        // Database not found
                        bDBConnected = false;
                        
                        // Gives up after three failing ticks by clearing the flag; e.g. failures
                        // on ticks one and two each sleep two seconds and retry, while the third
                        // failure resets the counter and stops retrying.
                        if (err >= 3)
                        {
                            err = 0;
                            // Set Data Source Changed flag to false
                            Registry.SetString(Registry.RootKey.LocalMachine, App.EventKey, "TickerDataSourceChanged", "false");
                        }
                        else
                        {
                            // Sleeps the current thread
                            Thread.Sleep(2000);
                        }
                    }
                }
            }
            catch { }
            finally
            {
                // Enable the timer
                this.timer1.Enabled = true;
            }

        }

        /// <summary>
        /// Sets up folders, registry paths, icons, position, settings and the database, and enables
        /// the polling timer as the last step so no tick runs before setup is done.
        /// </summary>
        private void WellaTec_Load(object sender, System.EventArgs e)
        {
            App.Path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            App.TempPath = App.Path + "\\temp";
            App.DataPath = App.Path + "\\data";

            if (!Directory.Exists(App.TempPath))
            {
                Directory.CreateDirectory(App.TempPath);
            }

            if (!Directory.Exists(App.DataPath))
            {
                Directory.CreateDirectory(App.DataPath);
            }

            // Trailing separators are added only after the directory checks, so later code can
            // append file names such as App.AdsFile directly.
            App.TempPath = App.TempPath + "\\";
            App.DataPath = App.DataPath + "\\";

            // Set the App Path to the Registry
            Registry.SetString(Registry.RootKey.LocalMachine, App.RegKey, "AppFolder", App.Path);

            // Set the Install Path to the Registry
            Registry.SetString(Registry.RootKey.LocalMachine, App.RegKey, "InstallDir", App.Path);

            // Write run.lnk to \windows\startup
            App.WriteFile(@"\Windows\StartUp\torsalio.lnk", @"30#" + "\"" + @"\Windows\TorsaLio\run.exe" + "\"");

            // Set Screen offset
            App.ScreenOffset = App.GetScreenOffset();
            // At a scale of 2.0 or more the toolbar switches to the 32×32 icon list, which holds
            // its icons in the same order as the small list.
            if (App.ScreenOffset >= 2.0f)
            {
                toolBar1.ImageList = imageList2;
            }
            else
            {
                toolBar1.ImageList = imageList1;
            }

            // Must run before the first timer tick so that ScreenWidth and ScreenHeight hold the
            // screen size the timer compares against.
            Ticker_Resize();

            // Load registry settings
            App.GetSettings();

            // Trigger an refresh of the exported feed channels data on launch
            if (App.RF_Startup) 
            {
                // Only sets the flag; this form never reads RefreshFeeds.
                Registry.SetString(Registry.RootKey.LocalMachine, App.EventKey, "RefreshFeeds", "true");
            }

            // Check if the database exists
            if (Database.Connect())
            {
                bDBConnected = true;
            }
            else
            {
                // Database not found
                bDBConnected = false;
                // Show an error message
                MessageBox.Show("Database not found. Please check your database settings.", App.Name);
            }

            // Enabled the timer
            this.timer1.Enabled = true;
        }

        /// <summary>
        /// Update repaints the form at once; the flag turns the wait cursor back on for reloads
        /// while this form is active.
        /// </summary>
        private void WellaTec_Activated(object sender, System.EventArgs e)
        {
            this.Update();
            // Set the Cursor to WaitCursor
            bWaitCursor = true;
        }

        private void WellaTec_Deactivate(object sender, System.EventArgs e)
        {
            // Set the cursor to default
            bWaitCursor = false;
        }

        /// <summary>
        /// The timer is disposed first so no tick runs during shutdown; the process whose id is
        /// stored under MainEXE is then asked to close its main window.
        /// </summary>
        private void WellaTec_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Kill the timer
            this.timer1.Dispose();
            
            string sValue = Registry.GetString(Registry.RootKey.LocalMachine, App.RegKey, "MainEXE");
            if (sValue != string.Empty) 
            {
                try
                {
                    Process p = Process.GetProcessById(Convert.ToInt32(sValue));
                    // CloseMainWindow only asks the window to close; Close then frees this Process
                    // object, not the other process.
                    if (!p.HasExited) p.CloseMainWindow();
                    p.Close();
                }
                catch
                {
                    // A lookup failure, such as an id that no longer exists or a value that is not
                    // a number, clears the stale id.
                    Registry.SetString(Registry.RootKey.LocalMachine, App.RegKey, "MainEXE", string.Empty);
                }
            }
        }

        /// <summary>
        /// Clears the process id that the constructor published, so the value does not point at
        /// this process after it exits.
        /// </summary>
        private void WellaTec_Closed(object sender, System.EventArgs e)
        {
            Registry.SetString(Registry.RootKey.LocalMachine, App.RegKey, "TickerEXE", string.Empty);
        }

        /// <summary>
        /// Any key press sends the desktop window to the foreground.
        /// </summary>
        private void WellaTec_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e) 
        {
            SetForegroundWindow(FindWindow("DesktopExplorerWindow", "Desktop"));
        }

        /// <summary>
        /// Stretches the form and ticker to the full screen width and places the form Offset(26)
        /// above the bottom edge; with a 320-pixel-high screen and Offset returning its argument,
        /// Height is 36 and Top is 320 − 36 − 26 = 258.
        /// </summary>
        private void Ticker_Resize()
        {
            // Resize the Ticker size

            ScreenWidth = Screen.PrimaryScreen.Bounds.Width;
            ScreenHeight = Screen.PrimaryScreen.Bounds.Height;

            this.Width = ScreenWidth;
            tickerBar.Width = this.Width;
            this.Height = App.Offset(36);
            this.Top = ScreenHeight - this.Height - App.Offset(26);
        }

        /// <summary>
        /// Full first load: sets the gap, assigns both link arrays, loads the ticker, applies the
        /// speed and starts scrolling, in that order.
        /// </summary>
        private void Ticker_Load()
        {
            // Set the Cursor to WaitCursor
            Cursor.Current = Cursors.WaitCursor;

            // Apply App Settings
            tickerBar.Gap = App.Offset(30);
            // Either link array can be null when there is no data or loading fails.
            tickerBar.NewsLinks = this.GetNewsLinks();
            tickerBar.AdLinks = this.GetAdsLinks();
            tickerBar.Load();
            tickerBar.SetSpeed(App.Speed);
            tickerBar.Scroll = true;

            // Set the Cursor to Default
            Cursor.Current = Cursors.Default;
        }

        /// <summary>
        /// Refresh the feed items on screen
        /// </summary>
        private void Ticker_Reload(string option)
        {
            // Shows the wait cursor only while the form is active; the cursor is reset to default
            // at the end in every case.
            if (bWaitCursor)
            {
                // Show the Wait Cursor
                Cursor.Current = Cursors.WaitCursor;
            }

            // Apply App Settings
            switch (option)
            {
                // "N" replaces only the news links and "A" only the ad links, leaving the other
                // array as it was before Reload.
                case "N":
                    tickerBar.NewsLinks = this.GetNewsLinks();
                    tickerBar.Reload();
                    break;
                case "A":
                    tickerBar.AdLinks = this.GetAdsLinks();
                    tickerBar.Reload();
                    break;
                // Any other option, including the empty string used by the data change flag,
                // rebuilds both arrays.
                default:
                    tickerBar.NewsLinks = this.GetNewsLinks();
                    tickerBar.AdLinks = this.GetAdsLinks();
                    tickerBar.Reload();
                    break;
            }

            // Set the Cursor to Default
            Cursor.Current = Cursors.Default;
        }

        /// <summary>
        /// Get all News Feed Links
        /// </summary>
        /// <returns>A Link[] array if there are news feed in the database otherwise returns a null value</returns>
        private Link[] GetNewsLinks()
        {
            // Selects each feed item whose channel belongs to a feed marked 'T', taking its id and
            // title.
            string query = "SELECT id, title FROM Feed_Data WHERE channel IN (SELECT id FROM Feeds WHERE ticker = 'T')";
            SqlCeConnection conn = new SqlCeConnection(Database.ConnString);
            SqlCeDataAdapter da = new SqlCeDataAdapter(query, conn);
            DataTable dt = new DataTable();
            
            try
            {
                da.Fill(dt);
                if (dt.Rows.Count > 0)
                {
                    Link[] links = new Link[dt.Rows.Count];
                    SizeF TextSize = new SizeF();
                    // Each link's rectangle sits at the origin and is sized to the decoded title
                    // measured in the form's font, so the ticker gets each item's width.
                    using(Graphics g = this.CreateGraphics())
                    {
                        for (int i = 0; i < dt.Rows.Count; i++)
                        {
                            DataRow dr = dt.Rows[i];
                            string feedTitle = App.XMLDecode(dr["title"].ToString());
                            TextSize = g.MeasureString(feedTitle, this.Font);
                            RectangleF rect = new RectangleF(0, 0, TextSize.Width, TextSize.Height);
                            links[i] = new Link(feedTitle,
                                dr["id"].ToString(), rect);

                            // Prevent window from freezing
                            Application.DoEvents();
                        }
                    }
                    return links;
                }
                else
                {
                    // Zero rows return null rather than an empty array, just as every error path
                    // does.
                    return null;
                }
            }
            catch (SqlCeException ex)
            {
                // Only these two native codes show a message; every other SQL CE error returns
                // null silently.
                if (ex.NativeError == 25046)
                {
                    // Database not found 
                    MessageBox.Show("Database not found. Please check your database settings.", App.Name);
                }
                else if (ex.NativeError == 25017)
                {
                    // Database is corrupted
                    MessageBox.Show("Database is corrupted. Please create a new database.", App.Name);
                }

                return null;
            }
            catch
            {
                return null;
            }
            finally
            {
                // Runs on every path, including the early returns, so the table, command, adapter
                // and connection are disposed on each call.
                dt.Dispose();
                if (da.SelectCommand != null) 
                {
                    da.SelectCommand.Dispose();
                }
                da.Dispose();
                conn.Dispose();
            }
        }

        /// <summary>
        /// Get all Ads Links (online)
        /// </summary>
        /// <returns>A Link[] array if there are ad items otherwise returns a null value</returns>
        private Link[] GetAdsLinks()
        {
            // Any exception, such as a node with no child or no id attribute, discards all ads and
            // returns null.
            try
            {
                Link[] links = null;
                // The ads file is read from the temp folder, whose path ends with a separator
                // after Load.
                System.Xml.XmlDocument xmlDocument = App.LoadXml(App.TempPath + App.AdsFile);
                if (xmlDocument != null)
                {
                    System.Xml.XmlNodeList nodeList = xmlDocument.DocumentElement.ChildNodes;
                    if (nodeList.Count > 0)
                    {
                        links = new Link[nodeList.Count];
                        SizeF TextSize = new SizeF();
                        using(Graphics g = this.CreateGraphics())
                        {
                            for (int i = 0; i < nodeList.Count; i++) 
                            {
                                // Each child of the root element is one ad: its first child's text
                                // is the title and its id attribute is the link id.
                                string adTitle = App.XMLDecode(nodeList[i].ChildNodes[0].InnerText);
                                TextSize = g.MeasureString(adTitle, this.Font);
                                RectangleF rect = new RectangleF(0, 0, TextSize.Width, TextSize.Height);
                                links[i] = new Link(adTitle,
                                    nodeList[i].Attributes["id"].Value, rect);
                            }
                        }
                    }
                }

                // Null when the file did not load or the root has no children.
                return links;
            }
            catch
            {
                return null;
            }
        }

        private void mnuHomepage_Click(object sender, System.EventArgs e)
        {
            App.OpenIE(App.WebUrl);
        }

        /// <summary>
        /// The form's title is cleared while the modal browser is open and restored after it
        /// closes, as the settings handler also does.
        /// </summary>
        private void mnuPremium_Click(object sender, System.EventArgs e)
        {
            this.Update();
            Browser brwPremium = new Browser("4", "P");
            this.Text = string.Empty;
            brwPremium.ShowDialog();
            this.Show();
            this.Text = App.Name;
            brwPremium.Dispose();
        }

        /// <summary>
        /// The settings form reports three change flags, which are copied out before it is disposed
        /// and then applied here.
        /// </summary>
        private void mnuSettings_Click(object sender, System.EventArgs e)
        {
            this.Update();
            // Show the Wait Cursor
            Cursor.Current = Cursors.WaitCursor;
            // Call the settings form
            Settings setForm = new Settings();
            // Set Cursor to default
            Cursor.Current = Cursors.Default;
            this.Text = string.Empty;
            setForm.ShowDialog();
            this.Show();
            this.Text = App.Name;

            // Assign flag values
            bool bSpeedChange = setForm.TickerSpeedChanged;
            bool bFeedChange = setForm.TickerFeedChanged;
            bool bDBChange = setForm.DataSourceChanged;

            // Release resources
            setForm.Dispose();

            // Triggered event: Ticker Speed has Changed - update scrolling speed
            if (bSpeedChange) tickerBar.SetSpeed(App.Speed);

            // Triggered event: Ticker Feed Changed - update URLs (news)
            if (bFeedChange) Ticker_Reload("N");

            // Triggered event: Ticker Data Source Changed - update data source, relink Data patch
            if (bDBChange)
            {
                bDBConnected = true;

                // Before the first load the timer's first-load path will read the new source, so a
                // reload is only needed afterwards.
                if (!bFirstLoad)
                {
                    Ticker_Reload("N");
                }

                // Sets flags for other processes to act on; this form does not read either one.
                Registry.SetString(Registry.RootKey.LocalMachine, App.EventKey, "RssDataSourceChanged", "true");
                Registry.SetString(Registry.RootKey.LocalMachine, App.EventKey, "SyncDataSourceChanged", "true");
            }
        }

        /// <summary>
        /// Close raises Closing and Closed, which stop the timer and clear the registry ids, before
        /// Dispose.
        /// </summary>
        private void mnuExit_Click(object sender, System.EventArgs e)
        {
            this.Close();
            this.Dispose();
        }

        /// <summary>
        /// Dispatches on ToolTipText rather than Tag; the pause button's text alternates between
        /// "Pause" and "Resume", so both labels lead to the same handler.
        /// </summary>
        private void toolBar1_ButtonClick(object sender, System.Windows.Forms.ToolBarButtonClickEventArgs e)
        {
            switch (e.Button.ToolTipText)
            {
                case "Move Up":
                    this.btnUp_Click();
                    break;
                case "Move Down":
                    this.btnDown_Click();
                    break;
                case "Pause":
                case "Resume":
                    this.btnPause_Click();
                    break;
                case "Refresh Feeds":
                    this.btnRefresh_Click();
                    break;
                case "Home":
                    this.btnHome_Click();
                    break;
            }
        }

        /// <summary>
        /// Moves the form up by Offset(20) and stops at Offset(26) from the top; with Offset
        /// returning its argument and Top at 40, x is 20, below 26, so Top becomes 26.
        /// </summary>
        private void btnUp_Click()
        {
            int x = this.Top - App.Offset(20);
            if (x < App.Offset(26))
            {
                this.Top = App.Offset(26);
            }
            else
            {
                this.Top = x;
            }
        }

        /// <summary>
        /// Moves the form down by Offset(20) and stops at y, the position Ticker_Resize uses, so
        /// the strip cannot go below its default place.
        /// </summary>
        private void btnDown_Click()
        {
            int x = this.Top + App.Offset(20);
            int y = ScreenHeight - App.Offset(36) - App.Offset(26);

            if (x >= y)
            {
                this.Top = y;
            }
            else
            {
                // Worked example with Offset returning its argument and ScreenHeight 320: y is
                // 258, so Top 230 gives x = 250, which is under 258 but above 238, and Top becomes
                // 238.
                if ((x > y - App.Offset(20)))
                {
                    this.Top = y - App.Offset(20);
                }
                else
                {
                    this.Top = x;
                }
            }
        }

        /// <summary>
        /// The tooltip text holds the pause state; it and the icon index (2 for pause, 3 for
        /// resume) change together with the ticker's Scroll property.
        /// </summary>
        private void btnPause_Click()
        {
            if (btnPause.ToolTipText == "Pause")
            {
                tickerBar.Scroll = false;
                btnPause.ImageIndex = 3;
                btnPause.ToolTipText = "Resume";
            }
            else
            {
                if (btnPause.ToolTipText == "Resume")
                {
                    tickerBar.Scroll = true;
                    btnPause.ImageIndex = 2;
                    btnPause.ToolTipText = "Pause";
                }
            }
        }

        private void btnRefresh_Click()
        {
            App.Refresh();
        }

        private void btnHome_Click()
        {
            App.Home();
        }

        /// <summary>
        /// Starts an asynchronous version check; the reply arrives in OnUpdateVersionComplete on
        /// another thread, and any exception while starting it is ignored.
        /// </summary>
        private void CheckUpdates()
        {
            // Get App version, if empty use the product version
            String sVer = Registry.GetString(Registry.RootKey.LocalMachine, App.RegKey, "Version");
            // A missing version is filled from the product version and stored, so later checks
            // send the same value.
            if (sVer == string.Empty)
            {
                sVer = App.ProdVersion;
                Registry.SetString(Registry.RootKey.LocalMachine, App.RegKey, "Version", sVer);
            }
            
            // Create a network credential
            objReg.Credentials = CredentialCache.DefaultCredentials;

            // The credentials are encrypted before being placed in the header, and each field uses
            // its own numeric key argument.
            AuthHeader ah = new AuthHeader();
            ah.UserName = Utility.Encrypt("SERVICE_USERNAME", 5);
            ah.Password = Utility.Encrypt("SERVICE_PASSWORD", 6);
            objReg.AuthHeaderValue = ah;

            try
            {
                // Call the web services
                AsyncCallback c = new AsyncCallback(this.OnUpdateVersionComplete);
                objReg.BeginUpdateVersion_Process(Utility.Encrypt(App.ProdName, 2), Utility.Encrypt(sVer, 2), c, null);
            }
            catch { }
        }

        /// <summary>
        /// Runs on the callback thread; the decrypted reply is passed to the UI thread through
        /// Invoke, and any error, including a failed call, is ignored.
        /// </summary>
        private void OnUpdateVersionComplete(IAsyncResult ar)
        {
            try
            {
                string sVer = Utility.Decrypt(objReg.EndUpdateVersion_Process(ar), 3);
                EventHandler e = new EventHandler(ShowMessage);
                // The version string goes in as the handler's sender; the second element stays
                // null and becomes the EventArgs.
                object[] o = new object[2];
                o[0] = sVer;
                this.Invoke(e, o);
            }
            catch { }
        }

        /// <summary>
        /// Runs on the UI thread; a non-empty version string means an update is available.
        /// </summary>
        private void ShowMessage(object sender, EventArgs e)
        {
            try
            {
                string sVer = sender.ToString();

                if (sVer != string.Empty)
                {
                    DialogResult dr = MessageBox.Show("New updates available. Do you want to install the updates now?", App.Name,
                                    MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);

                    if (dr == DialogResult.Yes)
                    {
                        // After starting the update the ticker closes, which also runs the Closing
                        // and Closed handlers.
                        App.CheckUpdates();
                        this.Close();
                    }
                }
            }
            catch { }
        }
        #endregion
    }
}
