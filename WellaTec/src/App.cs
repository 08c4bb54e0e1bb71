/*
 * Holds the program's shared static settings: product names, registry key paths, file names, web
 * addresses, folder paths, scroll speed and refresh options. GetSettings fills these from the
 * LocalMachine key at RegKey and writes a field's default back whenever its stored value is
 * missing or fails to parse. The other helpers scale sizes by ScreenOffset, start external
 * programs from Path, decode XML entities, and turn a tapped link id into a browser dialog or a
 * web page. Refresh, RefreshEx, Home and CheckUpdates build their program paths on Path, and
 * OpenLink reads its file from TempPath.
 */
using System;
using System.IO;
using System.Xml;
using System.Diagnostics;
using System.Windows.Forms;
using System.Data;
using System.Data.SqlServerCe;

namespace WellaTec
{
	class App
	{
        public static string ProdName = "TorsaLio (F)";
        public static string ProdVersion = "1.0";
        public static string Name = "TorsaLio";
        public static string RegKey = "\\SOFTWARE\\Mobile-News\\TorsaLio";
        public static string EventKey = "\\SOFTWARE\\Mobile-News\\TorsaLio\\Events";
        public static string AdsFile = "ads.tmp";
        public static string PicsFile = "pics.tmp";
        public static string HtmlFile = "temp.htm";
        public static string ConfigFile = "config.xml";
        public static string WebUrl = "http://www.newsticker.example/";
        public static string IndexUrl = "http://www.newsticker.example/ppc/index.aspx";
        public static string ProdID = String.Empty;
        public static bool Registered = false;
        public static string DeviceID = String.Empty;
        public static float ScreenOffset = 1;
        public static string Path = String.Empty;
        public static string TempPath = String.Empty;
        public static string DataPath = String.Empty;
        public static int Speed = 4;
        public static bool RF_Startup = true;
        public static bool RF_Sync = true;
        public static bool RF_Every = true;
        public static string RF_Text = "3 Hours";
        /// <summary>
        /// The value is in milliseconds: 3 × 3600 × 1000 = 10800000.
        /// </summary>
        public static int RF_Value = 10800000; // 3 hours

        public static void GetSettings()
        {
            try
            {
                // Registry.GetString returns an empty string for a missing value, so int.Parse
                // throws and the catch keeps the field's default and stores it.
                Speed = int.Parse(Registry.GetString(Registry.RootKey.LocalMachine, RegKey, "Speed"));
            }
            catch
            {
                Registry.SetString(Registry.RootKey.LocalMachine, RegKey, "Speed", Speed.ToString());
            }

            try
            {
                // Boolean.ToString writes "True" or "False", which bool.Parse reads back, so a
                // stored default parses on the next run.
                RF_Startup = bool.Parse(Registry.GetString(Registry.RootKey.LocalMachine, RegKey, "RF_Startup"));
            }
            catch
            {
                Registry.SetString(Registry.RootKey.LocalMachine, RegKey, "RF_Startup", RF_Startup.ToString());
            }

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
                // Both values are reset together only when RF_Value fails to parse; if RF_Value
                // parses but RF_Text is missing, RF_Text becomes an empty string and nothing is
                // written back.
                RF_Value = int.Parse(Registry.GetString(Registry.RootKey.LocalMachine, RegKey, "RF_Value"));
                RF_Text = Registry.GetString(Registry.RootKey.LocalMachine, RegKey, "RF_Text");
            }
            catch
            {
                RF_Value = 10800000; // 3 hours
                RF_Text = "3 Hours";
                Registry.SetString(Registry.RootKey.LocalMachine, RegKey, "RF_Value", RF_Value.ToString());
                Registry.SetString(Registry.RootKey.LocalMachine, RegKey, "RF_Text", RF_Text);
            }
        }

        public static float GetScreenOffset()
        {
            if (Screen.PrimaryScreen.Bounds.Width != Screen.PrimaryScreen.Bounds.Height)
            {
                // Scales by the square root of the screen area relative to 320 × 240, so 480 × 640
                // gives sqrt(307200 / 76800) = 2. The 240.0 keeps the division in floating point.
                return (float)Math.Sqrt((Screen.PrimaryScreen.Bounds.Width * Screen.PrimaryScreen.Bounds.Height) / (320 * 240.0));
            }
            else
            {
                // Square screens use integer division, so 480 × 480 gives 2 and 320 × 320 gives 1.
                return Screen.PrimaryScreen.Bounds.Height / 240;
            }
        }

        public static int Offset(int value)
        {
            // Rounds up, so 2 at an offset of 1.5 becomes 3.
            return (int) Math.Ceiling(value * ScreenOffset);
        }

        public static string GetFilename(string path)
        {
            // Without a "/" LastIndexOf returns -1, the start is 0 and the whole string is
            // returned; "a/b.jpg" gives "b.jpg".
            return path.Substring(path.LastIndexOf("/") + 1);
        }

