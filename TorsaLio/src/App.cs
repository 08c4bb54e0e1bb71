/*
 * Holds the program's shared constants, paths and settings, and the steps that turn a downloaded
 * news feed into database rows. GetSettings loads each setting from the registry through Registry,
 * and writes the default back for any value it cannot parse. A feed flows through DownloadFeed,
 * which returns an XmlDocument starting at its rss, feed or rdf:RDF element. Atom and RDF
 * documents then need a namespace manager from CreateNsMgr before the matching Process method
 * runs. Each Process method walks the items and passes every titled one to an InsertFeedData
 * overload, which writes one Feed_Data row on the caller's open connection. The remaining helpers
 * scale sizes by ScreenOffset, launch the browser and helper executables, and encode or decode XML
 * entities.
 */
using System;
using System.Net;
using System.IO;
using System.Data.SqlServerCe;
using System.Data;
using System.Windows.Forms;
using System.Xml;
using System.Diagnostics;
using System.Xml.XPath;


namespace TorsaLio
{
	class App
	{
		// values
		public static string ProdName = "TorsaLio (F)";
		public static string ProdVersion = "1.0";
		public static string Name = "TorsaLio";
		/// <summary>
		/// GetSettings reads and writes its values under this key in the LocalMachine root.
		/// </summary>
		public static string RegKey = "\\SOFTWARE\\Mobile-News\\TorsaLio";
		public static string EventKey = "\\SOFTWARE\\Mobile-News\\TorsaLio\\Events";
		public static string AdsFile = "ads.tmp";
		public static string PicsFile = "pics.tmp";
		public static string HtmlFile = "temp.htm";
		public static string ConfigFile = "config.xml";
		public static string IndexUrl = "http://www.evromex.example/ppc/index.aspx";

		// vars
		public static string ProdID = String.Empty;
		public static string EvromexID = "Unregistered";
		public static bool Registered = false;
		public static string DeviceID = String.Empty;
		/// <summary>
		/// Offset multiplies by this field and does not call GetScreenOffset, so sizes stay
		/// unscaled at 1.0 until something assigns it.
		/// </summary>
		public static float ScreenOffset = 1.0F;
		public static string Path = String.Empty;
		public static string TempPath = String.Empty;
		public static string DataPath = String.Empty;
		public static string ImgPath = String.Empty;

		// settings
		public static int Speed = 4;
		public static bool RF_Startup = true;
		public static bool RF_Sync = true;
		public static bool RF_Every = true;
		public static string RF_Text = "3 Hours";
		/// <summary>
		/// Milliseconds: 3 * 3600000 = 10800000, the same value GetSettings falls back to.
		/// </summary>
		public static int RF_Value = 3 * 3600000;

		/// <summary>
		/// Each setting has its own try block, so one bad value does not stop the others from
		/// loading. Registry.GetString returns an empty string when a value is missing, so the
		/// Parse call throws and the catch writes the current default back. On the next start that
		/// value then parses.
		/// </summary>
		public static void GetSettings()
		{
			try
			{
				Speed = Int32.Parse(Registry.GetString(Registry.RootKey.LocalMachine, RegKey, "Speed"));
			}
			catch
			{
				// Speed keeps whatever it held before this call, which is 4 unless something
				// changed it.
				Registry.SetString(Registry.RootKey.LocalMachine, RegKey, "Speed", Speed.ToString());
			}

			try
			{
				RF_Startup = Boolean.Parse(Registry.GetString(Registry.RootKey.LocalMachine, RegKey, "RF_Startup"));
			}
			catch
			{
				Registry.SetString(Registry.RootKey.LocalMachine, RegKey, "RF_Startup", RF_Startup.ToString());
			}

			try
			{
				RF_Sync = Boolean.Parse(Registry.GetString(Registry.RootKey.LocalMachine, RegKey, "RF_Sync"));
			}
			catch
			{
				Registry.SetString(Registry.RootKey.LocalMachine, RegKey, "RF_Sync", RF_Sync.ToString());
			}

			try
			{
				RF_Every = Boolean.Parse(Registry.GetString(Registry.RootKey.LocalMachine, RegKey, "RF_Every"));
			}
			catch
			{
				Registry.SetString(Registry.RootKey.LocalMachine, RegKey, "RF_Every", RF_Every.ToString());
			}

			try
			{
				// Only a failed RF_Value parse reaches the catch, because GetString does not
				// throw. In that case RF_Value and RF_Text are reset and stored together.
				RF_Value = Int32.Parse(Registry.GetString(Registry.RootKey.LocalMachine, RegKey, "RF_Value"));
				RF_Text = Registry.GetString(Registry.RootKey.LocalMachine, RegKey, "RF_Text");
			}
			catch
			{
				RF_Value = 10800000;
				RF_Text = "3 Hours";
				Registry.SetString(Registry.RootKey.LocalMachine, RegKey, "RF_Value", RF_Value.ToString());
				Registry.SetString(Registry.RootKey.LocalMachine, RegKey, "RF_Text", RF_Text);
			}
		}
		

