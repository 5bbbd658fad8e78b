/*
 * Represents one row of sheet data and formats it for display. The constructor copies named
 * columns of a DataRow into read-only properties. GetListViewItemData and Name build display text
 * from the plan series, number, suffix and sheet number.
 */
using System;
using System.Data;

namespace LANTAVIA
{
    public class Sheet
    {
        public int ID { get; private set; } = 0;
        public int DistrictID { get; set; } = 0;
        public int PlanID { get; private set; } = 0;
        public int Disc { get; private set; } = 0;
        public int File { get; private set; } = 0;
        public int FileNumber { get; private set; } = 0;

        public string SheetNumber { get; private set; } = String.Empty;
        public string SheetType { get; private set; } = String.Empty;
        public string Legible { get; private set; } = String.Empty;
        public bool Colour { get; private set; } = false;
        public string MD5 { get; private set; } = String.Empty;

        public string PlanSeries { get; private set; } = String.Empty;
        public string PlanNumber { get; private set; } = String.Empty;
        public string PlanSuffix { get; private set; } = String.Empty;

        /// <summary>
        /// Convert.ToInt32 throws on DBNull while Convert.ToString returns "", so the integer
        /// columns must be non-null. Any nonzero "colour" value means true.
        /// </summary>
        public Sheet(int DistrictID, DataRow dr)
        {
            this.DistrictID = DistrictID;
            ID = Convert.ToInt32(dr["id"]);
            PlanID = Convert.ToInt32(dr["planid"]);
            Disc = Convert.ToInt32(dr["disc"]);
            File = Convert.ToInt32(dr["file"]);
            FileNumber = Convert.ToInt32(dr["filenumber"]);
            SheetNumber = Convert.ToString(dr["sheetnumber"]);
            SheetType = Convert.ToString(dr["sheettype"]);
            Legible = Convert.ToString(dr["legible"]);
            Colour = Convert.ToInt32(dr["colour"]) != 0;
            MD5 = Convert.ToString(dr["chksum"]);
            PlanSeries = Convert.ToString(dr["planseries"]);
            PlanNumber = Convert.ToString(dr["plannumber"]);
            PlanSuffix = Convert.ToString(dr["suffix"]);
        }

        public string[] GetListViewItemData()
        {
            // Returns four cells in order: plan label, sheet number, type and colour text. For
            // example, "DP", "123" and suffix "A" give "DP123-A", and an empty suffix adds no
            // hyphen.
            return new string[] { PlanSeries + PlanNumber + (PlanSuffix.Length>0 ? '-' + PlanSuffix : ""), SheetNumber, SheetType, (Colour ? "Colour" : "B&W") };
        }

        /// <summary>
        /// Continuing that example, sheet number "2" gives "DP123-A Sheet 2". An empty suffix and
        /// an empty sheet number give just "DP123".
        /// </summary>
        public string Name => PlanSeries + PlanNumber + (PlanSuffix.Length > 0 ? '-' + PlanSuffix : "") + (SheetNumber.Length > 0 ? " Sheet " + SheetNumber : "");
        public string ColourText => Colour ? "Colour" : "B&W";
    }
}
