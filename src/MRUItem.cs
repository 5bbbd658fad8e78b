/*
 * Keeps the recent-sheets list in MRU.txt under RecentFilesFolder, one Key line per item, plus a
 * Recent-{district}-{file}.png thumbnail for each entry. AddItem drives the flow: it builds an
 * item from the sheet, reloads the list with LoadMRU, moves the item to the front, trims to
 * MaxMRUItems, writes the list with SaveMRU, deletes thumbnails no entry refers to, then saves the
 * new thumbnail. Key and Parse are inverses: Key joins five fields with ';' and Parse reads them
 * back by position.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace LANTAVIA
{
	public class MRUItem
	{
		public int DistrictID { get; private set; }
		public int FileID { get; private set; }
		public string SheetType { get; private set; }
		public string SheetNumber { get; private set; }
		public string Description { get; private set; }
		private static readonly int MaxMRUItems = 30;

		public MRUItem(Sheet sheet)
		{
			DistrictID = sheet.DistrictID;
			FileID = sheet.ID;
			// The suffix is added after a dash only when present, so series "DP", number "1234",
			// suffix "A" gives "DP1234-A", and an empty suffix gives "DP1234".
			Description = sheet.PlanSeries + sheet.PlanNumber + (sheet.PlanSuffix.Length > 0 ? "-" + sheet.PlanSuffix : "");
			this.SheetNumber = sheet.SheetNumber;
			this.SheetType = sheet.SheetType;
		}

		public MRUItem(int districtid, int fileid, string description, string sheetnum, string sheettype)
		{
			DistrictID = districtid;
			FileID = fileid;
			Description = description;
			this.SheetNumber = sheetnum;
			this.SheetType = sheettype;
		}

		/// <summary>
		/// Key is both the line written to MRU.txt and the identity AddItem uses to find
		/// duplicates.
		/// </summary>
		public string Key { get { return string.Format("{0};{1};{2};{3};{4}", DistrictID, FileID, Description, SheetNumber, SheetType); } }

		public static List<MRUItem> LoadMRU()
		{
			var Items = new List<MRUItem>();
			try
			{
				// Load Existing MRU File
				List<String> mru = new List<string>(File.ReadAllLines(Environment.RecentFilesFolder + "MRU.txt"));
				foreach (string s in mru)
				{
					// A line that fails to parse is skipped so one bad line does not lose the
					// rest; a missing or unreadable file is logged by the outer catch and an empty
					// list is returned.
					try
					{
						MRUItem item = MRUItem.Parse(s);
						// Demo mode keeps only district 0 entries and normal mode only nonzero
						// ones, so the two kinds never show together.
						if (SearchEngine.IsDemo && item.DistrictID != 0)
							continue;
						else if (!SearchEngine.IsDemo && item.DistrictID == 0)
							continue;

						Items.Add(item);
					}
					catch
					{

					}
				}
			}
			catch (Exception e)
			{
				Environment.LogMessage("Error reading in MRU File! " + e.Message);
			}

			return Items;
		}

		public static void AddItem(Sheet sheet, Stream ImageStream)
		{
			MRUItem item = new MRUItem(sheet);

			List<MRUItem> items = MRUItem.LoadMRU();

			// Remove Duplicates
			try
			{
				// Removing the matching Key before inserting at 0 moves a reopened sheet to the
				// top; with 30 items plus a new one, the count 31 leads to RemoveRange(30, 1),
				// dropping the oldest.
				items.RemoveAll(x => x.Key == item.Key);
				items.Insert(0, item);
				if (items.Count > MaxMRUItems)
					items.RemoveRange(MaxMRUItems, items.Count - MaxMRUItems);

			}
			catch (Exception e)
			{
				Environment.LogMessage("Error removing extra MRU Items: " + e.Message);
			}

			// The list saved here is the one LoadMRU filtered, so lines belonging to the other
			// mode are dropped from the file.
			MRUItem.SaveMRU(items);

			// Cleanup Old Files
			var di = new DirectoryInfo(Environment.RecentFilesFolder);
			if (di.Exists)
			{
				foreach (FileInfo fi in di.GetFiles())
				{
					try
					{
						if (fi.Name.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
						{
							// The name before the first '.' is split on '-', so
							// "Recent-3-4521.png" gives "Recent", "3", "4521"; files not in that
							// three-part numeric shape are left alone.
							string[] p = fi.Name.Substring(0, fi.Name.IndexOf('.')).Split('-');
							if (p.Length != 3)
								continue;

							int districtid, fileid;
							if (!int.TryParse(p[1], out districtid) || !int.TryParse(p[2], out fileid))
								continue;

							// Cleanup runs before the new thumbnail is written, and deletes any
							// thumbnail whose district and file ID no longer appear in the saved
							// list.
							if (items.Find(x => x.DistrictID == districtid && x.FileID == fileid) == null)
								fi.Delete();
						}
					}
					catch (Exception e)
					{
						Environment.LogMessage("Error cleaning up old MRU Items: " + e.Message);
					}
				}
			}

			// Save Thumbnail Image
			try
			{
				// A failure here is only logged; the MRU list has already been saved, so the entry
				// stays without a thumbnail.
				using (Bitmap image = new Bitmap(ImageStream))
				using (Bitmap thumbnail = LANTAVIA.Drawing.Thumbnail.MakeSlice(image))
				using (FileStream fs = File.Create(string.Format("{0}Recent-{1}-{2}.png", Environment.RecentFilesFolder, sheet.DistrictID, sheet.ID)))
					thumbnail.Save(fs, System.Drawing.Imaging.ImageFormat.Png);
			}
			catch (Exception e)
			{
				Environment.LogMessage("Error generating MRU Thumbnail: " + e.Message);
			}
		}

		static void SaveMRU(List<MRUItem> items)
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			foreach (MRUItem m in items)
			{
				sb.AppendLine(m.Key);
			}
			File.WriteAllText(Environment.RecentFilesFolder + "MRU.txt", sb.ToString());
		}

		public static MRUItem Parse(string key)
		{
			// Non-numeric IDs become 0 through TryParse, and a line with fewer than five fields
			// throws IndexOutOfRangeException, which LoadMRU catches.
			string[] p = key.Split(new char[] { ';' });
			int districtid;
			int fileid;
			int.TryParse(p[0], out districtid);
			int.TryParse(p[1], out fileid);
			string description = p[2];
			string sheetnum = p[3];
			string sheettype = p[4];
			return new MRUItem(districtid, fileid, description, sheetnum, sheettype);
		}
	}
}
