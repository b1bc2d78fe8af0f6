/*
 * Reads a comma-separated invoice export whose columns are found by header text instead of fixed
 * positions, and turns each data line into a row of the GST invoice table. Read parses the file,
 * then finds each needed header in its second line through ColumnIndex. It throws one format error
 * if any required header is missing. Data starts on the third line, and every line carries its own
 * bill number and date, with no H/T/F tags. GetDataTableFromExcel separately loads the first
 * worksheet of a workbook into a DataTable of cell text.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using OfficeOpenXml;
using Prompt.Library.DataReader;
using Prompt.Library;

namespace Prompt.Import
{
    public class WockhardtGST : IImportFormat
    {
        /// <summary>
        /// Taken from Invoice.BlankGSTInvoice in the constructor. Read appends to it and returns
        /// it, so repeated calls on one instance accumulate rows.
        /// </summary>
        private DataTable dtInvoice;

        public WockhardtGST()
        {
            dtInvoice = Invoice.BlankGSTInvoice;
        }

        /// <summary>
        /// Every data line becomes an invoice row carrying partyCode and partyName. A failed parse
        /// is rethrown with the reader's exception inside it, and an empty file returns the table
        /// unchanged.
        /// </summary>
        public DataTable Read(string inFile, string partyCode, string partyName)
        {
            DataTable dtInvoiceHeader;

            // Positions start at -1, which is the value ColumnIndex returns when a header is not
            // found. The lookups below replace them.
            int colBillNumber = -1,
                colBillDate = -1,
                colProductCode = -1,
                colHSN = -1,
                colBatch = -1,
                colExpiry = -1,
                colQty = -1,
                colMRP = -1,
                colPTR = -1,
                colProductName = -1,
                colDisc25Amt = -1,
                colIGSTPer = -1,
                colIGSTAmount = -1,
                colCGSTPer = -1,
                colCGSTAmount = -1,
                colSGSTPer = -1,
                colSGSTAmount = -1,
                colAmount = -1;

            try
            {
                var csvReader = new CSVReader(new FileInfo(inFile), ',');
                dtInvoiceHeader = csvReader.CreateDataTable(false);
            }
            catch (Exception ex)
            {
                throw new Exception($"{Environment.NewLine}WockhardtGST: Failed to Read Invoice", ex);
            }

            var formatErr = false;
            if (dtInvoiceHeader.Rows.Count > 0)
            {
                // A missing required header sets formatErr instead of throwing at once. All
                // lookups then finish, and a single exception is raised before any row is built.
                colBillNumber = ColumnIndex(dtInvoiceHeader, "Billing No");
                if (colBillNumber < 0)
                {
                    formatErr = true;
                }

                colBillDate = ColumnIndex(dtInvoiceHeader, "Billing Dt");
                if (colBillDate < 0)
                {
                    formatErr = true;
                }

                colProductCode = ColumnIndex(dtInvoiceHeader, "Material Code");
                if (colProductCode < 0)
                {
                    formatErr = true;
                }

                // HSN Code is optional. If the header is missing, colHSN stays -1 and no row gets
                // an HSN value.
                colHSN = ColumnIndex(dtInvoiceHeader, "HSN Code");

                colBatch = ColumnIndex(dtInvoiceHeader, "Batch No");
                if (colBatch < 0)
                {
                    formatErr = true;
                }

                colExpiry = ColumnIndex(dtInvoiceHeader, "Expiry Dt.");
                if (colExpiry < 0)
                {
                    formatErr = true;
                }

                colQty = ColumnIndex(dtInvoiceHeader, "Quantity");
                if (colQty < 0)
                {
                    formatErr = true;
                }

                var colNSP = ColumnIndex(dtInvoiceHeader, "NSP");
                if (colNSP < 0)
                {
                    formatErr = true;
                }

                colMRP = ColumnIndex(dtInvoiceHeader, "MRP");
                if (colMRP < 0)
                {
                    formatErr = true;
                }

                colNSP = ColumnIndex(dtInvoiceHeader, "NSP");
                if (colNSP < 0)
                {
                    formatErr = true;
                }

                colPTR = ColumnIndex(dtInvoiceHeader, "PTR");
                if (colPTR < 0)
                {
                    formatErr = true;
                }

                colProductName = ColumnIndex(dtInvoiceHeader, "Material Description");
                if (colProductName < 0)
                {
                    formatErr = true;
                }

                // The Discount Amount column serves two purposes: it becomes the scheme amount,
                // and it is added back to the taxable value to rebuild the gross Amount.
                colDisc25Amt = ColumnIndex(dtInvoiceHeader, "Discount Amount");
                if (colDisc25Amt < 0)
                {
                    formatErr = true;
                }

                colIGSTPer = ColumnIndex(dtInvoiceHeader, "IGST%");
                if (colIGSTPer < 0)
                {
                    formatErr = true;
                }

                colCGSTPer = ColumnIndex(dtInvoiceHeader, "CGST%");
                if (colCGSTPer < 0)
                {
                    formatErr = true;
                }

                colSGSTPer = ColumnIndex(dtInvoiceHeader, "SGST%");
                if (colSGSTPer < 0)
                {
                    formatErr = true;
                }

                // Headers are compared as whole text, so IGST and IGST% find different columns.
                // The same holds for CGST and SGST.
                colIGSTAmount = ColumnIndex(dtInvoiceHeader, "IGST");
                if (colIGSTAmount < 0)
                {
                    formatErr = true;
                }

                colCGSTAmount = ColumnIndex(dtInvoiceHeader, "CGST");
                if (colCGSTAmount < 0)
                {
                    formatErr = true;
                }

                colSGSTAmount = ColumnIndex(dtInvoiceHeader, "SGST");
                if (colSGSTAmount < 0)
                {
                    formatErr = true;
                }

                colAmount = ColumnIndex(dtInvoiceHeader, "Taxable Value");
                if (colAmount < 0)
                {
                    formatErr = true;
                }

                if (formatErr)
                {
                    throw new Exception($"{Environment.NewLine}WockhardtGST: Format not matching with system, Please contact Provider!");
                }

                // Row 1 holds the headers ColumnIndex reads and row 0 comes before it, so data
                // starts at index 2. Every later row becomes an invoice row.
                for (var i = 2; i < dtInvoiceHeader.Rows.Count; i++)
                {
                    var dr = dtInvoice.NewRow();
                    dr["UniqueId"] = Guid.NewGuid();
                    // Position in the file, counting from 1, so the first data row gets SerialNo
                    // 3.
                    dr["SerialNo"] = (i + 1);
                    // The bill number and date are read per line, so one file can hold several
                    // bills.
                    dr["BillNumber"] = Utils.ToString(dtInvoiceHeader.Rows[i][colBillNumber]);
                    dr["BillDate"] = Utils.ToDateTime(dtInvoiceHeader.Rows[i][colBillDate]);
                    dr["ChallanNumber"] = string.Empty;
                    dr["ChallanDate"] = DateTime.MinValue;
                    dr["AwacsUPC"] = string.Empty;
                    dr["SenderProductCode"] = Utils.ToString(dtInvoiceHeader.Rows[i][colProductCode]);
                    dr["SenderProductName"] = Utils.ToString(dtInvoiceHeader.Rows[i][colProductName]).Trim();
                    dr["SenderProductPack"] = string.Empty;
                    dr["SenderProductCreationDate"] = DateTime.MinValue;
                    // This runs only when the optional HSN header was found, so the column index
                    // is valid.
                    if (colHSN >= 0)
                    {
                        dr["HSN"] = Utils.ToString(dtInvoiceHeader.Rows[i][colHSN]);
                    }
                    dr["ProductCode"] = Utils.ToString(dtInvoiceHeader.Rows[i][colProductCode]);
                    dr["ProductName"] = Utils.ToString(dtInvoiceHeader.Rows[i][colProductName]).Trim();
                    dr["ProductPack"] = string.Empty;
                    dr["CompanyName"] = string.Empty;
                    dr["MasterProductCode"] = 0;
                    dr["MRP"] = Utils.ToDouble(dtInvoiceHeader.Rows[i][colMRP]);
                    dr["Batch"] = Utils.ToString(dtInvoiceHeader.Rows[i][colBatch]);
                    dr["Expiry"] = Utils.ToDateTime(Utils.ToString(dtInvoiceHeader.Rows[i][colExpiry]));
                    dr["Qty"] = Utils.ToDouble(dtInvoiceHeader.Rows[i][colQty]);
                    dr["Free"] = 0;
                    // Rebuilds the value before discount. For example, a taxable value of 950 plus
                    // a discount of 50 gives 1000.
                    dr["Amount"] = Utils.ToDouble(dtInvoiceHeader.Rows[i][colAmount]) + Utils.ToDouble(dtInvoiceHeader.Rows[i][colDisc25Amt]);
                    // Rate is the gross amount per unit, rounded to three places: 1000 / 40 =
                    // 25.000. A zero quantity gives a rate of 0.
                    dr["Rate"] = Utils.ToDouble(dr["Qty"]) == 0 ? 0 : Math.Round(Utils.ToDouble(dr["Amount"]) / Utils.ToDouble(dr["Qty"]), 3);
                    dr["AddlSchemePerc"] = 0;
                    // The same discount value that was added back into Amount.
                    dr["AddlSchemeAmount"] = Utils.ToDouble(dtInvoiceHeader.Rows[i][colDisc25Amt]);
                    dr["AddlDiscountPerc"] = 0;
                    dr["AddlDiscountAmount"] = 0;
                    dr["DiscountPerc"] = 0;
                    dr["DiscountAmount"] = 0;
                    dr["Reason"] = string.Empty;
                    // The taxable value is copied directly; it is never derived from Amount.
                    dr["TaxableAmount"] = Utils.ToDouble(dtInvoiceHeader.Rows[i][colAmount]);
                    // All three rates and amounts are copied as given. Unlike the H/T/F readers,
                    // IGST does not depend on SGST and CGST being zero.
                    dr["IGST"] = Utils.ToDouble(dtInvoiceHeader.Rows[i][colIGSTPer]);
                    dr["IGSTAmount"] = Utils.ToDouble(dtInvoiceHeader.Rows[i][colIGSTAmount]);
                    dr["SGST"] = Utils.ToDouble(dtInvoiceHeader.Rows[i][colSGSTPer]);
                    dr["SGSTAmount"] = Utils.ToDouble(dtInvoiceHeader.Rows[i][colSGSTAmount]);
                    dr["CGST"] = Utils.ToDouble(dtInvoiceHeader.Rows[i][colCGSTPer]);
                    dr["CGSTAmount"] = Utils.ToDouble(dtInvoiceHeader.Rows[i][colCGSTAmount]);
                    dr["Cess"] = 0;
                    dr["CessAmount"] = 0;
                    dr["CrNote"] = string.Empty;
                    dr["CrNoteAmount"] = 0;
                    // This layout has no bill total, so every row gets 0.
                    dr["BillAmount"] = 0;
                    dr["PTR"] = Utils.ToDouble(dtInvoiceHeader.Rows[i][colPTR]);
                    // PTS is the derived per-unit rate, so it is 0 whenever Qty is 0.
                    dr["PTS"] = Utils.ToDouble(dr["Rate"]);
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
        /// Returns the index of the first column whose text in row 1 equals columnName, ignoring
        /// case and surrounding spaces. Returns -1 if nothing matches or the table has no rows. Any
        /// non-empty table must have at least two rows, since row 1 is read whenever a row exists.
        /// </summary>
        private int ColumnIndex(DataTable dt, string columnName)
        {
            if (dt.Rows.Count > 0)
            {
                var dr = dt.Rows[1];
                for (var i = 0; i < dt.Columns.Count; i++)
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
        /// Loads the first worksheet of the workbook at path into a new DataTable, storing each
        /// cell's displayed text. With hasHeader, sheet row 1 supplies the column names and data
        /// starts at row 2. Otherwise columns are named Column 1, Column 2 and so on, and row 1 is
        /// data. A sheet with no used range returns an empty table.
        /// </summary>
        public DataTable GetDataTableFromExcel(string path, bool hasHeader = true)
        {
            var columnCount = 0;
            var col = 0;
            using (var pck = new ExcelPackage())
            {
                using (var stream = File.OpenRead(path))
                {
                    // The whole workbook is loaded from the stream, which is closed before the
                    // sheet is read.
                    pck.Load(stream);
                }
                var ws = pck.Workbook.Worksheets.First();
                var tbl = new DataTable();
                if (ws.Dimension == null) return tbl;
                // The column count is the last used sheet column plus one, so the table gets one
                // extra column beyond the widest row.
                columnCount = ws.Dimension.End.Column + 1;

                for (var j = 1; j <= columnCount; j++)
                {
                    var cell = ws.Cells[1, j];

                    if (cell == null)
                    {
                        // Fallback names are numbered by col, which increases only when a
                        // generated name is used.
                        tbl.Columns.Add(string.Format("Column {0}", ++col));
                    }
                    else
                    {
                        // With hasHeader, the header cell's text becomes the column name, and
                        // DataTable rejects a repeated name with an exception.
                        tbl.Columns.Add(hasHeader ? cell.Text : string.Format("Column {0}", ++col));
                    }
                }
                var startRow = hasHeader ? 2 : 1;
                for (var rowNum = startRow; rowNum <= ws.Dimension.End.Row; rowNum++)
                {
                    // Takes this row across the used columns. Each cell the range yields is
                    // written at its sheet column minus one, because sheet columns start at 1 and
                    // table columns at 0.
                    var wsRow = ws.Cells[rowNum, 1, rowNum, ws.Dimension.End.Column];
                    var row = tbl.Rows.Add();
                    foreach (var cell in wsRow)
                    {
                        row[cell.Start.Column - 1] = cell.Text;
                    }
                }
                return tbl;
            }
        }
    }
}
