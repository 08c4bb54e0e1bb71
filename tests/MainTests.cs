extern alias main;

using System;
using System.Data.SqlServerCe;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using Xunit;
using App = main::TorsaLio.App;
using Database = main::WellaTec.Database;
using Registry = main::TorsaLio.Registry;
using Subscriptions = main::TorsaLio.Subscriptions;

/// <summary>main.exe: its licence check, and behind it the classes main.exe builds.</summary>
public class MainTests
{
    /// <summary>
    /// The Device constructor deletes bin's data and temp folders, so they are created again only
    /// after it. The paths end in a backslash because the program appends file names straight onto
    /// them, as in App.DataPath + App.ConfigFile below. If Database.Connect fails, the test fails
    /// here, before any form is built.
    /// </summary>
    private static Device NewDevice(params string[] sql)
    {
        Device device = new Device(sql);
        App.Path = Device.Bin;
        App.TempPath = Path.Combine(Device.Bin, "temp") + "\\";
        App.DataPath = Path.Combine(Device.Bin, "data") + "\\";
        Directory.CreateDirectory(App.TempPath);
        Directory.CreateDirectory(App.DataPath);
        Assert.True(Database.Connect());
        return device;
    }

    private static string Log(Subscriptions subs)
    {
        // Reads the progress box's text as it stands; its entries are joined with "\r\n", which is
        // the form the assertions compare against.
        return Private.Get<TextBox>(subs, "txtProgress").Text;
    }

    /// <summary>Chooses the folder page's folder and waits for the adding to end.</summary>
    private static void AddTo(Subscriptions subs, string newFolder, int existing = 0)
    {
        // A name in newFolder types a new folder. With null, the existing folder at combo index
        // existing is picked instead.
        if (newFolder != null)
        {
            Private.Get<RadioButton>(subs, "rbNew").Checked = true;
            Private.Get<TextBox>(subs, "txtNew").Text = newFolder;
        }
        else
        {
            Private.Get<ComboBox>(subs, "cboExisting").SelectedIndex = existing;
        }
        // Private.Click passes a null sender and EventArgs.Empty, and the handler runs at once on
        // this thread.
        Private.Click(subs, "btnFolderNext_Click");
        // The adding runs while the message loop is pumped. It counts as over once the Cancel
        // button reads "Continue", and Pump throws after 20 seconds if it never does.
        Device.Pump(() => Private.Get<Button>(subs, "btnCancel").Text == "Continue");
    }

    /// <summary>Goes from the first page to the feeds of the OPML file <paramref name="file"/>.</summary>
    private static void ImportFile(Subscriptions subs, string file)
    {
        // rbLocal makes txtOPML a file path. The URL case sets rbWeb instead, as in
        // ImportOpmlFromAFileOrAUrl.
        Private.Get<RadioButton>(subs, "rbImport").Checked = true;
        Private.Get<RadioButton>(subs, "rbLocal").Checked = true;
        Private.Click(subs, "btnNext_Click");
        Private.Get<TextBox>(subs, "txtOPML").Text = file;
        Private.Click(subs, "btnOPMLNext_Click");
    }

    [Fact]
    public void StartWithoutLicenceCloses()
    {
        using (Device device = NewDevice())
        {
            // No licence value is stored, so the constructor disposes the window itself. No
            // "MainEXE" value is written either, so Device.Get finds no file and returns null.
            main::TorsaLio.Main window = new main::TorsaLio.Main();
            Assert.True(window.IsDisposed);
            Assert.Null(device.Get("MainEXE"));
        }
    }