		/// <summary>
		/// Returns the factor used to scale sizes against a 240-wide reference screen.
		/// </summary>
		public static float GetScreenOffset()
		{
			// formula is square root of (width * height / 76800)
			if (Screen.PrimaryScreen.Bounds.Width == Screen.PrimaryScreen.Bounds.Height)
			{
				// Both operands are integers, so this divides with integer division: 240x240 gives
				// 1 and 480x480 gives 2.
				return Screen.PrimaryScreen.Bounds.Height / 240;
			}
			else
			{
				// 76800 is the area of 240x320, so that screen gives 1.0: 480x640 = 307200 gives
				// 307200/76800 = 4, and the square root is 2.0; 600x800 gives 2.5.
				return (float) Math.Sqrt(Screen.PrimaryScreen.Bounds.Width * Screen.PrimaryScreen.Bounds.Height / 76800.0);
			}
		}


		/// <summary>
		/// Rounds up after scaling, so no scaled size ends up smaller than the exact product: 15
		/// with a factor of 1.5 gives 22.5, which becomes 23.
		/// </summary>
		public static int Offset(int value)
		{
			return (int) Math.Ceiling(value * ScreenOffset);
		}

		
		public static string GetFilename(string path)
		{
			return path.Substring(path.LastIndexOf("/") + 1);
		}


		/// <summary>
		/// Overwrites the file at path. Any failure is swallowed, so the caller gets no signal that
		/// the write did not happen.
		/// </summary>
		public static void WriteFile(string path, string content)
		{
			StreamWriter sw;

			try
			{
				sw = new StreamWriter(path);
				sw.Write(content);
				sw.Close();
			}
			catch
			{
				return;
			}
		}


		/// <summary>
		/// Looks up an item by its id attribute in the ads file under TempPath, and opens the text
		/// of that item's second child node in the browser.
		/// </summary>
		public static void OpenLink(string id)
		{
			try
			{
				// load xml
				XmlDocument tempDoc = new XmlDocument();
				tempDoc.Load(TempPath + AdsFile);

				// get node
				string quote = (id != null && id.IndexOf('"') >= 0) ? "'" : "\"";
				// The quote character is chosen so that the XPath literal stays well formed when
				// id contains a double quote. If no item matches, nothing is opened.
				XmlNode tempNode = tempDoc.SelectSingleNode("//item[@id=" + quote + id + quote + "]");
				if (tempNode != null)
				{
					Process.Start("iexplore.exe", tempNode.ChildNodes[1].InnerText);
				}
			}
			catch
			{
				return;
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
				return;
			}
		}

		/// <summary>
		/// Starts sync.exe from the program folder and returns at once, without waiting for it to
		/// finish.
		/// </summary>
		public static void Refresh()
		{
			try
			{
				Process.Start(Path + "\\sync.exe", String.Empty);
			}
			catch
			{
				return;
			}
		}


