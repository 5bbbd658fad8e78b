using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using LANTAVIA;
using Xunit;
using Environment = LANTAVIA.Environment;

namespace CadastralIndexLib.Tests
{
	/// <summary>
	/// The stand-in update server on a free loopback port, serving the published sample, and a clean data folder for each test.
	/// </summary>
	static class Demo
	{
		/// <summary>
		/// The sample ships next to the test assembly, so the path follows wherever the tests are
		/// built.
		/// </summary>
		public static readonly string SampleFolder = Path.Combine(Path.GetDirectoryName(typeof(Demo).Assembly.Location), "sample");
		/// <summary>
		/// A new GUID per run, so a server folder and its installations.log never carry over from
		/// an earlier run.
		/// </summary>
		public static readonly string ServerFolder = Path.Combine(Path.GetTempPath(), "cadastral-server-" + Guid.NewGuid().ToString("N"));

		/// <summary>
		/// A static constructor runs once, on first use of Demo, so every test shares one published
		/// server and one URL.
		/// </summary>
		static Demo()
		{
			LANTAVIA.UpdateServer.Program.Publish(SampleFolder, ServerFolder);
			int port = FreePort();
			LANTAVIA.UpdateServer.Program.Start(ServerFolder, port);
			Environment.UpdateServerURL = "http://127.0.0.1:" + port + "/WebServices/";
		}

		public static int FreePort()
		{
			// Port 0 lets the system pick a free port; the probe stops before returning so the
			// server can bind it.
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			return port;
		}

		/// <summary>
		/// Each line is one report; no log yet counts as no reports.
		/// </summary>
		public static string[] Reports => File.Exists(Path.Combine(ServerFolder, "installations.log")) ? File.ReadAllLines(Path.Combine(ServerFolder, "installations.log")) : new string[0];

		/// <summary>
		/// Removes what the library writes: the indexes, the updates, the recent files, the log, Settings.xml and the token file.
		/// </summary>
		public static void Clean()
		{
			foreach (string folder in new[] { Environment.IndexesFolder, Environment.UpdatesFolder, Environment.RecentFilesFolder, Environment.LogsFolder })
				foreach (string file in Directory.GetFiles(folder))
					File.Delete(file);
			File.Delete(Environment.SettingsFile);
			File.Delete(Environment.SecurityFile);
		}

		/// <summary>
		/// A new SearchEngine started against the stand-in, back once start-up is complete.
		/// </summary>
		public static SearchEngine Start(Action<SearchEngine> subscribe = null, bool clean = true)
		{
			if (clean)
				Clean();
			// Counted before Start, so a report made during start-up is seen as new.
			int reports = Reports.Length;
			SearchEngine engine = new SearchEngine();
			// Handlers are attached before Start so they see the first start-up events.
			subscribe?.Invoke(engine);
			ManualResetEvent complete = new ManualResetEvent(false);
			engine.OnStartupComplete += (s, e) => complete.Set();
			engine.Start();
			Assert.True(complete.WaitOne(60000));
			// a clean start checks for updates: wait for its report, so that the check does not run into the next test
			if (clean)
				WaitFor(() => Reports.Length > reports);
			return engine;
		}

		public static void WaitFor(Func<bool> condition)
		{
			// 300 tries of 100 ms give about 30 seconds; the condition is checked once more after
			// the loop.
			for (int i = 0; i < 300 && !condition(); i++)
				Thread.Sleep(100);
			Assert.True(condition());
		}

		public static Sheet Find(SearchEngine engine, string planNumber, string sheetNumber = "1")
		{
			// Exact match on the first index file; null when no sheet has that number.
			return engine.IndexFiles[0].Search("(All)", planNumber, true).Find(s => s.SheetNumber == sheetNumber);
		}

		public static byte[] SampleImage(string name) => File.ReadAllBytes(Path.Combine(SampleFolder, name));
	}
}
