using System.IO;

namespace LANTAVIA.IO
{
	/// <summary>
	/// Creates the shared data folders that every user of this machine works in.
	/// </summary>
	public static class CommonFolderSecurity
	{
		public static void SetCompanyFolder(string path)
		{
			Directory.CreateDirectory(path);
		}

		public static void SetSubFolder(string path)
		{
			Directory.CreateDirectory(path);
		}
	}
}
