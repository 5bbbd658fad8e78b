/*
 * Checks the image path against the published sample. A sheet found through the demo index is
 * decrypted out of the downloaded library file and must equal the sample image byte for byte.
 * Opening it adds a recent-file entry with a thumbnail, and damaged or missing library data is
 * refused. Most tests begin with Demo.Start, which empties the data folders and waits for
 * start-up, so none depends on recent files or indexes left by another test.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading;
using LANTAVIA;
using Xunit;
using Environment = LANTAVIA.Environment;

namespace CadastralIndexLib.Tests
{
	public class ImageTests
	{
		/// <summary>
		/// Blocks up to 30 seconds for the callback. AsyncState must be the
		/// SearchEngine.GetImagesDelegate that began the call, since EndInvoke on it gives the
		/// results, so any call passed here has to be started that way.
		/// </summary>
		static List<ImageSearchResult> Wait(Action<AsyncCallback> call)
		{
			List<ImageSearchResult> results = null;
			ManualResetEvent done = new ManualResetEvent(false);
			call(ar => { results = ((SearchEngine.GetImagesDelegate)ar.AsyncState).EndInvoke(ar); done.Set(); });
			Assert.True(done.WaitOne(30000));
			return results;
		}

		/// <summary>
		/// This casts rather than copies, so a result whose stream is anything but a MemoryStream
		/// fails with an InvalidCastException.
		/// </summary>
		static byte[] Bytes(ImageSearchResult result) => ((MemoryStream)result.ImageStream).ToArray();

		[Fact]
		public void GetImagesDecryptsTheSheetsImageFromTheLibraryFile()
		{
			SearchEngine engine = Demo.Start();
			Sheet sheet = Demo.Find(engine, "12345", "2");

			Assert.Equal(Demo.SampleImage("dp12345-2.png"), Bytes(Assert.Single(engine.GetImages(sheet))));
			Assert.Equal(Demo.SampleImage("dp12345-2.png"), Bytes(Assert.Single(Wait(callback => engine.GetImagesAsync(sheet, callback)))));
		}

		[Fact]
		public void RecentFilesListOpenedSheetsWithThumbnailsAndReopenThem()
		{
			SearchEngine engine = Demo.Start();
			Sheet sheet = Demo.Find(engine, "23456");
			engine.GetImages(sheet);

			MRUItem item = Assert.Single(MRUItem.LoadMRU());
			Assert.Equal("DP23456-A", item.Description);
			Assert.True(File.Exists(Environment.RecentFilesFolder + "Recent-0-" + sheet.ID + ".png"));
			Assert.Equal(Demo.SampleImage("dp23456a.png"), Bytes(Assert.Single(Wait(callback => engine.OpenMRUItem(item, callback)))));
		}

		[Fact]
		public void RecentFilesKeepTheNewestOfEachSheetWithinTheCap()
		{
			SearchEngine engine = Demo.Start();
			Sheet first = Demo.Find(engine, "12345", "1"), second = Demo.Find(engine, "12345", "2");
			// 35 older entries of the demo district, one of another district, and the thumbnails of the first and last
			File.WriteAllLines(Environment.RecentFilesFolder + "MRU.txt", new[] { "5;1;DP1;1;Plan" }.Concat(Enumerable.Range(100, 35).Select(i => "0;" + i + ";DP" + i + ";1;Plan")));
			File.WriteAllBytes(Environment.RecentFilesFolder + "Recent-0-100.png", new byte[1]);
			File.WriteAllBytes(Environment.RecentFilesFolder + "Recent-0-134.png", new byte[1]);

			// The opens go first, second, first, which should leave first on top just once. The 35
			// seeded district-0 entries (IDs 100 to 134) follow, and the cap of 30 keeps 28 of
			// them, starting with 100, while the district-5 entry is expected to go.
			engine.GetImages(first);
			engine.GetImages(second);
			engine.GetImages(first);

			var items = MRUItem.LoadMRU();
			Assert.Equal(30, items.Count);
			Assert.Equal(new[] { first.ID, second.ID, 100 }, items.Take(3).Select(i => i.FileID));
			Assert.All(items, i => Assert.Equal(0, i.DistrictID));
			Assert.True(File.Exists(Environment.RecentFilesFolder + "Recent-0-100.png"));
			Assert.False(File.Exists(Environment.RecentFilesFolder + "Recent-0-134.png"));
			Assert.True(File.Exists(Environment.RecentFilesFolder + "Recent-0-" + second.ID + ".png"));
		}

		[Fact]
		public void LibraryFileRefusesDamagedFiles()
		{
			// Reading Demo.ServerFolder runs Demo's static constructor, which publishes the
			// sample, so there is a library file to copy although no engine is started. All damage
			// goes to a temporary copy.
			string file = Path.Combine(Demo.ServerFolder, "00_001.dat"), copy = Path.GetTempFileName();
			byte[] bytes = File.ReadAllBytes(file);
			try
			{
				File.WriteAllText(copy, "not a library file");
				Assert.Equal("Unknown File type", Assert.ThrowsAny<Exception>(() => new LibraryFile(copy)).Message);
				File.WriteAllBytes(copy, bytes.Concat(new byte[1]).ToArray());
				Assert.Equal("LibraryFile is bigger than expected!", Assert.ThrowsAny<Exception>(() => new LibraryFile(copy)).Message);
				File.WriteAllBytes(copy, bytes.Take(bytes.Length - 1).ToArray());
				Assert.Equal("LibraryFile is shorter than expected!", Assert.ThrowsAny<Exception>(() => new LibraryFile(copy)).Message);

				// the last byte belongs to the last image: damaged, it no longer matches its MD5
				bytes[bytes.Length - 1] ^= 0xFF;
				File.WriteAllBytes(copy, bytes);
				LibraryFile library = new LibraryFile(copy);
				Assert.Equal("File fails Chksum test", Assert.ThrowsAny<Exception>(() => library.GetImageStream(library.GetFiles(4).Single())).Message);
			}
			finally
			{
				File.Delete(copy);
			}
		}

		[Fact]
		public void ASheetTheLibraryDoesNotHoldGivesNoImage()
		{
			SearchEngine engine = Demo.Start();
			using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + Environment.IndexesFolder + "00.idx;Version=3;"))
			using (SQLiteCommand command = new SQLiteCommand("UPDATE sheets SET filenumber = 99", conn))
			{
				conn.Open();
				command.ExecuteNonQuery();
			}

			// Publish numbers files from 1 up to the number of sample images, so 99 names nothing
			// in 00_001.dat. The result must be empty and no recent file recorded.
			Assert.Empty(engine.GetImages(Demo.Find(engine, "12345")));
			Assert.Empty(MRUItem.LoadMRU());
		}
	}
}
