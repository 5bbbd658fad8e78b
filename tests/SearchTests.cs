/*
 * Searches the demo index from the published sample, which holds DP12345 sheets 1 and 2, SO12345
 * sheet 1 and DP23456-A sheet 1. It checks series filtering, prefix against exact matching, and
 * how names and list columns are built. The last test instead scans a temporary folder for disc
 * description files.
 */
using System.IO;
using System.Linq;
using System.Threading;
using LANTAVIA;
using Xunit;

namespace CadastralIndexLib.Tests
{
	public class SearchTests
	{
		[Fact]
		public void SearchFindsAPlansSheetsInASeries()
		{
			IndexFile demo = Demo.Start().IndexFiles[0];

			var sheets = demo.Search("DP", "12345", false);

			Assert.Equal(new[] { "DP12345 Sheet 1", "DP12345 Sheet 2" }, sheets.Select(s => s.Name).OrderBy(n => n));
			Sheet first = sheets.Single(s => s.SheetNumber == "1");
			Assert.Equal("Colour", first.ColourText);
			Assert.Equal(new[] { "DP12345", "1", "Plan", "Colour" }, first.GetListViewItemData());
		}

		[Fact]
		public void SearchRules()
		{
			IndexFile demo = Demo.Start().IndexFiles[0];

			// a prefix matches longer numbers, an exact match does not
			Assert.Equal(3, demo.Search("(All)", "123", false).Count);
			Assert.Empty(demo.Search("(All)", "123", true));
			// the series filters; a series starting with "(" means all series
			Assert.Equal(new[] { "SO12345 Sheet 1" }, demo.Search("SO", "12345", true).Select(s => s.Name));
			Assert.Equal(3, demo.Search("(All Series)", "12345", true).Count);
			// a suffix joins the plan number with '-'
			Sheet suffixed = Assert.Single(demo.Search("(All)", "23456", true));
			Assert.Equal("DP23456-A Sheet 1", suffixed.Name);
			Assert.Equal(new[] { "DP23456-A", "1", "Plan", "B&W" }, suffixed.GetListViewItemData());
		}

		[Fact]
		public void AddSearchLocationFindsDiscXmlFilesAndPassesOverOthers()
		{
			string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()), disc = Path.Combine(folder, "Library Files", "North Auckland 03");
			Directory.CreateDirectory(disc);
			File.WriteAllText(Path.Combine(disc, "North Auckland 03.xml"), "<discid><shortcode><district>1</district><disc>3</disc></shortcode></discid>");
			File.WriteAllText(Path.Combine(folder, "other.xml"), "<settings><shortcode><district>2</district><disc>1</disc></shortcode></settings>");
			File.WriteAllText(Path.Combine(folder, "broken.xml"), "<discid>");
			try
			{
				Demo.Clean();
				SearchEngine engine = new SearchEngine();
				ManualResetEvent complete = new ManualResetEvent(false);
				engine.OnStartupComplete += (s, e) => complete.Set();

				engine.AddSearchLocation(folder);

				// WaitOne(0) does not wait, so start-up must already be reported complete when
				// AddSearchLocation returns.
				Assert.True(complete.WaitOne(0));
				// The disc file under Library Files gives district 1 disc 3. other.xml, though it
				// holds a shortcode, and the malformed broken.xml must both be passed over without
				// stopping the scan.
				Assert.True(engine.IsFound(1, 3));
				Assert.False(engine.IsFound(2, 1));
				// search locations are kept for a licence only
				Assert.Empty(engine.SearchPaths);
			}
			finally
			{
				Directory.Delete(folder, true);
			}
		}
	}
}
