/*
 * Exercises the ticker program's classes directly: NewDevice seeds the database, points the static
 * App paths at the test bin folder, clears App.Registered and connects Database, so every test
 * starts from the same shared static state. Forms are then driven through their private handlers,
 * and results are read from registry values, database rows, files in the temp and data folders,
 * and the dialog texts the device records. NewDevice runs before any form is built. Links builds
 * ticker links from query rows in the same way as the running program, and Find picks tree nodes
 * by their text.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlServerCe;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using WellaTec;
using Xunit;

/// <summary>ticker.exe: its licence check, and behind it the classes ticker.exe builds.</summary>
public class TickerTests
{
    /// <summary>
    /// App paths end in a backslash because callers join file names by plain concatenation, as in
    /// App.TempPath + App.AdsFile.
    /// </summary>
    private static Device NewDevice(params string[] sql)
    {
        Device device = new Device(sql);
        App.Path = Device.Bin;
        App.TempPath = Path.Combine(Device.Bin, "temp") + "\\";
        App.DataPath = Path.Combine(Device.Bin, "data") + "\\";
        // Both folders are created up front because tests write ads and config files there before
        // any form does.
        Directory.CreateDirectory(App.TempPath);
        Directory.CreateDirectory(App.DataPath);
        App.Registered = false;
        // The connect is asserted here so that a later failure cannot come from a missing
        // database.
        Assert.True(Database.Connect());
        return device;
    }

    [Fact]
    public void StartWithoutLicenceShowsActivateAndEnds()
    {
        using (Device device = NewDevice())
        {
            // With no licence the constructor shows an "Activate Product" dialog and disposes the
            // form, but only after it has registered this process id under TickerEXE.
            WellaTec.WellaTec ticker = new WellaTec.WellaTec();
            Assert.True(ticker.IsDisposed);
            Assert.False(App.Registered);
            Assert.Contains("Activate Product", device.Dialogs[0]);
            Assert.Equal(System.Diagnostics.Process.GetCurrentProcess().Id.ToString(), device.Get("TickerEXE"));
        }
    }

    [Fact]
    public void ActivationFailsWithThePlaceholderKeys()
    {
        using (Device device = NewDevice())
        using (Activate activate = new Activate())
        {
            activate.Show();
            // This key is rejected: the status reads "Activation failed." and App.Registered stays
            // false.
            Private.Get<TextBox>(activate, "txtKey").Text = "ABC1234";
            Private.Click(activate, "mnuActivate_Click");
            Assert.StartsWith("Activation failed.", Private.Get<Label>(activate, "lblStatus").Text);
            Assert.False(App.Registered);
            Assert.Null(device.Get("", true));
        }
    }

    [Fact]
    public void TickerScrollsNewsAndAdsAndATapOpensTheLink()
    {
        // Only Shown has ticker 'T', so the subquery in Links picks only the channel 1 item, and
        // its stored &amp; decodes to "Ticker & news".
        using (Device device = NewDevice(
            "INSERT INTO Feeds (title, xmlUrl, ticker) VALUES ('Shown', 'http://127.0.0.1:1/s', 'T')",
            "INSERT INTO Feeds (title, xmlUrl, ticker) VALUES ('Hidden', 'http://127.0.0.1:1/h', 'F')",
            "INSERT INTO Feed_Data (channel, title) VALUES (1, 'Ticker &amp; news')",
            "INSERT INTO Feed_Data (channel, title) VALUES (2, 'Not on the ticker')"))
        using (Form form = new Form())
        {
            // The ads file has to exist in temp before a tap on the ad link, which looks up the
            // link's id L1.
            File.WriteAllText(App.TempPath + App.AdsFile, "<root><item id=\"L1\"><title>Visit</title><link>http://www.newsticker.example/</link><description>d</description></item></root>");
            Ticker ticker = new Ticker();
            ticker.Size = new Size(240, 36);
            form.Controls.Add(ticker);
            form.Show();
            // The links as WellaTec.GetNewsLinks and GetAdsLinks build them.
            ticker.NewsLinks = Links(form, "SELECT id, title FROM Feed_Data WHERE channel IN (SELECT id FROM Feeds WHERE ticker = 'T')");
            ticker.AdLinks = new[] { new Link("Visit", "L1", new RectangleF(0, 0, 40, 14)) };
            Assert.Single(ticker.NewsLinks);
            Assert.Equal("Ticker & news", ticker.NewsLinks[0].Text);

            ticker.Load();
            ticker.SetSpeed(5);
            ticker.Scroll = true;
            WellaTec.Image img2 = Private.Get<WellaTec.Image>(ticker, "img2");
            // Waits until img2 has scrolled at least 90 pixels, from 240 to under 150, so the
            // links sit inside the visible strip.
            Device.Pump(() => img2.Left < 150);

            // A tap on the ad link hands its id to App.Response, which opens iexplore for L ids.
            ticker.Scroll = false;
            Link ad = (Link)Private.Get<ArrayList>(ticker, "aImgLinks2")[0];
            // Taps the centre of the link: for example, with img2.Left at 140 and the 40 by 14 ad
            // rectangle at the origin, x = 140 + 20 = 160 and y = 7.
            int x = img2.Left + (int)(ad.Rectangle.Left + ad.Rectangle.Width / 2);
            int y = (int)(ad.Rectangle.Top + ad.Rectangle.Height / 2);
            Private.Call(ticker, "Ticker_MouseDown", ticker, new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
            Assert.Equal("http://www.newsticker.example/", device.Browsed());
            // A tap on a news link opens Browser with the item (type N).
            Link news = (Link)Private.Get<ArrayList>(ticker, "nImgLinks2")[0];
            x = img2.Left + (int)(news.Rectangle.Left + news.Rectangle.Width / 2);
            y = (int)(news.Rectangle.Top + news.Rectangle.Height / 2);
            Private.Call(ticker, "Ticker_MouseDown", ticker, new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
            // The title is stored XML-encoded and is encoded again when written to the page, so
            // "&amp;" appears as "&amp;amp;".
            Assert.Contains("Ticker &amp;amp; news", File.ReadAllText(App.TempPath + App.HtmlFile));
            Assert.Single(device.Dialogs);

            ticker.Reload();
            Assert.Equal(240, img2.Left);

            // No news and no ads: both sequences are empty, and the ticker still loads.
            ticker.NewsLinks = new Link[0];
            ticker.AdLinks = new Link[0];
            ticker.Load();
            ticker.Reload();
        }
    }

    /// <summary>
    /// Fill opens and closes the connection by itself; each title is XML-decoded, measured in the
    /// form's font, and given a rectangle at the origin the size of the text.
    /// </summary>
    private static Link[] Links(Form form, string sql)
    {
        DataTable dt = new DataTable();
        new SqlCeDataAdapter(sql, new SqlCeConnection(Database.ConnString)).Fill(dt);
        Link[] links = new Link[dt.Rows.Count];
        using (Graphics g = form.CreateGraphics())
        {
            for (int i = 0; i < links.Length; i++)
            {
                string title = App.XMLDecode(dt.Rows[i]["title"].ToString());
                SizeF size = g.MeasureString(title, form.Font);
                links[i] = new Link(title, dt.Rows[i]["id"].ToString(), new RectangleF(0, 0, size.Width, size.Height));
            }
        }
        return links;
    }

    [Fact]
    public void SettingsSavesEachTabOnOkAndNothingOnCancel()
    {
        using (Device device = NewDevice(
            "INSERT INTO Folders (name) VALUES ('News')",
            "INSERT INTO Feeds (title, xmlUrl, folder) VALUES ('World', 'http://127.0.0.1:1/w', 1)",
            "INSERT INTO Feeds (title, xmlUrl, folder) VALUES ('Sport', 'http://127.0.0.1:1/s', 1)",
            "INSERT INTO Countries (name, selected) VALUES ('Côte d''Ivoire', 'F')"))
        {
            // The apostrophe is doubled in SQL but not in the XML, so the same country has to
            // match in both stores.
            File.WriteAllText(App.DataPath + App.ConfigFile, "<config><default/><country name=\"Côte d'Ivoire\" selected=\"false\"/><country name=\"Japan\" selected=\"false\"/></config>");
            // App values are set first so both forms start from known values; the cancelled form
            // must write nothing, so Speed stays unset.
            App.Speed = 4;
            App.RF_Text = "3 Hours";
            App.RF_Value = 10800000;

            Settings cancelled = new Settings();
            cancelled.Show();
            Private.Get<ComboBox>(cancelled, "cboSpeed").SelectedIndex = 0;
            Private.Click(cancelled, "mnuCancel_Click");
            cancelled.Close();
            Assert.Null(device.Get("Speed"));

            Settings settings = new Settings();
            settings.Show();
            // Speed is stored as the index plus one: index 1 becomes "2".
            Private.Get<ComboBox>(settings, "cboSpeed").SelectedIndex = 1;
            TreeView tree = Private.Get<TreeView>(settings, "tvTicker");
            // Unchecking the folder unchecks its feeds, so on OK the folder and both feeds are
            // stored with ticker 'F'.
            tree.Nodes[0].Checked = false;
            Assert.False(tree.Nodes[0].Nodes[0].Checked);
            // Index 1 with 15 is saved as "15 Minutes" and 15 × 60 × 1000 = 900000 milliseconds.
            Private.Get<ComboBox>(settings, "cboInterval").SelectedIndex = 1;
            Private.Get<NumericUpDown>(settings, "nudInterval").Value = 15;
            Private.Get<CheckBox>(settings, "chkEvery").Checked = false;
            // Items 0 and 2 are Côte d'Ivoire and Japan; OK marks both as 'T' in Countries and as
            // selected in config.xml, then sets RefreshFeeds.
            Private.Get<ListView>(settings, "lvCountry").Items[0].Checked = true;
            Private.Get<ListView>(settings, "lvCountry").Items[2].Checked = true;
            Private.Click(settings, "mnuOK_Click");
            settings.Close();

            Assert.Equal("2", device.Get("Speed"));
            Assert.Equal("true", device.Get("RssSpeedChanged", true));
            Assert.True(settings.TickerSpeedChanged && settings.TickerFeedChanged);
            Assert.Equal("F", device.Scalar("SELECT ticker FROM Folders WHERE name = 'News'"));
            Assert.Equal(2L, device.Scalar("SELECT COUNT(*) FROM Feeds WHERE ticker = 'F'"));
            Assert.Equal("15 Minutes", device.Get("RF_Text"));
            Assert.Equal("900000", device.Get("RF_Value"));
            Assert.Equal("False", device.Get("RF_Every"));
            Assert.Equal("true", device.Get("SyncRefreshChanged", true));
            Assert.Equal("T", device.Scalar("SELECT selected FROM Countries WHERE name = 'Japan'"));
            Assert.Equal("T", device.Scalar("SELECT selected FROM Countries WHERE name = 'Côte d''Ivoire'"));
            Assert.Contains("<country name=\"Côte d'Ivoire\" selected=\"true\"", File.ReadAllText(App.DataPath + App.ConfigFile));
            Assert.Contains("<country name=\"Japan\" selected=\"true\"", File.ReadAllText(App.DataPath + App.ConfigFile));
            Assert.Equal("true", device.Get("RefreshFeeds", true));
        }
    }

    [Fact]
    public void SettingsDatabaseTabCreatesAndAttachesADatabase()
    {
        using (Device device = NewDevice())
        using (Settings settings = new Settings())
        {
            settings.Show();
            // Create mode joins the location and the name with a backslash, records the result as
            // DataSource, and creates the file.
            Private.Get<RadioButton>(settings, "rbCreateDB").Checked = true;
            Private.Get<TextBox>(settings, "txtDBLocation").Text = device.Dir;
            Private.Get<TextBox>(settings, "txtDBName").Text = "new.sdf";
            Private.Click(settings, "btnApply_Click");
            string created = device.Dir + "\\new.sdf";
            Assert.Equal(created, device.Get("DataSource"));
            Assert.True(File.Exists(Path.Combine(device.Dir, "new.sdf")));
            Assert.True(settings.DataSourceChanged);

            // Attach mode takes a full file path in the location box and reports success in a
            // dialog, the last one recorded.
            Private.Get<RadioButton>(settings, "rbAttachDB").Checked = true;
            Private.Get<TextBox>(settings, "txtDBLocation").Text = device.Database;
            Private.Click(settings, "btnApply_Click");
            Assert.Equal(device.Database, device.Get("DataSource"));
            Assert.Contains("The selected database has been attached successfully.", device.Dialogs[device.Dialogs.Count - 1]);
        }
    }

    [Fact]
    public void BrowserWritesTheItemAndTheAdAndStopsAtVendorPages()
    {
        using (Device device = NewDevice(
            "INSERT INTO Feeds (title, xmlUrl) VALUES ('World', 'http://127.0.0.1:1/w')",
            "INSERT INTO Feed_Data (channel, title, link, description, pubdate, enclosure_url) VALUES (1, 'Summit', 'http://127.0.0.1:1/1', '<b>Leaders</b> meet<script>alert(1)</script>', 'Mon, 14 Dec 2026', 'http://127.0.0.1:1/summit.mp3')"))
        {
            string html = App.TempPath + App.HtmlFile;
            // Type N reads Feed_Data row 1 and writes a page with the linked title, the feed name,
            // the date and the enclosure's file name taken from its URL.
            using (Browser item = new Browser("1", "N"))
            {
                string page = File.ReadAllText(html);
                Assert.Contains("href=\"http://127.0.0.1:1/1\">Summit</a>", page);
                Assert.Contains(">World</font>", page);
                Assert.Contains("Mon, 14 Dec 2026", page);
                Assert.Contains(">summit.mp3</a>", page);
                // The feed's markup is kept, its script is not.
                Assert.Contains("<b>Leaders</b> meet</font>", page);
            }

            // The ad description is entity-encoded in the XML and stays encoded in the page; the
            // ad's link is shown as "Tap here for more information".
            File.WriteAllText(App.TempPath + App.AdsFile, "<root><item id=\"A1\"><title>Offer</title><link>http://www.newsticker.example/o</link><description>&lt;i&gt;Cheap&lt;/i&gt;</description></item></root>");
            using (Browser ad = new Browser("A1", "A"))
            {
                string page = File.ReadAllText(html);
                Assert.Contains("&lt;i&gt;Cheap&lt;/i&gt;", page);
                Assert.Contains("href=\"http://www.newsticker.example/o\">Tap here for more information</a>", page);
            }

            // Type P returns OK from ShowDialog without recording any dialog.
            using (Browser vendor = new Browser("4", "P"))
            {
                Assert.Equal(DialogResult.OK, vendor.ShowDialog());
                Assert.Empty(device.Dialogs);
            }
        }
    }

    [Fact]
    public void FileSysDialogListsFoldersAndMatchingFiles()
    {
        using (Device device = NewDevice())
        {
            string dir = Path.Combine("/tmp", "torsalio-files-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "feeds.opml"), "<opml />");
            File.WriteAllText(Path.Combine(dir, "notes.txt"), "");
            try
            {
                // Only files matching *.opml are listed, so the folder holds feeds.opml and not
                // notes.txt.
                FileSysDialog dialog = new FileSysDialog(new[] { "*.opml" });
                dialog.Show();
                TreeView tree = Private.Get<TreeView>(dialog, "treeView1");
                TreeNode tmp = Find(tree.Nodes, "tmp");
                tmp.Expand();
                TreeNode folder = Find(tmp.Nodes, Path.GetFileName(dir));
                Assert.Single(folder.Nodes);

                // OK on a folder shows "Please select a file." and leaves the form undisposed
                // after Close; OK on a file sets SelectedFile to its full path.
                tree.SelectedNode = folder;
                Private.Click(dialog, "mnuOK_Click");
                dialog.Close();
                Assert.False(dialog.IsDisposed);
                Assert.Contains("Please select a file.", device.Dialogs[0]);

                tree.SelectedNode = folder.Nodes[0];
                Private.Click(dialog, "mnuOK_Click");
                dialog.Close();
                Assert.Equal(Path.Combine(dir, "feeds.opml"), dialog.SelectedFile);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }

    /// <summary>
    /// Throws with the missing text, so a failing test names the node it could not find.
    /// </summary>
    private static TreeNode Find(TreeNodeCollection nodes, string text)
    {
        foreach (TreeNode node in nodes) if (node.Text == text) return node;
        throw new Exception(text + " not listed");
    }

    [Fact]
    public void DatabaseConnectCreatesTheDefaultDatabaseAndRemembersAttached()
    {
        using (Device device = NewDevice())
        {
            // Deleting the DataSource value makes Connect create the default database and record
            // its path in backslash form.
            File.Delete(Path.Combine(device.Dir, "registry", Device.RegKey, "DataSource"));
            try
            {
                Assert.True(Database.Connect());
                Assert.Equal(@"\Program Files\TorsaLio\torsalio.sdf", device.Get("DataSource"));
                Assert.True(File.Exists("/Program Files/TorsaLio/torsalio.sdf"));
            }
            finally
            {
                // The default database is created outside the device folder, so it is removed in
                // finally even when an assertion fails.
                Directory.Delete("/Program Files/TorsaLio", true);
            }

            // A registered file that is gone is made again from temp.dat.
            string gone = Path.Combine(device.Dir, "gone.sdf");
            device.Set("DataSource", gone);
            Assert.True(Database.Connect());
            Assert.True(File.Exists(gone));

            // A registered file that exists but does not open is kept as it is.
            string broken = Path.Combine(device.Dir, "broken.sdf");
            // A file that exists but does not open makes Connect return false and is left byte for
            // byte as it was.
            File.WriteAllText(broken, "not a database");
            device.Set("DataSource", broken);
            Assert.False(Database.Connect());
            Assert.Equal("not a database", File.ReadAllText(broken));

            // Attach returns false for a missing file; for the device's own database it returns
            // true and records it as DataSource.
            Assert.False(Database.Attach(Path.Combine(device.Dir, "none.sdf")));
            Assert.True(Database.Attach(device.Database));
            Assert.Equal(device.Database, device.Get("DataSource"));
        }
    }
}
