/*
 * Maps a tab-separated invoice export into rows of the shared GST invoice table. Read loads the
 * file with CSVReader, finds every column by its header text in row 0 through ColumnIndex, and
 * then converts each later row. For each row it picks the PTS or PTD rate and value columns, and
 * it puts the quantity into billed or free depending on It Cat. GST amounts are taken from the
 * file rather than computed, and rows with an empty Mat Code are dropped. dtInvoice is assigned
 * once in the constructor, and Read appends to it and returns it.
 */
namespace Prompt.Import
{
    using Prompt.Library.DataReader;
    using System;
    using System.Data;
    using System.Linq;
    using System.IO;
    using OfficeOpenXml;
    using Prompt.Library;

    public class ApexGST : IImportFormat
    {
        /// <summary>
        /// Shared by every Read call on this instance, so rows accumulate across calls.
        /// </summary>
        private DataTable dtInvoice;
        public ApexGST()
        {
            dtInvoice = Invoice.BlankGSTInvoice;
        }
        public DataTable Read(string inFile, string partyCode, string partyName)
        {
            DataTable dt;

            // Each index starts at -1 and stays there when its header is absent; nFree holds the
            // PTD Rate column and nTax the PTD Val column.
            int nBillDocNo = -1, nBillDate = -1, nMatCode = -1, nHSN = -1, nMatName = -1, nBatch = -1, nExpDate = -1, nQty = -1, nFree = -1, nPTS = -1, nMRP = -1, nPTR = -1, nPTSRate = -1, nTax = -1;
            int nPTSVal = -1, nTotInvVal = -1, nItCat = -1;
            int nCGST = -1, nCGSTVal = -1, nSGST = -1, nSGSTVal = -1, nIGST = -1, nIGSTVal = -1;
            // Per-row sum of the IGST, CGST and SGST Val cells, filled only when a PTD Rate column
            // exists.
            double taxTotal = 0;
            bool bError;

            try {
                // Fields are split on tabs here, not commas.
                CSVReader dr = new CSVReader(new FileInfo(inFile), '\t');
                dt = dr.CreateDataTable(false);
            }
            catch(Exception ex) {
                // Any read failure is rethrown with ApexGST in the message and the original
                // exception as the inner one.
                throw new Exception("\r\nApexGST: Failed to Read Invoice", ex);
            }

            bError = false;
            if(dt.Rows.Count > 0) {
                nBillDocNo = ColumnIndex(dt, "BillDoc.No");
                if(nBillDocNo < 0)
                    bError = true;

                nBillDate = ColumnIndex(dt, "Bill Date");
                if(nBillDate < 0)
                    bError = true;

                nMatCode = ColumnIndex(dt, "Mat Code");
                if(nMatCode < 0)
                    bError = true;

                // ColumnIndex trims both sides, so the trailing spaces in this name and in the
                // Tot.Inv.Val name do not affect matching.
                nMatName = ColumnIndex(dt, "Mat Name ");
                if(nMatName < 0)
                    bError = true;

                nItCat = ColumnIndex(dt, "It Cat");
                if(nItCat < 0)
                    bError = true;

                nHSN = ColumnIndex(dt, "HSN Code");

                nBatch = ColumnIndex(dt, "Batch");
                if(nBatch < 0)
                    bError = true;

                nExpDate = ColumnIndex(dt, "Exp.Date");
                if(nExpDate < 0)
                    bError = true;

                nQty = ColumnIndex(dt, "Qty");
                if(nQty < 0)
                    bError = true;

                // Same header as nPTSRate below; only nPTS is reassigned per row in the loop,
                // while nPTSRate stays on PTS Rate.
                nPTS = ColumnIndex(dt, "PTS Rate");
                if(nPTS < 0)
                    bError = true;

                nMRP = ColumnIndex(dt, "MRP");
                if(nMRP < 0)
                    bError = true;

                // PTD Rate and PTD Val are optional; without PTD Rate the per-row switch never
                // runs and every row uses the PTS columns.
                nFree = ColumnIndex(dt, "PTD Rate");
                nTax = ColumnIndex(dt, "PTD Val");

                nPTSRate = ColumnIndex(dt, "PTS Rate");
                if(nPTSRate < 0)
                    bError = true;

                nPTR = ColumnIndex(dt, "PTR Rate");

                nCGST = ColumnIndex(dt, "CGST %");
                if(nCGST < 0)
                    bError = true;

                nSGST = ColumnIndex(dt, "SGST %");
                if(nSGST < 0)
                    bError = true;

                nIGST = ColumnIndex(dt, "IGST %");
                if(nIGST < 0)
                    bError = true;

                nCGSTVal = ColumnIndex(dt, "CGST Val");
                if(nCGSTVal < 0)
                    bError = true;

                nSGSTVal = ColumnIndex(dt, "SGST Val");
                if(nSGSTVal < 0)
                    bError = true;

                nIGSTVal = ColumnIndex(dt, "IGST Val");
                if(nIGSTVal < 0)
                    bError = true;

                nPTSVal = ColumnIndex(dt, "PTS Val");
                if(nPTSVal < 0)
                    bError = true;

                nTotInvVal = ColumnIndex(dt, "Tot.Inv.Val                         ");
                if(nTotInvVal < 0)
                    bError = true;

                // All required headers are looked up before this one check, so the message cannot
                // name which header is missing.
                if(bError)
                    throw new Exception("\r\nApexGST: Format not matching with system, Please contact Provider!");

                // Like nPTSRate for nPTS, nPTSValue keeps the PTS Val column while nPTSVal may be
                // switched to PTD Val for a row.
                int nPTSValue = nPTSVal;

                // Starts at 1 to skip the header row. SerialNo still counts rows later dropped for
                // an empty Mat Code, so the numbers can have gaps.
                for(int i = 1; i < dt.Rows.Count; i++) {
                    // If total invoice value minus all three GST amounts equals PTD Val exactly,
                    // rate and value switch to the PTD columns. Example: 1180 total - 90 CGST - 90
                    // SGST = 1000 PTD Val switches them. The test is exact double equality, so a
                    // rounding difference keeps PTS. Each row is decided on its own.
                    if(nFree >= 0) {
                        nPTS = nPTSRate;
                        nPTSVal = nPTSValue;
                        double totInvVal = Utils.ToDouble(dt.Rows[i][nTotInvVal]);
                        // The three Val cells are summed as read, before the two-place rounding
                        // applied to the stored GST amounts.
                        taxTotal = Utils.ToDouble(dt.Rows[i][nIGSTVal]) + Utils.ToDouble(dt.Rows[i][nCGSTVal]) + Utils.ToDouble(dt.Rows[i][nSGSTVal]);
                        if(totInvVal - taxTotal == Utils.ToDouble(dt.Rows[i][nTax])) {
                            nPTS = nFree;
                            nPTSVal = nTax;
                        }
                    }

                    DataRow dr = dtInvoice.NewRow();

                    dr["UniqueId"] = Guid.NewGuid();
                    dr["SerialNo"] = i + 1;
                    dr["BillNumber"] = Utils.ToString(dt.Rows[i][nBillDocNo]);
                    dr["BillDate"] = Utils.ToDateTime(dt.Rows[i][nBillDate]);
                    dr["ChallanNumber"] = string.Empty;
                    dr["ChallanDate"] = DateTime.MinValue;
                    dr["AwacsUPC"] = string.Empty;

                    dr["SenderProductCode"] = Utils.ToString(dt.Rows[i][nMatCode]);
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


                    // Both start at zero, and then only one of them is filled from the Qty column,
                    // depending on It Cat.
                    dr["Qty"] = 0;
                    dr["Free"] = 0;
                    // Rate is PTS Rate, or PTD Rate on a row that the test above switched.
                    dr["Rate"] = Utils.ToDouble(dt.Rows[i][nPTS]);

                    // Only It Cat TAN, in any case, is billed: its quantity goes to Qty and the
                    // chosen value column to both Amount and TaxableAmount. Any other category
                    // puts the quantity in Free with zero amounts, e.g. Qty 5 gives Free 5 and
                    // Amount 0.
                    if(Utils.ToString(dt.Rows[i][nItCat]).Equals("TAN", StringComparison.InvariantCultureIgnoreCase)) {
                        dr["Qty"] = Utils.ToDouble(dt.Rows[i][nQty]);
                        dr["Amount"] = Utils.ToDouble(dt.Rows[i][nPTSVal]);
                        dr["TaxableAmount"] = Utils.ToDouble(dt.Rows[i][nPTSVal]);
                    }
                    else {
                        dr["Free"] = Utils.ToDouble(dt.Rows[i][nQty]);
                        dr["Amount"] = 0.00;
                        dr["TaxableAmount"] = 0.00;
                    }

                    dr["AddlSchemePerc"] = 0;
                    dr["AddlSchemeAmount"] = 0;
                    dr["AddlDiscountPerc"] = 0;
                    dr["AddlDiscountAmount"] = 0;

                    dr["DiscountPerc"] = 0;
                    dr["DiscountAmount"] = 0;
                    dr["Reason"] = string.Empty;

                    dr["IGST"] = Utils.ToDouble(dt.Rows[i][nIGST]);
                    // GST amounts come straight from the Val columns, only rounded to two places;
                    // the percent columns are copied but not used in any calculation.
                    dr["IGSTAmount"] = Math.Round(Utils.ToDouble(dt.Rows[i][nIGSTVal]), 2);

                    dr["SGST"] = Utils.ToDouble(dt.Rows[i][nSGST]);
                    dr["SGSTAmount"] = Math.Round(Utils.ToDouble(dt.Rows[i][nSGSTVal]), 2);

                    dr["CGST"] = Utils.ToDouble(dt.Rows[i][nCGST]);
                    dr["CGSTAmount"] = Math.Round(Utils.ToDouble(dt.Rows[i][nCGSTVal]), 2);

                    dr["Cess"] = 0;
                    dr["CessAmount"] = 0;

                    dr["CrNote"] = string.Empty;
                    dr["CrNoteAmount"] = 0;
                    dr["BillAmount"] = 0;

                    // PTR Rate is optional, so PTR stays unset when the column is absent.
                    if(nPTR >= 0)
                        dr["PTR"] = Utils.ToDouble(dt.Rows[i][nPTR]);
                    // The PTS field reads PTS Rate on every row, including rows whose Rate came
                    // from PTD Rate.
                    dr["PTS"] = Utils.ToDouble(dt.Rows[i][nPTSRate]);
                    dr["PartyCode"] = partyCode;
                    dr["PartyName"] = partyName;
                    dr["BatchId"] = Guid.Empty;
                    dr["BatchDateTime"] = DateTime.MinValue;
                    dr["Remarks"] = string.Empty;

                    // Rows whose Mat Code text is empty are built but never added to dtInvoice.
                    if(Utils.ToString(dt.Rows[i][nMatCode]) != string.Empty)
                        dtInvoice.Rows.Add(dr);
                }
            }

            return dtInvoice;
        }
        
