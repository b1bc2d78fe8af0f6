/*
 * Reads a comma-separated invoice export with no heading line, where each field sits at a fixed
 * column position, and maps each row into the blank GST invoice table made in the constructor.
 * Read loads the file and checks its shape in two ways: the column count, and where three expected
 * heading texts appear in the first row. It throws if either check fails. ColumnIndex serves that
 * check by searching only the first row's cells. Every Read call on one object fills and returns
 * the same table, so rows from earlier calls stay in it.
 */
using System;
using System.Data;
using Prompt.Library;

namespace Prompt.Import
{
    public class OverseasGST : IImportFormat
    {
        /// <summary>
        /// Created once per instance. Read appends rows to this table and returns it, so the caller
        /// gets this same table object.
        /// </summary>
        DataTable dtInvoice;

        public OverseasGST()
        {
            dtInvoice = Invoice.BlankGSTInvoice;
        }

        /// <summary>
        /// Returns the position of the first cell in row 0 whose trimmed text equals columnName,
        /// ignoring case. It returns -1 when the table has no rows or no cell matches. For example,
        /// a first-row cell " Amount " at position 140 gives 140 for "Amount".
        /// </summary>
        private int ColumnIndex(DataTable dt,string columnName)
        {
            if (dt.Rows.Count > 0)
            {
                DataRow dr = dt.Rows[0];
                for (int c = 0; c < dt.Columns.Count; c++)
                {
                    if (Utils.ToString(dr[c]).Trim().Equals(columnName.Trim(), StringComparison.InvariantCultureIgnoreCase))
                        return c;
                }
            }
            return -1;
        }

