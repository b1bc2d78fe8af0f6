/*
 * Maps a comma-separated invoice export into rows of the standard GST invoice table. Read loads
 * the file through CSVReader, ColumnIndex finds each needed header on the first row, and if any
 * required header is absent a single exception is thrown. Every later row becomes a row of the
 * table the constructor took from Invoice.BlankGSTInvoice. Amount is computed from quantity and
 * rate, and the SGST and CGST rates are back-computed from their amounts. GetDataTableFromExcel
 * separately loads the first worksheet of an Excel file into a DataTable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prompt.Library.DataReader;
using System.Data;
using System.IO;
using OfficeOpenXml;
using Prompt.Library;

namespace Prompt.Import
{
    public class WallaceGST : IImportFormat
    {
        /// <summary>
        /// Output table, assigned once in the constructor; Read adds rows to it and returns it.
        /// </summary>
        private DataTable dtInvoice;

        public WallaceGST()
        {
            dtInvoice = Invoice.BlankGSTInvoice;
        }

        /// <summary>
        /// Throws on an unreadable file or a missing required header. A file with no rows returns
        /// the table with nothing added.
        /// </summary>
        public DataTable Read(string inFile, string partyCode, string partyName)
        {
            DataRow dtRow;
            DataTable dtIn;

            int colBillNumber = -1;
            int colBillDate = -1;
            int colProductCode = -1;
            int colHSN = -1;
            int colProductName = -1;
            int colProductBatch = -1;
            int colExpiryDate = -1;
            int colQty = -1;
            int colFree = -1;
            int colDP = -1;
            int colTP = -1;
            int colPTR = -1;
            int colMRP = -1;
            int colAmount = -1;
            int colSGST = -1;
            int colCGST = -1;

            bool valid = false;

            // Read failures are rethrown with the format name in the message and the cause kept as
            // the inner exception.
            try
            {
                CSVReader reader = new CSVReader(new System.IO.FileInfo(inFile), ',');
                dtIn = reader.CreateDataTable(false);
            }
            catch (Exception ex)
            {
                throw new Exception("\r\nWallaceGST: Failed to Read Invoice", ex);
            }

            valid = false;

            if (dtIn.Rows.Count > 0)
            {
                // Each required lookup only sets the flag, so all of them run before the one
                // exception, whose message names no column.
                colBillNumber = ColumnIndex(dtIn, "Invoice No"); if (colBillNumber < 0) valid = true;
                colBillDate = ColumnIndex(dtIn, "Invoice Dt"); if (colBillDate < 0) valid = true;
                colProductCode = ColumnIndex(dtIn, "Material Code"); if (colProductCode < 0) valid = true;
                // HSN-Code is optional; without it the row's HSN is left unset.
                colHSN = ColumnIndex(dtIn, "HSN-Code");
                colProductBatch = ColumnIndex(dtIn, "Batch"); if (colProductBatch < 0) valid = true;
                // SLED/BBD is the column used for expiry.
                colExpiryDate = ColumnIndex(dtIn, "SLED/BBD"); if (colExpiryDate < 0) valid = true;
                colQty = ColumnIndex(dtIn, "Quantity"); if (colQty < 0) valid = true;
                // FOC Quantity fills Free.
                colFree = ColumnIndex(dtIn, "FOC Quantity"); if (colFree < 0) valid = true;
                colDP = ColumnIndex(dtIn, "PTS"); if (colDP < 0) valid = true;
                colMRP = ColumnIndex(dtIn, "MRP"); if (colMRP < 0) valid = true;
                // PTS is looked up a second time, so Rate and PTS read the same column.
                colTP = ColumnIndex(dtIn, "PTS"); if (colTP < 0) valid = true;
                colPTR = ColumnIndex(dtIn, "PTR"); if (colPTR < 0) valid = true;                
                // This header is matched exactly as spelled here, ignoring only case and
                // surrounding spaces.
                colProductName = ColumnIndex(dtIn, "Matetial Desc"); if (colProductName < 0) valid = true;
                // colSGST points at the CGST Amount header and colCGST at SGST Amount. The
                // assignments below read them crosswise, so SGSTAmount takes SGST Amount and
                // CGSTAmount takes CGST Amount.
                colSGST = ColumnIndex(dtIn, "CGST Amount"); if (colSGST < 0) valid = true;
                colCGST = ColumnIndex(dtIn, "SGST Amount"); if (colCGST < 0) valid = true;
                // IGST Amount must be present for the file to pass, but no index is kept, and IGST
                // is written as 0 on every row.
                if(ColumnIndex(dtIn, "IGST Amount")<0) valid = true;
                colAmount = ColumnIndex(dtIn, "Taxable amount"); if (colAmount < 0) valid = true;

                // valid becomes true on any missing header, and a true value throws here.
                if (valid) { throw new Exception("\r\nWallaceGST: Format not matching with system, Please contact Provider!"); }

                // Row 0 holds the headers, and every later row is imported with no blank-row
                // check.
                for (int i = 1; i < dtIn.Rows.Count; i++)
                {
                    dtRow = dtInvoice.NewRow();
                    dtRow["UniqueId"] = Guid.NewGuid();
                    // SerialNo is the row's 1-based position in the read table; for example, index
                    // 1 gives 2.
                    dtRow["SerialNo"] = (i + 1);
                    dtRow["BillNumber"] = Utils.ToString(dtIn.Rows[i][colBillNumber]);
                    dtRow["BillDate"] = Utils.ToDateTime(dtIn.Rows[i][colBillDate]);
                    dtRow["ChallanNumber"] = String.Empty;
                    dtRow["ChallanDate"] = DateTime.MinValue;
                    dtRow["AwacsUPC"] = String.Empty;
                    dtRow["SenderProductCode"] = Utils.ToString(dtIn.Rows[i][colProductCode]);
                    dtRow["SenderProductName"] = Utils.ToString(dtIn.Rows[i][colProductName]).Trim().Replace("\r\n", String.Empty).Replace("\n", String.Empty);
                    dtRow["SenderProductPack"] = String.Empty;
                    dtRow["SenderProductCreationDate"] = DateTime.MinValue;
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
                    // Expiry is first parsed as eight digits in year, month, day order using the
                    // current culture. Any exception falls back to Utils.ToDateTime on the same
                    // text.
                    try
                    {
                        dtRow["Expiry"] = DateTime.ParseExact(Utils.ToString(dtIn.Rows[i][colExpiryDate]),"yyyyMMdd",null);
                    }
                    catch (Exception) {
                        dtRow["Expiry"] = Utils.ToDateTime(Utils.ToString(dtIn.Rows[i][colExpiryDate]));
                    }
                    dtRow["Qty"] = Utils.ToDouble(dtIn.Rows[i][colQty]);
                    dtRow["Free"] = Utils.ToDouble(dtIn.Rows[i][colFree]);
                    // Amount is computed, not read: Qty × PTS rounded to 2 places, for example 10
                    // × 12.345 = 123.45. It can differ from the file's Taxable amount.
                    dtRow["Amount"] = Math.Round(Utils.ToDouble(dtIn.Rows[i][colQty]) * Utils.ToDouble(dtIn.Rows[i][colDP]), 2);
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
                    // This value comes from the SGST Amount header, reached through colCGST.
                    dtRow["SGSTAmount"] = Utils.ToDouble(dtIn.Rows[i][colCGST]);
                    // The rate is back-computed from the amount over the taxable value, e.g. 50 ×
                    // 100 / 1000 = 5.00. A zero taxable value gives a rate of 0.
                    dtRow["SGST"] = Utils.ToDouble(dtIn.Rows[i][colAmount]) == 0 ? 0 : Math.Round(Utils.ToDouble(dtIn.Rows[i][colCGST]) * 100 / Utils.ToDouble(dtIn.Rows[i][colAmount]), 2);
                    // This value comes from the CGST Amount header, reached through colSGST.
                    dtRow["CGSTAmount"] = Utils.ToDouble(dtIn.Rows[i][colSGST]);
                    // The same back-computation as SGST, applied to the CGST Amount value; for
                    // example, 45 × 100 / 1000 = 4.50.
                    dtRow["CGST"] = Utils.ToDouble(dtIn.Rows[i][colAmount]) == 0 ? 0 : Math.Round(Utils.ToDouble(dtIn.Rows[i][colSGST]) * 100 / Utils.ToDouble(dtIn.Rows[i][colAmount]), 2);
                    dtRow["Cess"] = 0;
                    dtRow["CessAmount"] = 0;
                    dtRow["CrNote"] = String.Empty;
                    dtRow["CrNoteAmount"] = 0;
                    dtRow["BillAmount"] = 0;
                    dtRow["PTR"] = Utils.ToDouble(dtIn.Rows[i][colPTR]);
                    // PTS repeats the Rate value because colTP and colDP both point at the PTS
                    // column.
                    dtRow["PTS"] = Utils.ToDouble(dtIn.Rows[i][colTP]);
                    dtRow["PartyCode"] = partyCode;
                    dtRow["PartyName"] = partyName;
                    dtRow["BatchId"] = Guid.Empty;
                    dtRow["BatchDateTime"] = DateTime.MinValue;
                    dtRow["Remarks"] = String.Empty;
                    dtInvoice.Rows.Add(dtRow);
                }
            }

            return dtInvoice;
        }



        /// <summary>
        /// Returns the first column whose trimmed row-0 text equals the name ignoring case, or -1
        /// when there are no rows or no match.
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
        /// Loads the first worksheet of an Excel file into a DataTable of raw cell values. Header
        /// mode names the columns from the first row's text and skips that row; otherwise columns
        /// are called "Column 1", "Column 2" and so on, and the first row is data.
        /// </summary>
        public DataTable GetDataTableFromExcel(string path, bool hasHeader = true)
        {
            int mxColumnCount = 0;
            int columnIndex = 0;
            using (var pck = new OfficeOpenXml.ExcelPackage())
            {
                using (var stream = File.OpenRead(path))
                {
                    pck.Load(stream);
                }
                var ws = pck.Workbook.Worksheets.First();
                DataTable tbl = new DataTable();
                // A blank sheet has no Dimension and yields a table with no columns or rows.
                if (ws.Dimension == null) return tbl;
                // The table gets one column more than the last used sheet column, so a sheet
                // ending at column 5 gives 6 table columns.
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
                        // Duplicate header texts make DataTable.Columns.Add throw
                        // DuplicateNameException in header mode.
                        tbl.Columns.Add(hasHeader ? firstRowCell.Text : String.Format("Column {0}", ++columnIndex));
                    }
                }
                var startRow = hasHeader ? 2 : 1;
                for (int rowNum = startRow; rowNum <= ws.Dimension.End.Row; ++rowNum)
                {
                    // Row ranges always start at sheet column 1, and each cell is placed at its
                    // 1-based sheet column minus one, so sheet column 4 fills index 3.
                    var wsRow = ws.Cells[rowNum, 1, rowNum, ws.Dimension.End.Column];
                    DataRow row = tbl.Rows.Add();
                    foreach (var cell in wsRow)
                    {
                        row[cell.Start.Column - 1] = cell.Value;
                    }
                }
                return tbl;
            }
        }
    }
}
