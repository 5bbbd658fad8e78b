/*
 * Pairs a Sheet with an image stream that callers set later.
 */
namespace LANTAVIA
{
	public class ImageSearchResult
	{
		public Sheet Sheet { get; private set; }
		public System.IO.Stream ImageStream { get; set; }

		public ImageSearchResult(Sheet sheet)
		{
			this.Sheet = sheet;
		}
	}
}
