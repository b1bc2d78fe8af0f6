/*
 * Turns a comma-separated invoice file into rows of the shared GST invoice table. Row 0 is a
 * header carrying the bill number in column 10 and the bill date in column 11. Every row after the
 * header, except the last, is an item mapped by fixed column positions. A failure while reading
 * the file throws, but a file that is too narrow or too short is not an error: Read returns the
 * table with no rows added.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;

namespace Prompt.Import
{
    public class MacleodsGST : IImportFormat
    {
        /// <summary>
        /// Set once in the constructor. Each Read appends to this same table and returns it.
        /// </summary>
        private DataTable dtInvoice;

        public MacleodsGST()
        {
            dtInvoice = Invoice.BlankGSTInvoice;
        }

        public DataTable Read(string inFile, string partyCode, string partyName)
        {
            DataTable dt;

            DateTime billDate = DateTime.MinValue;
            string billDateString = string.Empty;
            DateTime exp = DateTime.MinValue;
            string expString = string.Empty;

            try
            {
                Prompt.Library.DataReader.CSVReader reader = new Prompt.Library.DataReader.CSVReader(new FileInfo(inFile), ',');
                dt = reader.CreateDataTable(false);
            }
            catch (Exception ex)
            {
                throw new Exception("\r\nMacleods: Failed to Read Invoice", ex);
            }

            bool isInvalidFormat = false;

            if (dt.Rows.Count > 0)
            {
                // A file with fewer than 29 columns or fewer than 2 rows returns the table
                // untouched rather than throwing.
                if (dt.Columns.Count < 29)
                    isInvalidFormat = true;

                if (dt.Rows.Count < 2)
                    isInvalidFormat = true;

                if (isInvalidFormat)
                    return dtInvoice;

                billDateString = Prompt.Library.Utils.ToString(dt.Rows[0][11]);
                // Only one zero is padded and there is no length check, e.g. "abcdefg" becomes
                // "0a/bc/defg". A bill date shorter than seven characters makes Substring throw.
                if (billDateString.Length < 8)
                    billDateString = "0" + billDateString;

                billDate = Prompt.Library.Utils.ToDateTime(billDateString.Substring(0, 2) + "/" + billDateString.Substring(2, 2) + "/" + billDateString.Substring(4, 4));

                // The loop stops before the final row, so the last row is never mapped, and a file
                // with exactly two rows produces no item.
                for (int rowIndex = 1; rowIndex < dt.Rows.Count - 1; rowIndex++)
                {
                    DataRow dr = dtInvoice.NewRow();
                    dr["UniqueId"] = Guid.NewGuid();
                    // Items are numbered by file position, so the first item gets 2.
                    dr["SerialNo"] = rowIndex + 1;

                    // The bill number is re-read from the header row for each item.
                    dr["BillNumber"] = Prompt.Library.Utils.ToString(dt.Rows[0][10]);
                    dr["BillDate"] = billDate;
                    dr["ChallanNumber"] = string.Empty;
                    dr["ChallanDate"] = DateTime.MinValue;
                    dr["AwacsUPC"] = string.Empty;

                    dr["SenderProductCode"] = Prompt.Library.Utils.ToString(dt.Rows[rowIndex][1]);
                    dr["SenderProductName"] = Prompt.Library.Utils.ToString(dt.Rows[rowIndex][3]).Trim();
                    dr["SenderProductPack"] = Prompt.Library.Utils.ToString(dt.Rows[rowIndex][4]).Trim();
                    dr["SenderProductCreationDate"] = DateTime.MinValue;
                    dr["HSN"] = Prompt.Library.Utils.ToString(dt.Rows[rowIndex][28]);
                    
                    dr["ProductCode"] = Prompt.Library.Utils.ToString(dt.Rows[rowIndex][1]);
                    dr["ProductName"] = Prompt.Library.Utils.ToString(dt.Rows[rowIndex][3]).Trim();
                    dr["ProductPack"] = Prompt.Library.Utils.ToString(dt.Rows[rowIndex][4]).Trim();
                    dr["CompanyName"] = Prompt.Library.Utils.ToString(dt.Rows[rowIndex][5]).Trim();

                    dr["MasterProductCode"] = 0;

                    exp = DateTime.MinValue;
                    expString = Prompt.Library.Utils.ToString(dt.Rows[rowIndex][7]);
                    // An empty expiry skips parsing and leaves Expiry unassigned on the row.
                    if (!string.IsNullOrEmpty(expString) && expString.Length < 8)
                        expString = "0" + expString;
                    
                    if(!string.IsNullOrEmpty(expString))
                        exp = Prompt.Library.Utils.ToDateTime(expString.Substring(0, 2) + "/" + expString.Substring(2, 2) + "/" + expString.Substring(4, 4));
                    
                    dr["MRP"] = Prompt.Library.Utils.ToDouble(dt.Rows[rowIndex][10]);
                    dr["Batch"] = Prompt.Library.Utils.ToString(dt.Rows[rowIndex][6]);

                    if (exp != DateTime.MinValue)
                        dr["Expiry"] = exp;

                    dr["Qty"] = Prompt.Library.Utils.ToDouble(dt.Rows[rowIndex][13]);
                    dr["Free"] = Prompt.Library.Utils.ToDouble(dt.Rows[rowIndex][14]);
                    dr["Rate"] = Prompt.Library.Utils.ToDouble(dt.Rows[rowIndex][9]);
                    // Amount is Qty times Rate, e.g. 10 × 20 = 200.
                    dr["Amount"] = Prompt.Library.Utils.ToDouble(dr["Qty"]) * Prompt.Library.Utils.ToDouble(dr["Rate"]);

                    dr["AddlSchemePerc"] = 0;
                    // The scheme amount is read directly from the file, and its percentage is
                    // stored as 0.
                    dr["AddlSchemeAmount"] = Prompt.Library.Utils.ToDouble(dt.Rows[rowIndex][18]);
                    dr["AddlDiscountPerc"] = 0;
                    dr["AddlDiscountAmount"] = Math.Round(((Prompt.Library.Utils.ToDouble(dr["Amount"]) - Prompt.Library.Utils.ToDouble(dr["AddlSchemeAmount"])) * Prompt.Library.Utils.ToDouble(dr["DiscountPerc"]) / 100), 2);
                    dr["DiscountPerc"] = 0;
                    dr["DiscountAmount"] = 0;

                    dr["Reason"] = string.Empty;

                    // TaxableAmount subtracts the scheme amount and both discount amounts from
                    // Amount, e.g. 200 with a scheme of 15 gives 185 before the discounts are
                    // taken off.
                    dr["TaxableAmount"] = Prompt.Library.Utils.ToDouble(dr["Amount"]) - Prompt.Library.Utils.ToDouble(dr["AddlSchemeAmount"]) - Prompt.Library.Utils.ToDouble(dr["AddlDiscountAmount"]) - Prompt.Library.Utils.ToDouble(dr["DiscountAmount"]);
                    // All three tax pairs are copied as read; nothing here chooses between IGST
                    // and SGST/CGST.
                    dr["CGST"] = Prompt.Library.Utils.ToDouble(dt.Rows[rowIndex][22]);
                    dr["CGSTAmount"] = Prompt.Library.Utils.ToDouble(dt.Rows[rowIndex][23]);
                    dr["SGST"] = Prompt.Library.Utils.ToDouble(dt.Rows[rowIndex][24]);
                    dr["SGSTAmount"] = Prompt.Library.Utils.ToDouble(dt.Rows[rowIndex][25]);
                    dr["IGST"] = Prompt.Library.Utils.ToDouble(dt.Rows[rowIndex][20]);
                    dr["IGSTAmount"] = Prompt.Library.Utils.ToDouble(dt.Rows[rowIndex][21]);

                    dr["Cess"] = 0;
                    dr["CessAmount"] = 0;
                    dr["CrNote"] = string.Empty;
                    dr["CrNoteAmount"] = 0;

                    // Bill amount, PTR and PTS are not read from this format and are stored as 0.
                    dr["BillAmount"] = 0;

                    dr["PTR"] = 0;
                    dr["PTS"] = 0;
                    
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
    }
}