		/// <summary>
		/// Returns the result of Process.Start, or false when the updater cannot be launched at
		/// all.
		/// </summary>
		public static bool CheckUpdates()
		{
			try
			{
				Process p = new Process();
				p.StartInfo = new ProcessStartInfo(Path + "\\update.exe", String.Empty);
				return p.Start();
			}
			catch
			{
				return false;
			}
		}


		/// <summary>
		/// Returns null on any load failure instead of throwing, so callers must check the result.
		/// </summary>
		public static XmlDocument LoadXml(string path)
		{
			XmlDocument doc = new XmlDocument();

			try
			{
				doc.Load(path);
			}
			catch
			{
				doc = null;
			}

			return doc;
		}


		/// <summary>
		/// The encoding that an XML declaration at the start of the data names, or UTF-8 when there
		/// is none or the name is not known. A byte order mark still wins in the reader.
		/// </summary>
		private static System.Text.Encoding DeclaredEncoding(byte[] data)
		{
			// Only the first 200 bytes are read, as ASCII, and only whitespace or other non-'<'
			// text may come before "<?xml". With input such as encoding="ISO-8859-1" the captured
			// group is ISO-8859-1. Empty data gives an empty string, no match, and UTF-8.
			System.Text.RegularExpressions.Match declared = System.Text.RegularExpressions.Regex.Match(System.Text.Encoding.ASCII.GetString(data, 0, Math.Min(data.Length, 200)), @"^[^<]*<\?xml[^>]*encoding\s*=\s*[""']([^""']+)[""']");
			try
			{
				return declared.Success ? System.Text.Encoding.GetEncoding(declared.Groups[1].Value) : System.Text.Encoding.UTF8;
			}
			catch (ArgumentException)
			{
				return System.Text.Encoding.UTF8;
			}
		}


		/// <summary>
		/// Throws on network errors, on timeouts, and when none of the three root elements is
		/// found, so callers need to handle exceptions.
		/// </summary>
		public static XmlDocument DownloadFeed(string path)
		{
			HttpWebRequest req = (HttpWebRequest) WebRequest.Create(path);
			// Ten seconds, in milliseconds.
			req.Timeout = 10000;
			HttpWebResponse res = (HttpWebResponse) req.GetResponse();
			Stream stream = res.GetResponseStream();
			// Read whole first, so the text is decoded in the encoding that the feed's XML
			// declaration names.
			MemoryStream bytes = new MemoryStream();
			byte[] buffer = new byte[4096];
			// Copies the whole response into memory so DeclaredEncoding can see the raw bytes
			// before any decoding happens.
			for (int read; (read = stream.Read(buffer, 0, buffer.Length)) > 0; )
				bytes.Write(buffer, 0, read);
			// Rewinds the buffer, because the copy loop left it positioned at the end.
			bytes.Position = 0;
			StreamReader sr = new StreamReader(bytes, DeclaredEncoding(bytes.ToArray()));
			string feedText = sr.ReadToEnd();
			sr.Close();
			stream.Close();
			req.Abort();
			res.Close();

			// strip down
			int index = feedText.IndexOf("<rss");
			// Falls back from RSS to Atom to RDF, taking the first of the three that is found at
			// all.
			if (index == -1)
			{
				index = feedText.IndexOf("<feed");
				if (index == -1)
				{
					index = feedText.IndexOf("<rdf:RDF");
					if (index == -1)
					{
						throw new Exception("Invalid file format.");
					}
				}
			}

			// load xml
			XmlDocument doc = new XmlDocument();
			// Everything before the root element is dropped, including the original declaration. A
			// fresh declaration is prepended, and because the text is already a decoded string,
			// the encoding it names does not change the result.
			doc.LoadXml(@"<?xml version=""1.0"" encoding=""utf-8"" ?>" + feedText.Substring(index));
			return doc;	
		}


