namespace TorsaLio
{
	/// <summary>
	/// Shared names of the main window.
	/// </summary>
	public class Library
	{
		/// <summary>
		/// Image indexes of the feed tree's ImageList (imageList1 and imageList3 hold the same
		/// order); a node's image index also tells what kind of node it is.
		/// </summary>
		public enum ImageType
		{
			Feed = 5,
			Folder = 6,
			Item = 7,
			Ad = 9
		}
	}
}
