/*
 * Reads a comma-separated invoice laid out like a small sheet and turns each item row into a row
 * of the shared GST invoice table. Row 3 of the parsed data holds the bill number and bill date at
 * fixed columns, row 4 holds the column headings, and every row from index 5 on is an item. Read
 * finds most item columns by heading through ColumnIndex, throws if a required heading is missing,
 * and then maps each item row by those indexes. GetDataTableFromExcel separately loads the first
 * worksheet of an Excel workbook into a DataTable through EPPlus; Read does not call it.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using OfficeOpenXml;

namespace Prompt.Import
{
    public class DrReddyGST : IImportFormat
    {
        /// <summary>
        /// Assigned once in the constructor. Each Read appends to this same table and returns it.
        /// </summary>
        private DataTable dtInvoice;
        
        public DrReddyGST()
        {
            dtInvoice = Invoice.BlankGSTInvoice;
        }

        public DataTable Read(string inFile, string partyCode, string partyName)
        {
            DataTable dt;

            int indexBillNumber = -1;
            int indexBillDate = -1;
            int indexProductCode = -1;
            int indexHSN = -1;
            int indexBatchNumber = -1;
            int indexExpiryDate = -1;
            int indexQty = -1;
            int indexExpPTR_R = -1;
            int indexMRP = -1;
            int indexPTR = -1;
            int indexRate = -1;
            int indexSGST = -1;
            int indexCGST = -1;
            int indexProductName = -1;
            int indexTaxableValue = -1;

            string strDate=string.Empty;
            
            try
            {
                Prompt.Library.DataReader.CSVReader reader = new Prompt.Library.DataReader.CSVReader(new FileInfo(inFile), ',');
                dt = reader.CreateDataTable(false);
            }
            catch (Exception ex)
            {
                throw new Exception("\r\nDrReddyGST: Failed to Read Invoice", ex);
            }

            bool isInvalidFormat = false;

            // Five or fewer rows means there is no item row after the heading row, so the table is
            // returned with nothing added.
            if (dt.Rows.Count > 5)
            {
                // The bill number and date come from fixed columns of row 3; they are not looked
                // up by heading.
                indexBillNumber = 3;
                if (indexBillNumber < 0)
                    isInvalidFormat = true;

                indexBillDate = 5;
                if (indexBillDate < 0)
                    isInvalidFormat = true;

                indexProductCode = ColumnIndex(dt, "ERP Material Number");
                if (indexProductCode < 0)
                    isInvalidFormat = true;

                indexProductName = ColumnIndex(dt, "Description of goods sold");
                if (indexProductName < 0)
                    isInvalidFormat = true;

                // HSN is the one optional heading. A missing HSN column does not set
                // isInvalidFormat, and the HSN field is left unset on every row.
                indexHSN = ColumnIndex(dt, "HSN or SAC No.- 8 Digit HSN");

                indexBatchNumber = ColumnIndex(dt, "Batch No");
                if (indexBatchNumber < 0)
                    isInvalidFormat = true;

                indexExpiryDate = ColumnIndex(dt, "Expiry Date");
                if (indexExpiryDate < 0)
                    isInvalidFormat = true;

                indexQty = ColumnIndex(dt, "Quantity of goods sold");
                if (indexQty < 0)
                    isInvalidFormat = true;

                indexExpPTR_R = ColumnIndex(dt, "PTS/Rate");
                if (indexExpPTR_R < 0)
                    isInvalidFormat = true;

                indexMRP = ColumnIndex(dt, "MRP");
                if (indexMRP < 0)
                    isInvalidFormat = true;

                // The "PTS/Rate" column feeds both Rate and PTS.
                indexRate = ColumnIndex(dt, "PTS/Rate");
                if (indexRate < 0)
                    isInvalidFormat = true;

                indexPTR = ColumnIndex(dt, "PTR");
                if (indexPTR < 0)
                    isInvalidFormat = true;

                int indexCGST_Per = ColumnIndex(dt, "CGST %");
                int indexSGST_Per = ColumnIndex(dt, "SGST %");

                // The "Rate as per invoice" column supplies the tax percentage used below for
                // SGST, CGST or IGST. The taxable amount comes from the "Taxable value of Goods or
                // Service" column.
                indexTaxableValue = ColumnIndex(dt, "Rate as per invoice");
                if (indexTaxableValue < 0)
                    isInvalidFormat = true;

                indexCGST = ColumnIndex(dt, "CGST Amount as per invoice");
                if (indexCGST < 0)
                    isInvalidFormat = true;

                indexSGST = ColumnIndex(dt, "U/SGST Amount as per invoice");
                if (indexSGST < 0)
                    isInvalidFormat = true;

                int indexIGST = ColumnIndex(dt, "IGST Amount as per invoice");
                if (indexIGST < 0)
                    isInvalidFormat = true;

                int indexBaseValue = ColumnIndex(dt, "Taxable value of Goods or Service");
                if (indexBaseValue < 0)
                    isInvalidFormat = true;

                // Every heading is checked before this single throw, so the message does not say
                // which heading was missing.
                if (isInvalidFormat)
                    throw new Exception("\r\nDrReddyGST: Format not matching with system, Please contact Provider!");

                // Every row from index 5 to the end becomes an item with no filter. Each row must
                // therefore carry an expiry of at least seven characters, or the date slicing
                // below throws.
                for (int rowIndex = 5; rowIndex < dt.Rows.Count; rowIndex++)
                {
                    DataRow dr = dtInvoice.NewRow();
                    dr["UniqueId"] = Guid.NewGuid();
                    // SerialNo is rowIndex + 1, so the first item is numbered 6.
                    dr["SerialNo"] = rowIndex + 1;

                    dr["BillNumber"] = Prompt.Library.Utils.ToString(dt.Rows[3][indexBillNumber]);

                    // The bill date is re-read from row 3 for every item, so all items share the
                    // same value.
                    strDate = Prompt.Library.Utils.ToString(dt.Rows[3][indexBillDate]);
                    if (strDate.Length < 8)
                        strDate = "0" + strDate;

                    // The eight characters are cut at positions 6–7, 4–5 and 0–3, e.g. "abcdefgh"
                    // becomes "gh/ef/abcd". Only one zero is padded, so a value shorter than seven
                    // characters makes Substring throw.
                    dr["BillDate"] = Prompt.Library.Utils.ToDateTime(strDate.Substring(6, 2) + "/" + strDate.Substring(4, 2) + "/" + strDate.Substring(0, 4));
                    
                    dr["ChallanNumber"] = string.Empty;
                    dr["ChallanDate"] = DateTime.MinValue;
                    dr["AwacsUPC"] = string.Empty;

                    dr["SenderProductCode"] = Prompt.Library.Utils.ToString(dt.Rows[rowIndex][indexProductCode]);
                    // Line breaks (CRLF and LF) are stripped from the name along with surrounding
                    // whitespace.
                    dr["SenderProductName"] = Prompt.Library.Utils.ToString(dt.Rows[rowIndex][indexProductName]).Trim().Replace("\r\n",string.Empty).Replace("\n",string.Empty);
                    dr["SenderProductPack"] = string.Empty;
                    dr["SenderProductCreationDate"] = DateTime.MinValue;
                    if (indexHSN >= 0)
                        dr["HSN"] = Prompt.Library.Utils.ToString(dt.Rows[rowIndex][indexHSN]);

                    dr["ProductCode"] = Prompt.Library.Utils.ToString(dt.Rows[rowIndex][indexProductCode]);
                    dr["ProductName"] = Prompt.Library.Utils.ToString(dt.Rows[rowIndex][indexProductName]).Trim().Replace("\r\n", string.Empty).Replace("\n", string.Empty);
                    dr["ProductPack"] = string.Empty;
                    dr["CompanyName"] = string.Empty;

                    dr["MasterProductCode"] = 0;
                    dr["MRP"] = Prompt.Library.Utils.ToDouble(dt.Rows[rowIndex][indexMRP]);
                    dr["Batch"] = Prompt.Library.Utils.ToString(dt.Rows[rowIndex][indexBatchNumber]);

                    strDate= Prompt.Library.Utils.ToString(dt.Rows[rowIndex][indexExpiryDate]);
                    if (strDate.Length < 8)
                        strDate = "0" + strDate;

                    dr["Expiry"] = Prompt.Library.Utils.ToDateTime(strDate.Substring(6, 2) + "/" + strDate.Substring(4, 2) + "/" + strDate.Substring(0, 4));
                    dr["Rate"] = Prompt.Library.Utils.ToDouble(dt.Rows[rowIndex][indexRate]);
                    dr["Qty"] = Prompt.Library.Utils.ToDouble(dt.Rows[rowIndex][indexQty]);
                    dr["Free"] = 0;
                    // Amount and TaxableAmount both take the sheet's taxable value; Qty times Rate
                    // is not computed here.
                    dr["Amount"] = Prompt.Library.Utils.ToDouble(dt.Rows[rowIndex][indexBaseValue]);

                    dr["TaxableAmount"] = Prompt.Library.Utils.ToDouble(dt.Rows[rowIndex][indexBaseValue]);

                    dr["AddlSchemePerc"] = 0;
                    dr["AddlSchemeAmount"] =0;
                    dr["AddlDiscountPerc"] = 0;
                    dr["AddlDiscountAmount"] = 0;
                    dr["DiscountPerc"] = 0;
                    dr["DiscountAmount"] = 0;
                    dr["Reason"] = string.Empty;
                    dr["IGSTAmount"] = Math.Round(Prompt.Library.Utils.ToDouble(dt.Rows[rowIndex][indexIGST]), 2);
                    dr["SGSTAmount"] = Math.Round(Prompt.Library.Utils.ToDouble(dt.Rows[rowIndex][indexSGST]), 2);
                    dr["CGSTAmount"] = Math.Round(Prompt.Library.Utils.ToDouble(dt.Rows[rowIndex][indexCGST]), 2);

                    // If the IGST amount rounds to zero, the tax rate is split evenly, e.g. 12
                    // gives SGST 6 and CGST 6. Otherwise the whole rate goes to IGST, and the SGST
                    // and CGST percentages are left unset.
                    if (Prompt.Library.Utils.ToDouble(Math.Round(Prompt.Library.Utils.ToDouble(dt.Rows[rowIndex][indexIGST]), 2)) == 0)
                    {
                        dr["SGST"] = Prompt.Library.Utils.ToDouble(dt.Rows[rowIndex][indexTaxableValue]) / 2;
                        dr["CGST"] = Prompt.Library.Utils.ToDouble(dt.Rows[rowIndex][indexTaxableValue]) / 2;
                    }
                    else
                    {
                        dr["IGST"] = Prompt.Library.Utils.ToDouble(dt.Rows[rowIndex][indexTaxableValue]);
                    }

                    dr["Cess"] = 0;
                    dr["CessAmount"] = 0;
                    dr["CrNote"] = string.Empty;
                    dr["CrNoteAmount"] = 0;
                    dr["BillAmount"] = 0;

                    if (indexPTR >= 0)
                        dr["PTR"] = Prompt.Library.Utils.ToDouble(dt.Rows[rowIndex][indexPTR]);

                    dr["PTS"] = Prompt.Library.Utils.ToDouble(dt.Rows[rowIndex][indexRate]);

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
        /// Looks up a heading in row 4 using a trimmed, case-insensitive comparison. Returns the
        /// first matching column index, or -1 when the heading is absent or the table has five or
        /// fewer rows.
        /// </summary>
        private int ColumnIndex(DataTable dt,string columnName)
        {
            if (dt.Rows.Count > 5)
            {
                DataRow dr = dt.Rows[4];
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
        /// Opens the workbook file for reading, keeps only the first worksheet, and returns an
        /// empty table when the sheet has no used range.
        /// </summary>
        public DataTable GetDataTableFromExcel(string path, bool hasHeader = true)
        {
            var columnCount = 0;
            var cnt = 0;

            using (ExcelPackage pck = new OfficeOpenXml.ExcelPackage())
            {
                using (var stream = File.OpenRead(path))
                {
                    pck.Load(stream);
                }

                var ws = pck.Workbook.Worksheets.First();

                DataTable tbl = new DataTable();
                if (ws.Dimension == null) return tbl;

                // The column count is the last used sheet column plus one, so the table always has
                // at least one spare column.
                columnCount = ws.Dimension.End.Column + 1;

                for (int i = 1; i <= columnCount; i++)
                {
                    var firstRowCell = ws.Cells[1, i];


                    if (firstRowCell == null)
                    {
                        tbl.Columns.Add(String.Format("Column {0}", ++cnt));
                        continue;
                    }

                    // With hasHeader, the first-row cell text becomes the column name. Without it,
                    // columns are named "Column 1", "Column 2" and so on.
                    tbl.Columns.Add(hasHeader ? firstRowCell.Text
                        : String.Format("Column {0}", ++cnt));

                }

                // When row 1 supplies the headings, it is not copied as data.
                var startRow = hasHeader ? 2 : 1;

                for (int rowNum = startRow; rowNum <= ws.Dimension.End.Row; rowNum++)
                {
                    var wsRow = ws.Cells[rowNum, 1, rowNum, ws.Dimension.End.Column];

                    DataRow row = tbl.Rows.Add();
                    foreach (var cell in wsRow)
                    {
                        // EPPlus columns are one-based and DataTable columns are zero-based, hence
                        // the minus one.
                        row[cell.Start.Column - 1] = cell.Value;
                    }
                }

                return tbl;
            }
        }
    }
}
