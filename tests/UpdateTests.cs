/*
 * Tests the update form's handling of the update service's answer by skipping its Load handler and
 * passing the answer XML to its private ShowMessage callback. A FeedServer serves the files the
 * answer lists, and a Device records dialogs and named values. Each run must call Start before
 * ShowMessage, then Pump until a dialog or value appears. The tests check the outcomes for a
 * completed install, an empty answer, a failed download and a cancelled one.
 */
extern alias update;

using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.CSharp;
using Xunit;
using UpdateForm = update::TorsaLioUpdate.TorsaLioUpdate;

/// <summary>
/// update.exe after the update service answered: its request needs the placeholder keys, so the
/// tests hand the form the answer as the service's callback does.
/// </summary>
public class UpdateTests
{
    /// <summary>
    /// Removes TorsaLioUpdate_Load before Show, so showing the form does not run its own request.
    /// The delegate built here equals the subscribed one because it has the same target and method.
    /// </summary>
    private static UpdateForm Start()
    {
        UpdateForm form = new UpdateForm();
        form.Load -= (EventHandler)Delegate.CreateDelegate(typeof(EventHandler), form, "TorsaLioUpdate_Load");
        form.Show();
        return form;
    }

    private static string Message(UpdateForm form)
    {
        return Private.Get<Label>(form, "lblMessage").Text;
    }

    /// <summary>
    /// Builds an answer with exactly one download item and one install item, such as the served URL
    /// and "setup.exe".
    /// </summary>
    private static string Answer(string download, string install)
    {
        return "<root><download><item>" + download + "</item></download><install><item>" + install + "</item></install></root>";
    }

    [Fact]
    public void DownloadsAndRunsTheInstallerThenStartsTheTicker()
    {
        // The GUID in "N" form makes the marker path unique. The compiled installer writes
        // "installed" to it, so the test can prove the install item ran.
        string marker = Path.Combine(Path.GetTempPath(), "torsalio-installed-" + Guid.NewGuid().ToString("N"));
        CompilerResults installer = new CSharpCodeProvider().CompileAssemblyFromSource(
            new CompilerParameters { GenerateExecutable = true, OutputAssembly = marker + ".exe" },
            "class Setup { static void Main() { System.IO.File.WriteAllText(@\"" + marker + "\", \"installed\"); } }");
        Assert.Empty(installer.Errors);

        using (FeedServer server = new FeedServer())
        using (Device device = new Device())
        {
            // Starts SyncEXE non-empty so that the empty value asserted below shows the completed
            // update cleared it.
            device.Set("SyncEXE", "999999");
            string url = server.AddBytes("setup.exe", File.ReadAllBytes(marker + ".exe"));
            UpdateForm form = Start();
            Private.Call(form, "ShowMessage", Answer(url, "setup.exe"), EventArgs.Empty);

            Device.Pump(() => device.Dialogs.Count > 0);
            Assert.Equal("", device.Get("SyncEXE"));
            Assert.Equal("installed", File.ReadAllText(marker));
            Assert.Contains("Update completed.", device.Dialogs[0]);
            Assert.True(form.IsDisposed);

            // Closing after the run starts ticker.exe from the programs' folder.
            Device.Pump(() => device.Get("TickerEXE") != null, 30000);

            // An answer that lists no downloads and no install items completes too.
            form = Start();
            Private.Call(form, "ShowMessage", "<root><download/><install/></root>", EventArgs.Empty);
            Device.Pump(() => device.Dialogs.Count > 1);
            Assert.Contains("Update completed.", device.Dialogs[1]);
        }
        File.Delete(marker);
        File.Delete(marker + ".exe");
    }

    [Fact]
    public void FailedOrCancelledDownload()
    {
        using (FeedServer server = new FeedServer())
        using (Device device = new Device())
        {
            UpdateForm form = Start();
            // Nothing was added under "missing.cab", so the download fails, yet the ticker still
            // starts afterwards.
            Private.Call(form, "ShowMessage", Answer(server.Root + "missing.cab", "missing.cab"), EventArgs.Empty);
            Device.Pump(() => device.Dialogs.Count > 0);
            Assert.Contains("Update failed.", device.Dialogs[0]);
            Device.Pump(() => device.Get("TickerEXE") != null, 30000);

            form = Start();
            // An empty answer yields the up-to-date dialog instead of a download.
            Private.Call(form, "ShowMessage", "", EventArgs.Empty);
            Device.Pump(() => device.Dialogs.Count > 1);
            Assert.Contains("Your copy of TorsaLio is up to date.", device.Dialogs[1]);

            // Cancel while a download runs.
            form = Start();
            Private.Call(form, "ShowMessage", Answer(server.Add("slow.cab", "cab", 5000), "slow.cab"), EventArgs.Empty);
            Device.Pump(() => Message(form) == "Downloading updates...");
            // Clicking Finish mid-download cancels and relabels the button "Finish".
            Private.Click(form, "btnFinish_Click");
            Assert.Equal("Update cancelled", Message(form));
            Assert.Equal("Finish", Private.Get<Button>(form, "btnFinish").Text);
            // Waits past the 5000 given for slow.cab; still two dialogs means the cancelled run
            // added none.
            Device.Pump(5500);
            Assert.Equal(2, device.Dialogs.Count);
        }
    }
}
