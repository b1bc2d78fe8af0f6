/*
 * Turns a comma-separated invoice export into rows of the shared GST invoice table. Read loads the
 * file through CSVReader and treats its first row as the header. ColumnIndex locates each needed
 * column by its text. Every later row is then mapped into a new row of dtInvoice, and fields the
 * file does not carry get empty strings, zeros, Guid.Empty or DateTime.MinValue. dtInvoice is
 * assigned once in the constructor, and Read adds to it and returns it, so repeated calls on one
 * instance append to the same table. GetDataTableFromExcel separately loads the first worksheet of
 * an Excel file into a plain DataTable.
 */
namespace Prompt.Import
{
    using System;
    using System.Data;
    using System.Linq;
    using System.IO;
    using OfficeOpenXml;
    using Prompt.Library.DataReader;
    using Prompt.Library;

    public class AlkemGST : IImportFormat
    {
        /// <summary>
        /// Target table for imported lines; Read appends to this field and returns the same
        /// instance rather than building a new table per call.
        /// </summary>
        private DataTable dtInvoice;
        public AlkemGST()
        {
            dtInvoice = Invoice.BlankGSTInvoice;
        }
        /// <summary>
        /// An empty file skips all header checks and returns dtInvoice as it is. Otherwise the
        /// header row must carry every required column, or the whole read fails before any row is
        /// added.
        /// </summary>
        public DataTable Read(string inFile, string partyCode, string partyName)
        {
            DataTable dt;

            int nInvoiceNo = -1, nInvoiceDate = -1, nMatCode = -1, nHSN = -1, nMatName = -1, nBatch = -1, nExpDate = -1, nQty = -1, nFree = -1, nPTS = -1, nMRP = -1, nPTR = -1, nCGST = -1, nSGST = -1, nIGST = -1, nNet = -1;
            bool bError;

            // A read or parse failure is rethrown with the format name in the message and the
            // original exception kept as the inner one.
            try {
                CSVReader dr = new CSVReader(new FileInfo(inFile), ',');
                dt = dr.CreateDataTable(false);
            }
            catch(Exception ex) {
                throw new Exception("\r\nAlkemGST: Failed to Read Invoice", ex);
            }

            bError = false;
            if(dt.Rows.Count > 0) {
                nInvoiceNo = ColumnIndex(dt, "Invoice No");
                if(nInvoiceNo < 0)
                    bError = true;

                nInvoiceDate = ColumnIndex(dt, "Invoice Date");
                if(nInvoiceDate < 0)
                    bError = true;

                nMatCode = ColumnIndex(dt, "Material Code");
                if(nMatCode < 0)
                    bError = true;

                // HSN Code is the one header with no error check; its index stays -1 when absent,
                // and the HSN field is then left unset on every row.
                nHSN = ColumnIndex(dt, "HSN Code");

                nBatch = ColumnIndex(dt, "Batch");
                if(nBatch < 0)
                    bError = true;

                nExpDate = ColumnIndex(dt, "Expiry Date");
                if(nExpDate < 0)
                    bError = true;

                nQty = ColumnIndex(dt, "Sale Qty");
                if(nQty < 0)
                    bError = true;

                nFree = ColumnIndex(dt, "Free Qty");
                if(nFree < 0)
                    bError = true;

                nPTS = ColumnIndex(dt, "PTS");
                if(nPTS < 0)
                    bError = true;

                nMRP = ColumnIndex(dt, "MRP Amount");
                if(nMRP < 0)
                    bError = true;

                nPTS = ColumnIndex(dt, "PTS");
                if(nPTS < 0)
                    bError = true;

                nPTR = ColumnIndex(dt, "PTR");
                if(nPTR < 0)
                    bError = true;

                nMatName = ColumnIndex(dt, "Material Name");
                if(nMatName < 0)
                    bError = true;

                nCGST = ColumnIndex(dt, "CGST Percent");
                if(nCGST < 0)
                    bError = true;

                nSGST = ColumnIndex(dt, "SGST Percent");
                if(nSGST < 0)
                    bError = true;

                nIGST = ColumnIndex(dt, "IGST Percent");
                if(nIGST < 0)
                    bError = true;

                nNet = ColumnIndex(dt, "Net Amount");
                if(nNet < 0)
                    bError = true;

                // Every lookup runs before this single check, so the message does not say which
                // header was missing, only that the layout did not match.
                if(bError)
                    throw new Exception("\r\nAlkemGST: Format not matching with system, Please contact Provider!");

                // Starts at 1 because row 0 holds the header texts that ColumnIndex matched.
                // SerialNo is i + 1, so the first data line gets 2.
                for(int i = 1; i < dt.Rows.Count; i++) {
                    DataRow dr = dtInvoice.NewRow();

                    dr["UniqueId"] = Guid.NewGuid();
                    dr["SerialNo"] = i + 1;
                    dr["BillNumber"] = Utils.ToString(dt.Rows[i][nInvoiceNo]);
                    dr["BillDate"] = Utils.ToDateTime(dt.Rows[i][nInvoiceDate]);
                    dr["ChallanNumber"] = string.Empty;
                    dr["ChallanDate"] = DateTime.MinValue;
                    dr["AwacsUPC"] = string.Empty;

                    dr["SenderProductCode"] = Utils.ToString(dt.Rows[i][nMatCode]);
                    // Line breaks inside a name are removed after trimming, so a name split over
                    // two lines is joined with no space between the parts.
                    dr["SenderProductName"] = Utils.ToString(dt.Rows[i][nMatName]).Trim().Replace("\r\n", string.Empty).Replace("\n", string.Empty);
                    dr["SenderProductPack"] = string.Empty;
                    dr["SenderProductCreationDate"] = DateTime.MinValue;
                    if(nHSN >= 0)
                        dr["HSN"] = Utils.ToString(dt.Rows[i][nHSN]);

                    dr["ProductCode"] = Utils.ToString(dt.Rows[i][nMatCode]);
                    dr["ProductName"] = Utils.ToString(dt.Rows[i][nMatName]).Trim().Replace("\r\n", string.Empty).Replace("\n", string.Empty);
                    dr["ProductPack"] = string.Empty;
                    dr["CompanyName"] = string.Empty;
                    dr["MasterProductCode"] = 0;
                    dr["MRP"] = Utils.ToDouble(dt.Rows[i][nMRP]);

                    dr["Batch"] = Utils.ToString(dt.Rows[i][nBatch]);
                    dr["Expiry"] = Utils.ToDateTime(Utils.ToString(dt.Rows[i][nExpDate]));
                    dr["Qty"] = Utils.ToDouble(dt.Rows[i][nQty]);
                    dr["Free"] = Utils.ToDouble(dt.Rows[i][nFree]);

                    // Amount is sale quantity times PTS rounded to two places, e.g. Sale Qty 10
                    // and PTS 12.34 give 123.40; free quantity is not priced.
                    dr["Amount"] = Math.Round(Utils.ToDouble(dt.Rows[i][nQty]) * Utils.ToDouble(dt.Rows[i][nPTS]), 2);
                    dr["Rate"] = Utils.ToDouble(dt.Rows[i][nPTS]);

                    dr["AddlSchemePerc"] = 0;
                    dr["AddlSchemeAmount"] = 0;
                    dr["AddlDiscountPerc"] = 0;
                    dr["AddlDiscountAmount"] = 0;

                    dr["DiscountPerc"] = 0;
                    dr["DiscountAmount"] = 0;
                    dr["Reason"] = string.Empty;

                    // TaxableAmount takes Net Amount as given, and the SGST and CGST amounts below
                    // are derived from it rather than read from the file.
                    dr["TaxableAmount"] = Utils.ToDouble(dt.Rows[i][nNet]);

                    dr["IGST"] = 0;
                    dr["IGSTAmount"] = 0;

                    dr["SGST"] = Utils.ToDouble(dt.Rows[i][nSGST]);
                    // Worked: Net Amount 1000 with SGST Percent 6 gives 1000 × 6 / 100 = 60.00;
                    // CGST is computed the same way from its own percent.
                    dr["SGSTAmount"] = Math.Round((Utils.ToDouble(dt.Rows[i][nNet]) * Utils.ToDouble(dt.Rows[i][nSGST])) / 100, 2);

                    dr["CGST"] = Utils.ToDouble(dt.Rows[i][nCGST]);
                    dr["CGSTAmount"] = Math.Round((Utils.ToDouble(dt.Rows[i][nNet]) * Utils.ToDouble(dt.Rows[i][nCGST])) / 100, 2);

                    dr["Cess"] = 0;
                    dr["CessAmount"] = 0;

                    dr["CrNote"] = string.Empty;
                    dr["CrNoteAmount"] = 0;
                    dr["BillAmount"] = 0;

                    dr["PTR"] = Utils.ToDouble(dt.Rows[i][nPTR]);
                    dr["PTS"] = Utils.ToDouble(dt.Rows[i][nPTS]);
                    dr["PartyCode"] = partyCode;
                    dr["PartyName"] = partyName;
                    dr["BatchId"] = Guid.Empty;
                    dr["BatchDateTime"] = DateTime.MinValue;
                    dr["Remarks"] = string.Empty;

                    dtInvoice.Rows.Add(dr);
                }
            }

            return dtInvoice;
        }

