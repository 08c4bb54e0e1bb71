/*
 * A form that shows one item in an embedded web browser, picked by a type code: "N" builds an HTML
 * page from a database row joined to its feed, "A" builds one from an item in a local XML file,
 * and "P" goes to a remote index URL. The constructor writes any built page to a temp file,
 * navigates to it and keeps the page in content. An empty content, left by a failure or an unknown
 * type, makes Load end the form at once. The Back menu doubles as Stop during navigation, and a
 * 10-second timer runs only while the form is inactive.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Data;
using System.Text;
using System.Xml;
using System.Threading;
using System.Data.SqlServerCe;

namespace WellaTec
{
	public class Browser : System.Windows.Forms.Form
	{
		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.MenuItem mnuBack;
		private System.Windows.Forms.MenuItem mnuClose;
		private System.Windows.Forms.WebBrowser webBrowser1;
		private System.Windows.Forms.Timer timer1;
		private System.ComponentModel.IContainer components;
		/// <summary>
		/// Releases the designer component container when disposing, then lets the base form
		/// release its own resources.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose ( disposing );
		}
		/// <summary>
		/// Wires every menu, browser and form event; the timer interval of 10000 ms is the 10
		/// seconds an inactive form waits before it is ended.
		/// </summary>
		private void InitializeComponent()
		{
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.mnuBack = new System.Windows.Forms.MenuItem();
			this.mnuClose = new System.Windows.Forms.MenuItem();
			this.webBrowser1 = new System.Windows.Forms.WebBrowser();
			this.timer1 = new System.Windows.Forms.Timer();
			this.SuspendLayout();
			this.mainMenu1.MenuItems.Add(this.mnuBack);
			this.mainMenu1.MenuItems.Add(this.mnuClose);
			this.mnuBack.Text = "Back";
			this.mnuBack.Click += new System.EventHandler(this.mnuBack_Click);
			this.mnuClose.Text = "Close";
			this.mnuClose.Click += new System.EventHandler(this.mnuClose_Click);
			this.webBrowser1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.webBrowser1.Location = new System.Drawing.Point(0, 0);
			this.webBrowser1.Name = "webBrowser1";
			this.webBrowser1.Size = new System.Drawing.Size(240, 268);
			this.webBrowser1.CanGoBackChanged += new System.EventHandler(this.webBrowser1_CanGoBackChanged);
			this.webBrowser1.Navigating += new System.Windows.Forms.WebBrowserNavigatingEventHandler(this.webBrowser1_Navigating);
			this.webBrowser1.DocumentCompleted += new System.Windows.Forms.WebBrowserDocumentCompletedEventHandler(this.webBrowser1_DocumentCompleted);
			this.timer1.Interval = 10000;
			this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.ClientSize = new System.Drawing.Size(240, 268);
			this.Controls.Add(this.webBrowser1);
			this.Menu = this.mainMenu1;
			this.Name = "Browser";
			this.Deactivate += new System.EventHandler(this.Browser_Deactivate);
			this.Activated += new System.EventHandler(this.Browser_Activated);
			this.Closing += new System.ComponentModel.CancelEventHandler(this.Browser_Closing);
			this.Load += new System.EventHandler(this.Browser_Load);
			this.ResumeLayout(false);

		}
        /// <summary>
        /// Holds the built HTML, or for "P" the index URL; it stays empty when nothing can be
        /// shown, which Browser_Load checks.
        /// </summary>
        private string content = string.Empty;
        /// <summary>
        /// The id is a feed row id for "N", an ad item id for "A" and a page index for "P"; any
        /// other type leaves content empty.
        /// </summary>
        public Browser(string id, string type)
		{
			InitializeComponent();

            if (type == "N")
            {
                // The join to Feeds supplies the channel title, used below when the row has no
                // source of its own.
                string SQL = "SELECT d.title, d.link, d.description, d.pubdate, d.source, d.enclosure_url, f.title AS channel FROM Feed_Data d, Feeds f WHERE d.channel = f.id AND d.id = @id";
                SqlCeConnection Conn = new SqlCeConnection(Database.ConnString);
                SqlCeDataAdapter da = new SqlCeDataAdapter(SQL, Conn);
                da.SelectCommand.Parameters.Add("@id", id);
                DataTable dt = new DataTable();
                try
                {
                    da.Fill(dt);

                    // With no matching row, Rows[0] throws and the catch below leaves content
                    // empty.
                    DataRow dr = dt.Rows[0];

                    string title = dr["title"].ToString();
                    string link = dr["link"].ToString();
                    string description = dr["description"].ToString();
                    string pubdate = dr["pubdate"].ToString();
                    string source = dr["source"].ToString();
                    string enclosure = dr["enclosure_url"].ToString();
                    string channel = dr["channel"].ToString();

                    // For example, a row with an empty source and channel "Tech News" shows "Tech
                    // News" as its source line.
                    if (source == string.Empty)
                    {
                        source = channel;
                    }

                    StringBuilder sb = new StringBuilder();

                    sb.Append("<html><head><meta HTTP-EQUIV=\"content-type\" CONTENT=\"text/html; charset=UTF-8\"></head><body>");
                    // With a link the title is a bold hyperlink; without one it is plain bold
                    // text.
                    if (link != string.Empty)
                    {
                        sb.Append("<a style=\"font-family:Tahoma; font-size:9pt; font-weight:bold\" href=\"" + HtmlEncode(link) + "\">" + HtmlEncode(title) + "</a><br/>");
                    }
                    else
                    {
                        sb.Append("<font style=\"font-family:Tahoma; font-size:9pt; font-weight:bold\">" + HtmlEncode(title) + "</font><br/>");
                    }
                    if (source != string.Empty)
                    {
                        sb.Append("<font style=\"font-family:Tahoma; font-size:8.5pt; color:gray\">" + HtmlEncode(source) + "</font><br/>");
                    }
                    if (pubdate != string.Empty)
                    {
                        sb.Append("<font style=\"font-family:Tahoma; font-size:8.5pt; color:green\">" + HtmlEncode(pubdate) + "</font><br/>");
                    }
                    if (enclosure != string.Empty)
                    {
                        sb.Append("<br/><a style=\"font-family:Tahoma; font-size:8.5pt\" href=\"" + HtmlEncode(enclosure) + "\">" + HtmlEncode(App.GetFilename(enclosure)) + "</a><br/>");
                    }
                    // The description is HTML, so it is sanitized rather than encoded, which keeps
                    // its formatting markup.
                    sb.Append("<br/><font style=\"font-family:Tahoma; font-size:9pt\">" + new Ganss.Xss.HtmlSanitizer().Sanitize(description) + "</font><br/><br/>");
                    sb.Append("</body></html>");

                    // Every page goes to the same temp file, replacing the last one, and the
                    // browser loads it through a file Uri.
                    string path = App.TempPath + App.HtmlFile;
                    content = sb.ToString();
                    App.WriteFile(path, content);

                    webBrowser1.Navigate(new Uri(path));
                }
                catch
                {
                    // Any failure while reading, building or writing leaves content empty, so the
                    // form ends itself on Load.
                    content = string.Empty;
                }
                finally
                {
                    // Runs on success and failure alike, so the table, command, adapter and
                    // connection are always released.
                    dt.Dispose();
                    if (da.SelectCommand != null)
                    {
                        da.SelectCommand.Dispose();
                    }
                    da.Dispose();
                    Conn.Dispose();
                }
            }
            else if (type == "A")
            {
                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(App.TempPath + App.AdsFile);
                    // Finds the ad item by its id attribute; its second child node is read as the
                    // link and its third as the description markup.
                    XmlNode n = doc.SelectSingleNode("//item[@id=\"" + id + "\"]");

                    string link = n.ChildNodes[1].InnerText;
                    string description = n.ChildNodes[2].InnerXml;

                    StringBuilder sb = new StringBuilder();

                    sb.Append("<html><head><meta HTTP-EQUIV=\"content-type\" CONTENT=\"text/html; charset=UTF-8\"></head><body>" + description + "<br/>");
                    if (link != string.Empty)
                    {
                        sb.Append("<br/><a style=\"font-family:Tahoma; font-size:8.5pt\" href=\"" + HtmlEncode(link) + "\">Tap here for more information</a><br/><br/>");
                    }
                    sb.Append("</body></html>");

                    string path = App.TempPath + App.HtmlFile;
                    content = sb.ToString();
                    App.WriteFile(path, content);

                    webBrowser1.Navigate(new Uri(path));
                }
                catch
                {
                    content = string.Empty;
                }
            }
            else if (type == "P")
            {
                try
                {
                    // Content only needs to be non-empty here, because the page itself is loaded
                    // remotely.
                    content = App.IndexUrl;
                    webBrowser1.Navigate(new Uri(App.IndexUrl + "?index=" + Utility.GenIndex(id, App.DeviceID)));
                } 
                catch
                {
                    content = string.Empty;
                }
            }
		}
		private static string HtmlEncode(string text)
		{
			// Ampersands are replaced first so the entities added afterwards are not escaped
			// again; for example, a<b&c becomes a&lt;b&amp;c.
			return text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
		}

		private void Browser_Load(object sender, System.EventArgs e)
		{
			// Nothing could be loaded, so DialogResult is set to OK straight away.
			if (content == String.Empty)
			{
				this.DialogResult = DialogResult.OK;
				return;
			}

			webBrowser1.Focus();
		}

		/// <summary>
		/// While the form is active the timer is off, so it cannot end the form.
		/// </summary>
		private void Browser_Activated(object sender, System.EventArgs e)
		{
			this.Text = App.Name;
			timer1.Enabled = false;
		}

		private void Browser_Deactivate(object sender, System.EventArgs e)
		{
			// When another window takes focus the title is cleared and the countdown starts.
			this.Text = String.Empty;
			timer1.Enabled = true;
		}

		private void Browser_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Detaches the activation handlers and disposes the timer, so closing neither restarts
			// the countdown nor leaves the timer running.
			this.Deactivate -= new EventHandler(this.Browser_Deactivate);
			this.Activated -= new EventHandler(this.Browser_Activated);
			this.timer1.Dispose();
        }

        private void timer1_Tick(object sender, System.EventArgs e)
        {
            // Disables itself first so it fires only once before setting DialogResult.
            this.timer1.Enabled = false;
            this.DialogResult = DialogResult.OK;
        }

		private void mnuBack_Click(object sender, System.EventArgs e)
		{
			// The menu text shows whether a page is loading ("Stop") or idle ("Back").
			if (mnuBack.Text == "Back")
			{
				webBrowser1.GoBack();
				return;
            }

            webBrowser1.Stop();
		}

        private void mnuClose_Click(object sender, System.EventArgs e)
        {
            webBrowser1.Stop();
            this.DialogResult = DialogResult.OK;
        }

        private void webBrowser1_Navigating(object sender, WebBrowserNavigatingEventArgs e)
        {
            string url = e.Url.ToString();

            // Links using the "page:" scheme are cancelled and redirected to the index URL;
            // dropping six characters turns "page:/42" into index "42".
            if (url.Substring(0, 5).ToLower() == "page:")
            {
                e.Cancel = true;
                string index = url.Substring(6);
                webBrowser1.Navigate(new Uri(App.IndexUrl + "?index=" + Utility.GenIndex(index, App.DeviceID)));
                return;
            }

            // Any other navigation turns the menu into an enabled Stop item until the document
            // completes.
            mnuBack.Text = "Stop";
            mnuBack.Enabled = true;
        }

        private void webBrowser1_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            // Restores Back, enabled only when the browser has history to return to.
            mnuBack.Text = "Back";
            mnuBack.Enabled = webBrowser1.CanGoBack;
        }

        private void webBrowser1_CanGoBackChanged(object sender, System.EventArgs e)
        {
            mnuBack.Enabled = webBrowser1.CanGoBack;
        }
    }
}
