/*
 * Checks the update path. A check reports the installation to the server, which answers with a
 * newer version when it holds a newer installer, and the engine then downloads and announces it. A
 * download cut off midway must leave neither update details nor a file, and a start soon after a
 * check must not report again. Installers put in the server folder are deleted in finally blocks,
 * because the server picks the newest of them on every request.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using LANTAVIA;
using Xunit;

namespace CadastralIndexLib.Tests
{
	public class UpdateTests
	{
		/// <summary>
		/// This waits until the server has logged the check and only then gives the event up to 3
		/// seconds. A false result therefore means no announcement for a check that did reach the
		/// server.
		/// </summary>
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
		public void AnInstallerDownloadCutOffMidTransferIsNotTakenForTheUpdate()
		{
			SearchEngine engine = Demo.Start();
			string url = LANTAVIA.Environment.UpdateServerURL;
			// a server that asks for 99.2.0.0, then sends half of the installer and drops the connection
			HttpListener server = new HttpListener();
			server.Prefixes.Add(LANTAVIA.Environment.UpdateServerURL = "http://127.0.0.1:" + Demo.FreePort() + "/WebServices/");
			server.Start();
			ThreadPool.QueueUserWorkItem(_ =>
			{
				HttpListenerResponse soap = server.GetContext().Response;
				byte[] answer = Encoding.UTF8.GetBytes("<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><UpdateInstallationV4Response xmlns=\"http://tempuri.org/\">" +
					"<UpdateInstallationV4Result>&lt;result&gt;&lt;update-required version=\"99.2.0.0\"/&gt;&lt;/result&gt;</UpdateInstallationV4Result></UpdateInstallationV4Response></soap:Body></soap:Envelope>");
				soap.ContentType = "text/xml; charset=utf-8";
				soap.Close(answer, false);
				HttpListenerResponse installer = server.GetContext().Response;
				installer.ContentLength64 = 1000;
				installer.OutputStream.Write(new byte[500], 0, 500);
				installer.Abort();
			});
			// Either a logged download error or an announcement ends the wait. Announcing the half
			// file then fails on the asserts below instead of hanging the test.
			ManualResetEvent ended = new ManualResetEvent(false);
			MessageEventHandler listener = (s, e) => { if (e.Message.Contains("Error Downloading Update")) ended.Set(); };
			LANTAVIA.Environment.OnLogUpdate += listener;
			engine.OnUpdateAvailable += (s, e) => ended.Set();
			try
			{
				engine.ForceCheckForUpdate();
				Assert.True(ended.WaitOne(30000));
				Assert.Null(engine.UpdateDetails);
				Assert.False(File.Exists(LANTAVIA.Environment.UpdatesFolder + "LANTAVIA Cadastral Index-99.2.0.0.msi"));
			}
			finally
			{
				LANTAVIA.Environment.OnLogUpdate -= listener;
				// Restores the URL so that later tests reach Demo's server again.
				LANTAVIA.Environment.UpdateServerURL = url;
				server.Close();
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
			// clean is false, so the data folders from the start above are kept. Demo.Start then
			// does not wait for a report, and the report count must stay the same.
			Demo.Start(clean: false);
			Assert.True(paused.WaitOne(30000));
			LANTAVIA.Environment.OnLogUpdate -= listener;
			Assert.Equal(reports, Demo.Reports.Length);
		}
	}
}
