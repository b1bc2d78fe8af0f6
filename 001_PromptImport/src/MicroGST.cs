/*
 * Reads a GST invoice from the first worksheet of an Excel file and maps it onto the shared GST
 * invoice table. GetDataTableFromExcel copies the sheet into a raw table that holds every sheet
 * row, the title row included, as data. ColumnIndex then finds each column by its title in the
 * first raw row, and Read throws one format error if any required title is missing before mapping
 * each later row onto a new invoice row. HSN is the only optional column. Rows accumulate in the
 * dtInvoice field built by the constructor, so repeated calls on one instance keep adding to it.
 */
using System;
using System.Data;
using System.Linq;
using System.IO;
using System.Web;
using System.Web.Security;
using OfficeOpenXml;
using Prompt.Library.DataReader;

namespace Prompt.Import
{
    public class MicroGST : IImportFormat
    {
        /// <summary>
        /// Table built once per instance, which Read fills and returns.
        /// </summary>
        DataTable dtInvoice;
        public MicroGST()
        {
            dtInvoice = Invoice.BlankGSTInvoice;
        }

        /// <summary>
        /// Returns the invoice table with one row per sheet row after the title row, each stamped
        /// with partyCode and partyName. An empty sheet returns the table unchanged. A load failure
        /// is rethrown with the original exception kept as its inner exception.
        /// </summary>
        public DataTable Read(string inFile, string partyCode, string partyName)
        {
            DataTable dtInput = null;
            int idxBillNumber = -1;
            int idxBillDate = -1;
            int idxProductCode = -1;
            int idxHSN = -1;
            int idxBatch = -1;
            int idxExpiry = -1;
            int idxQty = -1;
            int idxFree = -1;
            int idxRate = -1;
            int idxPTS = -1;
            int idxMRP = -1;
            int idxPTR = -1;
            int idxAmount = -1;
            int idxProductName = -1;
            int idxDiscountAmount = -1;
            int idxDiscountRate = -1;
            int idxIGSTPer = -1;
            int idxIGSTAmt = -1;
            int idxCGSTPer = -1;
            int idxCGSTAmt = -1;
            int idxSGSTPer = -1;
            int idxSGSTAmt = -1;
            int idxTaxableValue = -1;
            bool formatIssueFlag;

            try
            {
                // hasHeader is false, so the title row arrives as raw row 0, where ColumnIndex
                // looks for the titles.
                dtInput = GetDataTableFromExcel(inFile, false);
            }
            catch (Exception ex)
            {
                throw new Exception("\r\nMicroGST: Failed to Read Invoice", ex);
            }

            formatIssueFlag = false;

            if (dtInput.Rows.Count > 0)
            {
                idxBillNumber = ColumnIndex(dtInput, "doc_no");
                if (idxBillNumber < 0)
                    formatIssueFlag = true;

                idxBillDate = ColumnIndex(dtInput, "doc_date");
                if (idxBillDate < 0)
                    formatIssueFlag = true;

                idxProductCode = ColumnIndex(dtInput, "sap_code");
                if (idxProductCode < 0)
                    formatIssueFlag = true;

                // A missing HSN column does not raise the flag; in that case the HSN field of each
                // row is left unset.
                idxHSN = ColumnIndex(dtInput, "hsn_no");

                idxBatch = ColumnIndex(dtInput, "batch_no");
                if (idxBatch < 0)
                    formatIssueFlag = true;

                idxExpiry = ColumnIndex(dtInput, "exp_date");
                if (idxExpiry < 0)
                    formatIssueFlag = true;

                idxQty = ColumnIndex(dtInput, "invoice_qty");
                if (idxQty < 0)
                    formatIssueFlag = true;

                idxFree = ColumnIndex(dtInput, "free_qty");
                if (idxFree < 0)
                    formatIssueFlag = true;

                idxRate = ColumnIndex(dtInput, "rate");
                if (idxRate < 0)
                    formatIssueFlag = true;

                idxAmount = ColumnIndex(dtInput, "gross_amount");
                if (idxAmount < 0)
                    formatIssueFlag = true;

                idxMRP = ColumnIndex(dtInput, "mrp");
                if (idxMRP < 0)
                    formatIssueFlag = true;

                // PTS is looked up from the same rate column that Rate uses.
                idxPTS = ColumnIndex(dtInput, "rate");
                if (idxPTS < 0)
                    formatIssueFlag = true;

                idxPTR = ColumnIndex(dtInput, "PTR");
                if (idxPTR < 0)
                    formatIssueFlag = true;

                idxProductName = ColumnIndex(dtInput, "item_desc");
                if (idxProductName < 0)
                    formatIssueFlag = true;

                idxDiscountRate = ColumnIndex(dtInput, "scheme_percentage");
                if (idxDiscountRate < 0)
                    formatIssueFlag = true;

                idxDiscountAmount = ColumnIndex(dtInput, "PromDiscAmt");
                if (idxDiscountAmount < 0)
                    formatIssueFlag = true;

                idxIGSTPer = ColumnIndex(dtInput, "IGSTPer");
                if (idxIGSTPer < 0)
                    formatIssueFlag = true;

                idxCGSTPer = ColumnIndex(dtInput, "CGSTPer");
                if (idxCGSTPer < 0)
                    formatIssueFlag = true;

                idxSGSTPer = ColumnIndex(dtInput, "SGSTPer");
                if (idxSGSTPer < 0)
                    formatIssueFlag = true;

                idxIGSTAmt = ColumnIndex(dtInput, "IGSTAmt");
                if (idxIGSTAmt < 0)
                    formatIssueFlag = true;

                idxCGSTAmt = ColumnIndex(dtInput, "CGSTAmt");
                if (idxCGSTAmt < 0)
                    formatIssueFlag = true;

                idxSGSTAmt = ColumnIndex(dtInput, "SGSTAmt");
                if (idxSGSTAmt < 0)
                    formatIssueFlag = true;

                idxTaxableValue = ColumnIndex(dtInput, "TAXABLE");
                if (idxTaxableValue < 0)
                    formatIssueFlag = true;

                // All lookups finish before this check, so one exception covers every missing
                // title and no rows are added.
                if (formatIssueFlag)
                {
                    throw new Exception("\r\nMicroGST: Format not matching with system, Please contact Provider!");
                }

                // No row is skipped, so blank sheet rows inside the used range still produce
                // invoice rows.
                for (int i = 1; i < dtInput.Rows.Count; i++)
                {
                    DataRow drNew = dtInvoice.NewRow();
                    drNew["UniqueId"] = Guid.NewGuid();
                    // SerialNo is the 1-based sheet row number: raw index 1 gives 2.
                    drNew["SerialNo"] = i + 1;
                    drNew["BillNumber"] = Prompt.Library.Utils.ToString(dtInput.Rows[i][idxBillNumber]);
                    drNew["BillDate"] = Prompt.Library.Utils.ToDateTime(dtInput.Rows[i][idxBillDate]);
                    drNew["ChallanNumber"] = string.Empty;
                    drNew["ChallanDate"] = DateTime.MinValue;
                    drNew["AwacsUPC"] = string.Empty;
                    drNew["SenderProductCode"] = Prompt.Library.Utils.ToString(dtInput.Rows[i][idxProductCode]);
                    // The name is trimmed first, and then CR LF pairs and lone LF characters
                    // inside it are removed, so a multi-line cell becomes one line.
                    drNew["SenderProductName"] = Prompt.Library.Utils.ToString(dtInput.Rows[i][idxProductName]).Trim().Replace("\r\n", string.Empty).Replace("\n", string.Empty);
                    drNew["SenderProductPack"] = string.Empty;
                    drNew["SenderProductCreationDate"] = DateTime.MinValue;
                    if (idxHSN >= 0)
                    {
                        drNew["HSN"] = Prompt.Library.Utils.ToString(dtInput.Rows[i][idxHSN]);
                    }
                    drNew["ProductCode"] = Prompt.Library.Utils.ToString(dtInput.Rows[i][idxProductCode]);
                    drNew["ProductName"] = Prompt.Library.Utils.ToString(dtInput.Rows[i][idxProductName]).Trim().Replace("\r\n", string.Empty).Replace("\n", string.Empty);
                    drNew["ProductPack"] = string.Empty;
                    drNew["CompanyName"] = string.Empty;
                    drNew["MasterProductCode"] = 0;
                    drNew["MRP"] = Prompt.Library.Utils.ToDouble(dtInput.Rows[i][idxMRP]);
                    drNew["Batch"] = Prompt.Library.Utils.ToString(dtInput.Rows[i][idxBatch]);
                    drNew["Expiry"] = Prompt.Library.Utils.ToDateTime(Prompt.Library.Utils.ToString(dtInput.Rows[i][idxExpiry]));
                    drNew["Qty"] = Prompt.Library.Utils.ToDouble(dtInput.Rows[i][idxQty]);
                    drNew["Free"] = Prompt.Library.Utils.ToDouble(dtInput.Rows[i][idxFree]);
                    drNew["Rate"] = Prompt.Library.Utils.ToDouble(dtInput.Rows[i][idxRate]); 

                    // Amount is the sheet's gross amount as given, not quantity times rate.
                    drNew["Amount"] = Prompt.Library.Utils.ToDouble(dtInput.Rows[i][idxAmount]);
                    drNew["AddlSchemePerc"] = Prompt.Library.Utils.ToDouble(dtInput.Rows[i][idxDiscountRate]);
                    // Scheme amount is gross times the scheme percentage divided by 100, rounded
                    // to two places; for example, 1000 at 2.5 gives 25.00.
                    drNew["AddlSchemeAmount"] = Math.Round(Prompt.Library.Utils.ToDouble(dtInput.Rows[i][idxAmount]) * Prompt.Library.Utils.ToDouble(dtInput.Rows[i][idxDiscountRate]) / 100.0, 2);

                    // The PromDiscAmt value is stored as the additional discount percentage. Its
                    // amount is computed from gross the same way, so 1000 with 3 gives 30.00.
                    drNew["AddlDiscountPerc"] = Prompt.Library.Utils.ToDouble(dtInput.Rows[i][idxDiscountAmount]);
                    drNew["AddlDiscountAmount"] = Math.Round(Prompt.Library.Utils.ToDouble(dtInput.Rows[i][idxAmount]) * Prompt.Library.Utils.ToDouble(dtInput.Rows[i][idxDiscountAmount]) / 100.0, 2);

                    drNew["DiscountPerc"] = 0;
                    drNew["DiscountAmount"] = 0;
                    drNew["Reason"] = string.Empty;
                    // Taxable value and each GST percentage and amount are copied as given.
                    drNew["TaxableAmount"] = Prompt.Library.Utils.ToDouble(dtInput.Rows[i][idxTaxableValue]);
                    drNew["IGST"] = Prompt.Library.Utils.ToDouble(dtInput.Rows[i][idxIGSTPer]);
                    drNew["IGSTAmount"] = Prompt.Library.Utils.ToDouble(dtInput.Rows[i][idxIGSTAmt]);
                    drNew["SGST"] = Prompt.Library.Utils.ToDouble(dtInput.Rows[i][idxSGSTPer]);
                    drNew["SGSTAmount"] = Prompt.Library.Utils.ToDouble(dtInput.Rows[i][idxSGSTAmt]);
                    drNew["CGST"] = Prompt.Library.Utils.ToDouble(dtInput.Rows[i][idxCGSTPer]);
                    drNew["CGSTAmount"] = Prompt.Library.Utils.ToDouble(dtInput.Rows[i][idxCGSTAmt]);
                    drNew["Cess"] = 0;
                    drNew["CessAmount"] = 0;
                    drNew["CrNote"] = string.Empty;
                    drNew["CrNoteAmount"] = 0;
                    drNew["BillAmount"] = 0;

                    drNew["PTR"] = Prompt.Library.Utils.ToDouble(dtInput.Rows[i][idxPTR]);
                    drNew["PTS"] = Prompt.Library.Utils.ToDouble(dtInput.Rows[i][idxPTS]);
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

        /// <summary>
        /// Compares the trimmed text of each cell in raw row 0 with the title, ignoring case. It
        /// returns the first matching index, or -1 when the title is absent or the table has no
        /// rows.
        /// </summary>
        int ColumnIndex(DataTable dt, string columnName)
        {
            if (dt.Rows.Count > 0)
            {
                DataRow dr = dt.Rows[0];
                for (int i = 0; i < dt.Columns.Count; i++)
                {
                    if (Prompt.Library.Utils.ToString(dr[i]).Trim().Equals(columnName.Trim(), StringComparison.InvariantCultureIgnoreCase))
                    {
                        return i;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Loads the workbook through EPPlus and copies only its first worksheet into a new table.
        /// A sheet with no used cells yields a table with no columns and no rows. With hasHeader
        /// true, the first sheet row names the columns and data starts at sheet row 2. With
        /// hasHeader false, every row is data and the columns are named Column 1, Column 2 and so
        /// on.
        /// </summary>
        public DataTable GetDataTableFromExcel(string path, bool hasHeader = true)
        {
            int MaxLength = 0;
            int ColCount = 0;
            using (var pck = new OfficeOpenXml.ExcelPackage())
            {
                // The file stream is only needed for Load and is closed right after it; the
                // package stays open until the outer using block ends.
                using (var stream = File.OpenRead(path))
                {
                    pck.Load(stream);
                }
                // First throws when the workbook has no sheets, and Read reports that as a read
                // failure.
                var ws = pck.Workbook.Worksheets.First();
                DataTable tbl = new DataTable();
                if (ws.Dimension == null) return tbl;

                // Takes the last used sheet column. One extra column is added, so the table has at
                // least as many columns as any cell position it later writes. For example, a sheet
                // whose last used column is X (24) gives MaxLength 25.
                MaxLength = ws.Dimension.End.Column + 1;


                // One table column is added for each position up to MaxLength. With hasHeader true
                // the names come from the first row's text, so two identical titles make
                // Columns.Add throw.
                for (int columnNumber = 1; columnNumber <= MaxLength; ++columnNumber)
                {
                    var firstRowCell = ws.Cells[1, columnNumber];
                    if (firstRowCell == null)
                    {
                        tbl.Columns.Add(string.Format("Column {0}", ++ColCount));
                    }
                    else
                    {
                        tbl.Columns.Add(hasHeader ? firstRowCell.Text
                                                 : string.Format("Column {0}", ++ColCount));
                    }
                }

                // Sheet rows are 1-based, so starting at 2 skips the title row when it supplied
                // the column names.
                var startRow = hasHeader ? 2 : 1;
                // Every sheet row up to the last used row gets a table row, even when the sheet
                // row is empty.
                for (int rowNum = startRow; rowNum <= ws.Dimension.End.Row; ++rowNum)
                {
                    var wsRow = ws.Cells[rowNum, 1, rowNum, ws.Dimension.End.Column];

                    var nRow = tbl.Rows.Add();
                    foreach (var cell in wsRow)
                    {
                        // Sheet columns are 1-based and table columns 0-based, so sheet column 1
                        // is written to index 0.
                        nRow[cell.Start.Column - 1] = cell.Value;
                    }
                }

                return tbl;
            }
        }

    }
}