    [Fact]
    public void AddFeedsFromTheRecommendedList()
    {
        // News gets folder id 1. Japan is marked selected both in the Countries table and in the
        // config, and Stored is already a feed when the list is built.
        using (FeedServer feeds = new FeedServer())
        using (Device device = NewDevice(
            "INSERT INTO Folders (name) VALUES ('News')",
            "UPDATE Countries SET selected = 'T' WHERE name = 'Japan'",
            "INSERT INTO Feeds (title, xmlUrl) VALUES ('Stored', '" + feeds.Root + "stored.xml')"))
        {
            // The default list and one opml per country are described here. Germany is unselected,
            // so g.opml and its Berlin feed must not appear in the list.
            File.WriteAllText(App.DataPath + App.ConfigFile,
                "<config><default><opml name=\"d.opml\" update=\"1\">x</opml></default>" +
                "<country name=\"Germany\" selected=\"false\"><opml name=\"g.opml\" update=\"1\">x</opml></country>" +
                "<country name=\"Japan\" selected=\"true\"><opml name=\"j.opml\" update=\"1\">x</opml></country></config>");
            // AddFile rewrites the sample's host to this server's port. tokyo.xml is never added,
            // so the server answers that path with 404.
            File.WriteAllText(App.DataPath + "d.opml", Opml("World", feeds.AddFile("world.xml", "world.xml")));
            File.WriteAllText(App.DataPath + "g.opml", Opml("Berlin", feeds.Root + "berlin.xml"));
            File.WriteAllText(App.DataPath + "j.opml", Opml("Tokyo", feeds.Root + "tokyo.xml").Replace("</body>",
                "<outline title=\"Stored\" xmlUrl=\"" + feeds.Root + "stored.xml\" /></body>"));

            Subscriptions subs = new Subscriptions();
            subs.Show();
            Private.Get<RadioButton>(subs, "rbSelect").Checked = true;
            Private.Click(subs, "btnNext_Click");
            ListView list = Private.Get<ListView>(subs, "lvFeeds");
            // Only World (default list) and Tokyo (Japan) remain. Berlin's country is unselected,
            // and Stored is left out because its xmlUrl is already in Feeds.
            Assert.Equal(new[] { "World", "Tokyo" }, new[] { list.Items[0].Text, list.Items[1].Text });
            Assert.Equal(2, list.Items.Count);

            Private.Click(subs, "lnkSelectAll_Click");
            Private.Click(subs, "btnFeedsNext_Click");
            // Index 1 is expected to be News, and the check on the World row's folder below shows
            // its id is 1.
            AddTo(subs, null, 1);

            Assert.Equal("Completed", Private.Get<Label>(subs, "lblStatus").Text);
            Assert.Contains("World\r\nStatus: Added", Log(subs));
            // The 404 for tokyo.xml is reported as a connection failure, while World's add still
            // succeeds.
            Assert.Contains("Tokyo\r\nStatus: Cannot connect to " + feeds.Root + "tokyo.xml", Log(subs));
            Assert.Equal(1L, device.Scalar("SELECT folder FROM Feeds WHERE title = 'World'"));
            Assert.Equal(2L, device.Scalar("SELECT COUNT(*) FROM Feed_Data"));
            subs.Close();
            // Once at least one feed has been added, closing gives DialogResult.Yes;
            // CancelStopsAdding shows the other case.
            Assert.Equal(DialogResult.Yes, subs.DialogResult);
        }
    }

    private static string Opml(string title, string url)
    {
        // Builds an OPML document with one outline. title and url go in unescaped, so callers pass
        // plain text without quotes or angle brackets.
        return "<?xml version=\"1.0\"?><opml version=\"1.0\"><body><outline text=\"" + title + "\" title=\"" + title + "\" xmlUrl=\"" + url + "\" /></body></opml>";
    }

