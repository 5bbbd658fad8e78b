using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace LANTAVIA
{
	/// <summary>
	/// The following section outlines some key areas, setup for different users.
	/// </summary>
	public static class Environment
	{
		/// <summary>
		/// Arguements passed to us for logging events
		/// </summary>
		public static event MessageEventHandler OnLogUpdate;

		/// <summary>
		/// Where to look for the settings file. It also should house a sub folder that houses the MRU items as well.
		/// 
		/// A Demo version looks in "C:\ProgramData\LANTAVIA\Cadastral Index\"
		/// A normal looks in "C:\ProgramData\LANTAVIA\Cadastral Index\"
		/// </summary>
		public static string CompanyFolder
		{
			get
			{
				// Builds CommonApplicationData plus "\ICS", creating it through
				// CommonFolderSecurity only when it is missing. The path comes back with a
				// trailing backslash so callers can append names directly.
				string t = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData).TrimEnd(new char[] { Path.DirectorySeparatorChar }) + @"\ICS";
				if (!Directory.Exists(t))
					IO.CommonFolderSecurity.SetCompanyFolder(t);
				return t + @"\";
			}
		}

		/// <summary>
		/// Ends with a slash because SendInfo appends a page name straight onto it.
		/// </summary>
		public static string UpdateServerURL = @"https://updates.example/WebServices/";

		/// <summary>
		/// Location of the local files. This uses the Common folders.
		/// </summary>
		private static string DataFolder
		{
			get
			{
				// Every folder getter below checks the disk again on each access and creates the
				// folder if it has gone.
				var path = CompanyFolder + "Cadastral Index";
				if (!Directory.Exists(path))
					IO.CommonFolderSecurity.SetSubFolder(path);
				return path + @"\";
			}
		}

		public static string UpdatesFolder
		{
			get
			{
				var path = DataFolder + "Updates";
				if (!Directory.Exists(path))
					IO.CommonFolderSecurity.SetSubFolder(path);
				return path + @"\";
			}
		}

		public static string IndexesFolder
		{
			get
			{
				var path = DataFolder + "Indexes";
				if (!Directory.Exists(path))
					IO.CommonFolderSecurity.SetSubFolder(path);
				return path + @"\";
			}
		}

		public static string RecentFilesFolder
		{
			get
			{
				var path = DataFolder + "Recent Files";
				if (!Directory.Exists(path))
					IO.CommonFolderSecurity.SetSubFolder(path);
				return path + @"\";
			}
		}

		public static string LogsFolder
		{
			get
			{
				var path = DataFolder + "Logs";
				if (!Directory.Exists(path))
					IO.CommonFolderSecurity.SetSubFolder(path);
				return path + @"\";
			}
		}

		/// <summary>
		/// This is computed once, when the class is first used, so reading any Environment member
		/// can already create the data folders.
		/// </summary>
		public static string HintsFilename = DataFolder + "Hints.txt";

		private static string LogFileName { get { return LogsFolder + "Log.txt"; } }
		/// <summary>
		/// Holds every message since the process started; TruncateLog only rewrites the file and
		/// never clears this.
		/// </summary>
		private static StringBuilder InMemoryLog = new StringBuilder();

		public static string LogContent() { return InMemoryLog.ToString(); }

		/// <summary>
		/// Order matters: memory first, then listeners, then the file. A failing file write still
		/// leaves the message in memory. A throwing handler skips the file write. All errors go to
		/// the console and are swallowed.
		/// </summary>
		public static void LogMessage(string message)
		{
			// this holds the user form of "Time:  message"
			var userMsg = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + message;
			try
			{
				InMemoryLog.AppendLine(userMsg);
				OnLogUpdate?.Invoke(null, new MessageEventArgs(userMsg, false));
				// The file is opened in append mode and closed again on every message.
				using (TextWriter tw = new StreamWriter(LogFileName, true))
				{
					tw.WriteLine(userMsg);
				}
			}
			catch (Exception e)
			{
				Console.WriteLine(e.Message);
			}
		}

		/// <summary>
		/// Always replaces the whole file with a single "Created Log File." line, whatever its
		/// size.
		/// </summary>
		public static void TruncateLog()
		{
			try
			{
				using (TextWriter tw = new StreamWriter(LogFileName, false))
				{
					tw.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " Created Log File.");
				}
			}
			catch (Exception e)
			{
				Console.WriteLine(e.Message);
			}
		}

		public static string SettingsFile
		{
			get
			{
				// A missing file is created holding only an empty root element. For example, a
				// RootName of "/settings/" gives "<settings />".
				var path = DataFolder + "Settings.xml";
				if (!File.Exists(path))
					File.WriteAllText(path, "<" + LANTAVIA.Settings.RootName.Trim(new char[] { '/' }) + " />");

				return path;
			}
		}

		/// <summary>
		/// Only builds the path; unlike the folder getters, nothing is created here.
		/// </summary>
		public static string SecurityFile { get { return DataFolder + "SecTokenV2.dat"; } }
	}
}
