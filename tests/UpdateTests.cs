using System.IO;
using System.Linq;
using System.Threading;
using LANTAVIA;
using Xunit;

namespace CadastralIndexLib.Tests
{
	public class UpdateTests
	{
		static bool CheckRaisesUpdate(SearchEngine engine)
		{
			ManualResetEvent raised = new ManualResetEvent(false);
			engine.OnUpdateAvailable += (s, e) => raised.Set();
			int reports = Demo.Reports.Length;
			engine.ForceCheckForUpdate();
			Demo.WaitFor(() => Demo.Reports.Length > reports);
			return raised.WaitOne(3000);
		}

		[Fact]
		public void ANewerInstallerIsDownloadedAndAnnounced()
		{
			string installer = Path.Combine(Demo.ServerFolder, "LANTAVIA Cadastral Index-99.1.0.0.msi");
			File.WriteAllText(installer, "the installer");
			try
			{
				SearchEngine engine = Demo.Start();

				Assert.True(CheckRaisesUpdate(engine));
				Assert.Equal("99.1.0.0", engine.UpdateDetails.UpdateToVersion);
				Assert.Equal("the installer", File.ReadAllText(engine.UpdateDetails.LocalMSIFile));
			}
			finally
			{
				File.Delete(installer);
			}
		}

		[Fact]
		public void NoUpdateWithoutANewerInstallerAndNoCheckWithinThreeHours()
		{
			string installer = Path.Combine(Demo.ServerFolder, "LANTAVIA Cadastral Index-0.0.0.1.msi");
			File.WriteAllText(installer, "an old installer");
			try
			{
				SearchEngine engine = Demo.Start();
				Assert.False(CheckRaisesUpdate(engine));
				Assert.Null(engine.UpdateDetails);
			}
			finally
			{
				File.Delete(installer);
			}

			// a start within three hours of the last check does not check again
			ManualResetEvent paused = new ManualResetEvent(false);
			MessageEventHandler listener = (s, e) => { if (e.Message.EndsWith("No need to check for updates until later.")) paused.Set(); };
			LANTAVIA.Environment.OnLogUpdate += listener;
			int reports = Demo.Reports.Length;
			Demo.Start(clean: false);
			Assert.True(paused.WaitOne(30000));
			LANTAVIA.Environment.OnLogUpdate -= listener;
			Assert.Equal(reports, Demo.Reports.Length);
		}
	}
}