		/// <summary>
		/// Maps the document's default namespace, or an explicit xmlns:prefix, to the given prefix.
		/// The Process methods can then address elements as prefix:name. An xmlns:dc declaration is
		/// also mapped, because the RDF reader queries dc:date and dc:source.
		/// </summary>
		public static XmlNamespaceManager CreateNsMgr(XmlDocument doc, string prefix)
		{
			XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
			// Only attributes on the root element are examined, so namespaces declared deeper in
			// the document are not mapped.
			foreach (XmlAttribute att in doc.DocumentElement.Attributes)
			{
				// take care of the ATOM namespace and add the correct prefix
				if (att.LocalName == "xmlns" || (att.LocalName == prefix && att.Prefix == "xmlns"))
				{
					nsmgr.AddNamespace(prefix, att.Value);
				}
				// take care of the RDF namespace and add the correct prefix 
				else if (att.LocalName == "dc" && att.Prefix == "xmlns")
				{
					nsmgr.AddNamespace(att.LocalName, att.Value);
				}
			}
			return nsmgr;
		}


		/// <summary>
		/// Only "\n" is removed, and a "\r" stays. Runs of spaces shrink in stages: six spaces
		/// become two after the triple replace, and one after the first double replace.
		/// </summary>
		private static string FormatTitle(string title)
		{
			// remove line breaks and collapse spaces
			title = title.Replace("\n", "");
			title = title.Replace("   ", " ");
			title = title.Replace("  ", " ");
			title = title.Replace("  ", " ");
			return title;
		}


		/// <summary>
		/// Every row from one call gets the same created value, date. pubdate is stored as the
		/// feed's raw text, not parsed.
		/// </summary>
		public static void ProcessRSSData(SqlCeConnection conn, XmlDocument doc, int channel, DateTime date)
		{
			string updated = String.Empty;

			// The channel-level pubDate is used as the date for items that have none of their own.
			XmlNode pubdateNode = doc.SelectSingleNode("//channel/pubDate");
			if (pubdateNode != null)
			{
				updated = pubdateNode.InnerText.Trim();
			}

			XmlNodeList xnl = doc.SelectNodes("//channel/item");
			foreach (XmlNode xn in xnl)
			{
				string title = String.Empty;
				string link = String.Empty;
				string description = String.Empty;
				string pubdate = String.Empty;
				string source = String.Empty;

				XmlNode titleNode = xn.SelectSingleNode("title");
				XmlNode linkNode = xn.SelectSingleNode("link");
				XmlNode descriptionNode = xn.SelectSingleNode("description");
				XmlNode itemDateNode = xn.SelectSingleNode("pubDate");
				XmlNode sourceNode = xn.SelectSingleNode("source");
				XmlNode enclosureNode = xn.SelectSingleNode("enclosure");

				if (titleNode != null)
				{
					title = titleNode.InnerText.Trim();
				}
				if (linkNode != null)
				{
					link = linkNode.InnerText.Trim();
				}
				if (descriptionNode != null)
				{
					description = descriptionNode.InnerText.Trim();
				}
				if (itemDateNode != null)
				{
					pubdate = itemDateNode.InnerText.Trim();
				}
				else
				{
					pubdate = updated;
				}
				if (sourceNode != null)
				{
					source = sourceNode.InnerText.Trim();
				}

				// check if we have enclosures
				if (enclosureNode != null)
				{
					// Items with an enclosure use the longer InsertFeedData overload, which also
					// stores the enclosure's url, length and type.
					string enc_url = String.Empty;
					string enc_lenght = String.Empty;
					string enc_type = String.Empty;

					if (enclosureNode.Attributes["url"] != null)
					{
						enc_url = enclosureNode.Attributes["url"].Value.Trim();
					}
					if (enclosureNode.Attributes["length"] != null)
					{
						enc_lenght = enclosureNode.Attributes["length"].Value.Trim();
					}
					if (enclosureNode.Attributes["type"] != null)
					{
						enc_type = enclosureNode.Attributes["type"].Value.Trim();
					}

					// insert into DB
					if (title != String.Empty)
					{
						// Items without a title are skipped, both here and in the branch without
						// an enclosure.
						InsertFeedData(conn, channel, FormatTitle(title), link, description, pubdate, source, enc_url, enc_lenght, enc_type, date);
					}
				}
				else
				{
					// insert into DB
					if (title != String.Empty)
					{
						InsertFeedData(conn, channel, FormatTitle(title), link, description, pubdate, source, date);
					}
				}
			}
		}


