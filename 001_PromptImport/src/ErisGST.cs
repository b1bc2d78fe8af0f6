/*
 * Turns a tab-separated invoice file, whose rows are tagged in column 0, into rows of the shared
 * GST invoice table. A first pass takes the bill number and date from "H" rows and the invoice
 * total and default discount from "F" rows, with the last of each winning. A second pass maps
 * every "T" row, by fixed column positions, into one invoice row. Pack fields are left empty, and
 * the taxable amount is taken from the file as given.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;

namespace Prompt.Import
{
    public class ErisGST : IImportFormat
    {
        /// <summary>
        /// Set once in the constructor. Read appends to this same table and returns it, so repeated
        /// calls on one instance accumulate rows.
        /// </summary>
        private DataTable dtInvoice;

        public ErisGST()
        {
            dtInvoice = Invoice.BlankGSTInvoice;
        }
        
        public DataTable Read(string inFile, string partyCode, string partyName)
        {
            DataTable dt;

            try
            {
                Prompt.Library.DataReader.CSVReader reader = new Prompt.Library.DataReader.CSVReader(new FileInfo(inFile),'\t');
                dt = reader.CreateDataTable(false);
            }
            catch (Exception ex)
            {
                // Reader failures are rethrown with the original exception kept as the inner
                // exception.
                throw new Exception("\r\nErisGST: Failed to Read Invoice", ex);
            }

            bool isInvalidFormat = false;

            // An empty file returns the table untouched and skips the column check.
            if (dt.Rows.Count > 0)
            {
                // Item rows reach column 30 (HSN), so a file with fewer than 31 columns is
                // rejected up front.
                if (dt.Columns.Count < 31)
                    isInvalidFormat = true;

                if (isInvalidFormat)
                    throw new Exception("\r\nErisGST: Format not matching with system, Please contact Provider!");

                // These hold the header and footer values across both passes. A file with no "H"
                // row keeps billNumber empty, so it yields no items.
                string billNumber = string.Empty;
                string billDateString = string.Empty;
                string expString = string.Empty;

                DateTime billDate = DateTime.MinValue;
                DateTime exp = DateTime.MinValue;

                double invoiceAmount = 0;
                double defaultDisc = 0;

                for (int rowIndex = 0; rowIndex < dt.Rows.Count; rowIndex++)
                {
                    if (Prompt.Library.Utils.ToString(dt.Rows[rowIndex][0]) == "H")
                    {
                        billNumber = Prompt.Library.Utils.ToString(dt.Rows[rowIndex][2]);

                        billDateString = Prompt.Library.Utils.ToString(dt.Rows[rowIndex][3]).Trim();

                        // A seven-character date gets a leading zero so the cuts at 0, 2 and 4
                        // line up, e.g. "abcdefg" becomes "0a/bc/defg". Any other length leaves
                        // billDate at MinValue.
                        if (billDateString.Length == 7)
                            billDateString = "0" + billDateString;

                        if (billDateString.Length == 8)
                            billDate = Prompt.Library.Utils.ToDateTime(billDateString.Trim().Substring(0, 2) + "/" + billDateString.Trim().Substring(2, 2) + "/" + billDateString.Trim().Substring(4, 4));
                    }

                    if (Prompt.Library.Utils.ToString(dt.Rows[rowIndex][0]) == "F")
                    {
                        invoiceAmount = Prompt.Library.Utils.ToDouble(dt.Rows[rowIndex][21]);
                        defaultDisc = Prompt.Library.Utils.ToDouble(dt.Rows[rowIndex][18]);
                    }
                }
                for (int rowIndex = 0; rowIndex < dt.Rows.Count; rowIndex++)
                {
                    // Without a parsed bill date and a non-empty bill number, no item row is
                    // produced, and the method returns the table without raising an error.
                    if (Prompt.Library.Utils.ToString(dt.Rows[rowIndex][0]) == "T" && billDate != DateTime.MinValue && !string.IsNullOrEmpty(billNumber))
                    {
                        DataRow dr = dtInvoice.NewRow();
                        dr["UniqueId"] = Guid.NewGuid();
                        // Items are numbered by their position in the file, so header and footer
                        // rows leave gaps.
                        dr["SerialNo"] = rowIndex + 1;

                        dr["BillNumber"] = billNumber;
                        dr["BillDate"] = billDate;
                        dr["ChallanNumber"] = string.Empty;
                        dr["ChallanDate"] = DateTime.MinValue;
                        dr["AwacsUPC"] = Prompt.Library.Utils.ToString(dt.Rows[rowIndex][4]);
                        
                        dr["SenderProductCode"] = Prompt.Library.Utils.ToString(dt.Rows[rowIndex][3]);
                        dr["SenderProductName"] = Prompt.Library.Utils.ToString(dt.Rows[rowIndex][5]).Trim();
                        dr["SenderProductPack"] = string.Empty;
                        dr["SenderProductCreationDate"] = DateTime.MinValue;
                        // Spaces and dots are stripped from the HSN, e.g. "3004 90.11" becomes
                        // "30049011".
                        dr["HSN"] = Prompt.Library.Utils.ToString(dt.Rows[rowIndex][30]).Trim().Replace(" ",string.Empty).Replace(".",string.Empty);

                        dr["ProductCode"] = Prompt.Library.Utils.ToString(dt.Rows[rowIndex][3]);
                        dr["ProductName"] = Prompt.Library.Utils.ToString(dt.Rows[rowIndex][5]).Trim();
                        dr["ProductPack"] = string.Empty; 
                        dr["CompanyName"] = Prompt.Library.Utils.ToString(dt.Rows[rowIndex][2]).Trim();

                        dr["MasterProductCode"] = 0;
                        dr["MRP"] = Prompt.Library.Utils.ToDouble(dt.Rows[rowIndex][12]);
                        dr["Batch"] = Prompt.Library.Utils.ToString(dt.Rows[rowIndex][8]); 
                        dr["Qty"] = Prompt.Library.Utils.ToDouble(dt.Rows[rowIndex][15]);
                        dr["Free"] = Prompt.Library.Utils.ToDouble(dt.Rows[rowIndex][16]);
                        dr["Rate"] = Prompt.Library.Utils.ToDouble(dt.Rows[rowIndex][11]);
                        // Amount is computed rather than read, e.g. Qty 12 at Rate 40 gives 480.
                        dr["Amount"] = Prompt.Library.Utils.ToDouble(dr["Qty"]) * Prompt.Library.Utils.ToDouble(dr["Rate"]);

                        // exp is reset for each item, so a bad expiry does not inherit the
                        // previous item's date.
                        exp = DateTime.MinValue;
                        expString = Prompt.Library.Utils.ToString(dt.Rows[rowIndex][9]).Trim();

                        if (expString.Length == 7)
                            expString = "0" + expString;

                        // The value is trimmed before its length is checked. An expiry that does
                        // not parse stays at MinValue.
                        if (expString.Length == 8)
                            exp = Prompt.Library.Utils.ToDateTime(expString.Trim().Substring(0, 2) + "/" + expString.Trim().Substring(2, 2) + "/" + expString.Trim().Substring(4, 4));

                        dr["Expiry"] = exp;

                        // A trailing '-' is trimmed, so values such as "5-" convert to 5.
                        dr["AddlSchemePerc"] = Prompt.Library.Utils.ToDouble(Prompt.Library.Utils.ToString(dt.Rows[rowIndex][19]).TrimEnd(new char[] { '-' }));
                        dr["AddlSchemeAmount"] = Prompt.Library.Utils.ToDouble(Prompt.Library.Utils.ToString(dt.Rows[rowIndex][20]).TrimEnd(new char[] { '-' }));
                        // A zero scheme amount is replaced by Amount × percentage / 100, rounded
                        // to two places, e.g. 480 × 5 / 100 = 24.
                        if (Prompt.Library.Utils.ToDouble(dr["AddlSchemeAmount"]) == 0)
                            dr["AddlSchemeAmount"] = Math.Round(Prompt.Library.Utils.ToDouble(dr["Amount"]) * Prompt.Library.Utils.ToDouble(dr["AddlSchemePerc"]) / 100, 2);

                        dr["AddlDiscountPerc"] = defaultDisc;
                        // The footer discount applies to the amount left after the scheme, e.g.
                        // (480 − 24) × 2 / 100 = 9.12.
                        dr["AddlDiscountAmount"] = Math.Round(((Prompt.Library.Utils.ToDouble(dr["Amount"]) - Prompt.Library.Utils.ToDouble(dr["AddlSchemeAmount"])) * defaultDisc / 100), 2);
                        dr["DiscountPerc"] = 0;
                        dr["DiscountAmount"] = 0;
                        dr["Reason"] = string.Empty;
                        // Taken straight from column 21, without subtracting the scheme amount.
                        dr["TaxableAmount"] = Prompt.Library.Utils.ToDouble(dt.Rows[rowIndex][21]);

                        dr["SGST"] = Prompt.Library.Utils.ToDouble(dt.Rows[rowIndex][26]);
                        dr["SGSTAmount"] = Prompt.Library.Utils.ToDouble(dt.Rows[rowIndex][27]);
                        dr["CGST"] = Prompt.Library.Utils.ToDouble(dt.Rows[rowIndex][22]);
                        dr["CGSTAmount"] = Prompt.Library.Utils.ToDouble(dt.Rows[rowIndex][23]);
                        dr["IGST"] = 0d;
                        dr["IGSTAmount"] = 0d;

                        // IGST is filled only when both the SGST and CGST amounts are zero.
                        if (Prompt.Library.Utils.ToDouble(dt.Rows[rowIndex][27]) == 0 && Prompt.Library.Utils.ToDouble(dt.Rows[rowIndex][23]) == 0)
                        {
                            dr["IGST"] = Prompt.Library.Utils.ToDouble(dt.Rows[rowIndex][24]);
                            dr["IGSTAmount"] = Prompt.Library.Utils.ToDouble(dt.Rows[rowIndex][25]);
                        }

                        dr["Cess"] = 0;
                        dr["CessAmount"] = 0;
                        dr["CrNote"] = string.Empty;
                        dr["CrNoteAmount"] = 0;

                        // The footer total is repeated on every item row.
                        dr["BillAmount"] = invoiceAmount;

                        dr["PTR"] = Prompt.Library.Utils.ToDouble(dt.Rows[rowIndex][10]);
                        // PTS comes from the same column as Rate.
                        dr["PTS"] = Prompt.Library.Utils.ToDouble(dt.Rows[rowIndex][11]);

                        dr["PartyCode"] = partyCode;
                        dr["PartyName"] = partyName;

                        dr["BatchId"] = Guid.Empty;
                        dr["BatchDateTime"] = DateTime.MinValue;

                        dr["Remarks"] = string.Empty;
                        dtInvoice.Rows.Add(dr);
                    }
                }
            }

            return dtInvoice;
        }
    }
}
