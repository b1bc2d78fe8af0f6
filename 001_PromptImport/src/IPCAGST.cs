/*
 * Converts a comma-separated GST invoice export, whose first line holds the column titles, into
 * rows of the shared GST invoice table. Read loads the raw file, locates each required title
 * through ColumnIndex, and throws a single format error if any is missing. It then maps every
 * later line onto a new invoice row, deriving the amount, the taxable value and the GST split.
 * Rows accumulate in the dtInvoice field created by the constructor, so repeated calls on one
 * instance keep adding rows.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;

namespace Prompt.Import
{
    public class IPCAGST : IImportFormat
    {
        /// <summary>
        /// Table built once per instance, which Read fills and returns.
        /// </summary>
        DataTable dtInvoice;
        public IPCAGST()
        {
            dtInvoice = Invoice.BlankGSTInvoice;
        }

        /// <summary>
        /// Searches the first raw row (index 0) for a cell whose trimmed text equals the title,
        /// ignoring case. It returns the first matching column index, or -1 when the title is
        /// absent or the table is empty.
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
        /// Returns the invoice table with one row per line after the title line, with partyCode and
        /// partyName stamped on each row. An empty file returns the table unchanged. A read error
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
            int idxProductName = -1;
            int idxProductPack = -1;
            int idxDiscountAmount = -1;
            int idxGSTPerc = -1;
            int idxIGSTAmt = -1;
            int idxCGSTAmt = -1;
            int idxSGSTAmt = -1;
            bool formatIssueFlag;

            try
            {
                var reader = new CSVFile.CSVReader(inFile, ',', '"', false);
                // The title line stays in the raw table as row 0, where ColumnIndex looks for the
                // titles.
                dtInput = reader.ReadAsDataTable(false, true, null);
            }
            catch (Exception ex)
            {
                throw new Exception("\r\nIPCA-GST: Failed to Read Invoice", ex);
            }

            formatIssueFlag = false;

            // Each title lookup only raises the flag, so all of them run before one exception
            // covers any missing column.
            if (dtInput.Rows.Count > 0)
            {
                idxBillNumber = ColumnIndex(dtInput, "doc_number");
                if (idxBillNumber < 0)
                    formatIssueFlag = true;

                idxBillDate = ColumnIndex(dtInput, "doc_date");
                if (idxBillDate < 0)
                    formatIssueFlag = true;

                idxProductCode = ColumnIndex(dtInput, "product_code");
                if (idxProductCode < 0)
                    formatIssueFlag = true;

                idxHSN = ColumnIndex(dtInput, "hs_code");
                if (idxHSN < 0)
                    formatIssueFlag = true;

                idxBatch = ColumnIndex(dtInput, "batch_number");
                if (idxBatch < 0)
                    formatIssueFlag = true;

                idxExpiry = ColumnIndex(dtInput, "expiry_date");
                if (idxExpiry < 0)
                    formatIssueFlag = true;

                idxQty = ColumnIndex(dtInput, "issue_qty");
                if (idxQty < 0)
                    formatIssueFlag = true;

                idxFree = ColumnIndex(dtInput, "bonus_qty");
                if (idxFree < 0)
                    formatIssueFlag = true;

                idxRate = ColumnIndex(dtInput, "basic_rate");
                if (idxRate < 0)
                    formatIssueFlag = true;

                idxMRP = ColumnIndex(dtInput, "mrp_rate");
                if (idxMRP < 0)
                    formatIssueFlag = true;

                idxPTS = ColumnIndex(dtInput, "pts_rate");
                if (idxPTS < 0)
                    formatIssueFlag = true;

                // PTR is looked up from the same basic_rate column that idxRate uses.
                idxPTR = ColumnIndex(dtInput, "basic_rate");
                if (idxPTR < 0)
                    formatIssueFlag = true;

                idxProductName = ColumnIndex(dtInput, "name");
                if (idxProductName < 0)
                    formatIssueFlag = true;

                idxProductPack = ColumnIndex(dtInput, "pack_size");
                if (idxProductPack < 0)
                    formatIssueFlag = true;

                idxDiscountAmount = ColumnIndex(dtInput, "discount_amount");
                if (idxDiscountAmount < 0)
                    formatIssueFlag = true;

                idxGSTPerc = ColumnIndex(dtInput, "gst_per");
                if (idxGSTPerc < 0)
                    formatIssueFlag = true;

                idxIGSTAmt = ColumnIndex(dtInput, "igst_value");
                if (idxIGSTAmt < 0)
                    formatIssueFlag = true;

                idxCGSTAmt = ColumnIndex(dtInput, "cgst_value");
                if (idxCGSTAmt < 0)
                    formatIssueFlag = true;

                idxSGSTAmt = ColumnIndex(dtInput, "sgst_value");
                if (idxSGSTAmt < 0)
                    formatIssueFlag = true;


                if (formatIssueFlag)
                {
                    throw new Exception("\r\nIPCA-GST: Format not matching with system, Please contact Provider!");
                }

                // Every line after the title line becomes an invoice row; no line is skipped here,
                // blank ones included.
                for (int i = 1; i < dtInput.Rows.Count; i++)
                {
                    DataRow drNew = dtInvoice.NewRow();
                    drNew["UniqueId"] = Guid.NewGuid();
                    // SerialNo is the 1-based line number: index 1, the first data line, gives 2.
                    drNew["SerialNo"] = i + 1;
                    drNew["BillNumber"] = Prompt.Library.Utils.ToString(dtInput.Rows[i][idxBillNumber]);

                    drNew["BillDate"] = Prompt.Library.Utils.ToDateTime(dtInput.Rows[i][idxBillDate]);
                    drNew["ChallanNumber"] = string.Empty;
                    drNew["ChallanDate"] = DateTime.MinValue;
                    drNew["AwacsUPC"] = string.Empty;
                    drNew["SenderProductCode"] = Prompt.Library.Utils.ToString(dtInput.Rows[i][idxProductCode]);
                    drNew["SenderProductName"] = Prompt.Library.Utils.ToString(dtInput.Rows[i][idxProductName]).Trim();
                    drNew["SenderProductPack"] = Prompt.Library.Utils.ToString(dtInput.Rows[i][idxProductPack]).Trim();
                    drNew["SenderProductCreationDate"] = DateTime.MinValue;
                    
                    drNew["HSN"] = Prompt.Library.Utils.ToString(dtInput.Rows[i][idxHSN]);
                    drNew["ProductCode"] = Prompt.Library.Utils.ToString(dtInput.Rows[i][idxProductCode]);
                    drNew["ProductName"] = Prompt.Library.Utils.ToString(dtInput.Rows[i][idxProductName]).Trim();
                    drNew["ProductPack"] = Prompt.Library.Utils.ToString(dtInput.Rows[i][idxProductPack]).Trim();
                    drNew["CompanyName"] = string.Empty;
                    drNew["MasterProductCode"] = 0;
                    drNew["MRP"] = Prompt.Library.Utils.ToDouble(dtInput.Rows[i][idxMRP]);
                   
                    drNew["Batch"] = Prompt.Library.Utils.ToString(dtInput.Rows[i][idxBatch]);
                    // Leading apostrophes are removed from the expiry text before conversion;
                    // every other character is passed on to ToDateTime.
                    drNew["Expiry"] = Prompt.Library.Utils.ToDateTime(Prompt.Library.Utils.ToString(dtInput.Rows[i][idxExpiry]).TrimStart('\''));

                    drNew["Qty"] = Prompt.Library.Utils.ToDouble(dtInput.Rows[i][idxQty]);
                    drNew["Free"] = Prompt.Library.Utils.ToDouble(dtInput.Rows[i][idxFree]);
                    // Rate is taken from the pts_rate column, not from basic_rate.
                    drNew["Rate"] = Prompt.Library.Utils.ToDouble(dtInput.Rows[i][idxPTS]);
                    
                    // Amount is quantity times that rate; for example, 10 units at 45.50 give 455.
                    drNew["Amount"] = Prompt.Library.Utils.ToDouble(drNew["Qty"]) * Prompt.Library.Utils.ToDouble(drNew["Rate"]);

                    drNew["AddlSchemePerc"] = 0;
                    drNew["AddlSchemeAmount"] = 0;

                    drNew["AddlDiscountPerc"] = 0; 
                    // The file's discount amount is stored as the additional discount, and its
                    // percentage is left at zero.
                    drNew["AddlDiscountAmount"] = Prompt.Library.Utils.ToDouble(dtInput.Rows[i][idxDiscountAmount]);

                    drNew["DiscountPerc"] = 0; 
                    drNew["DiscountAmount"] = 0;
                    drNew["Reason"] = string.Empty;

                    // Taxable amount is computed rather than read: amount minus the additional
                    // discount, so 455 minus 5 gives 450.
                    drNew["TaxableAmount"] = Prompt.Library.Utils.ToDouble(drNew["Amount"]) - Prompt.Library.Utils.ToDouble(drNew["AddlDiscountAmount"]);
                   
                    // A non-zero igst_value fills only the IGST fields, taking the rate from
                    // gst_per. In the other branch gst_per is split evenly between SGST and CGST,
                    // while their amounts come from their own columns. The fields of the branch
                    // not taken keep whatever the blank table supplies.
                    if (Prompt.Library.Utils.ToDouble(dtInput.Rows[i][idxIGSTAmt]) != 0)
                    {
                        drNew["IGST"] = Prompt.Library.Utils.ToDouble(dtInput.Rows[i][idxGSTPerc]);
                        drNew["IGSTAmount"] = Prompt.Library.Utils.ToDouble(dtInput.Rows[i][idxIGSTAmt]);
                    }
                    else
                    {
                        // Halving the combined rate gives each half of the split; for example, 12
                        // becomes 6 for SGST and 6 for CGST.
                        drNew["SGST"] = Prompt.Library.Utils.ToDouble(dtInput.Rows[i][idxGSTPerc]) / 2;
                        drNew["SGSTAmount"] = Prompt.Library.Utils.ToDouble(dtInput.Rows[i][idxSGSTAmt]);
                        drNew["CGST"] = Prompt.Library.Utils.ToDouble(dtInput.Rows[i][idxGSTPerc]) / 2;
                        drNew["CGSTAmount"] = Prompt.Library.Utils.ToDouble(dtInput.Rows[i][idxCGSTAmt]);
                    }

                    drNew["Cess"] = 0;
                    drNew["CessAmount"] = 0;
                    drNew["CrNote"] = string.Empty;
                    drNew["CrNoteAmount"] = 0;
                    drNew["BillAmount"] = 0;

                    // PTR holds basic_rate and PTS holds pts_rate, so PTS always equals Rate on
                    // these rows.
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
            // Returns the shared table, which also holds rows from earlier calls on this instance.
            return dtInvoice;
        }
    }
} 
