/*
 * Checks start-up against the update server Demo runs. Every district's index is requested, and
 * the ones the server holds are downloaded and compared byte for byte while the rest report
 * errors. An index changed on the server replaces the local copy on the next start. The served
 * 00.idx and the added 01.idx are restored or deleted in finally blocks, since every later test
 * downloads from the same server folder.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using LANTAVIA;
using Xunit;
using Environment = LANTAVIA.Environment;

namespace CadastralIndexLib.Tests
{
	public class StartupTests
	{
		[Fact]
		public void StartDownloadsTheIndexesReportsEachDistrictAndThenChecksForUpdates()
		{
			string district1 = Path.Combine(Demo.ServerFolder, "01.idx");
			// Serving a copy of the demo index as district 1 gives a second district to download.
			// No other district has a file there, so the server answers those with 404.
			File.Copy(Path.Combine(Demo.ServerFolder, "00.idx"), district1, true);
			try
			{
				var status = new ConcurrentDictionary<int, InitalStartupSteps>();
				var messages = new ConcurrentQueue<string>();
				int reports = Demo.Reports.Length;
				Demo.Start(engine =>
				{
					engine.OnStartupStatus += (s, e) => status[e.District] = e.Step;
					engine.OnStartupMessage += (s, e) => messages.Enqueue(e.Message);
				});

				// Each handler call overwrites its district's entry, so these check the last step
				// each district reported. Range(2, 11) covers districts 2 to 12.
				Assert.Equal(InitalStartupSteps.Completed, status[0]);
				Assert.Equal(InitalStartupSteps.Completed, status[1]);
				Assert.All(Enumerable.Range(2, 11), d => Assert.Equal(InitalStartupSteps.Error, status[d]));
				Assert.Contains("Start up Complete!", messages);
				Assert.Equal(File.ReadAllBytes(Path.Combine(Demo.ServerFolder, "00_001.dat")), File.ReadAllBytes(Environment.IndexesFolder + "00_001.dat"));
				Assert.Equal(File.ReadAllBytes(district1), File.ReadAllBytes(Environment.IndexesFolder + "01.idx"));
				// the update check that follows start-up reported this installation (Demo.Start waits for it)
				Assert.StartsWith("-1\t", Demo.Reports.Last());
			}
			finally
			{
				File.Delete(district1);
			}
		}

		[Fact]
		public void ASecondStartReplacesAnIndexTheServerChanged()
		{
			string served = Path.Combine(Demo.ServerFolder, "00.idx");
			byte[] original = File.ReadAllBytes(served);
			Demo.Start();
			try
			{
				using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + served + ";Version=3;"))
				using (SQLiteCommand command = new SQLiteCommand("INSERT INTO plans (id, planseries, plannumber, suffix) VALUES (99, 'LT', '1', '')", conn))
				{
					conn.Open();
					command.ExecuteNonQuery();
				}
				var status = new List<InitalStartupSteps>();
				// clean is false, so the index downloaded by the start above stays and must be
				// replaced rather than fetched into an empty folder.
				SearchEngine engine = Demo.Start(e => e.OnStartupStatus += (s, a) => { if (a.District == 0) status.Add(a.Step); }, false);

				Assert.Equal(InitalStartupSteps.Completed, status.Last());
				Assert.Equal(File.ReadAllBytes(served), File.ReadAllBytes(Environment.IndexesFolder + "00.idx"));
				IndexFile demo = engine.IndexFiles[0];
				demo.Open();
				Assert.Contains("LT", demo.PlanSeries);
			}
			finally
			{
				File.WriteAllBytes(served, original);
			}
		}

		[Fact]
		public void DistrictsOfferTheDemoIndexAndRememberTheSelectedOne()
		{
			SearchEngine engine = Demo.Start();

			IndexFile demo = Assert.Single(engine.IndexFiles);
			Assert.Equal(0, demo.DistrictID);
			engine.SelectedDistrict = demo;
			Assert.Equal(0, engine.SelectedDistrict.DistrictID);
			demo.Open();
			Assert.Equal(new[] { "DP", "SO" }, demo.PlanSeries.OrderBy(p => p));
		}
	}
}
