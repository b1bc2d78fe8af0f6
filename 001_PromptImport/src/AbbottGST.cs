/*
 * Reads a comma-separated invoice file into rows of the GST invoice table, using the tag in the
 * first column of each line to tell H, T and F lines apart. Read parses the whole file first. A
 * first pass collects the bill number and bill date from H lines and the bill total from F lines.
 * A second pass builds one invoice row per T line and copies those collected values onto it. The
 * scheme amount comes from the file or is derived from the scheme percentage, and no bill-level
 * discount is applied.
 */
using System;
using System.Data;
using Prompt.Library.DataReader;
using Prompt.Library;

namespace Prompt.Import
{
    /// <summary>
    /// Uses the same H/T/F layout as AwacsGST, but reads the footer from a different column and
    /// recalculates the taxable amount.
    /// </summary>
    public class AbbottGST : IImportFormat
    {
        /// <summary>
        /// Output table, taken from Invoice.BlankGSTInvoice once in the constructor. Read adds its
        /// rows here and returns this same object, so a second Read on the same instance appends to
        /// the rows of the first.
        /// </summary>
        private DataTable dtInvoice;

        public AbbottGST()
        {
            dtInvoice = Invoice.BlankGSTInvoice;
        }

        /// <summary>
        /// Returns the invoice table with one row per T line, with partyCode and partyName copied
        /// onto every row. A read failure is rethrown with the reader's exception as the inner
        /// exception. A non-empty file with fewer than 31 columns throws a format error. An empty
        /// file returns the table without adding rows.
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
                throw new Exception($"{Environment.NewLine}AbbottGST: Failed to Read Invoice", ex);
            }

