/*
 * Checks that preferences set through SearchEngine and the static Settings class are read back by
 * a new engine, and that a fresh settings file gives the defaults. It also checks how a log
 * message reaches the file, the memory log and listeners, and tries several small helpers.
 * Settings and Environment are static and shared by all tests, so each test that writes them first
 * calls Demo.Clean, which deletes Settings.xml and the log.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using LANTAVIA;
using Xunit;
using Environment = LANTAVIA.Environment;

namespace CadastralIndexLib.Tests
{
	public class SettingsTests
	{
		[Fact]
		public void PreferencesComeBackAfterBeingSet()
		{
			Demo.Clean();
			SearchEngine engine = new SearchEngine();
			Rectangle resized = Rectangle.Empty;
			engine.OnSizeChanged += (s, e) => resized = e.Rectangle;

			engine.ExactMatch = true;
			engine.UserSelectedPrinter = "Plotter";
			engine.UserSelectedPaperSize = "A3";
			engine.UserSelectedLandscape = false;
			Settings.SetViewWindowPosition(new Point(10, 20), new Size(300, 400));
			Settings.MainWindow.Width = 800;
			engine.UpdateUISize(new Rectangle(1, 2, 3, 4));

			SearchEngine again = new SearchEngine();
			Assert.True(again.ExactMatch);
			Assert.Equal("Plotter", again.UserSelectedPrinter);
			Assert.Equal("A3", again.UserSelectedPaperSize);
			Assert.False(again.UserSelectedLandscape);
			Assert.Equal(new[] { 10, 20, 300, 400, 800 }, new[] { Settings.ViewFormLeft, Settings.ViewFormTop, Settings.ViewFormWidth, Settings.ViewFormHeight, Settings.MainWindow.Width });
			Assert.Equal(new Rectangle(1, 2, 3, 4), resized);

			// a setting that can't be saved is reported in the log
			File.WriteAllText(Environment.SettingsFile, "not xml");
			// With the file no longer XML, the setter has to log the failure instead of throwing
			// out of the property, or the test would stop here.
			again.UserSelectedPrinter = "Laser";
			Assert.Contains("Error Setting user-selected-printer value in settings: ", File.ReadAllText(Environment.LogsFolder + "Log.txt"));
		}

		[Fact]
		public void AFreshSettingsFileGivesTheDefaults()
		{
			Demo.Clean();
			SearchEngine engine = new SearchEngine();

			Assert.False(engine.ExactMatch);
			Assert.Equal("", engine.UserSelectedPrinter);
			Assert.Equal("A4", engine.UserSelectedPaperSize);
			Assert.True(engine.UserSelectedLandscape);
			Assert.Equal(0, Settings.SelectedDistrict);
			Assert.False(Settings.ViewWindowMaximized);
		}

		[Fact]
		public void LogMessagesReachTheLogFileTheMemoryLogAndListenersUntilTruncated()
		{
			Demo.Clean();
			string message = "log check " + Guid.NewGuid(), heard = null;
			MessageEventHandler listener = (s, e) => heard = e.Message;
			Environment.OnLogUpdate += listener;
			try
			{
				// a locked log file still leaves the message in memory and with the listeners
				using (new FileStream(Environment.LogsFolder + "Log.txt", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
					Environment.LogMessage("locked " + message);
				// The log file is held with FileShare.None, so writing Log.txt fails. The message
				// must still reach the memory log and the listener, which gets it with text
				// prepended, hence EndsWith with a leading space.
				Assert.Contains("locked " + message, Environment.LogContent());
				Assert.EndsWith(" locked " + message, heard);
				Environment.LogMessage(message);
			}
			finally
			{
				// OnLogUpdate is static, so the handler is removed here, or it would keep firing
				// during later tests.
				Environment.OnLogUpdate -= listener;
			}

			Assert.EndsWith(" " + message, heard);
			Assert.Contains(heard, Environment.LogContent());
			Assert.Contains(heard, File.ReadAllText(Environment.LogsFolder + "Log.txt"));
			Environment.TruncateLog();
			Assert.EndsWith(" Created Log File.", Assert.Single(File.ReadAllLines(Environment.LogsFolder + "Log.txt")));
		}

		[Fact]
		public void ExportAndHelpers()
		{
			string tif = Path.GetTempFileName();
			try
			{
				Utilities.SaveTif(tif, new List<Bitmap> { new Bitmap(20, 10) });
				using (Image image = Image.FromFile(tif))
				{
					Assert.Equal(ImageFormat.Tiff, image.RawFormat);
					Assert.Equal(new Size(20, 10), image.Size);
				}
			}
			finally
			{
				File.Delete(tif);
			}

			// 1536 / 1024 is 1.5 with one decimal, and 2 << 20 is 2,097,152 bytes, 2 MB with none.
			// 3.25 × 2^30 bytes gives 3.25 GB with two, so in every case here the second argument
			// sets the decimals.
			Assert.Equal(new[] { "512 Bytes", "1.5 KB", "2 MB", "3.25 GB" }, new[] { Utilities.FormatFileSize(512, 0), Utilities.FormatFileSize(1536, 1), Utilities.FormatFileSize(2 << 20, 0), Utilities.FormatFileSize(3.25 * (1 << 30), 2) });
			Assert.Equal("UGxhbiAx", Utilities.Base64Encode("Plan 1"));
			Assert.Equal("Plan 1", Utilities.Base64Decode("UGxhbiAx"));
			Assert.Equal("Canterbury", LandDistrict.GetName(7));
			// A district number without a name gives a text carrying that number, not an
			// exception.
			Assert.Equal("Unknown District (42)", LandDistrict.GetName(42));
			Assert.Equal(20, LandDistrict.GetDiscCount(1));
		}
	}
}
