/*
 * Wraps one district's SQLite index database, opened read-only. Open fills PlanSeries with the
 * distinct series in the plans table. The two Search overloads join plans to sheets and turn each
 * row into a Sheet stamped with this file's DistrictID. Each call builds and disposes its own
 * connection from ConnectionString, so no connection is held between calls, and Search does not
 * depend on Open having run first.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;

namespace LANTAVIA
{
	public class IndexFile
	{
		public int DistrictID { get; private set; }
		private string Filename { get; set; } = "";
		public List<string> PlanSeries = new List<string>();
		public string FileVersion = "";
		public string DistrictName { get; private set; } = "";

		public IndexFile(string filename, int districtID, string districtName)
		{
			Filename = filename;
			DistrictName = districtName;
			DistrictID = districtID;
		}

		/// <summary>
		/// Read Only=True keeps every query here from writing to the index file; Version=3 selects
		/// the SQLite 3 format.
		/// </summary>
		public string ConnectionString
		{
			get
			{
				return "Data Source=" + Filename + ";Version=3;Read Only=True;";
			}
		}

		public void Open()
		{
			using (SQLiteConnection conn = new SQLiteConnection(ConnectionString))
			using (SQLiteDataAdapter planSeriesDataAdapter = new SQLiteDataAdapter("SELECT DISTINCT planseries FROM plans", conn))
			using (DataTable planSeriesTable = new DataTable())
			{
				planSeriesDataAdapter.Fill(planSeriesTable);

				// Clearing first makes a repeated Open replace the series list rather than append
				// duplicates.
				PlanSeries.Clear();
				foreach (DataRow dr in planSeriesTable.Rows)
					PlanSeries.Add(Convert.ToString(dr[0]));
			}
		}
		
		/// <summary>
		/// The PlanSeries parameter hides the field of the same name, so inside this method it is
		/// the filter value, not the list.
		/// </summary>
		public List<Sheet> Search(string PlanSeries, string criteria, bool ExactMatch)
		{
			List<Sheet> results = new List<Sheet>();
			string sql = "SELECT plans.planseries, plans.plannumber, plans.suffix, sheets.* From plans INNER JOIN sheets ON plans.id = sheets.planid " +
				"WHERE (plans.plannumber LIKE @criteria)";

			// Planseries
			bool filterSeries = PlanSeries.Trim().Length > 0 && !PlanSeries.StartsWith("(");
			// A blank series, or any value starting with "(", leaves out the series filter so
			// every series is searched.
			if (filterSeries)
				sql += " AND (plans.planseries = @planseries) ";

			// LIMIT caps the rows returned at SearchEngine.MaxSearchResults.
			sql += string.Format(" LIMIT {0};", SearchEngine.MaxSearchResults);

			using (SQLiteConnection conn = new SQLiteConnection(ConnectionString))
			using (DataTable resultTable = new DataTable())
			using (SQLiteDataAdapter sheetDataAdapter = new SQLiteDataAdapter(sql, conn))
			{
				// Without ExactMatch a trailing % makes LIKE a prefix match, so "12" becomes "12%"
				// and matches 12, 120 and 1234; null criteria becomes "" and, non-exact, "%"
				// matches every plan number.
				sheetDataAdapter.SelectCommand.Parameters.AddWithValue("@criteria", (criteria ?? "") + (ExactMatch ? "" : "%"));
				if (filterSeries)
					sheetDataAdapter.SelectCommand.Parameters.AddWithValue("@planseries", PlanSeries);

				sheetDataAdapter.Fill(resultTable);

				foreach (DataRow dr in resultTable.Rows)
					results.Add(new Sheet(DistrictID, dr));
			}

			return results;
		}
		
		public override string ToString() { return DistrictName; }

		/// <summary>
		/// Looks up a single sheet by its sheets.id and returns it, or null when no row matches.
		/// </summary>
		internal Sheet Search(int fileID)
		{
			string sql = string.Format("SELECT plans.planseries, plans.plannumber, plans.suffix, sheets.* From plans INNER JOIN sheets ON plans.id = sheets.planid " +
				"WHERE sheets.id={0} ", fileID);

			using (SQLiteConnection conn = new SQLiteConnection(ConnectionString))
			using (DataTable resultTable = new DataTable())
			using (SQLiteDataAdapter sheetDataAdapter = new SQLiteDataAdapter(sql, conn))
			{
				sheetDataAdapter.Fill(resultTable);

				// Returns on the first row, so at most one Sheet is built.
				foreach (DataRow dr in resultTable.Rows)
					return new Sheet(DistrictID, dr);
			}
			return null;
		}
	}
}