		/// <summary>
		/// Expects nsmgr to map the "atom" prefix, as CreateNsMgr does when called with that
		/// prefix.
		/// </summary>
		public static void ProcessATOMData(SqlCeConnection conn, XmlDocument doc, XmlNamespaceManager nsmgr, int channel, DateTime date)
		{
			string updated = String.Empty;

			// These searches run over the whole document and take the first match in document
			// order, which can belong to an entry rather than to the feed itself.
			XmlNode pubdateNode = doc.SelectSingleNode("//atom:updated", nsmgr);
			if (pubdateNode == null)
			{
				pubdateNode = doc.SelectSingleNode("//atom:modified", nsmgr);
				if (pubdateNode == null)
				{
					pubdateNode = doc.SelectSingleNode("//atom:published", nsmgr);
					if (pubdateNode == null)
					{
						pubdateNode = doc.SelectSingleNode("//atom:issued", nsmgr);
					}
				}
			}

			if (pubdateNode != null)
			{
				updated = pubdateNode.InnerText.Trim();
			}

			// Shared across loop iterations: the first entry decides which date element every
			// later entry is read from.
			string name = String.Empty;
			XmlNodeList xnl = doc.SelectNodes("//atom:entry", nsmgr);
			foreach (XmlNode xn in xnl)
			{
				string title = String.Empty;
				string link = String.Empty;
				string description = String.Empty;
				string pubdate = String.Empty;
				string source = String.Empty;
				string content = String.Empty;

				XmlNode titleNode = xn.SelectSingleNode("atom:title", nsmgr);
				// Prefers the alternate link, and otherwise takes the first link element of any
				// kind.
				XmlNode linkNode = xn.SelectSingleNode("atom:link[@rel='alternate']", nsmgr);
				if (linkNode == null)
				{
					linkNode = xn.SelectSingleNode("atom:link", nsmgr);
				}
				XmlNode summaryNode = xn.SelectSingleNode("atom:summary", nsmgr);
				XmlNode contentNode = xn.SelectSingleNode("atom:content", nsmgr);
				XmlNode entryDateNode = null;

				// only get this to the first time around
				if (name == String.Empty)
				{
					// Tries updated, then modified, then published, then issued. If the first
					// entry has none of them, name becomes "none".
					name = "updated";
					entryDateNode = xn.SelectSingleNode("atom:updated", nsmgr);
					if (entryDateNode == null)
					{
						name = "modified";
						entryDateNode = xn.SelectSingleNode("atom:modified", nsmgr);
						if (entryDateNode == null)
						{
							name = "published";
							entryDateNode = xn.SelectSingleNode("atom:published", nsmgr);
							if (entryDateNode == null)
							{
								name = "issued";
								entryDateNode = xn.SelectSingleNode("atom:issued", nsmgr);
								if (entryDateNode == null)
								{
									name = "none";
								}
							}
						}
					}
				}
				else
				{
					// For "none", no case matches, so entryDateNode stays null and the feed-level
					// date is used instead.
					switch (name)
					{
						case "updated":
							entryDateNode = xn.SelectSingleNode("atom:updated", nsmgr);
							break;
						case "modified":
							entryDateNode = xn.SelectSingleNode("atom:modified", nsmgr);
							break;
						case "published":
							entryDateNode = xn.SelectSingleNode("atom:published", nsmgr);
							break;
						case "issued":
							entryDateNode = xn.SelectSingleNode("atom:issued", nsmgr);
							break;
					}
				}
					
				XmlNode sourceNode = xn.SelectSingleNode("atom:source", nsmgr);
				XmlNode enclosureNode = xn.SelectSingleNode("atom:link[@rel='enclosure']", nsmgr);

				if (titleNode != null)
				{
					title = titleNode.InnerText.Trim();
				}
				if (linkNode != null && linkNode.Attributes["href"] != null)
				{
					link = linkNode.Attributes["href"].Value.Trim();
				}
				if (summaryNode != null)
				{
					description = summaryNode.InnerText.Trim();
				}
				if (contentNode != null)
				{
					content = contentNode.InnerText.Trim();
				}
				if (entryDateNode != null)
				{
					pubdate = entryDateNode.InnerText.Trim();
				}
				else
				{
					pubdate = updated;
				}
				if (sourceNode != null)
				{
					XmlNode sourceTitleNode = sourceNode.SelectSingleNode("atom:title", nsmgr);
					if (sourceTitleNode != null)
					{
						source = sourceTitleNode.InnerText.Trim();
					}
				}

				// check if we have enclosures
				if (enclosureNode != null)
				{
					string enc_url = String.Empty;
					string enc_lenght = String.Empty;
					string enc_type = String.Empty;

					if (enclosureNode.Attributes["href"] != null)
					{
						enc_url = enclosureNode.Attributes["href"].Value.Trim();
					}
					if (enclosureNode.Attributes["length"] != null)
					{
						enc_lenght = enclosureNode.Attributes["length"].Value.Trim();
					}
					if (enclosureNode.Attributes["type"] != null)
					{
						enc_type = enclosureNode.Attributes["type"].Value.Trim();
					}

					// insert into DB
					if (title != String.Empty)
					{
						// When both parts are present they are joined with a label. For example,
						// summary "S" and content "C" become "Summary:<br>S<br><br>C". Otherwise
						// the one non-empty part, or an empty string, is stored.
						if (description != String.Empty && content != String.Empty)
						{
							description = "Summary:<br>" + description + "<br><br>" + content;
						}
						else
						{
							description = description + content;
						}
						
						InsertFeedData(conn, channel, FormatTitle(title), link, description, pubdate, source, enc_url, enc_lenght, enc_type, date);
					}
				}
				else
				{
					// insert into DB
					if (title != String.Empty)
					{
						if (description != String.Empty && content != String.Empty)
						{
							description = "Summary:<br>" + description + "<br><br>" + content;
						}
						else
						{
							description = description + content;
						}
						
						InsertFeedData(conn, channel, FormatTitle(title), link, description, pubdate, source, date);
					}
				}
			}
		}


