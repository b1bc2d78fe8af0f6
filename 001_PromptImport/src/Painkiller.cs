/*
 * Converts a record-typed, comma-separated invoice export into rows of the GST invoice table,
 * where column 0 marks each line as H, T or F. A first pass over all lines collects the bill
 * number and date from H lines and the bill total from F lines, with the last of each winning. A
 * second pass emits one invoice row per T line, but only if a bill number and a usable date were
 * found. Unlike the amounts, which are derived, the tax rates come from the file, and the tax
 * amounts are computed from the taxable value.
 */
namespace Prompt.Import {
    using System;
    using System.Data;
    using System.IO;
    using Prompt.Library;

    public class Painkiller : IImportFormat {
        /// <summary>
        /// Created once per instance; Read appends to this same table and returns it.
        /// </summary>
        private DataTable dtInvoice;

        public Painkiller() {
            this.dtInvoice = Invoice.BlankGSTInvoice;
        }

        public DataTable Read(string inFile, string partyCode, string partyName) {
            DataTable dtRead;
            bool formatNotMatching;

            try {
                Prompt.Library.DataReader.CSVReader reader = new Prompt.Library.DataReader.CSVReader(new FileInfo(inFile), (char)',');
                dtRead = reader.CreateDataTable(false);
            } catch (Exception ex) {
                throw new Exception("\r\nPainkiller: Failed to Read Invoice", ex);
            }

            formatNotMatching = false;

            if (dtRead.Rows.Count > 0) {
                // At least 28 columns are needed because column 27 is the highest index read.
                // Empty input skips this check and returns the table untouched.
                if (dtRead.Columns.Count < 28) {
                    formatNotMatching = true;
                }

                if (formatNotMatching) {
                    throw new Exception("\r\nPainkiller: Format not matching with system, Please contact Provider!");
                }

                string billNumber = string.Empty;
                string billDate = string.Empty;
                string expiry = string.Empty;
                DateTime dBillDate = DateTime.MinValue;
                DateTime dExpiry = DateTime.MinValue;
                double billAmount = 0;

                for (int i = 0; i < dtRead.Rows.Count; i++) {
                    // A later H line replaces the bill number. The date changes only when the new
                    // text is 7 or 8 characters long, padded to 8 and split two-two-four with
                    // slashes: 1234567 becomes 01/23/4567.
                    if (Utils.ToString(dtRead.Rows[i][0]) == "H") {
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
                        // The bill total comes from column 23 of the F line, the same position
                        // that holds the discount amount on T lines.
                        billAmount = Utils.ToDouble(dtRead.Rows[i][23]);
                    }
                }

                for (int i = 0; i < dtRead.Rows.Count; i++) {
                    // Other line types are skipped. With no valid bill number and date, no rows
                    // are added.
                    if (Utils.ToString(dtRead.Rows[i][0]) == "T" && dBillDate != DateTime.MinValue && !string.IsNullOrEmpty(billNumber)) {

                        DataRow dr = this.dtInvoice.NewRow();

                        dr["UniqueId"] = Guid.NewGuid();
                        // SerialNo is the one-based line position, so header and footer lines
                        // leave gaps.
                        dr["SerialNo"] = i + 1;
                        dr["BillNumber"] = billNumber;
                        dr["BillDate"] = dBillDate;
                        dr["ChallanNumber"] = string.Empty;
                        dr["ChallanDate"] = DateTime.MinValue;
                        dr["AwacsUPC"] = string.Empty;
                        // Product code is column 4 here and company name column 2. Sender and own
                        // product fields share the same columns.
                        dr["SenderProductCode"] = Utils.ToString(dtRead.Rows[i][4]);
                        dr["SenderProductName"] = Utils.ToString(dtRead.Rows[i][5]).Trim();
                        dr["SenderProductPack"] = Utils.ToString(dtRead.Rows[i][6]).Trim();
                        dr["SenderProductCreationDate"] = DateTime.MinValue;
                        dr["HSN"] = string.Empty;
                        dr["ProductCode"] = Utils.ToString(dtRead.Rows[i][4]);
                        dr["ProductName"] = Utils.ToString(dtRead.Rows[i][5]).Trim();
                        dr["ProductPack"] = Utils.ToString(dtRead.Rows[i][6]).Trim();
                        dr["CompanyName"] = Utils.ToString(dtRead.Rows[i][2]).Trim();
                        dr["MasterProductCode"] = 0;
                        dr["MRP"] = Utils.ToDouble(dtRead.Rows[i][16]);
                        dr["Batch"] = Utils.ToString(dtRead.Rows[i][8]);
                        dr["Qty"] = Utils.ToDouble(dtRead.Rows[i][20]);
                        dr["Free"] = Utils.ToDouble(dtRead.Rows[i][21]);
                        // Rate is read from column 13 and MRP from column 16.
                        dr["Rate"] = Utils.ToDouble(dtRead.Rows[i][13]);
                        dr["Amount"] = Utils.ToDouble(dr["Qty"]) * Utils.ToDouble(dr["Rate"]);

                        // Reset on every line, so an expiry of the wrong length becomes
                        // DateTime.MinValue rather than the previous line's value.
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
                        dr["AddlDiscountAmount"] = Utils.ToDouble(dtRead.Rows[i][23]);
                        dr["DiscountPerc"] = 0;
                        dr["DiscountAmount"] = 0;
                        dr["Reason"] = string.Empty;
                        // TaxableAmount is gross Qty times Rate less the discount amount from
                        // column 23. Both tax amounts are then computed from it, using the rates
                        // in columns 26 and 27, rounded to 2 places. For example, Qty 10 at Rate
                        // 12.5 with a discount of 5 gives 120, and a rate of 6 gives 7.2.
                        dr["TaxableAmount"] = Utils.ToDouble(dr["Qty"]) * Utils.ToDouble(dr["Rate"]) - Utils.ToDouble(dr["AddlDiscountAmount"]);
                        dr["SGST"] = Utils.ToDouble(dtRead.Rows[i][26]);
                        dr["SGSTAmount"] = Math.Round(Utils.ToDouble(dr["TaxableAmount"]) * Utils.ToDouble(dr["SGST"]) / 100, 2);
                        dr["CGST"] = Utils.ToDouble(dtRead.Rows[i][27]);
                        dr["CGSTAmount"] = Math.Round(Utils.ToDouble(dr["TaxableAmount"]) * Utils.ToDouble(dr["CGST"]) / 100, 2);
                        // Only intra-state tax is produced; IGST and its amount are always 0.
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
