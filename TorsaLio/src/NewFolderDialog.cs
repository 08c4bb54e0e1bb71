namespace TorsaLio
{
	/// <summary>
	/// Asks for the name of a new folder; FolderName holds it on OK.
	/// </summary>
	public class NewFolderDialog : RenameDialog
	{
		public NewFolderDialog() : base("New Folder", string.Empty)
		{
		}

		public string FolderName
		{
			get { return NewName; }
		}
	}
}