		/// <summary>
		/// Expects nsmgr to map the "rss" and "dc" prefixes. This path has no enclosure handling,
		/// so it always uses the shorter insert overload.
		/// </summary>
		public static void ProcessRDFData(SqlCeConnection conn, XmlDocument doc, XmlNamespaceManager nsmgr, int channel, DateTime date)
		{
			string updated = String.Empty;

			XmlNode pubdateNode = doc.SelectSingleNode("//rss:channel/dc:date", nsmgr);
			if (pubdateNode != null)
			{
				updated = pubdateNode.InnerText.Trim();
			}

			// Items are matched anywhere in the document, which covers RDF feeds where items sit
			// beside the channel rather than inside it.
			XmlNodeList xnl = doc.SelectNodes("//rss:item", nsmgr);
			foreach (XmlNode xn in xnl)
			{
				string title = String.Empty;
				string link = String.Empty;
				string description = String.Empty;
				string pubdate = String.Empty;
				string source = String.Empty;

				XmlNode titleNode = xn.SelectSingleNode("rss:title", nsmgr);
				XmlNode linkNode = xn.SelectSingleNode("rss:link", nsmgr);
				XmlNode descriptionNode = xn.SelectSingleNode("rss:description", nsmgr);
				XmlNode itemDateNode = xn.SelectSingleNode("dc:date", nsmgr);
				XmlNode sourceNode = xn.SelectSingleNode("dc:source", nsmgr);

				if (titleNode != null)
				{
					title = titleNode.InnerText.Trim();
				}
				if (linkNode != null)
				{
					link = linkNode.InnerText.Trim();
				}
				if (descriptionNode != null)
				{
					description = descriptionNode.InnerText.Trim();
				}
				if (itemDateNode != null)
				{
					pubdate = itemDateNode.InnerText.Trim();
				}
				else
				{
					pubdate = updated;
				}
				if (sourceNode != null)
				{
					source = sourceNode.InnerText.Trim();
				}

				// insert into DB
				if (title != String.Empty)
				{
					InsertFeedData(conn, channel, FormatTitle(title), link, description, pubdate, source, date);
				}
			}
		}


