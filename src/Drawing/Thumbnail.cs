using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace LANTAVIA.Drawing
{
	public static class Thumbnail
	{
		const int SliceWidth = 200;
		const int SliceHeight = 60;

		/// <summary>
		/// A recent file's thumbnail: the sheet scaled down to SliceWidth, cut to a strip from its top.
		/// </summary>
		public static Bitmap MakeSlice(Bitmap image)
		{
			int width = Math.Min(SliceWidth, image.Width);
			int height = Math.Max(1, image.Height * width / image.Width);
			Bitmap slice = new Bitmap(width, Math.Min(SliceHeight, height));
			using (Graphics g = Graphics.FromImage(slice))
			{
				g.InterpolationMode = InterpolationMode.HighQualityBicubic;
				g.DrawImage(image, 0, 0, width, height);
			}
			return slice;
		}
	}
}
