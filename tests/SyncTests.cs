/*
 * Drives the sync form end to end against a Device that each test seeds with SQL rows and, in some
 * tests, registry values and files, alongside local feed and content servers that are disposed
 * with it. Tests start the form with Start, fire its private handlers through Private, and read
 * results from named private controls, database rows and registry values. A run is judged over
 * when btnCancel reads "Finish", which the tests expect after completion, failure and cancellation
 * alike. Each test closes the form inside its using block, before the servers and the device are
 * disposed.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

/// <summary>sync.exe: the RalvaNex form as sync.exe builds it.</summary>
public class SyncTests
{
    /// <summary>
    /// Show raises the form's Load, and the tests read the populated tree and button states right
    /// after Start, so a form that is only constructed would not be ready.
    /// </summary>
    private static RalvaNex.RalvaNex Start()
    {
        RalvaNex.RalvaNex form = new RalvaNex.RalvaNex();
        form.Show();
        return form;
    }

    /// <summary>
    /// Reads the status label by its field name; renaming lblStatus breaks every status assertion.
    /// </summary>
    private static string Status(RalvaNex.RalvaNex form)
    {
        return Private.Get<Label>(form, "lblStatus").Text;
    }

    /// <summary>
    /// Returns the whole progress log, whose entries the tests match as the feed title, a CRLF,
    /// then a "Status:" line.
    /// </summary>
    private static string Log(RalvaNex.RalvaNex form)
    {
        return Private.Get<TextBox>(form, "txtProgress").Text;
    }

    /// <summary>
    /// Clicks Refresh, then waits until btnCancel shows "Finish"; the failing tests use this helper
    /// too, so that caption also marks a run that ends in an error.
    /// </summary>
    private static void Refresh(RalvaNex.RalvaNex form)
    {
        Private.Click(form, "btnRefresh_Click");
        Device.Pump(() => Private.Get<Button>(form, "btnCancel").Text == "Finish");
    }

    [Fact]
    public void StartListsFoldersAndFeedsCheckedByRefresh()
    {
        // World has no refresh value and comes up checked, while Sport and Loose are stored with
        // 'F'; folder 0 keeps Loose out of News, so the tree has two top-level nodes: News with
        // World and Sport, then Loose.
        using (Device device = new Device(
            "INSERT INTO Folders (name) VALUES ('News')",
            "INSERT INTO Feeds (title, xmlUrl, folder) VALUES ('World', 'http://127.0.0.1:1/w', 1)",
            "INSERT INTO Feeds (title, xmlUrl, folder, refresh) VALUES ('Sport', 'http://127.0.0.1:1/s', 1, 'F')",
            "INSERT INTO Feeds (title, xmlUrl, folder, refresh) VALUES ('Loose', 'http://127.0.0.1:1/l', 0, 'F')"))
        {
            RalvaNex.RalvaNex form = Start();
            TreeView tree = Private.Get<TreeView>(form, "tvSelection");
            Assert.Equal(2, tree.Nodes.Count);
            Assert.Equal("News", tree.Nodes[0].Text);
            Assert.True(tree.Nodes[0].Checked);
            Assert.True(tree.Nodes[0].Nodes[0].Checked);
            Assert.False(tree.Nodes[0].Nodes[1].Checked);
            Assert.Equal("Loose", tree.Nodes[1].Text);
            Assert.False(tree.Nodes[1].Checked);
            Assert.True(Private.Get<Button>(form, "btnRefresh").Enabled);
            // The form registers this process id under SyncEXE on start and clears it to an empty
            // string on close, as the assertion after Close checks.
            Assert.Equal(Process(), device.Get("SyncEXE"));

            // With every node unchecked there is nothing to refresh, so the Refresh button is
            // disabled.
            Private.Click(form, "lnkDeselectAll_Click");
            Assert.False(Private.Get<Button>(form, "btnRefresh").Enabled);
            form.Close();
            Assert.Equal("", device.Get("SyncEXE"));
        }
    }

    /// <summary>
    /// Formats the process id as a decimal string to match the registry value.
    /// </summary>
    private static string Process()
    {
        return System.Diagnostics.Process.GetCurrentProcess().Id.ToString();
    }

    [Fact]
    public void RefreshStoresItemsOfEachFeedAndKeepsUnchangedOnes()
    {
        // Feeds get ids in insert order: World 1, Science 2, Tech 3, Gone 4, Page 5, Latin 6,
        // which the channel numbers in the queries below rely on.
        using (FeedServer feeds = new FeedServer())
        using (ContentServer content = new ContentServer())
        using (Device device = new Device(
            "INSERT INTO Feeds (title, xmlUrl) VALUES ('World', '" + feeds.AddFile("world.xml", "world.xml") + "')",
            "INSERT INTO Feeds (title, xmlUrl) VALUES ('Science', '" + feeds.AddFile("science.xml", "science.xml") + "')",
            "INSERT INTO Feeds (title, xmlUrl) VALUES ('Tech', '" + feeds.AddFile("tech.rdf", "tech.rdf") + "')",
            "INSERT INTO Feeds (title, xmlUrl) VALUES ('Gone', 'http://127.0.0.1:" + Device.ClosedPort() + "/gone.xml')",
            "INSERT INTO Feeds (title, xmlUrl) VALUES ('Page', '" + feeds.Add("page.html", "<html><body>no feed</body></html>") + "')",
            "INSERT INTO Feeds (title, xmlUrl) VALUES ('Latin', '" + feeds.AddBytes("latin.xml", System.Text.Encoding.GetEncoding("ISO-8859-1").GetBytes(
                "<?xml version=\"1.0\" encoding=\"ISO-8859-1\"?><rss><channel><title>L</title><item><title>Café crème</title></item></channel></rss>")) + "')"))
        {
            RalvaNex.RalvaNex form = Start();
            Refresh(form);

            // Gone and Page fail, yet the run still reports "Completed": a failing feed is logged
            // without failing the whole refresh.
            Assert.Equal("Completed", Status(form));
            Assert.StartsWith("Refresh completed", Log(form));
            Assert.Contains("World\r\nStatus: Updated", Log(form));
            Assert.Contains("Gone\r\nStatus: Cannot connect to http://127.0.0.1:", Log(form));
            Assert.Contains("Page\r\nStatus: Cannot connect to " + feeds.Root + "page.html", Log(form));
            // Item fields are stored as text: the enclosure length is kept in its formatted form,
            // and the RSS pubdate keeps its RFC 822 string.
            Assert.Equal("2.5MB", device.Scalar("SELECT enclosure_length FROM Feed_Data WHERE title = 'Summit opens in Geneva'"));
            Assert.Equal("Wire Service", device.Scalar("SELECT source FROM Feed_Data WHERE title = 'Markets close higher'"));
            Assert.Equal("Mon, 14 Dec 2026 08:00:00 GMT", device.Scalar("SELECT pubdate FROM Feed_Data WHERE title = 'Markets close higher'"));
            Assert.Equal("Summary:<br>A bright comet.<br><br>Visible after dusk all week.", device.Scalar("SELECT description FROM Feed_Data WHERE channel = 2"));
            Assert.Equal("2026-12-14T06:00:00Z", device.Scalar("SELECT pubdate FROM Feed_Data WHERE channel = 3"));
            // A feed in the encoding its declaration names.
            Assert.Equal("Café crème", device.Scalar("SELECT title FROM Feed_Data WHERE channel = 6"));
            Assert.Equal("true", device.Get("TickerFeedDataChanged", true));
            Assert.Equal("true", device.Get("RssFeedDataChanged", true));

            // The second run gets 304 for every feed: the items stay.
            Refresh(form);
            // Five rows remain after the second run, so a feed that returns no new content is
            // neither emptied nor duplicated, and Science is still logged as Updated.
            Assert.Equal(5L, device.Scalar("SELECT COUNT(*) FROM Feed_Data"));
            Assert.Contains("Science\r\nStatus: Updated", Log(form));
            form.Close();
        }
    }

    [Fact]
    public void RefreshSynchronizesConfigAndMergesSelectedCountries()
    {
        using (ContentServer content = new ContentServer())
        using (Device device = new Device())
        {
            // A country selected on the device stays selected in the new config.xml.
            Directory.CreateDirectory(Path.Combine(Device.Bin, "data"));
            File.WriteAllText(Path.Combine(Device.Bin, "data", "config.xml"),
                "<config><default/><country name=\"Germany\" selected=\"true\"><opml name=\"germany.opml\" update=\"0\">x</opml></country></config>");
            RalvaNex.RalvaNex form = Start();
            Refresh(form);

            // The downloaded config is logged as "config.example" and then fetches each listed
            // file into data, including images in a subfolder.
            Assert.Contains("config.example\r\nStatus: Synchronized", Log(form));
            string data = Path.Combine(Device.Bin, "data");
            Assert.Contains("selected=\"true\"", File.ReadAllText(Path.Combine(data, "config.xml")));
            foreach (string file in new[] { "default.opml", "default-ads.xml", "default-pics.xml", "germany.opml", "germany-ads.xml", "japan.opml", "images/banner1.bmp" })
            {
                Assert.True(File.Exists(Path.Combine(data, file)), file);
            }
            // Ads and pictures lists go to temp/ads.tmp and temp/pics.tmp, holding ids A1 and A2
            // and banner1.bmp respectively.
            string ads = File.ReadAllText(Path.Combine(Device.Bin, "temp", "ads.tmp"));
            Assert.Contains("id=\"A1\"", ads);
            Assert.Contains("id=\"A2\"", ads);
            Assert.Contains("banner1.bmp", File.ReadAllText(Path.Combine(Device.Bin, "temp", "pics.tmp")));
            form.Close();
        }
    }

    [Fact]
    public void RefreshWithoutContentServerCannotConnect()
    {
        // No ContentServer is started, so the run stops at the Internet check before any feed is
        // tried and no change flag is written.
        using (Device device = new Device("INSERT INTO Feeds (title, xmlUrl) VALUES ('World', 'http://127.0.0.1:1/w')"))
        {
            RalvaNex.RalvaNex form = Start();
            Refresh(form);
            Assert.Equal("Cannot connect to the Internet", Status(form));
            Assert.StartsWith("Refresh failed:\r\nCannot connect to the Internet", Log(form));
            Assert.Null(device.Get("RssFeedDataChanged", true));
            form.Close();
        }
    }

    [Fact]
    public void RefreshWithMissingDatabaseSaysItCannotBeFound()
    {
        using (ContentServer content = new ContentServer())
        using (Device device = new Device())
        {
            // DataSource points at a file that is not there, which ends the refresh with "Unable
            // to refresh" and "Database cannot be found."
            device.Set("DataSource", Path.Combine(device.Dir, "missing.sdf"));
            RalvaNex.RalvaNex form = Start();
            Refresh(form);
            Assert.Equal("Unable to refresh", Status(form));
            Assert.StartsWith("Refresh failed:\r\nDatabase cannot be found.", Log(form));
            form.Close();
        }
    }

    [Fact]
    public void CancelStopsTheRefresh()
    {
        using (FeedServer feeds = new FeedServer())
        using (ContentServer content = new ContentServer())
        using (Device device = new Device("INSERT INTO Feeds (title, xmlUrl) VALUES ('Slow', '" + feeds.AddFile("slow.xml", "world.xml") + "')"))
        {
            // slow.xml is registered again with a third argument, and the test relies on its
            // download still being in progress when Cancel is clicked.
            feeds.Add("slow.xml", "<rss/>", 5000);
            RalvaNex.RalvaNex form = Start();
            Private.Click(form, "btnRefresh_Click");
            // Waiting for the Downloading line makes sure Cancel lands while the feed is being
            // fetched, not before the run starts.
            Device.Pump(() => Log(form).Contains("Slow\r\nStatus: Downloading..."));
            Private.Click(form, "btnCancel_Click");

            Assert.Equal("Cancelled", Status(form));
            Assert.StartsWith("Refresh cancelled", Log(form));
            Assert.Equal("Finish", Private.Get<Button>(form, "btnCancel").Text);
            // A cancelled run stores no items.
            Assert.Equal(0L, device.Scalar("SELECT COUNT(*) FROM Feed_Data"));
            form.Close();
        }
    }

    [Fact]
    public void CheckingAFolderChecksItsFeedsAndIsSavedOnDeactivate()
    {
        // Everything starts unchecked except Loose, so each assertion below shows a change made
        // through the tree.
        using (Device device = new Device(
            "INSERT INTO Folders (name, refresh) VALUES ('News', 'F')",
            "INSERT INTO Feeds (title, xmlUrl, folder, refresh) VALUES ('World', 'http://127.0.0.1:1/w', 1, 'F')",
            "INSERT INTO Feeds (title, xmlUrl, folder, refresh) VALUES ('Sport', 'http://127.0.0.1:1/s', 1, 'F')",
            "INSERT INTO Feeds (title, xmlUrl, folder) VALUES ('Loose', 'http://127.0.0.1:1/l', 0)"))
        {
            RalvaNex.RalvaNex form = Start();
            TreeView tree = Private.Get<TreeView>(form, "tvSelection");
            // Checking a folder checks all its feeds.
            tree.Nodes[0].Checked = true;
            Assert.True(tree.Nodes[0].Nodes[0].Checked && tree.Nodes[0].Nodes[1].Checked);
            tree.Nodes[1].Checked = false;
            Private.Click(form, "RalvaNex_Deactivate");
            Assert.Equal("T", device.Scalar("SELECT refresh FROM Folders WHERE name = 'News'"));
            Assert.Equal(2L, device.Scalar("SELECT COUNT(*) FROM Feeds WHERE refresh = 'T' AND folder = 1"));
            Assert.Equal("F", device.Scalar("SELECT refresh FROM Feeds WHERE title = 'Loose'"));

            Private.Click(form, "lnkDeselectAll_Click");
            Private.Click(form, "lnkSelectAll_Click");
            // Unchecking one feed leaves its folder checked; only World turns 'F', and Select All
            // has set Loose back to 'T'.
            tree.Nodes[0].Nodes[0].Checked = false;
            Assert.True(tree.Nodes[0].Checked);
            Private.Click(form, "RalvaNex_Deactivate");
            Assert.Equal("F", device.Scalar("SELECT refresh FROM Feeds WHERE title = 'World'"));
            Assert.Equal("T", device.Scalar("SELECT refresh FROM Feeds WHERE title = 'Loose'"));
            form.Close();
        }
    }

    [Fact]
    public void TimerFollowsTheRegistryFlags()
    {
        using (ContentServer content = new ContentServer())
        using (Device device = new Device("INSERT INTO Feeds (title, xmlUrl) VALUES ('World', 'http://127.0.0.1:1/w')"))
        {
            RalvaNex.RalvaNex form = Start();
            TreeView tree = Private.Get<TreeView>(form, "tvSelection");

            // A feed is added behind the form's back; the tree only picks it up when timer1 sees
            // SyncFeedChanged.
            device.Sql("INSERT INTO Feeds (title, xmlUrl) VALUES ('Added', 'http://127.0.0.1:1/a')");
            device.Set("SyncFeedChanged", "true", true);
            // RF_Every "False" disables the periodic timer, and RF_Value sets its interval in
            // milliseconds, here 60000, one minute.
            device.Set("RF_Every", "False");
            device.Set("RF_Value", "60000");
            device.Set("SyncRefreshChanged", "true", true);
            Private.Click(form, "timer1_Tick");
            Assert.Equal(2, tree.Nodes.Count);
            // timer1 resets the flag to "false" after reloading, so the same change is not applied
            // twice.
            Assert.Equal("false", device.Get("SyncFeedChanged", true));
            Timer periodic = Private.Get<Timer>(form, "timerRefresh");
            Assert.False(periodic.Enabled);
            Assert.Equal(60000, periodic.Interval);

            // The periodic refresh runs only while ticker.exe has its process id registered.
            Private.Click(form, "timerRefresh_Tick");
            // Without a TickerEXE value the periodic tick starts no refresh, so bUpdating stays
            // false.
            Assert.False(Private.Get<bool>(form, "bUpdating"));
            device.Set("TickerEXE", "1");
            Private.Click(form, "timerRefresh_Tick");
            Device.Pump(() => Private.Get<Button>(form, "btnCancel").Text == "Finish");
            Assert.Equal("Completed", Status(form));

            // The RefreshFeeds flag makes timer1 start a refresh and reset the flag; bMsgBox is
            // then true, and the test waits for bUpdating to clear before closing.
            device.Set("RefreshFeeds", "true", true);
            Private.Click(form, "timer1_Tick");
            Assert.Equal("false", device.Get("RefreshFeeds", true));
            Assert.True(Private.Get<bool>(form, "bMsgBox"));
            Device.Pump(() => !Private.Get<bool>(form, "bUpdating"));
            form.Close();
        }
    }
}
