/*
 * Takes an update server URL and a plan number, starts a SearchEngine and blocks until it reports
 * startup complete, then opens the selected or first district, searches it for exact matches,
 * writes the first hit's images as PNG files and prints the recent items.
 */
using System;
using System.IO;
using System.Threading;
using LANTAVIA;
using Environment = LANTAVIA.Environment;

// Example.exe SERVERURL PLANNUMBER: starts the library against an update server, searches a plan and opens its first sheet.
static class Program
{
	static int Main(string[] args)
	{
		if (args.Length != 2)
		{
			Console.Error.WriteLine("Example.exe SERVERURL PLANNUMBER");
			return 1;
		}
		// Must be set before anything builds a LANTAVIAService, whose constructor appends
		// LANTAVIA.asmx directly to this value.
		Environment.UpdateServerURL = args[0];

		SearchEngine engine = new SearchEngine();
		ManualResetEvent started = new ManualResetEvent(false);
		engine.OnStartupMessage += (s, e) => Console.WriteLine(e.Message);
		engine.OnStartupStatus += (s, e) => Console.WriteLine("District " + e.District + ": " + e.Step);
		engine.OnStartupComplete += (s, e) => started.Set();
		engine.Start();
		// Blocks until OnStartupComplete fires; the handlers are attached before Start so no event
		// is missed.
		started.WaitOne();

		Console.WriteLine("Districts: " + string.Join(", ", (object[])engine.IndexFiles));
		IndexFile district = engine.SelectedDistrict ?? engine.IndexFiles[0];
		district.Open();
		Console.WriteLine(district + " plan series: " + string.Join(", ", district.PlanSeries));

		var sheets = district.Search("(All)", args[1], Settings.ExactMatch);
		foreach (Sheet sheet in sheets)
			Console.WriteLine(string.Join(" | ", sheet.GetListViewItemData()));
		if (sheets.Count == 0)
			return 1;

		foreach (ImageSearchResult image in engine.GetImages(sheets[0]))
		{
			string filename = sheets[0].Name + ".png";
			File.WriteAllBytes(filename, ((MemoryStream)image.ImageStream).ToArray());
			Console.WriteLine("Wrote " + filename);
		}

		foreach (MRUItem item in MRUItem.LoadMRU())
			Console.WriteLine("Recent: " + item.Description + " sheet " + item.SheetNumber);
		return 0;
	}
}