    [Fact]
    public void AddFeedByUrl()
    {
        using (FeedServer feeds = new FeedServer())
        using (Device device = NewDevice())
        {
            // science.xml is added twice under the same path, and the second call only overwrites
            // the document. Both URLs are equal, so the third pass hits a feed that is already
            // stored.
            string[] urls = { feeds.AddFile("tech.rdf", "tech.rdf"), feeds.AddFile("science.xml", "science.xml"), feeds.AddFile("science.xml", "science.xml") };
            // The second "Tech" reuses the folder of that name; the checks below expect one Tech
            // folder holding two feeds. null picks existing folder index 0 for the duplicate.
            string[] folders = { "Tech", "Tech", null };
            string[] status = { "Added", "Added", "The feed already exists" };
            Subscriptions subs = new Subscriptions();
            subs.Show();
            for (int i = 0; i < urls.Length; i++)
            {
                Private.Get<RadioButton>(subs, "rbAdd").Checked = true;
                Private.Click(subs, "btnNext_Click");
                Private.Get<TextBox>(subs, "txtUrl").Text = urls[i];
                Private.Click(subs, "btnUrlNext_Click");
                AddTo(subs, folders[i]);
                Assert.Equal(urls[i] + "\r\nStatus: " + status[i], Log(subs));
                // The button reads "Continue" here. Clicking it lets the next pass start again
                // from the first page's choices.
                Private.Click(subs, "btnCancel_Click");
            }
            Assert.Equal("en", device.Scalar("SELECT lang FROM Feeds WHERE title = 'Tech RDF'"));
            Assert.Equal(feeds.Root + "science", device.Scalar("SELECT htmlUrl FROM Feeds WHERE title = 'Science Atom'"));
            Assert.Equal(1L, device.Scalar("SELECT COUNT(*) FROM Folders WHERE name = 'Tech'"));
            Assert.Equal(2L, device.Scalar("SELECT COUNT(*) FROM Feeds f, Folders d WHERE f.folder = d.id AND d.name = 'Tech'"));
            Assert.Equal(2L, device.Scalar("SELECT COUNT(*) FROM Feed_Data"));

            Private.Get<RadioButton>(subs, "rbAdd").Checked = true;
            Private.Click(subs, "btnNext_Click");
            Private.Get<TextBox>(subs, "txtUrl").Text = feeds.Add("page.html", "<html><body>no feed</body></html>");
            Private.Click(subs, "btnUrlNext_Click");
            // The message box runs its own message loop, in which Device's timer records its text
            // and closes it. That is how Click returns and Dialogs[0] holds the message.
            Assert.Contains("Invalid RSS/Atom feed.", device.Dialogs[0]);
        }
    }

    [Fact]
    public void ImportOpmlFromAFileOrAUrl()
    {
        using (FeedServer feeds = new FeedServer())
        using (Device device = NewDevice())
        {
            string file = Path.Combine(device.Dir, "list.opml");
            // The OPML file lives in the Device's own folder, so it is removed with the test.
            File.WriteAllText(file, Opml("World", feeds.AddFile("world.xml", "world.xml")));
            Subscriptions subs = new Subscriptions();
            subs.Show();
            ImportFile(subs, file);
            ListView list = Private.Get<ListView>(subs, "lvFeeds");
            Assert.Equal("World", list.Items[0].Text);
            list.Items[0].Checked = true;
            Private.Click(subs, "btnFeedsNext_Click");
            AddTo(subs, "Imported");
            Assert.Contains("World\r\nStatus: Added", Log(subs));
            Private.Click(subs, "btnCancel_Click");

            // An OPML with an empty body has no outlines, so the import is refused with a dialog.
            File.WriteAllText(file, "<opml><body/></opml>");
            ImportFile(subs, file);
            Assert.Contains("Invalid OPML subscription list.", device.Dialogs[0]);

            // From a URL the list leaves out feeds already stored.
            Private.Get<RadioButton>(subs, "rbWeb").Checked = true;
            // This list holds World, which is now stored, and Science. Only Science may be
            // offered.
            Private.Get<TextBox>(subs, "txtOPML").Text = feeds.Add("list.opml", Opml("World", feeds.Root + "world.xml").Replace("</body>",
                "<outline text=\"Science\" xmlUrl=\"" + feeds.Root + "science.xml\" /></body>"));
            Private.Click(subs, "btnOPMLNext_Click");
            Assert.Equal(1, list.Items.Count);
            Assert.Equal("Science", list.Items[0].Text);
        }
    }

    [Fact]
    public void CancelStopsAdding()
    {
        using (FeedServer feeds = new FeedServer())
        using (Device device = NewDevice())
        {
            string file = Path.Combine(device.Dir, "list.opml");
            // The server holds back slow.xml for 5000 ms, which keeps the add in "Downloading..."
            // long enough to cancel it.
            File.WriteAllText(file, Opml("Slow", feeds.Add("slow.xml", "<rss/>", 5000)));
            Subscriptions subs = new Subscriptions();
            subs.Show();
            ImportFile(subs, file);
            Private.Get<ListView>(subs, "lvFeeds").Items[0].Checked = true;
            Private.Click(subs, "btnFeedsNext_Click");
            // No folder is chosen here; the folder page's defaults are used.
            Private.Click(subs, "btnFolderNext_Click");
            Device.Pump(() => Log(subs).Contains("Slow\r\nStatus: Downloading..."));
            Private.Click(subs, "btnCancel_Click");

            Assert.Equal("Cancelled", Private.Get<Label>(subs, "lblStatus").Text);
            Assert.Equal("Continue", Private.Get<Button>(subs, "btnCancel").Text);
            // Pumping 5500 ms outlasts the 5000 ms delay, so a late response would have had the
            // chance to be stored. The count of zero shows the cancelled add stores nothing.
            Device.Pump(5500);
            Assert.Equal(0L, device.Scalar("SELECT COUNT(*) FROM Feeds"));
            subs.Close();
            // Nothing was added, so closing does not report DialogResult.Yes.
            Assert.NotEqual(DialogResult.Yes, subs.DialogResult);
        }
    }

