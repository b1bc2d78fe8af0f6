/*
 * Reads the comma-separated H/T/F invoice layout into rows of the GST invoice table. Read parses
 * the file and requires at least 31 columns when it has rows. A first pass keeps the bill number
 * and date from H lines, and the bill total and bill discount percentage from F lines. A second
 * pass turns each T line into a row; that discount percentage is applied to every line after its
 * scheme amount. The taxable amount and GST figures are copied from the file. The table comes from
 * the constructor and is the object Read returns.
 */
using System;
using System.Data;
using Prompt.Library.DataReader;
using Prompt.Library;

namespace Prompt.Import
{
    /// <summary>
    /// Fills AwacsUPC from column 4 of each T line and takes a bill discount from the F line.
    /// </summary>
    public class AwacsGST : IImportFormat
    {
        /// <summary>
        /// Created once in the constructor. Every Read adds rows to this same table and returns it,
        /// so repeated calls on one instance accumulate rows.
        /// </summary>
        private DataTable dtInvoice;

        public AwacsGST()
        {
            dtInvoice = Invoice.BlankGSTInvoice;
        }
        /// <summary>
        /// One row is produced per T line, carrying partyCode and partyName. A failed parse is
        /// rethrown with the original exception as the inner exception. Too few columns throw a
        /// format error, and an empty file adds nothing.
        /// </summary>
        public DataTable Read(string inFile, string partyCode, string partyName)
        {
            DataTable dtInvoiceHeader;

            try
            {
                var csvReader = new CSVReader(new System.IO.FileInfo(inFile), ',');
                dtInvoiceHeader = csvReader.CreateDataTable(false);
            }
            catch (Exception ex)
            {
                throw new Exception($"{Environment.NewLine}AwacsGST: Failed to Read Invoice", ex);
            }

            var formatErr = false;
            if (dtInvoiceHeader.Rows.Count > 0)
            {
                if (dtInvoiceHeader.Columns.Count < 31)
                {
                    formatErr = true;
                }

                if (formatErr)
                {
                    throw new Exception($"{Environment.NewLine}AwacsGST: Format not matching with system, Please contact Provider!");
                }

                var billNumber = string.Empty;
                var billDateStr = string.Empty;
                DateTime billDate = DateTime.MinValue;
                var expiryDateStr = string.Empty;
                DateTime expiryDate = DateTime.MinValue;
                double billAmount = 0;
                double billDisc = 0;
                // Collects header and footer values before any row is built. The last H and the
                // last F line win, so T lines anywhere in the file use them.
                for (var i = 0; i < dtInvoiceHeader.Rows.Count; i++)
                {
                    if (Utils.ToString(dtInvoiceHeader.Rows[i][0]) == "H")
                    {
                        billNumber = Utils.ToString(dtInvoiceHeader.Rows[i][2]);
                        billDateStr = Utils.ToString(dtInvoiceHeader.Rows[i][3]).Trim();
                        // A seven-digit date such as 9122023 is padded to 09122023 and then split
                        // into 09/12/2023 for Utils.ToDateTime. Any other length leaves billDate
                        // at MinValue.
                        if (billDateStr.Length == 7)
                            billDateStr = "0" + billDateStr;
                        if (billDateStr.Length == 8)
                            billDate = Utils.ToDateTime(billDateStr.Trim().Substring(0, 2) + "/" + billDateStr.Trim().Substring(2, 2) + "/" + billDateStr.Trim().Substring(4, 4));
                    }
                    if (Utils.ToString(dtInvoiceHeader.Rows[i][0]) == "F")
                    {
                        billAmount = Utils.ToDouble(dtInvoiceHeader.Rows[i][21]);
                        // Column 21 of the F line gives the bill total, and column 18 gives the
                        // discount percentage applied to every line.
                        billDisc = Utils.ToDouble(dtInvoiceHeader.Rows[i][18]);
                    }
                }
                for (var i = 0; i < dtInvoiceHeader.Rows.Count; i++)
                {
                    // Without a parsed bill date and a non-empty bill number, no T line produces a
                    // row.
                    if (Utils.ToString(dtInvoiceHeader.Rows[i][0]) == "T" && billDate != DateTime.MinValue && !string.IsNullOrEmpty(billNumber))
                    {
                        var dr = dtInvoice.NewRow();
                        dr["UniqueId"] = Guid.NewGuid();
                        // The 1-based file position counts H and F lines too, so SerialNo is not a
                        // running line count.
                        dr["SerialNo"] = (i + 1);
                        dr["BillNumber"] = billNumber;
                        dr["BillDate"] = billDate;
                        dr["ChallanNumber"] = string.Empty;
                        dr["ChallanDate"] = DateTime.MinValue;
                        dr["AwacsUPC"] = Utils.ToString(dtInvoiceHeader.Rows[i][4]);
                        dr["SenderProductCode"] = Utils.ToString(dtInvoiceHeader.Rows[i][3]);
                        dr["SenderProductName"] = Utils.ToString(dtInvoiceHeader.Rows[i][5]).Trim();
                        dr["SenderProductPack"] = Utils.ToString(dtInvoiceHeader.Rows[i][6]).Trim();
                        dr["SenderProductCreationDate"] = DateTime.MinValue;
                        dr["HSN"] = Utils.ToString(dtInvoiceHeader.Rows[i][30]).Trim().Replace(" ", string.Empty).Replace(".", string.Empty);
                        dr["ProductCode"] = Utils.ToString(dtInvoiceHeader.Rows[i][3]);
                        dr["ProductName"] = Utils.ToString(dtInvoiceHeader.Rows[i][5]).Trim();
                        dr["ProductPack"] = Utils.ToString(dtInvoiceHeader.Rows[i][6]).Trim();
                        dr["CompanyName"] = Utils.ToString(dtInvoiceHeader.Rows[i][2]).Trim();
                        dr["MasterProductCode"] = 0;
                        dr["MRP"] = Utils.ToDouble(dtInvoiceHeader.Rows[i][12]);
                        dr["Batch"] = Utils.ToString(dtInvoiceHeader.Rows[i][8]);
                        dr["Qty"] = Utils.ToDouble(dtInvoiceHeader.Rows[i][15]);
                        dr["Free"] = Utils.ToDouble(dtInvoiceHeader.Rows[i][16]);
                        dr["Rate"] = Utils.ToDouble(dtInvoiceHeader.Rows[i][11]);
                        // Amount is quantity times rate, without the Free units. For example, 40
                        // at 25 gives 1000.
                        dr["Amount"] = Utils.ToDouble(dr["Qty"]) * Utils.ToDouble(dr["Rate"]);
                        // Cleared for each line, so a badly sized expiry string stores MinValue
                        // instead of the previous line's date.
                        expiryDate = DateTime.MinValue;
                        expiryDateStr = Utils.ToString(dtInvoiceHeader.Rows[i][9]).Trim();
                        if (expiryDateStr.Length == 7)
                            expiryDateStr = "0" + expiryDateStr;
                        if (expiryDateStr.Length == 8)
                            expiryDate = Utils.ToDateTime(expiryDateStr.Trim().Substring(0, 2) + "/" + expiryDateStr.Trim().Substring(2, 2) + "/" + expiryDateStr.Trim().Substring(4, 4));
                        dr["Expiry"] = expiryDate;
                        // A trailing minus sign is removed from both scheme fields before
                        // conversion, so 5- becomes 5.
                        dr["AddlSchemePerc"] = Utils.ToDouble(Utils.ToString(dtInvoiceHeader.Rows[i][19]).TrimEnd('-'));
                        dr["AddlSchemeAmount"] = Utils.ToDouble(Utils.ToString(dtInvoiceHeader.Rows[i][20]).TrimEnd('-'));
                        // A zero scheme amount is derived from the percentage. For example, 1000
                        // at 5 percent gives 50.00.
                        if (Utils.ToDouble(dr["AddlSchemeAmount"]) == 0)
                        {
                            dr["AddlSchemeAmount"] = Math.Round(Utils.ToDouble(dr["Amount"]) * Utils.ToDouble(dr["AddlSchemePerc"]) / 100, 2);
                        }
                        dr["AddlDiscountPerc"] = billDisc;
                        // The bill discount is taken after the scheme. With Amount 1000, a scheme
                        // of 50 and a 2 percent discount, (1000 - 50) * 2 / 100 gives 19.00.
                        dr["AddlDiscountAmount"] = Math.Round((Utils.ToDouble(dr["Amount"]) - Utils.ToDouble(dr["AddlSchemeAmount"])) * billDisc / 100, 2); 
                        dr["DiscountPerc"] = 0;
                        dr["DiscountAmount"] = 0;
                        dr["Reason"] = string.Empty;
                        // Copied from column 21 of the T line rather than computed, so it need not
                        // equal Amount minus the scheme and discount above.
                        dr["TaxableAmount"] = Utils.ToDouble(dtInvoiceHeader.Rows[i][21]);
                        dr["SGST"] = Utils.ToDouble(dtInvoiceHeader.Rows[i][26]);
                        dr["SGSTAmount"] = Utils.ToDouble(dtInvoiceHeader.Rows[i][27]);
                        dr["CGST"] = Utils.ToDouble(dtInvoiceHeader.Rows[i][22]);
                        dr["CGSTAmount"] = Utils.ToDouble(dtInvoiceHeader.Rows[i][23]);
                        dr["IGST"] = 0d;
                        dr["IGSTAmount"] = 0d;
                        // IGST rate and amount replace the zeros only when both the SGST and CGST
                        // amounts in the file are zero.
                        if (Utils.ToDouble(dtInvoiceHeader.Rows[i][27]) == 0 &&
                            Utils.ToDouble(dtInvoiceHeader.Rows[i][23]) == 0)
                        {
                            dr["IGST"] = Utils.ToDouble(dtInvoiceHeader.Rows[i][24]);
                            dr["IGSTAmount"] = Utils.ToDouble(dtInvoiceHeader.Rows[i][25]);
                        }
                        dr["Cess"] = 0;
                        dr["CessAmount"] = 0;
                        dr["CrNote"] = string.Empty;
                        dr["CrNoteAmount"] = 0;
                        // Every row repeats the total from the last F line, or 0 when there was
                        // none.
                        dr["BillAmount"] = billAmount;
                        dr["PTR"] = Utils.ToDouble(dtInvoiceHeader.Rows[i][10]);
                        // PTS and Rate both come from column 11.
                        dr["PTS"] = Utils.ToDouble(dtInvoiceHeader.Rows[i][11]);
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