            var formatErr = false;
            if (dtInvoiceHeader.Rows.Count > 0)
            {
                // HSN is read from index 30, so 31 columns is the narrowest table this layout can
                // be read from.
                if (dtInvoiceHeader.Columns.Count < 31)
                {
                    formatErr = true;
                }

                if (formatErr)
                {
                    throw new Exception($"{Environment.NewLine}AbbottGST: Format not matching with system, Please contact Provider!");
                }


                var billNumber = string.Empty;
                var billDateStr = string.Empty;
                DateTime billDate = DateTime.MinValue;
                var expiryDateStr = string.Empty;
                DateTime expiryDate = DateTime.MinValue;
                double billAmount = 0;
                double billDisc = 0;
                // First pass over every line. If several H or F lines appear, the last of each
                // wins. The T filter runs only after this pass, so a T line placed before its H
                // line still gets the header values.
                for (var i = 0; i < dtInvoiceHeader.Rows.Count; i++)
                {
                    if (Utils.ToString(dtInvoiceHeader.Rows[i][0]) == "H")
                    {
                        billNumber = Utils.ToString(dtInvoiceHeader.Rows[i][2]);
                        billDateStr = Utils.ToString(dtInvoiceHeader.Rows[i][3]).Trim();
                        // A seven-digit date has lost its leading zero, so 1032024 becomes
                        // 01032024. That is then split into 01/03/2024 for Utils.ToDateTime. Any
                        // other length leaves billDate at MinValue.
                        if (billDateStr.Length == 7)
                            billDateStr = "0" + billDateStr;
                        if (billDateStr.Length == 8)
                            billDate = Utils.ToDateTime(billDateStr.Trim().Substring(0, 2) + "/" + billDateStr.Trim().Substring(2, 2) + "/" + billDateStr.Trim().Substring(4, 4));
                    }
                    if (Utils.ToString(dtInvoiceHeader.Rows[i][0]) == "F")
                    {
                        billAmount = Utils.ToDouble(dtInvoiceHeader.Rows[i][23]);
                        // This layout has no bill-level discount, so billDisc stays 0 and
                        // AddlDiscountAmount always comes out 0.
                        billDisc = 0;
                    }
                }
                for (var i = 0; i < dtInvoiceHeader.Rows.Count; i++)
                {
                    // T lines are skipped when no usable bill date or bill number was found, so a
                    // malformed H line makes Read return no new rows.
                    if (Utils.ToString(dtInvoiceHeader.Rows[i][0]) == "T" && billDate != DateTime.MinValue && !string.IsNullOrEmpty(billNumber))
                    {
                        var dr = dtInvoice.NewRow();
                        dr["UniqueId"] = Guid.NewGuid();
                        // SerialNo is the 1-based position of the line in the whole file. H and F
                        // lines count too, so serial numbers start above 1 and can have gaps.
                        dr["SerialNo"] = (i + 1);
                        dr["BillNumber"] = billNumber;
                        dr["BillDate"] = billDate;
                        dr["ChallanNumber"] = string.Empty;
                        dr["ChallanDate"] = DateTime.MinValue;
                        dr["AwacsUPC"] = string.Empty;
                        // Sender and system product fields are filled from the same columns, and
                        // MasterProductCode is left at 0.
                        dr["SenderProductCode"] = Utils.ToString(dtInvoiceHeader.Rows[i][3]);
                        dr["SenderProductName"] = Utils.ToString(dtInvoiceHeader.Rows[i][5]).Trim();
                        dr["SenderProductPack"] = Utils.ToString(dtInvoiceHeader.Rows[i][6]).Trim();
                        dr["SenderProductCreationDate"] = DateTime.MinValue;
                        dr["HSN"] = Utils.ToString(dtInvoiceHeader.Rows[i][30]).Trim().Replace(" ", string.Empty).Replace (".",string.Empty);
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
                        // Amount covers the billed quantity only; the Free quantity is not
                        // included. For example, 40 units at rate 25 give 1000.
                        dr["Amount"] = Utils.ToDouble(dr["Qty"]) * Utils.ToDouble(dr["Rate"]);
                        // Reset on every line, so an expiry string of the wrong length stores
                        // MinValue rather than the previous line's date.
                        expiryDate = DateTime.MinValue;
                        expiryDateStr = Utils.ToString(dtInvoiceHeader.Rows[i][9]).Trim();
                        if (expiryDateStr.Length == 7)
                            expiryDateStr = "0" + expiryDateStr;
                        if (expiryDateStr.Length == 8)
                            expiryDate = Utils.ToDateTime(expiryDateStr.Trim().Substring(0, 2) + "/" + expiryDateStr.Trim().Substring(2, 2) + "/" + expiryDateStr.Trim().Substring(4, 4));
                        dr["Expiry"] = expiryDate;
                        // A trailing minus sign is trimmed before conversion, so a value written
                        // as 5- reads as 5. The same applies to the scheme amount.
                        dr["AddlSchemePerc"] = Utils.ToDouble(Utils.ToString(dtInvoiceHeader.Rows[i][19]).TrimEnd('-'));
                        dr["AddlSchemeAmount"] = Utils.ToDouble(Utils.ToString(dtInvoiceHeader.Rows[i][20]).TrimEnd('-'));
                        // When the file gives no scheme amount, it is derived from the percentage.
                        // For example, Amount 1000 at 5 percent gives 50.00.
                        if (Utils.ToDouble(dr["AddlSchemeAmount"]) == 0)
                        {
                            dr["AddlSchemeAmount"] = Math.Round(Utils.ToDouble(dr["Amount"]) * Utils.ToDouble(dr["AddlSchemePerc"]) / 100,2);
                        }
                        dr["AddlDiscountPerc"] = billDisc;
                        dr["AddlDiscountAmount"] = Math.Round((Utils.ToDouble(dr["Amount"]) - Utils.ToDouble(dr["AddlSchemeAmount"])) * billDisc / 100, 2);
                        dr["DiscountPerc"] = 0;
                        dr["DiscountAmount"] = 0;
                        dr["Reason"] = string.Empty;
                        // Continuing the example: 1000 - 50 - 0 gives a taxable amount of 950.00.
                        dr["TaxableAmount"] = Math.Round(Utils.ToDouble(dr["Amount"]) - Utils.ToDouble(dr["AddlSchemeAmount"]) - Utils.ToDouble(dr["AddlDiscountAmount"]),2);
                        // SGST and CGST rates and amounts are copied exactly as the file gives
                        // them.
                        dr["SGST"] = Utils.ToDouble(dtInvoiceHeader.Rows[i][26]);
                        dr["SGSTAmount"] = Utils.ToDouble(dtInvoiceHeader.Rows[i][27]);
                        dr["CGST"] = Utils.ToDouble(dtInvoiceHeader.Rows[i][22]);
                        dr["CGSTAmount"] = Utils.ToDouble(dtInvoiceHeader.Rows[i][23]);
                        dr["IGST"] = 0d;
                        dr["IGSTAmount"] = 0d;
                        // IGST is filled only when both the SGST and CGST amounts are zero.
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
                        // Every row carries the total from the last F line, or 0 if the file had
                        // none.
                        dr["BillAmount"] = billAmount;
                        dr["PTR"] = Utils.ToDouble(dtInvoiceHeader.Rows[i][10]) ;
                        // PTS repeats the value of the Rate column; PTR comes from the column
                        // before it.
                        dr["PTS"] = Utils.ToDouble(dtInvoiceHeader.Rows[i][11]);

                        dr["PartyCode"] = partyCode;
                        dr["PartyName"] = partyName;
                        // Batch fields are left at Guid.Empty and MinValue.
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
