/*
 * Converts a spreadsheet invoice into rows of the standard GST invoice table. Read loads the first
 * worksheet through GetDataTableFromExcel without treating any row as a header, so the sheet's
 * first row arrives as data. ColumnIndex then finds each needed column by matching the text in
 * that row. Once every required column is found, each later row is mapped field by field into a
 * new row of the table the constructor took from Invoice.BlankGSTInvoice, and that table is
 * returned. Fields the sheet does not carry are filled with empty strings, zeros,
 * DateTime.MinValue or Guid.Empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prompt.Library.DataReader;
using System.Data;
using OfficeOpenXml;
using System.IO;
using Prompt.Library;

namespace Prompt.Import
{
    public class AjantaGST : IImportFormat
    {
        /// <summary>
        /// Output table assigned once in the constructor; Read adds its rows here and returns this
        /// same instance, so every Read on one object adds to one table.
        /// </summary>
        private DataTable dtInvoice;

        public AjantaGST()
        {
            dtInvoice = Invoice.BlankGSTInvoice;
        }

        /// <summary>
        /// Throws when the file cannot be read or a required header is absent. A sheet with no rows
        /// returns the table with nothing added. partyCode and partyName are copied unchanged onto
        /// every row.
        /// </summary>
        public DataTable Read(string inFile, string partyCode, string partyName)
        {
            DataRow dtRow;
            DataTable dtIn;

            // Each index stays -1 until ColumnIndex finds its header in row 0 of the loaded table.
            int colBillNumber = -1;
            int colBillDate = -1;
            int colProductCode = -1;
            int colHSN = -1;
            int colProductName = -1;
            int colProductBatch = -1;
            int colExpiryDate = -1;
            int colQty = -1;
            int colDP = -1;
            int colPTS = -1;
            int colPTR = -1;
            int colMRP = -1;
            int colAmount = -1;
            int colSGST = -1;
            int colCGST = -1;

            bool invalid = false;

            // Any read failure is rethrown with the format name in the message and the original
            // exception kept as its inner exception.
            try
            {
                dtIn = GetDataTableFromExcel(inFile, false);
            }
            catch (Exception ex)
            {
                throw new Exception("\r\nAjantaGST: Failed to Read Invoice", ex);
            }

            invalid = false;

            if (dtIn.Rows.Count > 0)
            {
                // Every header except "Control Key" is required. A miss only sets the flag, so all
                // lookups run before the single exception below, whose message names no column.
                colBillNumber = ColumnIndex(dtIn, "Billing Doc No."); if (colBillNumber < 0) invalid = true;
                colBillDate = ColumnIndex(dtIn, "Billing Date"); if (colBillDate < 0) invalid = true;
                colProductCode = ColumnIndex(dtIn, "Material Number"); if (colProductCode < 0) invalid = true;
                colHSN = ColumnIndex(dtIn, "Control Key");
                colProductBatch = ColumnIndex(dtIn, "Batch"); if (colProductBatch < 0) invalid = true;
                colExpiryDate = ColumnIndex(dtIn, "Expiry Date"); if (colExpiryDate < 0) invalid = true;
                colQty = ColumnIndex(dtIn, "Billed.qty.Sales.Unit"); if (colQty < 0) invalid = true;
                colDP = ColumnIndex(dtIn, "PTS Rate"); if (colDP < 0) invalid = true;
                colMRP = ColumnIndex(dtIn, "MRP Rate"); if (colMRP < 0) invalid = true;
                // colPTS uses the same "PTS Rate" header as colDP, so Rate and PTS always come
                // from one column.
                colPTS = ColumnIndex(dtIn, "PTS Rate"); if (colPTS < 0) invalid = true;
                colPTR = ColumnIndex(dtIn, "PTR Rate"); if (colPTR < 0) invalid = true;
                colProductName = ColumnIndex(dtIn, "Short text for sales order item"); if (colProductName < 0) invalid = true;
                colCGST = ColumnIndex(dtIn, "CGST %"); if (colCGST < 0) invalid = true;
                colSGST = ColumnIndex(dtIn, "SGST %"); if (colSGST < 0) invalid = true;
                colAmount = ColumnIndex(dtIn, "Net value"); if (colAmount < 0) invalid = true;

                if (invalid) { throw new Exception("\r\nAjantaGST: Format not matching with system, Please contact Provider!"); }

                // Row 0 holds the headers, so data starts at index 1. No row after it is skipped,
                // including rows with no values.
                for (int i = 1; i < dtIn.Rows.Count; i++)
                {
                    dtRow = dtInvoice.NewRow();
                    dtRow["UniqueId"] = Guid.NewGuid();
                    // SerialNo matches the sheet's 1-based row number: the header is sheet row 1
                    // and table row 0, so table index 1 is sheet row 2.
                    dtRow["SerialNo"] = (i + 1);
                    dtRow["BillNumber"] = Utils.ToString(dtIn.Rows[i][colBillNumber]);
                    dtRow["BillDate"] = Utils.ToDateTime(dtIn.Rows[i][colBillDate]);
                    dtRow["ChallanNumber"] = String.Empty;
                    dtRow["ChallanDate"] = DateTime.MinValue;
                    dtRow["AwacsUPC"] = String.Empty;
                    dtRow["SenderProductCode"] = Utils.ToString(dtIn.Rows[i][colProductCode]);
                    // The name is trimmed, then CRLF pairs and bare LF characters are removed; a
                    // lone carriage return stays in the text.
                    dtRow["SenderProductName"] = Utils.ToString(dtIn.Rows[i][colProductName]).Trim().Replace("\r\n", String.Empty).Replace("\n", String.Empty);
                    dtRow["SenderProductPack"] = String.Empty;
                    dtRow["SenderProductCreationDate"] = DateTime.MinValue;
                    // HSN is optional; without a "Control Key" column the field keeps whatever
                    // default the blank table gives it.
                    if (colHSN >= 0)
                    {
                        dtRow["HSN"] = Utils.ToString(dtIn.Rows[i][colHSN]);
                    }
                    dtRow["ProductCode"] = Utils.ToString(dtIn.Rows[i][colProductCode]);
                    dtRow["ProductName"] = Utils.ToString(dtIn.Rows[i][colProductName]).Trim().Replace("\r\n", String.Empty).Replace("\n", String.Empty);
                    dtRow["ProductPack"] = String.Empty;
                    dtRow["CompanyName"] = String.Empty;
                    dtRow["MasterProductCode"] = 0;
                    dtRow["MRP"] = Utils.ToDouble(dtIn.Rows[i][colMRP]);
                    dtRow["Batch"] = Utils.ToString(dtIn.Rows[i][colProductBatch]);
                    // Expiry is turned into text first and then parsed by Utils.ToDateTime, while
                    // BillDate passes the raw cell value.
                    dtRow["Expiry"] = Utils.ToDateTime(Utils.ToString(dtIn.Rows[i][colExpiryDate]));
                    dtRow["Qty"] = Utils.ToDouble(dtIn.Rows[i][colQty]);
                    dtRow["Free"] = 0;
                    // Net value fills both Amount and TaxableAmount.
                    dtRow["Amount"] = Utils.ToDouble(dtIn.Rows[i][colAmount]);
                    dtRow["Rate"] = Utils.ToDouble(dtIn.Rows[i][colDP]);
                    dtRow["AddlSchemePerc"] = 0;
                    dtRow["AddlSchemeAmount"] = 0;
                    dtRow["AddlDiscountPerc"] = 0;
                    dtRow["AddlDiscountAmount"] = 0;
                    dtRow["DiscountPerc"] = 0;
                    dtRow["DiscountAmount"] = 0;
                    dtRow["Reason"] = String.Empty;
                    dtRow["TaxableAmount"] = Utils.ToDouble(dtIn.Rows[i][colAmount]);
                    dtRow["IGST"] = 0;
                    dtRow["IGSTAmount"] = 0;
                    dtRow["SGST"] = Utils.ToDouble(dtIn.Rows[i][colSGST]);
                    // Tax amounts are derived, not read from the sheet: Net value × rate / 100,
                    // rounded to 2 places. For example, 1000 × 6 / 100 = 60.00. IGST is always 0
                    // for this format.
                    dtRow["SGSTAmount"] = Math.Round((Utils.ToDouble(dtIn.Rows[i][colAmount]) * Utils.ToDouble(dtIn.Rows[i][colSGST]) / 100), 2);
                    dtRow["CGST"] = Utils.ToDouble(dtIn.Rows[i][colCGST]);
                    dtRow["CGSTAmount"] = Math.Round((Utils.ToDouble(dtIn.Rows[i][colAmount]) * Utils.ToDouble(dtIn.Rows[i][colCGST]) / 100), 2);
                    dtRow["Cess"] = 0;
                    dtRow["CessAmount"] = 0;
                    dtRow["CrNote"] = String.Empty;
                    dtRow["CrNoteAmount"] = 0;
                    dtRow["BillAmount"] = 0;
                    dtRow["PTR"] = Utils.ToDouble(dtIn.Rows[i][colPTR]);
                    dtRow["PTS"] = Utils.ToDouble(dtIn.Rows[i][colPTS]);
                    dtRow["PartyCode"] = partyCode;
                    dtRow["PartyName"] = partyName;
                    dtRow["BatchId"] = Guid.Empty;
                    dtRow["BatchDateTime"] = DateTime.MinValue;
                    dtRow["Remarks"] = String.Empty;
                    dtInvoice.Rows.Add(dtRow);
                }
            }

            // Also reached when the sheet is empty, in which case no rows were added.
            return dtInvoice;
        }

        /// <summary>
        /// Returns the first column whose row-0 text, trimmed, equals the trimmed name ignoring
        /// case. It returns -1 when the table has no rows or nothing matches, and a repeated header
        /// resolves to its leftmost column.
        /// </summary>
        private int ColumnIndex(DataTable dt, string columnName)
        {
            if (dt.Rows.Count > 0)
            {
                DataRow dr = dt.Rows[0];
                for (int i = 0; i < dt.Columns.Count; i++)
                {
                    if (Utils.ToString(dr[i]).Trim().Equals(columnName.Trim(), StringComparison.InvariantCultureIgnoreCase))
                    {
                        return i;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Loads the first worksheet with EPPlus into a DataTable of raw cell values. With
        /// hasHeader true, the first row's text names the columns and that row is left out of the
        /// data. With false, columns are named "Column 1", "Column 2" and so on, and the first row
        /// becomes table row 0.
        /// </summary>
        public DataTable GetDataTableFromExcel(string path, bool hasHeader = true)
        {
            int mxColumnCount = 0;
            int columnIndex = 0;
            // The file stream is closed right after loading; the package is disposed when the
            // method returns.
            using (var pck = new OfficeOpenXml.ExcelPackage())
            {
                using (var stream = File.OpenRead(path))
                {
                    pck.Load(stream);
                }
                var ws = pck.Workbook.Worksheets.First();
                DataTable tbl = new DataTable();
                // An empty sheet has no Dimension, so an empty table with no columns is returned;
                // Read then sees zero rows and adds nothing.
                if (ws.Dimension == null) return tbl;
                // The column count is the last used sheet column plus one, so the table always has
                // one spare trailing column.
                mxColumnCount = ws.Dimension.End.Column + 1;
                for (int i = 1; i <= mxColumnCount; ++i)
                {
                    var firstRowCell = ws.Cells[1, i];
                    if (firstRowCell == null)
                    {
                        tbl.Columns.Add(String.Format("Column {0}", ++columnIndex));
                    }
                    else
                    {
                        // In header mode the first-row cell's displayed text becomes the column
                        // name, and DataTable throws DuplicateNameException if two headers share a
                        // name.
                        tbl.Columns.Add(hasHeader ? firstRowCell.Text : String.Format("Column {0}", ++columnIndex));
                    }
                }
                var startRow = hasHeader ? 2 : 1;
                for (int rowNum = startRow; rowNum <= ws.Dimension.End.Row; ++rowNum)
                {
                    // Each range starts at column 1 whatever the first used column is, so a cell's
                    // sheet position decides its table position.
                    var wsRow = ws.Cells[rowNum, 1, rowNum, ws.Dimension.End.Column];
                    DataRow row = tbl.Rows.Add();
                    foreach (var cell in wsRow)
                    {
                        // EPPlus columns are 1-based and table columns are 0-based, so sheet
                        // column 3 lands at index 2.
                        row[cell.Start.Column - 1] = cell.Value;
                    }
                }
                return tbl;
            }
        }
    }
}
