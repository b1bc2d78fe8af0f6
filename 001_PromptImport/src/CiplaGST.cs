/*
 * Turns a comma-separated invoice file, whose rows are tagged in column 0, into rows of the shared
 * GST invoice table. Read makes two passes over the parsed rows. The first takes the bill number
 * and date from "H" rows, and the invoice total and default discount from "F" rows. The second
 * turns each "T" row into one invoice row using those values. Later "H" or "F" rows overwrite
 * earlier ones, so every item carries the values from the last of each, and item fields are read
 * by fixed column position.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;

namespace Prompt.Import
{
    public class CiplaGST : IImportFormat
    {
        /// <summary>
        /// Assigned once in the constructor. Read adds rows to this same table and returns it, so a
        /// second Read on one instance also returns the earlier rows.
        /// </summary>
        private DataTable dtInvoice;

        public CiplaGST()
        {
            dtInvoice = Invoice.BlankGSTInvoice;
        }

        public DataTable Read(string inFile, string partyCode, string partyName)
        {
            DataTable dt;

            try
            {
                Prompt.Library.DataReader.CSVReader reader = new Prompt.Library.DataReader.CSVReader(new FileInfo(inFile), ',');
                dt = reader.CreateDataTable(false);
            }
            catch (Exception ex)
            {
                // Any failure while opening or parsing the file is rethrown, with the reader's
                // exception kept as the inner exception.
                throw new Exception("\r\nCiplaGST: Failed to Read Invoice", ex);
            }

            bool isInvalidFormat = false;

            // An empty file skips every check and returns the table with no rows added.
            if (dt.Rows.Count > 0)
            {
                // Item rows read up to column 30 (HSN), so a file with fewer than 31 columns is
                // rejected before any row is touched.
                if (dt.Columns.Count < 31)
                    isInvalidFormat = true;

                if (isInvalidFormat)
                    throw new Exception("\r\nCiplaGST: Format not matching with system, Please contact Provider!");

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

                        // A seven-character date is padded with a leading zero so the fixed cuts
                        // at 0, 2 and 4 line up. For example, "abcdefg" becomes "0abcdefg" and
                        // then "0a/bc/defg". Any other length leaves billDate at MinValue.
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
                    // Items are emitted only when a header supplied both a parsed bill date and a
                    // bill number. Otherwise the method returns without adding rows and without
                    // raising an error.
                    if (Prompt.Library.Utils.ToString(dt.Rows[rowIndex][0]) == "T" && billDate != DateTime.MinValue && !string.IsNullOrEmpty(billNumber))
                    {
                        DataRow dr = dtInvoice.NewRow();
                        dr["UniqueId"] = Guid.NewGuid();
                        // SerialNo is the one-based position in the file, so "H", "F" and other
                        // non-item rows leave gaps in the numbering.
                        dr["SerialNo"] = rowIndex + 1;

                        dr["BillNumber"] = billNumber;
                        dr["BillDate"] = billDate;
                        dr["ChallanNumber"] = string.Empty;
                        dr["ChallanDate"] = DateTime.MinValue;
                        dr["AwacsUPC"] = Prompt.Library.Utils.ToString(dt.Rows[rowIndex][4]);

                        dr["SenderProductCode"] = Prompt.Library.Utils.ToString(dt.Rows[rowIndex][3]);
                        dr["SenderProductName"] = Prompt.Library.Utils.ToString(dt.Rows[rowIndex][5]).Trim();
                        dr["SenderProductPack"] = Prompt.Library.Utils.ToString(dt.Rows[rowIndex][6]).Trim();
                        dr["SenderProductCreationDate"] = DateTime.MinValue;
                        // Spaces and dots are removed from the HSN, e.g. "3004.90" becomes
                        // "300490".
                        dr["HSN"] = Prompt.Library.Utils.ToString(dt.Rows[rowIndex][30]).Trim().Replace(" ", string.Empty).Replace(".", string.Empty);

                        dr["ProductCode"] = Prompt.Library.Utils.ToString(dt.Rows[rowIndex][3]);
                        dr["ProductName"] = Prompt.Library.Utils.ToString(dt.Rows[rowIndex][5]).Trim();
                        dr["ProductPack"] = Prompt.Library.Utils.ToString(dt.Rows[rowIndex][6]).Trim();
                        dr["CompanyName"] = Prompt.Library.Utils.ToString(dt.Rows[rowIndex][2]).Trim();

                        dr["MasterProductCode"] = 0;
                        dr["MRP"] = Prompt.Library.Utils.ToDouble(dt.Rows[rowIndex][12]);
                        dr["Batch"] = Prompt.Library.Utils.ToString(dt.Rows[rowIndex][8]);
                        dr["Qty"] = Prompt.Library.Utils.ToDouble(dt.Rows[rowIndex][15]);
                        dr["Free"] = Prompt.Library.Utils.ToDouble(dt.Rows[rowIndex][16]);
                        dr["Rate"] = Prompt.Library.Utils.ToDouble(dt.Rows[rowIndex][11]);
                        // Amount is computed as Qty times Rate rather than read from the file,
                        // e.g. 10 × 25.5 = 255.
                        dr["Amount"] = Prompt.Library.Utils.ToDouble(dr["Qty"]) * Prompt.Library.Utils.ToDouble(dr["Rate"]);

                        // exp is reset for each item, so an expiry that fails the length check is
                        // stored as MinValue instead of the previous item's date.
                        exp = DateTime.MinValue;
                        expString = Prompt.Library.Utils.ToString(dt.Rows[rowIndex][9]).Trim();

                        if (expString.Length == 7)
                            expString = "0" + expString;

                        if (expString.Length == 8)
                            exp = Prompt.Library.Utils.ToDateTime(expString.Trim().Substring(0, 2) + "/" + expString.Trim().Substring(2, 2) + "/" + expString.Trim().Substring(4, 4));

                        dr["Expiry"] = exp;

                        // Trailing '-' signs are trimmed before conversion, so "4-" reads as 4.
                        dr["AddlSchemePerc"] = Prompt.Library.Utils.ToDouble(Prompt.Library.Utils.ToString(dt.Rows[rowIndex][19]).TrimEnd(new char[] { '-' }));
                        dr["AddlSchemeAmount"] = Prompt.Library.Utils.ToDouble(Prompt.Library.Utils.ToString(dt.Rows[rowIndex][20]).TrimEnd(new char[] { '-' }));
                        // When the file gives no scheme amount, it is derived from the percentage
                        // and rounded to two places, e.g. 255 × 4 / 100 = 10.2.
                        if (Prompt.Library.Utils.ToDouble(dr["AddlSchemeAmount"]) == 0)
                            dr["AddlSchemeAmount"] = Math.Round(Prompt.Library.Utils.ToDouble(dr["Amount"]) * Prompt.Library.Utils.ToDouble(dr["AddlSchemePerc"]) / 100, 2);

                        dr["AddlDiscountPerc"] = defaultDisc;
                        // The footer's discount percentage applies to the amount left after the
                        // scheme, e.g. (255 − 10.2) × 2 / 100 = 4.896, stored as 4.9.
                        dr["AddlDiscountAmount"] = Math.Round(((Prompt.Library.Utils.ToDouble(dr["Amount"]) - Prompt.Library.Utils.ToDouble(dr["AddlSchemeAmount"])) * defaultDisc / 100), 2);
                        dr["DiscountPerc"] = 0;
                        dr["DiscountAmount"] = 0;
                        dr["Reason"] = string.Empty;
                        // TaxableAmount is the file's column 21 less the scheme amount, not the
                        // Amount computed above.
                        dr["TaxableAmount"] = Prompt.Library.Utils.ToDouble(dt.Rows[rowIndex][21]) - Prompt.Library.Utils.ToDouble(dr["AddlSchemeAmount"]);

                        dr["SGST"] = Prompt.Library.Utils.ToDouble(dt.Rows[rowIndex][26]);
                        dr["SGSTAmount"] = Prompt.Library.Utils.ToDouble(dt.Rows[rowIndex][27]);
                        dr["CGST"] = Prompt.Library.Utils.ToDouble(dt.Rows[rowIndex][22]);
                        dr["CGSTAmount"] = Prompt.Library.Utils.ToDouble(dt.Rows[rowIndex][23]);
                        dr["IGST"] = 0d;
                        dr["IGSTAmount"] = 0d;

                        // IGST values are taken only when both the SGST and CGST amounts are zero;
                        // otherwise IGST stays 0.
                        if (Prompt.Library.Utils.ToDouble(dt.Rows[rowIndex][27]) == 0 && Prompt.Library.Utils.ToDouble(dt.Rows[rowIndex][23]) == 0)
                        {
                            dr["IGST"] = Prompt.Library.Utils.ToDouble(dt.Rows[rowIndex][24]);
                            dr["IGSTAmount"] = Prompt.Library.Utils.ToDouble(dt.Rows[rowIndex][25]);
                        }

                        dr["Cess"] = 0;
                        dr["CessAmount"] = 0;
                        dr["CrNote"] = string.Empty;
                        dr["CrNoteAmount"] = 0;

                        // Every item carries the same footer total, so the bill amount is repeated
                        // on each row.
                        dr["BillAmount"] = invoiceAmount;

                        dr["PTR"] = Prompt.Library.Utils.ToDouble(dt.Rows[rowIndex][10]);
                        // PTS reads the same column as Rate.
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
