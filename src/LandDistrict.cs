/*
 * Fixed table of land districts, each with an id, a name and a disc count, plus lookups by id that
 * return fallback values when an id is not in the table.
 */
using System.Collections.Generic;
using System.Linq;

namespace LANTAVIA
{
	public class LandDistrict
	{
		public int Id { get; private set; }
		public string Name { get; private set; }
		public int DiscCount { get; private set; }

		public LandDistrict(int id, string name, int diskCount)
		{
			this.Id = id;
			this.Name = name;
			this.DiscCount = diskCount;
		}

		public static string GetName(int id)
		{
			// Linear search over the table; if ids were ever duplicated, the first match would
			// win.
			var dist = Districts.FirstOrDefault(d => d.Id == id);

			// For an id missing from Districts, such as 42, this returns "Unknown District (42)"
			// rather than null.
			return dist != null ? dist.Name : ("Unknown District (" + id + ")");
		}

		public static int GetDiscCount(int id)
		{
			var dist = Districts.FirstOrDefault(d => d.Id == id);

			// An unknown id yields a disc count of 0 rather than an exception.
			return dist != null ? dist.DiscCount : 0;
		}

		// Database File Listing
		public static LandDistrict[] Districts = new List<LandDistrict>() {
				 new LandDistrict(0, "Demo", 1)
				,new LandDistrict(1, "North Auckland", 20)
				,new LandDistrict(2, "South Auckland", 17)
				,new LandDistrict(3, "Taranaki", 5)
				,new LandDistrict(4, "Wellington", 14)
				,new LandDistrict(5, "Gisborne", 4)
				,new LandDistrict(6, "Hawkes Bay", 5)
				,new LandDistrict(7, "Canterbury", 9)
				,new LandDistrict(8, "Marlborough", 2)
				,new LandDistrict(9, "Nelson", 4)
				,new LandDistrict(10, "Westland", 2)
				,new LandDistrict(11, "Otago", 6)
				,new LandDistrict(12, "Southland", 3)
		}.ToArray();
	}
}