		/// <summary>
		/// Values are passed as parameters, so quotes or markup inside feed text are stored exactly
		/// as given.
		/// </summary>
		private static void InsertFeedData(SqlCeConnection conn, int channel, string title, string link, string description, string pubdate, string source, DateTime date)
		{
			string sql = @"INSERT INTO Feed_Data (channel, title, link, description, pubdate, source, created)
				 	 			VALUES (@channel, @title, @link, @description, @pubdate, @source, @created)";

			SqlCeCommand cmd = new SqlCeCommand(sql, conn);
			cmd.Parameters.Add("@channel", channel);
			cmd.Parameters.Add("@title", title);
			cmd.Parameters.Add("@link", link);
			cmd.Parameters.Add("@description", description);
			cmd.Parameters.Add("@pubdate", pubdate);
			cmd.Parameters.Add("@source", source);
			cmd.Parameters.Add("@created", date);
			cmd.ExecuteNonQuery();
			cmd.Dispose();
		}


		private static void InsertFeedData(SqlCeConnection conn, int channel, string title, string link, string description, string pubdate, string source, string enclosure_url, string enclosure_length, string enclosure_type, DateTime date)
		{
			// format lenght
			try
			{
				// Converts a byte count to megabytes rounded to two places: "5242880" gives
				// 5.24288, which becomes "5.24MB".
				decimal lenght = decimal.Parse(enclosure_length);
				lenght = Math.Round(lenght / 1000000, 2);
				enclosure_length = lenght.ToString() + "MB";
			}
			catch
			{
				// An empty or non-numeric length is kept as text with " bytes" added, so an empty
				// length is stored as " bytes".
				enclosure_length += " bytes";
			}

			string sql = @"INSERT INTO Feed_Data (channel, title, link, description, pubdate, source, enclosure_url, enclosure_length, enclosure_type, created)
				 	 			VALUES (@channel, @title, @link, @description, @pubdate, @source, @enclosure_url, @enclosure_length, @enclosure_type, @created)";

			SqlCeCommand cmd = new SqlCeCommand(sql, conn);
			cmd.Parameters.Add("@channel", channel);
			cmd.Parameters.Add("@title", title);
			cmd.Parameters.Add("@link", link);
			cmd.Parameters.Add("@description", description);
			cmd.Parameters.Add("@pubdate", pubdate);
			cmd.Parameters.Add("@source", source);
			cmd.Parameters.Add("@enclosure_url", enclosure_url);
			cmd.Parameters.Add("@enclosure_length", enclosure_length);
			cmd.Parameters.Add("@enclosure_type", enclosure_type);
			cmd.Parameters.Add("@created", date);
			cmd.ExecuteNonQuery();
			cmd.Dispose();
		}


		/// <summary>
		/// Returns the id of the new row by looking it up through xmlUrl. If several rows share
		/// that URL, ExecuteScalar returns the first row the query yields.
		/// </summary>
		public static int InsertFeed(SqlCeConnection conn, string title, string description, string htmlUrl, string language, string type, string version, string xmlUrl, string folder)
		{
			string sql = @"INSERT INTO Feeds (title, description, htmlUrl, lang, type, version, xmlUrl, folder)
							VALUES (@title, @description, @htmlUrl, @lang, @type, @version, @xmlUrl, @folder)";

			SqlCeCommand cmd = new SqlCeCommand(sql, conn);
			cmd.Parameters.Add("@title", title);
			cmd.Parameters.Add("@description", description);
			cmd.Parameters.Add("@htmlUrl", htmlUrl);
			cmd.Parameters.Add("@lang", language);
			cmd.Parameters.Add("@type", type);
			cmd.Parameters.Add("@version", version);
			cmd.Parameters.Add("@xmlUrl", xmlUrl);
			cmd.Parameters.Add("@folder", folder);
			cmd.ExecuteNonQuery();

			// The command object is reused for the lookup, so the old parameters are cleared
			// before @xmlUrl is added again.
			cmd.CommandText = "SELECT id FROM Feeds WHERE xmlUrl = @xmlUrl";
			cmd.Parameters.Clear();
			cmd.Parameters.Add("@xmlUrl", xmlUrl);
			return Int32.Parse(cmd.ExecuteScalar().ToString());
		}


