/*
 * Imports a comma-separated invoice file with fixed column positions and a record type in the
 * first column. Read checks only that there are at least 31 columns and then makes two passes. The
 * first pass takes the bill number and date from H rows and the bill total from F rows. The second
 * pass turns each T row into a row of dtInvoice using those values, but only once a bill date has
 * been parsed and a bill number found. dtInvoice is assigned once in the constructor, and Read
 * appends to it and returns it.
 */
namespace Prompt.Import
{
    using Prompt.Library.DataReader;
    using System;
    using System.Data;
    using System.Linq;
    using Prompt.Library;

    public class AristoGST : IImportFormat
    {
        private DataTable dtInvoice;
        public AristoGST()
        {
            dtInvoice = Invoice.BlankGSTInvoice;
        }
        public DataTable Read(string inFile, string partyCode, string partyName)
        {
            DataTable dt;
            bool bError;

            try {
                CSVReader dr = new CSVReader(new System.IO.FileInfo(inFile), ',');
                dt = dr.CreateDataTable(false);
            }
            catch(Exception ex) {
                throw new Exception("\r\nAristoGST: Failed to Read Invoice", ex);
            }

            bError = false;
            if(dt.Rows.Count > 0) {
                // The column count is the only format check; no header texts are compared, so
                // every field below is read by position.
                if(dt.Columns.Count < 31)
                    bError = true;

                if(bError)
                    throw new Exception("\r\nAristoGST: Format not matching with system, Please contact Provider!");

                string billNumber = string.Empty, billDate = string.Empty, expiryDate = string.Empty;
                DateTime dBillDate = DateTime.MinValue, dExpiryDate = DateTime.MinValue;
                // These hold the values from the first pass and are applied unchanged to every T
                // row in the second.
                double totalBillAmount = 0, schemeDiscPerc = 0;

                // Each H or F row overwrites the values, so when several H rows appear, the last
                // one's bill number and date apply to every T row.
                for(int i = 0; i < dt.Rows.Count; i++) {
                    // The record marker is compared against either of two exact literals.
                    if(Utils.ToString(dt.Rows[i][0]) == "o;?H" || Utils.ToString(dt.Rows[i][0]) == "H") {
                        billNumber = Utils.ToString(dt.Rows[i][2]);
                        billDate = Utils.ToString(dt.Rows[i][3]).Trim();
                        // A 7-character value gets a leading zero, and an 8-character value is
                        // split 2-2-4 with slashes before Utils.ToDateTime parses it, e.g.
                        // '1234567' becomes '01234567' and then '01/23/4567'. Any other length
                        // leaves dBillDate as it was, which is DateTime.MinValue if no H row ever
                        // parsed, and that blocks all T rows.
                        if(billDate.Length == 7)
                            billDate = "0" + billDate;

                        if(billDate.Length == 8)
                            dBillDate = Utils.ToDateTime(billDate.Trim().Substring(0, 2) + "/" + billDate.Trim().Substring(2, 2) + "/" + billDate.Trim().Substring(4, 4));
                    }
                    if(Utils.ToString(dt.Rows[i][0]) == "F") {
                        // The F row's column 21 total is copied into BillAmount on every imported
                        // line.
                        totalBillAmount = Utils.ToDouble(dt.Rows[i][21]);
                        schemeDiscPerc = 0;
                    }
                }

                for(int i = 0; i < dt.Rows.Count; i++) {
                    // SerialNo is i + 1 over all rows, so H and F rows also count towards it.
                    if(Utils.ToString(dt.Rows[i][0]) == "T" && dBillDate != DateTime.MinValue && !string.IsNullOrEmpty(billNumber)) {
                        DataRow dr = dtInvoice.NewRow();

                        dr["UniqueId"] = Guid.NewGuid();
                        dr["SerialNo"] = i + 1;
                        dr["BillNumber"] = billNumber;
                        dr["BillDate"] = dBillDate;
                        dr["ChallanNumber"] = string.Empty;
                        dr["ChallanDate"] = DateTime.MinValue;
                        dr["AwacsUPC"] = string.Empty;

                        dr["SenderProductCode"] = Utils.ToString(dt.Rows[i][3]);
                        dr["SenderProductName"] = Utils.ToString(dt.Rows[i][5]).Trim();
                        dr["SenderProductPack"] = Utils.ToString(dt.Rows[i][6]).Trim();
                        dr["SenderProductCreationDate"] = DateTime.MinValue;
                        // HSN comes from column 34 with spaces and dots removed, e.g. '3004 90.99'
                        // becomes '30049099'.
                        dr["HSN"] = Utils.ToString(dt.Rows[i][34]).Trim().Replace(" ", string.Empty).Replace(".", string.Empty);

                        dr["ProductCode"] = Utils.ToString(dt.Rows[i][3]);
                        dr["ProductName"] = Utils.ToString(dt.Rows[i][5]).Trim();
                        dr["ProductPack"] = Utils.ToString(dt.Rows[i][6]).Trim();
                        dr["CompanyName"] = Utils.ToString(dt.Rows[i][2]).Trim();
                        dr["MasterProductCode"] = 0;
                        dr["MRP"] = Utils.ToDouble(dt.Rows[i][12]);

                        dr["Batch"] = Utils.ToString(dt.Rows[i][8]);
                        dr["Qty"] = Utils.ToDouble(dt.Rows[i][15]);
                        dr["Free"] = Utils.ToDouble(dt.Rows[i][16]);

                        dr["Rate"] = Utils.ToDouble(dt.Rows[i][11]);
                        // Amount is Qty times Rate with no rounding, unlike the scheme and
                        // discount amounts below.
                        dr["Amount"] = Utils.ToDouble(dr["Qty"]) * Utils.ToDouble(dr["Rate"]);

                        // Reset for each row, so an expiry of unexpected length gives
                        // DateTime.MinValue rather than the previous row's date; otherwise it is
                        // padded and split like the bill date.
                        dExpiryDate = DateTime.MinValue;
                        expiryDate = Utils.ToString(dt.Rows[i][9]).Trim();
                        if(expiryDate.Length == 7)
                            expiryDate = "0" + expiryDate;

                        if(expiryDate.Length == 8)
                            dExpiryDate = Utils.ToDateTime(expiryDate.Trim().Substring(0, 2) + "/" + expiryDate.Trim().Substring(2, 2) + "/" + expiryDate.Trim().Substring(4, 4));

                        dr["Expiry"] = dExpiryDate;

                        // Trailing minus signs are trimmed before parsing, so '5-' reads as 5.
                        // When the scheme amount is 0 it is derived from the percent: Amount 1000
                        // at 5 gives 50.00.
                        dr["AddlSchemePerc"] = Utils.ToDouble(Utils.ToString(dt.Rows[i][19]).TrimEnd('-'));
                        dr["AddlSchemeAmount"] = Utils.ToDouble(Utils.ToString(dt.Rows[i][20]).TrimEnd('-'));
                        if(Utils.ToDouble(dr["AddlSchemeAmount"]) == 0)
                            dr["AddlSchemeAmount"] = Math.Round(Utils.ToDouble(dr["Amount"]) * Utils.ToDouble(dr["AddlSchemePerc"]) / 100, 2);

                        dr["AddlDiscountPerc"] = 0;
                        // The discount applies to the amount left after the scheme, at
                        // schemeDiscPerc, which the first pass sets to 0 on each F row.
                        dr["AddlDiscountAmount"] = Math.Round((Utils.ToDouble(dr["Amount"]) - Utils.ToDouble(dr["AddlSchemeAmount"])) * schemeDiscPerc / 100, 2);

                        dr["DiscountPerc"] = 0;
                        dr["DiscountAmount"] = 0;
                        dr["Reason"] = string.Empty;

                        dr["TaxableAmount"] = Utils.ToDouble(dt.Rows[i][21]);

                        dr["SGST"] = Utils.ToDouble(dt.Rows[i][26]);
                        dr["SGSTAmount"] = Utils.ToDouble(dt.Rows[i][27]);

                        dr["CGST"] = Utils.ToDouble(dt.Rows[i][22]);
                        dr["CGSTAmount"] = Utils.ToDouble(dt.Rows[i][23]);

                        dr["IGST"] = 0.0d;
                        dr["IGSTAmount"] = 0.0d;
                        // IGST columns 24 and 25 are used only when both the SGST and CGST amounts
                        // are exactly 0; otherwise IGST stays 0 even if those columns hold values.
                        if(Utils.ToDouble(dt.Rows[i][27]) == 0.0d && Utils.ToDouble(dt.Rows[i][23]) == 0.0d) {
                            dr["IGST"] = Utils.ToDouble(dt.Rows[i][24]);
                            dr["IGSTAmount"] = Utils.ToDouble(dt.Rows[i][25]);
                        }

                        dr["Cess"] = 0;
                        dr["CessAmount"] = 0;

                        dr["CrNote"] = string.Empty;
                        dr["CrNoteAmount"] = 0;
                        dr["BillAmount"] = totalBillAmount;

                        dr["PTR"] = Utils.ToDouble(dt.Rows[i][10]);
                        // Rate and PTS both read column 11, while PTR comes from column 10.
                        dr["PTS"] = Utils.ToDouble(dt.Rows[i][11]);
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