    [Fact]
    public void DialogsReturnWhatWasChosen()
    {
        // Starting from an empty Folders table, Alpha gets id 1 and Beta id 2.
        using (Device device = NewDevice(
            "INSERT INTO Folders (name) VALUES ('Alpha')",
            "INSERT INTO Folders (name) VALUES ('Beta')"))
        {
            using (main::TorsaLio.MoveDialog move = new main::TorsaLio.MoveDialog("1"))
            {
                move.Show();
                ComboBox folders = Private.Get<ComboBox>(move, "cboFolder");
                // Given "1", the dialog leaves out Alpha (id 1) and lists "(Feeds)" followed by
                // Beta.
                Assert.Equal(new object[] { "(Feeds)", "Beta" }, new[] { folders.Items[0], folders.Items[1] });
                folders.SelectedIndex = 1;
                Private.Click(move, "mnuOK_Click");
                // Choosing index 1 (Beta) returns its id as a string, "2".
                Assert.Equal("2", move.Folder);
            }

            using (main::TorsaLio.NewFolderDialog folder = new main::TorsaLio.NewFolderDialog())
            {
                folder.Show();
                Private.Click(folder, "mnuOK_Click");
                Assert.Contains("Please enter a name.", device.Dialogs[0]);
                // The name is trimmed, so " Gamma " comes back as "Gamma".
                Private.Get<TextBox>(folder, "txtName").Text = " Gamma ";
                Private.Click(folder, "mnuOK_Click");
                Assert.Equal(DialogResult.OK, folder.DialogResult);
                Assert.Equal("Gamma", folder.FolderName);
            }

            using (main::TorsaLio.RenameDialog rename = new main::TorsaLio.RenameDialog("Rename Feed", "Old"))
            {
                rename.Show();
                Assert.Equal("Rename Feed", Private.Get<Label>(rename, "label1").Text);
                Private.Get<TextBox>(rename, "txtName").Text = "New";
                Private.Click(rename, "mnuOK_Click");
                Assert.Equal("New", rename.NewName);
            }

            using (main::TorsaLio.HelpTopics help = new main::TorsaLio.HelpTopics())
            {
                help.Show();
                Assert.Contains("Move to Folder: moves the selected feed", Private.Get<TextBox>(help, "txtHelp").Text);
            }

            // EvromexID is static, so setting it here also holds for any later code in this
            // process. The About label shows it as it is.
            App.EvromexID = "Unregistered";
            using (main::TorsaLio.About about = new main::TorsaLio.About())
            {
                about.Show();
                Assert.Equal("TorsaLio (F)", Private.Get<Label>(about, "lblName").Text);
                Assert.Equal("Version 1.0", Private.Get<Label>(about, "lblVersion").Text);
                Assert.Equal("Registration ID: Unregistered", Private.Get<Label>(about, "lblId").Text);
            }
        }
    }

    private static XmlDocument Xml(string text)
    {
        XmlDocument doc = new XmlDocument();
        doc.LoadXml(text);
        return doc;
    }