		/// <summary>
		/// Reads each character from the original text but edits result at the same index. This
		/// works because the loop runs from the end, and every replacement so far lies after i, so
		/// earlier indices in result still match those in text. For example, "a&lt;b" becomes
		/// "a&amp;lt;b".
		/// </summary>
		public static string XMLEncode(string text)
		{
		    int n;
		    string r;
		    string result = text;

		    for (int i = text.Length - 1; i >= 0; i--)
		    {
		        // A non-ASCII character comes back from Asc as 63, falls into the default case,
		        // and is left unchanged.
		        n = Asc(text.Substring(i, 1));
		        if (n >= 32 && n <= 127)
		        {
		            switch (n)
		            {
		                case 32:
		                    // Spaces become &nbsp;, which XMLDecode turns back into a plain space.
		                    r = "&nbsp;";
		                    break;
		                case 34:
		                    r = "&quot;";
		                    break;
		                case 38:
		                    r = "&amp;";
		                    break;
		                case 60:
		                    r = "&lt;";
		                    break;
		                case 62:
		                    r = "&gt;";
		                    break;
		                default:
		                    r = "";
		                    break;
		            }
		        }
		        else
		        {
		            // Control characters below 32 are written as numeric references, for example a
		            // tab becomes "&#9;".
		            r = "&#" + n.ToString() + ";";
		        }
		        if (r != "")
		        {
		            // Splices the replacement over the single character at i. Characters that map
		            // to an empty string are not touched.
		            result = result.Substring(0, i) + r + result.Substring(i + 1);
		        }
		    }
		    return result;
		}


		/// <summary>
		/// Undoes XMLEncode's entities and also accepts &amp;apos;, which XMLEncode never writes.
		/// </summary>
		public static string XMLDecode(string text)
		{
		    text = text.Replace("&quot;", Convert.ToChar(34).ToString());
		    text = text.Replace("&lt;", Convert.ToChar(60).ToString());
		    text = text.Replace("&gt;", Convert.ToChar(62).ToString());
		    text = text.Replace("&nbsp;", Convert.ToChar(32).ToString());
		    text = text.Replace("&apos;", Convert.ToChar(39).ToString());

		    // decode numeric character references for ASCII 0 to 127, which covers the control
		    // characters XMLEncode writes as references
		    for (int i = 0; i <= 127; i++)
		    {
		        // For example, "&#9;" becomes a tab.
		        text = text.Replace("&#" + i + ";", Convert.ToChar(i).ToString());
		    }
		    // &amp; is decoded last, so "&amp;lt;" becomes "&lt;" rather than "<".
		    text = text.Replace("&amp;", Convert.ToChar(38).ToString());

		    return text;
		}


		/// <summary>
		/// Reformats a parsed date to UTC in the pattern abbreviated weekday, day, abbreviated
		/// month, four-digit year, 24-hour time and the literal GMT. If the input cannot be parsed,
		/// it is returned unchanged.
		/// </summary>
		public static string FormatDate(string date)
		{
			try
			{
				W3CDateTime dt = W3CDateTime.Parse(date);
				return dt.ToUniversalTime().ToString("ddd, d MMM yyyy H':'mm 'GMT'");
			}
			catch
			{
				return date;
			}
		}


		/// <summary>
		/// Returns the first byte of the ASCII encoding of s, and throws when s is empty.
		/// </summary>
		private static int Asc(string s) 
		{   
			return System.Text.Encoding.ASCII.GetBytes(s)[0]; 
		}


		private static char Chr(int i) 
		{ 
			return Convert.ToChar(i); 
		}
	}
}