        public static void WriteFile(string path, string content)
        {
            try
            {
                // An existing file is overwritten, and any failure is swallowed without telling
                // the caller.
                StreamWriter sw = new StreamWriter(path);
                sw.Write(content);
                sw.Close();
            }
            catch
            {
            }
        }

        public static void OpenLink(string id)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(App.TempPath + App.AdsFile);
                // Response passes the whole id, prefix letter included, so it is matched against
                // the id attribute as given.
                XmlNode n = doc.SelectSingleNode("//item[@id=\"" + id + "\"]");
                if (n != null)
                {
                    // The item's second child node holds the address; an item with fewer children
                    // throws and nothing opens.
                    Process.Start("iexplore.exe", n.ChildNodes[1].InnerText);
                }
            }
            catch
            {
            }
        }

        public static void OpenIE(string url)
        {
            try
            {
                Process.Start("iexplore.exe", url);
            }
            catch
            {
            }
        }

        public static void Refresh()
        {
            try
            {
                Process.Start(Path + "\\sync.exe", String.Empty);
            }
            catch
            {
            }
        }

        public static void RefreshEx()
        {
            // A non-empty value is read as the id of an earlier sync process.
            string id = Registry.GetString(Registry.RootKey.LocalMachine, RegKey, "SyncEXE");

            if (id != String.Empty)
            {
                try
                {
                    Process p = Process.GetProcessById(int.Parse(id));
                    if (p.HasExited == false)
                    {
                        // CloseMainWindow only asks the process to close and does not wait; Close
                        // then releases this Process object.
                        p.CloseMainWindow();
                    }
                    p.Close();
                }
                catch
                {
                    // An id that does not parse or names no running process lands here and clears
                    // the stored value.
                    Registry.SetString(Registry.RootKey.LocalMachine, RegKey, "SyncEXE", String.Empty);
                }
            }

            // A new sync.exe is started whether or not an earlier one was found.
            Process process = new Process();
            process.StartInfo = new ProcessStartInfo(Path + "\\sync.exe", String.Empty);
            try
            {
                process.Start();
            }
            catch
            {
            }
        }

        public static void Home()
        {
            try
            {
                Process.Start(Path + "\\main.exe", String.Empty);
            }
            catch
            {
            }
        }

        public static bool CheckUpdates()
        {
            try
            {
                Process process = new Process();
                process.StartInfo = new ProcessStartInfo(Path + "\\update.exe", String.Empty);
                // A missing program or other failure gives false instead of an exception.
                return process.Start();
            }
            catch
            {
                return false;
            }
        }

        public static string XMLDecode(string text)
        {
            text = text.Replace("&quot;", Convert.ToChar(34).ToString());
            text = text.Replace("&lt;", Convert.ToChar(60).ToString());
            text = text.Replace("&gt;", Convert.ToChar(62).ToString());
            // A non-breaking space entity becomes a plain space.
            text = text.Replace("&nbsp;", Convert.ToChar(32).ToString());
            text = text.Replace("&apos;", Convert.ToChar(39).ToString());

            // Only decimal forms from 32 to 127 are decoded, so "&#65;" becomes "A" while hex
            // forms and other codes stay as written.
            for (int i = 32; i <= 127; i++)
            {
                text = text.Replace("&#" + i + ";", Convert.ToChar(i).ToString());
            }
            // Last, so the text an escaped ampersand reveals is not decoded again.
            text = text.Replace("&amp;", Convert.ToChar(38).ToString());

            return text;
        }

        public static XmlDocument LoadXml(string path)
        {
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.Load(path);
            }
            catch
            {
                // Any load or parse failure gives null, which callers must test for.
                doc = null;
            }

            return doc;
        }

        public static void Response(string id)
        {
            try
            {
                // An empty id makes Substring throw; the catch ends the call without showing
                // anything.
                string flag = id.Substring(0, 1);
                if (flag == "P")
                {
                    // The wait cursor covers only the Browser's construction and is reset before
                    // the modal dialog opens.
                    Cursor.Current = Cursors.WaitCursor;
                    // Only "P" ids lose their prefix letter; "A" ids and the default case keep the
                    // whole id.
                    Browser browser = new Browser(id.Remove(0, 1), "P");
                    Cursor.Current = Cursors.Default;
                    browser.ShowDialog();
                    browser.Dispose();
                }
                else if (flag == "L")
                {
                    OpenLink(id);
                }
                else if (flag == "A")
                {
                    Cursor.Current = Cursors.WaitCursor;
                    Browser browser = new Browser(id, "A");
                    Cursor.Current = Cursors.Default;
                    browser.ShowDialog();
                    browser.Dispose();
                }
                else
                {
                    Cursor.Current = Cursors.WaitCursor;
                    Browser browser = new Browser(id, "N");
                    Cursor.Current = Cursors.Default;
                    browser.ShowDialog();
                    // The dialog is disposed once ShowDialog returns, when the user closes it.
                    browser.Dispose();
                }
            }
            catch
            {
            }
        }
    }
}
