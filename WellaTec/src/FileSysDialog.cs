/*
 * Shows a modal tree of the file system, rooted at "\\", for choosing a folder or, when filter
 * patterns are given, a file. The constructor fills the top level and fills each root folder one
 * level deep. Expanding a node loads the next level for its children, so folders show as
 * expandable one step ahead. Pressing OK closes the form, and the Closing handler checks the
 * selection and stores it in SelectedFolder or SelectedFile, cancelling the close when a file is
 * required but none was chosen.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace WellaTec

{
	public class FileSysDialog : System.Windows.Forms.Form
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;
        private System.Windows.Forms.MainMenu mainMenu1;
        private System.Windows.Forms.TreeView treeView1;
        private System.Windows.Forms.ImageList imageList1;
        private System.Windows.Forms.MenuItem mnuCancel;
        private System.Windows.Forms.MenuItem mnuOK;
        private System.Windows.Forms.ImageList imageList2;

		/// <summary>
		/// Search patterns such as "*.txt"; null puts the dialog in folder mode, where no file
		/// nodes are added and OK fills SelectedFolder.
		/// </summary>
		private string[]   patterns;
		public  string     SelectedFolder = String.Empty;
		public  string     SelectedFile   = String.Empty;

		protected override void Dispose( bool disposing )
		{
			if( disposing && components != null)
				components.Dispose();
			
            base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FileSysDialog));
            this.mainMenu1 = new System.Windows.Forms.MainMenu();
            this.mnuOK = new System.Windows.Forms.MenuItem();
            this.mnuCancel = new System.Windows.Forms.MenuItem();
            this.treeView1 = new System.Windows.Forms.TreeView();
            this.imageList1 = new System.Windows.Forms.ImageList();
            this.imageList2 = new System.Windows.Forms.ImageList();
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
            // treeView1
            // 
            this.treeView1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.treeView1.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
            this.treeView1.ImageIndex = 0;
            this.treeView1.ImageList = this.imageList1;
            this.treeView1.Location = new System.Drawing.Point(0, 0);
            this.treeView1.Name = "treeView1";
            this.treeView1.SelectedImageIndex = 0;
            this.treeView1.Size = new System.Drawing.Size(240, 268);
            this.treeView1.TabIndex = 0;
            this.treeView1.AfterExpand += new System.Windows.Forms.TreeViewEventHandler(this.treeView1_AfterExpand);
            // 
            // imageList1
            // 
            this.imageList1.Images.Clear();
            this.imageList1.Images.Add(((System.Drawing.Image)(resources.GetObject("resource"))));
            this.imageList1.Images.Add(((System.Drawing.Image)(resources.GetObject("resource1"))));
            // 
            // imageList2
            // 
            this.imageList2.ImageSize = new System.Drawing.Size(32, 32);
            this.imageList2.Images.Clear();
            this.imageList2.Images.Add(((System.Drawing.Image)(resources.GetObject("resource2"))));
            this.imageList2.Images.Add(((System.Drawing.Image)(resources.GetObject("resource3"))));
            // 
            // FileSysDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(240, 268);
            this.Controls.Add(this.treeView1);
            this.Menu = this.mainMenu1;
            this.Name = "FileSysDialog";
            this.Closing += new System.ComponentModel.CancelEventHandler(this.FileSysDialog_Closing);
            this.ResumeLayout(false);

		}
		#endregion

		public FileSysDialog(string[] filters)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			this.patterns = filters;

            // The 32x32 list is used when App.ScreenOffset is 2 or more; nodes use index 0 for
            // folders and 1 for files in either list.
            if (App.ScreenOffset >= 2)
            {
                treeView1.ImageList = imageList2;
            }
            else
            {
                treeView1.ImageList = imageList1;
            };

            // Each folder node keeps its full path in Tag, which AddNodes and the Closing handler
            // read back.
            DirectoryInfo d = new DirectoryInfo("\\");
			DirectoryInfo[] dirs = d.GetDirectories();

			TreeNode node;
			foreach(DirectoryInfo dir in dirs)
			{
				node = treeView1.Nodes.Add(dir.Name);
                node.Tag = dir.FullName;
                node.ImageIndex = 0;
                node.SelectedImageIndex = 0;
                AddNodes(node);
            };
			
            TreeNode fnode;
			if (this.patterns != null)
			{
				for (int i = 0; i < patterns.Length; i++)
				{
					FileInfo[] files = d.GetFiles(this.patterns[i]);
					foreach(FileInfo file in files)
					{
						fnode = treeView1.Nodes.Add(file.Name);
						fnode.Tag = file.FullName;
                        fnode.ImageIndex = 1;
                        fnode.SelectedImageIndex = 1;
                    };
				};
			};
		}

		/// <summary>
		/// Reads the path from the node's Tag and adds its subfolders, then its pattern-matched
		/// files. Any exception is swallowed, leaving whatever children were added before it.
		/// </summary>
		private void AddNodes(TreeNode node)
		{		
			try
			{
				DirectoryInfo d     = new DirectoryInfo(node.Tag.ToString());
				DirectoryInfo[] dirs = d.GetDirectories();

                TreeNode subNode;
				foreach(DirectoryInfo dir in dirs)
				{
					subNode = node.Nodes.Add(dir.Name);
                    subNode.Tag = dir.FullName;
                    subNode.ImageIndex = 0;
                    subNode.SelectedImageIndex = 0;
                };
			
                TreeNode fsubNode;
				if (this.patterns != null)
				{
					for (int i = 0; i < patterns.Length; i++)
					{
						FileInfo[] files = d.GetFiles(this.patterns[i]);
						foreach(FileInfo file in files)
						{
							fsubNode = node.Nodes.Add(file.Name);
							fsubNode.Tag = file.FullName;
                            fsubNode.ImageIndex = 1;
                            fsubNode.SelectedImageIndex = 1;
                        };
					};
				};
			}
			catch 
			{
			};
		}

		/// <summary>
		/// Fills every child folder that has no nodes yet, so it shows as expandable before it is
		/// opened.
		/// </summary>
		private void treeView1_AfterExpand(object sender, TreeViewEventArgs e)
		{
			foreach(TreeNode node in e.Node.Nodes)
			{
				if (node.ImageIndex == 0 && node.Nodes.Count == 0)
				{
					this.AddNodes(node);
				}
			}
		}

		private void FileSysDialog_Closing(object sender, CancelEventArgs e)
		{
			if (this.DialogResult == DialogResult.OK)
			{
				// If pattern is not null, user is looking for file
				if (this.patterns != null)
				{
					string path = treeView1.SelectedNode != null ? treeView1.SelectedNode.Tag.ToString() : String.Empty;
					for (int i = 0; i < patterns.Length; i++)
					{
						// "*.txt" becomes ".txt" and is compared case-sensitively against the end
						// of the path: "\\Docs\\a.txt" matches, "\\Docs\\a.TXT" does not, and an
						// empty path matches nothing.
						string pattern = patterns[i].Replace("*.", ".");
						if (path.Length >= pattern.Length && path.Substring(path.Length - pattern.Length) == pattern)
						{
							SelectedFile = path;
							break;
						};
					};
					
					if (SelectedFile == String.Empty)
					{
						MessageBox.Show("Please select a file.", App.Name);
						e.Cancel = true;
					};	
				}
				else if (treeView1.SelectedNode != null)
				{
					// In folder mode the tree holds only folder nodes, so this Tag is a directory
					// path.
					SelectedFolder = treeView1.SelectedNode.Tag.ToString();
				};
			};
		}

        private void mnuOK_Click(object sender, EventArgs e)
        {
            // Setting DialogResult on a modal form closes it, which raises FileSysDialog_Closing.
            this.DialogResult = DialogResult.OK;
        }

        private void mnuCancel_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
        }
    }
}