        /// <summary>
        /// Returns the first column whose row-0 text equals the name after trimming both, ignoring
        /// case; -1 when nothing matches or the table has no rows.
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
        /// Reads the first worksheet into a new DataTable. Row 1 texts name the columns when
        /// hasHeader is true; otherwise the names are 'Column n'. A sheet with a null Dimension
        /// yields a table with no columns.
        /// </summary>
        public DataTable GetDataTableFromExcel(string path, bool hasHeader = true)
        {
            int columns = 0, index = 0;

            using(ExcelPackage package = new ExcelPackage()) {
                using(FileStream fs = File.OpenRead(path)) {
                    package.Load(fs);
                }

                ExcelWorksheet currentSheet = package.Workbook.Worksheets.First();

                DataTable dataTable = new DataTable();
                if(currentSheet.Dimension == null) return dataTable;

                // The column count is the last used sheet column plus one, so the table has one
                // spare column.
                columns = currentSheet.Dimension.End.Column + 1;

                for(int j = 1; j <= columns; j++) {
                    ExcelRange firstRowCell = currentSheet.Cells[1, j];
                    if(firstRowCell == null) {
                        dataTable.Columns.Add(string.Format("Column {0}", ++index));
                        continue;
                    }
                    dataTable.Columns.Add(hasHeader ? firstRowCell.Text : string.Format("Column {0}", ++index));
                }

                // Data begins after the header row when there is one; each cell lands at the
                // DataRow index one below its sheet column.
                for(int k = hasHeader ? 2 : 1; k <= currentSheet.Dimension.End.Row; k++) {
                    ExcelRange currentRow = currentSheet.Cells[k, 1, k, currentSheet.Dimension.End.Column];
                    DataRow row = dataTable.Rows.Add();
                    foreach(ExcelRangeBase cell in currentRow) {
                        row[cell.Start.Column - 1] = cell.Value;
                    }
                }
                return dataTable;
            }

        }
    }
}
