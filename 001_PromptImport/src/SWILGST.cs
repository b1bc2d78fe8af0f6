/*
 * Converts a record-typed, comma-separated invoice export into rows of the GST invoice table, with
 * column 0 of each line marking it as H, T or F. A first pass over all lines keeps the last bill
 * number and usable date from H lines and the last bill total from F lines. A second pass turns
 * each T line into one invoice row, provided a bill number and date were found. Only the
 * quantities, rate and rates of discount and tax come from item lines; amount, discount, taxable
 * value and tax amounts are computed in sequence from them.
 */
namespace Prompt.Import {
    using System;
    using System.Data;
    using System.IO;
    using Prompt.Library;

    public class SWILGST : IImportFormat {
        /// <summary>
        /// Created once per instance; Read appends to this same table and returns it.
        /// </summary>
        private DataTable dtInvoice;

        public SWILGST() {
            this.dtInvoice = Invoice.BlankGSTInvoice;
        }

        public DataTable Read(string inFile, string partyCode, string partyName) {
            DataTable dtRead;
            bool formatNotMatching;

            try {
                Prompt.Library.DataReader.CSVReader reader = new Prompt.Library.DataReader.CSVReader(new FileInfo(inFile), (char)',');
                dtRead = reader.CreateDataTable(false);
            } catch (Exception ex) {
                throw new Exception("\r\nSWILGST: Failed to Read Invoice", ex);
            }

            formatNotMatching = false;

            if (dtRead.Rows.Count > 0) {
                // Applied only when the file has rows. Fewer than 27 columns is rejected, and
                // column 28 is read only when it exists.
                if (dtRead.Columns.Count < 27) {
                    formatNotMatching = true;
                }

                if (formatNotMatching) {
                    throw new Exception("\r\nSWILGST: Format not matching with system, Please contact Provider!");
                }

                string billNumber = string.Empty;
                string billDate = string.Empty;
                string expiry = string.Empty;
                DateTime dBillDate = DateTime.MinValue;
                DateTime dExpiry = DateTime.MinValue;
                double billAmount = 0;

                for (int i = 0; i < dtRead.Rows.Count; i++) {
                    if (Utils.ToString(dtRead.Rows[i][0]) == "H") {
                        // A later H line replaces the bill number. The date changes only when the
                        // text is 7 or 8 characters long, padded to 8 and split two-two-four with
                        // slashes: 1234567 becomes 01/23/4567.
                        billNumber = Utils.ToString(dtRead.Rows[i][2]);
                        billDate = Utils.ToString(dtRead.Rows[i][3]).Trim();

                        if (billDate.Length == 7) {
                            billDate = "0" + billDate;
                        }

                        if(billDate.Length == 8) {
                            dBillDate = Utils.ToDateTime(billDate.Trim().Substring(0, 2) + "/" + billDate.Trim().Substring(2, 2) + "/" + billDate.Trim().Substring(4, 4));
                        }
                    }

                    if (Utils.ToString(dtRead.Rows[i][0]) == "F") {
                        // The last F line's column 1 is the bill total copied onto every item row.
                        billAmount = Utils.ToDouble(dtRead.Rows[i][1]);
                    }
                }

                for (int i = 0; i < dtRead.Rows.Count; i++) {
                    if (Utils.ToString(dtRead.Rows[i][0]) == "T" && dBillDate != DateTime.MinValue && !string.IsNullOrEmpty(billNumber)) {

                        DataRow dr = this.dtInvoice.NewRow();

                        dr["UniqueId"] = Guid.NewGuid();
                        // SerialNo is the one-based line position, so H and F lines leave gaps.
                        dr["SerialNo"] = i + 1;
                        dr["BillNumber"] = billNumber;
                        dr["BillDate"] = dBillDate;
                        dr["ChallanNumber"] = string.Empty;
                        dr["ChallanDate"] = DateTime.MinValue;
                        dr["AwacsUPC"] = string.Empty;
                        // TrimEnd keeps any leading spaces in product code and batch, while name
                        // and pack are trimmed at both ends.
                        dr["SenderProductCode"] = Utils.ToString(dtRead.Rows[i][3]).TrimEnd();
                        dr["SenderProductName"] = Utils.ToString(dtRead.Rows[i][5]).Trim();
                        dr["SenderProductPack"] = Utils.ToString(dtRead.Rows[i][6]).Trim();
                        dr["SenderProductCreationDate"] = DateTime.MinValue;
                        dr["HSN"] = string.Empty;
                        // HSN is read only when a 29th column exists, with spaces and dots
                        // removed: 3004 90.10 becomes 30049010.
                        if (dtRead.Columns.Count > 28) {
                            dr["HSN"] = Utils.ToString(dtRead.Rows[i][28]).Trim().Replace(" ", string.Empty).Replace(".", string.Empty);
                        }
                        dr["ProductCode"] = Utils.ToString(dtRead.Rows[i][3]).TrimEnd();
                        dr["ProductName"] = Utils.ToString(dtRead.Rows[i][5]).Trim();
                        dr["ProductPack"] = Utils.ToString(dtRead.Rows[i][6]).Trim();
                        // Company name comes from column 7 here.
                        dr["CompanyName"] = Utils.ToString(dtRead.Rows[i][7]).Trim();
                        dr["MasterProductCode"] = 0;
                        dr["MRP"] = Utils.ToDouble(dtRead.Rows[i][16]);
                        dr["Batch"] = Utils.ToString(dtRead.Rows[i][8]).TrimEnd();
                        dr["Qty"] = Utils.ToDouble(dtRead.Rows[i][20]);
                        dr["Free"] = Utils.ToDouble(dtRead.Rows[i][21]);
                        dr["Rate"] = Utils.ToDouble(dtRead.Rows[i][14]);
                        // Amount is rounded to 2 places first, so the discount, taxable value and
                        // taxes below all start from the rounded figure.
                        dr["Amount"] = Math.Round(Utils.ToDouble(dr["Qty"]) * Utils.ToDouble(dr["Rate"]), 2);

                        // Reset on every line so a wrong-length expiry becomes DateTime.MinValue
                        // instead of carrying over the previous line's date.
                        dExpiry = DateTime.MinValue;
                        expiry = Utils.ToString(dtRead.Rows[i][9]).Trim();

                        if (expiry.Length == 7) {
                            expiry = "0" + expiry;
                        }

                        if (expiry.Length == 8) {
                            dExpiry = Utils.ToDateTime(expiry.Trim().Substring(0, 2) + "/" + expiry.Trim().Substring(2, 2) + "/" + expiry.Trim().Substring(4, 4));
                        }

                        dr["Expiry"] = dExpiry;
                        dr["AddlSchemePerc"] = 0;
                        dr["AddlSchemeAmount"] = 0;
                        dr["AddlDiscountPerc"] = Utils.ToDouble(dtRead.Rows[i][22]);
                        // Only the discount percentage comes from the file. The amount is Amount
                        // times that percentage over 100, rounded to 2 places. For example, Qty 10
                        // at Rate 9.99 gives 99.9, and 10 percent off gives 9.99, leaving a
                        // taxable value of 89.91.
                        dr["AddlDiscountAmount"] = Math.Round(Utils.ToDouble(dr["Amount"]) * Utils.ToDouble(dr["AddlDiscountPerc"]) / 100, 2);
                        dr["DiscountPerc"] = 0;
                        dr["DiscountAmount"] = 0;
                        dr["Reason"] = string.Empty;
                        dr["TaxableAmount"] = Utils.ToDouble(dr["Amount"]) - Utils.ToDouble(dr["AddlDiscountAmount"]);
                        // Column 12 is applied in full to both SGST and CGST, so a value of 6
                        // means 6 percent each. In the example above each tax amount is 89.91
                        // times 6 over 100, rounded to 5.39.
                        dr["SGST"] = Utils.ToDouble(dtRead.Rows[i][12]);
                        dr["SGSTAmount"] = Math.Round(Utils.ToDouble(dr["TaxableAmount"]) * Utils.ToDouble(dr["SGST"]) / 100, 2);
                        dr["CGST"] = Utils.ToDouble(dtRead.Rows[i][12]);
                        dr["CGSTAmount"] = Math.Round(Utils.ToDouble(dr["TaxableAmount"]) * Utils.ToDouble(dr["CGST"]) / 100, 2);
                        // IGST and its amount are always 0 for this format.
                        dr["IGST"] = 0;
                        dr["IGSTAmount"] = 0;
                        dr["Cess"] = 0;
                        dr["CessAmount"] = 0;
                        dr["CrNote"] = string.Empty;
                        dr["CrNoteAmount"] = 0;
                        dr["BillAmount"] = billAmount;
                        dr["PTR"] = 0;
                        dr["PTS"] = 0;
                        dr["PartyCode"] = partyCode;
                        dr["PartyName"] = partyName;
                        dr["BatchId"] = Guid.Empty;
                        dr["BatchDateTime"] = DateTime.MinValue;
                        dr["Remarks"] = string.Empty;

                        this.dtInvoice.Rows.Add(dr);
                    }
                }
            }

            return this.dtInvoice;
        }
    }
}