        public DataTable Read(string inFile, string partyCode, string partyName)
        {
            DataTable dtFile;
            // Fixed zero-based positions of each field in a row. They are used only after the
            // column-count and heading checks below have passed.
            int billNumberIndex = 31;
            int billDateIndex = 46;
            int hsnIndex = 146;
            int batchIndex = 148;
            int expiryIndex = 162;
            int qtyIndex = 153;
            int rateIndex = 152;
            int taxableAmountIndex = 152;
            int ptsIndex = 151;
            int ptrIndex = 150;
            int amountIndex = 154;
            int newBillAmountIndex = 156;
            int productNameIndex = 145;
            int productPackIndex = 147;
            int addlSchemeAmountIndex = 155;
            int cgstIndex = 159;
            int cgstAmountIndex = 160;
            int sgstIndex = 157;
            int sgstAmountIndex = 158;
            try
            {
                // A load failure is rethrown with this importer's prefix in the message and the
                // original exception attached as the inner exception.
                dtFile = CSVFile.CSV.LoadDataTable(inFile, false, true, ',', '"');
            }
            catch (Exception ex)
            {
                throw new Exception("\r\nOverseasGST: Failed to Read Invoice", ex);
            }
            bool invalid = false;
            // An empty file skips validation and mapping, and the table is returned unchanged.
            if (dtFile.Rows.Count > 0)
            {
                // Files narrower than 207 columns are rejected before any positional lookup. Every
                // index read below is under 207, so it stays in range.
                if (dtFile.Columns.Count < 207)
                    invalid = true;
                if (!invalid)
                {
                    // Each heading must sit at exactly this position in the first row. A heading
                    // that is missing (-1) or at another position marks the file invalid.
                    if (ColumnIndex(dtFile, "OVERSEAS HEALTH CARE PRIVATE LIMITED") != 1)
                        invalid = true;
                    if (ColumnIndex(dtFile, "Description of Goods") != 124)
                        invalid = true;
                    if (ColumnIndex(dtFile, "Amount") != 140)
                        invalid = true;
                }
                if (invalid)
                    throw new Exception("\r\nOverseasGST: Format not matching with system, Please contact Provider!");
                DataRow drNew;
                // The loop starts at row 0, the same row the heading checks read from.
                for (int r = 0; r < dtFile.Rows.Count; r++)
                {
                    drNew = dtInvoice.NewRow();
                    // Each row gets a fresh GUID. SerialNo is the zero-based row index in the
                    // file.
                    drNew["UniqueId"] = Guid.NewGuid();
                    drNew["SerialNo"] = r;
                    drNew["BillNumber"] = Utils.ToString(dtFile.Rows[r][billNumberIndex]);
                    drNew["BillDate"] = Utils.ToDateTime(dtFile.Rows[r][billDateIndex]);
                    drNew["ChallanNumber"] = string.Empty;
                    drNew["ChallanDate"] = DateTime.MinValue;
                    drNew["AwacsUPC"] = string.Empty;
                    drNew["SenderProductCode"] = string.Empty;
                    drNew["SenderProductName"] = Utils.ToString(dtFile.Rows[r][productNameIndex]).Trim();
                    drNew["SenderProductPack"] = Utils.ToString(dtFile.Rows[r][productPackIndex]).Trim();
                    drNew["SenderProductCreationDate"] = DateTime.MinValue;
                    if (hsnIndex >= 0)
                        drNew["HSN"] = Utils.ToString(dtFile.Rows[r][hsnIndex]);
                    drNew["ProductCode"] = string.Empty;
                    drNew["ProductName"] = Utils.ToString(dtFile.Rows[r][productNameIndex]).Trim();
                    drNew["ProductPack"] = Utils.ToString(dtFile.Rows[r][productPackIndex]).Trim();
                    drNew["CompanyName"] = string.Empty;
                    drNew["MasterProductCode"] = 0;
                    drNew["MRP"] = Utils.ToDouble(dtFile.Rows[r][ptrIndex]);
                    drNew["Batch"] = Utils.ToString(dtFile.Rows[r][batchIndex]);
                    // "01-" is prepended to the expiry cell, and the parsed date is moved to the
                    // last day of its month. For example, a cell "Mar-2025" becomes "01-Mar-2025";
                    // if that parses as 1 March 2025, the result is 31 March 2025.
                    drNew["Expiry"] = Utils.ToDateTime("01-" + Utils.ToString(dtFile.Rows[r][expiryIndex])).AddMonths(1).AddDays(-1);
                    drNew["Qty"] = Utils.ToDouble(dtFile.Rows[r][qtyIndex]);
                    drNew["Free"] = 0;
                    drNew["Amount"] = Utils.ToDouble(dtFile.Rows[r][amountIndex]);
                    drNew["Rate"] = Utils.ToDouble(dtFile.Rows[r][rateIndex]);
                    drNew["AddlSchemePerc"] = 0;
                    drNew["AddlSchemeAmount"] = Utils.ToDouble(dtFile.Rows[r][addlSchemeAmountIndex]);
                    drNew["AddlDiscountPerc"] = 0;
                    drNew["AddlDiscountAmount"] = 0;
                    drNew["DiscountPerc"] = 0;
                    drNew["DiscountAmount"] = 0;
                    drNew["Reason"] = string.Empty;
                    // TaxableAmount is read from the column at newBillAmountIndex, not calculated
                    // from Qty and Rate.
                    drNew["TaxableAmount"] = Utils.ToDouble(dtFile.Rows[r][newBillAmountIndex]);
                    drNew["SGST"] = Utils.ToDouble(dtFile.Rows[r][sgstIndex]);
                    drNew["SGSTAmount"] = Utils.ToDouble(dtFile.Rows[r][sgstAmountIndex]);
                    drNew["CGST"] = Utils.ToDouble(dtFile.Rows[r][cgstIndex]);
                    drNew["CGSTAmount"] = Utils.ToDouble(dtFile.Rows[r][cgstAmountIndex]);
                    drNew["Cess"] = 0;
                    drNew["CessAmount"] = 0;
                    drNew["CrNote"] = string.Empty;
                    drNew["CrNoteAmount"] = 0;
                    // BillAmount is set to 0 here, not taken from the file.
                    drNew["BillAmount"] = 0;
                    drNew["PTR"] = Utils.ToDouble(dtFile.Rows[r][ptsIndex]);
                    drNew["PTS"] = Utils.ToDouble(dtFile.Rows[r][taxableAmountIndex]);
                    drNew["PartyCode"] = partyCode;
                    drNew["PartyName"] = partyName;
                    drNew["BatchId"] = Guid.Empty;
                    drNew["BatchDateTime"] = DateTime.MinValue;
                    drNew["Remarks"] = string.Empty;
                    dtInvoice.Rows.Add(drNew);
                }
            }
            return dtInvoice;
        }
    }
}