        /// <summary>
        /// Scans row 0 left to right and compares trimmed cell text with the trimmed name, ignoring
        /// case, so ' invoice no ' matches 'Invoice No'. The first matching column wins; -1 means
        /// no match or a table with no rows.
        /// </summary>
        private int ColumnIndex(DataTable dt, string columnName)
        {
            if(dt.Rows.Count > 0) {
                DataRow dr = dt.Rows[0];
                for (int i = 0; i < dt.Columns.Count; i++)
                {
                    if (Utils.ToString(dr[i]).Trim().Equals(columnName.Trim(), StringComparison.InvariantCultureIgnoreCase))
                        return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Reads only the first worksheet and returns an empty table when the sheet has no used
        /// range. With hasHeader, row 1 texts become column names and data starts at row 2.
        /// Otherwise columns are named 'Column 1', 'Column 2' and so on, and row 1 is data. Two
        /// identical header texts make Columns.Add throw a DuplicateNameException.
        /// </summary>
        public DataTable GetDataTableFromExcel(string path, bool hasHeader = true)
        {
            int columns = 0, index = 0;

            using(ExcelPackage package = new ExcelPackage()) {
                // The stream lives only for the Load call; the sheet is read afterwards from the
                // loaded package.
                using(FileStream fs = File.OpenRead(path)) {
                    package.Load(fs);
                }

                ExcelWorksheet currentSheet = package.Workbook.Worksheets.First();

                DataTable dataTable = new DataTable();
                if(currentSheet.Dimension == null) return dataTable;

                columns = currentSheet.Dimension.End.Column + 1;

                for(int j = 1; j <= columns; j++) {
                    ExcelRange firstRowCell = currentSheet.Cells[1, j];
                    if(firstRowCell == null) {
                        dataTable.Columns.Add(string.Format("Column {0}", ++index));
                        continue;
                    }

                    dataTable.Columns.Add(hasHeader ? firstRowCell.Text : string.Format("Column {0}", ++index));
                }

                for(int k = hasHeader ? 2 : 1; k <= currentSheet.Dimension.End.Row; k++) {
                    ExcelRange currentRow = currentSheet.Cells[k, 1, k, currentSheet.Dimension.End.Column];
                    DataRow row = dataTable.Rows.Add();
                    foreach(ExcelRangeBase cell in currentRow) {
                        // Each cell goes to index Start.Column - 1, because sheet columns count
                        // from 1 while DataRow indexes count from 0.
                        row[cell.Start.Column - 1] = cell.Value;
                    }
                }

                return dataTable;
            }
        }
    }
}
