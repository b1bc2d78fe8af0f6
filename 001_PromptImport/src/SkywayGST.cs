/*
 * Reads a comma-separated H/T/F invoice layout into rows of the GST invoice table, using its own
 * column positions. A first pass takes the bill number and date from H lines and the bill total
 * from F lines. A second pass turns each T line into a row, provided both header values were
 * found. Dates go to Utils.ToDateTime as written. HSN is reduced to digits. Discounts and the
 * taxable amount are copied from the file, while SGST and CGST amounts are recomputed from the
 * taxable amount and rates.
 */
using Prompt.Library.DataReader;
using System;
using System.Data;
using System.IO;
using System.Text.RegularExpressions;
using Prompt.Library;

namespace Prompt.Import
{
    public class SkywayGST : IImportFormat
    {
        /// <summary>
        /// Created in the constructor and returned by Read. Rows from every Read on the same
        /// instance are added to this one table.
        /// </summary>
        private DataTable dtInvoice;

        public SkywayGST()
        {
            dtInvoice = Invoice.BlankGSTInvoice;
        }
        /// <summary>
        /// Every row gets partyCode and partyName. A parse failure is rethrown with the reader's
        /// exception inside it. Fewer than 31 columns throw a format error, and an empty file adds
        /// no rows.
        /// </summary>
        public DataTable Read(string inFile, string partyCode, string partyName)
        {
            DataTable dtInvoiceHeader;

            // Matches any character that is not a digit. It is used to strip HSN values down to
            // their digits, so 3004.90 becomes 300490.
            var csvParser = new Regex(@"[^0-9]");
            try
            {
                var csvReader = new CSVReader(new FileInfo(inFile), ',');
                dtInvoiceHeader = csvReader.CreateDataTable(false);
            }
            catch (Exception ex)
            {
                throw new Exception($"{Environment.NewLine}SkywayGST: Failed to Read Invoice", ex);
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
                    throw new Exception($"{Environment.NewLine}SkywayGST: Format not matching with system, Please contact Provider!");
                }

                var billNumber = string.Empty;
                DateTime billDate = DateTime.MinValue;
                DateTime expiryDate = DateTime.MinValue;
                double billAmount = 0;
                // Header and footer values are gathered first. When the tags repeat, the last H
                // and the last F line win.
                for (var i = 0; i < dtInvoiceHeader.Rows.Count; i++)
                {
                    if (Utils.ToString(dtInvoiceHeader.Rows[i][0]) == "H")
                    {
                        billNumber = Utils.ToString(dtInvoiceHeader.Rows[i][2]);
                        // The date text is converted as written, with none of the zero padding or
                        // splitting other layouts use.
                        billDate = Utils.ToDateTime(Utils.ToString(dtInvoiceHeader.Rows[i][3]));
                    }
                    if (Utils.ToString(dtInvoiceHeader.Rows[i][0]) == "F")
                    {
                        billAmount = Utils.ToDouble(dtInvoiceHeader.Rows[i][23]);
                    }
                }
                for (var i = 0; i < dtInvoiceHeader.Rows.Count; i++)
                {
                    // Rows are built only once a bill number and a parsed bill date exist,
                    // whatever the position of the T line in the file.
                    if (Utils.ToString(dtInvoiceHeader.Rows[i][0]) == "T"
                        && billDate != DateTime.MinValue
                        && !string.IsNullOrEmpty(billNumber))
                    {
                        var dr = dtInvoice.NewRow();
                        dr["UniqueId"] = Guid.NewGuid();
                        // SerialNo is the 1-based position in the file, so H and F lines leave
                        // gaps.
                        dr["SerialNo"] = (i + 1);
                        dr["BillNumber"] = billNumber;
                        dr["BillDate"] = billDate;
                        dr["ChallanNumber"] = string.Empty;
                        dr["ChallanDate"] = DateTime.MinValue;
                        dr["AwacsUPC"] = string.Empty;
                        dr["SenderProductCode"] = Utils.ToString(dtInvoiceHeader.Rows[i][3]);
                        dr["SenderProductName"] = Utils.ToString(dtInvoiceHeader.Rows[i][5]).Trim();
                        dr["SenderProductPack"] = Utils.ToString(dtInvoiceHeader.Rows[i][6]).Trim();
                        dr["SenderProductCreationDate"] = DateTime.MinValue;
                        dr["HSN"] = csvParser.Replace(Utils.ToString(dtInvoiceHeader.Rows[i][26]), string.Empty);
                        dr["ProductCode"] = Utils.ToString(dtInvoiceHeader.Rows[i][3]);
                        dr["ProductName"] = Utils.ToString(dtInvoiceHeader.Rows[i][5]).Trim();
                        dr["ProductPack"] = Utils.ToString(dtInvoiceHeader.Rows[i][6]).Trim();
                        dr["CompanyName"] = Utils.ToString(dtInvoiceHeader.Rows[i][7]).Trim();
                        dr["MasterProductCode"] = 0;
                        dr["MRP"] = Utils.ToDouble(dtInvoiceHeader.Rows[i][16]);
                        dr["Batch"] = Utils.ToString(dtInvoiceHeader.Rows[i][8]);
                        dr["Qty"] = Utils.ToDouble(dtInvoiceHeader.Rows[i][20]);
                        dr["Free"] = Utils.ToDouble(dtInvoiceHeader.Rows[i][21]);
                        dr["Rate"] = Utils.ToDouble(dtInvoiceHeader.Rows[i][13]);
                        // Quantity times rate, leaving out the Free units.
                        dr["Amount"] = Utils.ToDouble(dr["Qty"]) * Utils.ToDouble(dr["Rate"]) ;
                        expiryDate = DateTime.MinValue;
                        // Converted directly from column 9, with no length handling.
                        expiryDate = Utils.ToDateTime(Utils.ToString(dtInvoiceHeader.Rows[i][9]));
                        dr["Expiry"] = expiryDate;
                        // This layout has no scheme fields. The discount percentage and amount
                        // come from columns 22 and 23 instead.
                        dr["AddlSchemePerc"] = 0;
                        dr["AddlSchemeAmount"] = 0;
                        dr["AddlDiscountPerc"] = Utils.ToDouble(dtInvoiceHeader.Rows[i][22]);
                        dr["AddlDiscountAmount"] = Utils.ToDouble(dtInvoiceHeader.Rows[i][23]);
                        dr["DiscountPerc"] = 0;
                        dr["DiscountAmount"] = 0;
                        dr["Reason"] = String.Empty;
                        // The taxable amount is read from the file and drives the GST amounts and
                        // PTS below.
                        dr["TaxableAmount"] = Utils.ToDouble(dtInvoiceHeader.Rows[i][27]);
                        dr["SGST"] = Utils.ToDouble(dtInvoiceHeader.Rows[i][28]);
                        // Recomputed from the taxable amount and rate rather than read from the
                        // file. For example, 1000 at 6 percent gives 60.00. CGST below follows the
                        // same rule.
                        dr["SGSTAmount"] = Math.Round(Utils.ToDouble(dr["TaxableAmount"]) * Utils.ToDouble(dr["SGST"]) / 100, 2);
                        dr["CGST"] = Utils.ToDouble(dtInvoiceHeader.Rows[i][29]);
                        dr["CGSTAmount"] = Math.Round(Utils.ToDouble(dr["TaxableAmount"]) * Utils.ToDouble(dr["CGST"]) / 100, 2);
                        // IGST is never read in this layout.
                        dr["IGST"] = 0;
                        dr["IGSTAmount"] = 0;
                        dr["Cess"] = 0;
                        dr["CessAmount"] = 0;
                        dr["CrNote"] = string.Empty;
                        dr["CrNoteAmount"] = 0;
                        // The total from the last F line, or 0 if the file had none.
                        dr["BillAmount"] = billAmount;
                        // PTR is read from column 33.
                        dr["PTR"] = Utils.ToDouble(dtInvoiceHeader.Rows[i][33]) ;
                        // PTS is the taxable value per unit of the billed quantity, rounded to two
                        // places: 1000 / 40 = 25.00. Free units are not counted, and a line with no billed
                        // quantity gets 0.
                        dr["PTS"] = Utils.ToDouble(dtInvoiceHeader.Rows[i][20]) == 0 ? 0 : Math.Round(Utils.ToDouble(dtInvoiceHeader.Rows[i][27]) / Utils.ToDouble(dtInvoiceHeader.Rows[i][20]),2);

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