    [Fact]
    public void FeedItemsAreStoredByTheFormatsRules()
    {
        using (Device device = NewDevice())
        using (SqlCeConnection conn = new SqlCeConnection(Database.ConnString))
        {
            conn.Open();
            DateTime now = DateTime.Now;
            // Three RSS items plus two Atom entries plus two RDF items makes 7. The count expected
            // below is 6, so the item with only a link and no title is not stored. "A\n  b" is
            // stored as "A b", with its run of whitespace collapsed.
            App.ProcessRSSData(conn, Xml("<rss><channel><item><title>A\n  b</title><enclosure url=\"u\" length=\"1234567\" type=\"t\"/></item>" +
                "<item><title>C</title><enclosure url=\"v\" length=\"big\"/></item><item><link>no title</link></item></channel></rss>"), 1, now);
            XmlDocument atom = Xml("<feed xmlns=\"http://www.w3.org/2005/Atom\"><updated>2026-12-01T00:00:00Z</updated>" +
                "<entry><title>D</title><summary>S</summary><content>C</content></entry><entry><title>E</title><content>only</content></entry></feed>");
            // The prefix passed to CreateNsMgr is the one the Atom processing uses to reach the
            // default namespace.
            App.ProcessATOMData(conn, atom, App.CreateNsMgr(atom, "atom"), 2, now);
            XmlDocument rdf = Xml("<rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\" xmlns=\"http://purl.org/rss/1.0/\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\">" +
                "<channel><dc:date>2026-11-30</dc:date></channel><item><title>F</title><dc:date>2026-12-02</dc:date></item><item><title>G</title></item></rdf:RDF>");
            App.ProcessRDFData(conn, rdf, App.CreateNsMgr(rdf, "rss"), 3, now);

            Assert.Equal(6L, device.Scalar("SELECT COUNT(*) FROM Feed_Data"));
            // 1234567 bytes becomes "1.23MB": divided by 1,000,000 and cut to two decimals. A
            // length that is not a number, "big", is kept with " bytes" after it.
            Assert.Equal("1.23MB", device.Scalar("SELECT enclosure_length FROM Feed_Data WHERE title = 'A b'"));
            Assert.Equal("big bytes", device.Scalar("SELECT enclosure_length FROM Feed_Data WHERE title = 'C'"));
            // When an entry has both a summary and content, both are joined under a "Summary:"
            // heading. Content alone is stored as it is.
            Assert.Equal("Summary:<br>S<br><br>C", device.Scalar("SELECT description FROM Feed_Data WHERE title = 'D'"));
            Assert.Equal("only", device.Scalar("SELECT description FROM Feed_Data WHERE title = 'E'"));
            // E has no date of its own, so it takes the feed's updated value.
            Assert.Equal("2026-12-01T00:00:00Z", device.Scalar("SELECT pubdate FROM Feed_Data WHERE title = 'E'"));
            Assert.Equal("2026-12-02", device.Scalar("SELECT pubdate FROM Feed_Data WHERE title = 'F'"));
            // G has no dc:date, so it falls back to the channel's dc:date, while F keeps its own.
            Assert.Equal("2026-11-30", device.Scalar("SELECT pubdate FROM Feed_Data WHERE title = 'G'"));
        }
    }

    [Fact]
    public void XmlEncodeAndDecode()
    {
        // A space becomes "&nbsp;" and a tab its numeric reference "&#9;".
        Assert.Equal("a&nbsp;&lt;b&gt;&amp;&quot;&#9;", App.XMLEncode("a <b>&\"\t"));
        Assert.Equal("a <b>&\"'A", App.XMLDecode("a&nbsp;&lt;b&gt;&amp;&quot;&apos;&#65;"));
        // Decoding is a single pass: "&amp;lt;" becomes "&lt;" and is not decoded again to "<".
        Assert.Equal("&lt;", App.XMLDecode("&amp;lt;"));
        // The time is converted to GMT, so 09:05 at +01:00 becomes 8:05, with no leading zero on
        // the hour or the day. Text that cannot be parsed is returned unchanged.
        Assert.Equal("Mon, 5 Jan 2004 8:05 GMT", App.FormatDate("2004-01-05T09:05:00+01:00"));
        Assert.Equal("not a date", App.FormatDate("not a date"));
    }

    [Fact]
    public void RegistryReadsAStringWithoutItsNullAndReportsAFailedWrite()
    {
        using (Device device = NewDevice())
        {
            // Device.Set writes the UTF-16 bytes of "abc\0". GetString must drop the trailing NUL.
            device.Set("Name", "abc\0");
            Assert.Equal("abc", Registry.GetString(Registry.RootKey.LocalMachine, App.RegKey, "Name"));
            // A folder where the value's file belongs makes the write fail.
            Directory.CreateDirectory(Path.Combine(device.Dir, "registry", Device.RegKey, "Blocked"));
            Assert.False(Registry.SetString(Registry.RootKey.LocalMachine, App.RegKey, "Blocked", "x"));
        }
    }
}
