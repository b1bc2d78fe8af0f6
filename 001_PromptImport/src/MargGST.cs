/*
 * Converts a record-typed, comma-separated invoice export into rows of the GST invoice table.
 * Column 0 of each line holds a record type. Read makes a first pass over all lines to collect the
 * bill number and date from H lines and the bill total from F lines. A second pass then emits one
 * invoice row per T line. Because the header values are gathered before any item is written, every
 * item row gets the last H and F values in the file, and no items are written unless a bill number
 * and a usable date were found.
 */
namespace Prompt.Import {
    using System;
    using System.Data;
    using System.IO;
    using Prompt.Library;

    public class MargGST : IImportFormat {
        /// <summary>
        /// Created once per instance; Read appends to this same table and returns it, so rows from
        /// earlier calls on the instance are included.
        /// </summary>
        private DataTable dtInvoice;

        public MargGST() {
            this.dtInvoice = Invoice.BlankGSTInvoice;
        }

        public DataTable Read(string inFile, string partyCode, string partyName) {
            DataTable dtRead;
            bool formatNotMatching;

            try {
                Prompt.Library.DataReader.CSVReader reader = new Prompt.Library.DataReader.CSVReader(new FileInfo(inFile), (char)',');
                dtRead = reader.CreateDataTable(false);
            } catch (Exception ex) {
                // Read errors are rethrown with this reader's message, keeping the original
                // exception as the inner one.
                throw new Exception("\r\nMargGST: Failed to Read Invoice", ex);
            }

            formatNotMatching = false;

            // Empty input skips validation and returns the table untouched. Otherwise at least 27
            // columns are required, and column 28 is read only when it exists.
            if (dtRead.Rows.Count > 0) {
                if (dtRead.Columns.Count < 27) {
                    formatNotMatching = true;
                }

                if (formatNotMatching) {
                    throw new Exception("\r\nMargGST: Format not matching with system, Please contact Provider!");
                }

                string billNumber = string.Empty;
                string billDate = string.Empty;
                string expiry = string.Empty;
                DateTime dBillDate = DateTime.MinValue;
                DateTime dExpiry = DateTime.MinValue;
                double billAmount = 0;

                for (int i = 0; i < dtRead.Rows.Count; i++) {
                    // A later H line replaces the bill number. The date is replaced only when the
                    // new text has a usable length, so a malformed date keeps the earlier one.
                    if (Utils.ToString(dtRead.Rows[i][0]) == "H") {
                        billNumber = Utils.ToString(dtRead.Rows[i][2]);
                        billDate = Utils.ToString(dtRead.Rows[i][3]).Trim();

                        // Dates arrive as bare digits. A seven-character value is left-padded with
                        // 0, then its first two, next two and last four characters are joined with
                        // slashes: 1234567 becomes 01234567 and then 01/23/4567 before
                        // Utils.ToDateTime sees it. Any other length leaves dBillDate unchanged.
                        if (billDate.Length == 7) {
                            billDate = "0" + billDate;
                        }

                        if(billDate.Length == 8) {
                            dBillDate = Utils.ToDateTime(billDate.Trim().Substring(0, 2) + "/" + billDate.Trim().Substring(2, 2) + "/" + billDate.Trim().Substring(4, 4));
                        }
                    }

                    if (Utils.ToString(dtRead.Rows[i][0]) == "F") {
                        // The bill total is column 1 of the F line; the last F line wins, and the
                        // total is copied onto every item row.
                        billAmount = Utils.ToDouble(dtRead.Rows[i][1]);
                    }
                }

                for (int i = 0; i < dtRead.Rows.Count; i++) {
                    // Lines of any other type are ignored. If no H line supplied both a number and
                    // a date of usable length, nothing is added.
                    if (Utils.ToString(dtRead.Rows[i][0]) == "T" && dBillDate != DateTime.MinValue && !string.IsNullOrEmpty(billNumber)) {

                        DataRow dr = this.dtInvoice.NewRow();

                        dr["UniqueId"] = Guid.NewGuid();
                        // SerialNo is the one-based line position, so H and F lines leave gaps in
                        // the numbering.
                        dr["SerialNo"] = i + 1;
                        dr["BillNumber"] = billNumber;
                        dr["BillDate"] = dBillDate;
                        dr["ChallanNumber"] = string.Empty;
                        dr["ChallanDate"] = DateTime.MinValue;
                        dr["AwacsUPC"] = string.Empty;
                        dr["SenderProductCode"] = Utils.ToString(dtRead.Rows[i][3]);
                        dr["SenderProductName"] = Utils.ToString(dtRead.Rows[i][5]).Trim();
                        dr["SenderProductPack"] = Utils.ToString(dtRead.Rows[i][6]).Trim();
                        dr["SenderProductCreationDate"] = DateTime.MinValue;
                        dr["HSN"] = string.Empty;
                        // HSN is read only when a 29th column exists, with spaces and dots
                        // removed: 3004 90.10 becomes 30049010.
                        if (dtRead.Columns.Count > 28) {
                            dr["HSN"] = Utils.ToString(dtRead.Rows[i][28]).Trim().Replace(" ", string.Empty).Replace(".", string.Empty);
                        }
                        dr["ProductCode"] = Utils.ToString(dtRead.Rows[i][3]);
                        dr["ProductName"] = Utils.ToString(dtRead.Rows[i][5]).Trim();
                        dr["ProductPack"] = Utils.ToString(dtRead.Rows[i][6]).Trim();
                        dr["CompanyName"] = Utils.ToString(dtRead.Rows[i][2]).Trim();
                        dr["MasterProductCode"] = 0;
                        dr["MRP"] = Utils.ToDouble(dtRead.Rows[i][16]);
                        dr["Batch"] = Utils.ToString(dtRead.Rows[i][8]);
                        dr["Qty"] = Utils.ToDouble(dtRead.Rows[i][20]);
                        dr["Free"] = Utils.ToDouble(dtRead.Rows[i][21]);
                        dr["Rate"] = Utils.ToDouble(dtRead.Rows[i][14]);
                        // Amount is recomputed from the Qty and Rate just stored in the row, not
                        // read from the file.
                        dr["Amount"] = Utils.ToDouble(dr["Qty"]) * Utils.ToDouble(dr["Rate"]);

                        // Reset on every line, so a line whose expiry has the wrong length gets
                        // DateTime.MinValue rather than the previous line's value. The padding and
                        // two-two-four split match the bill date's.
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
                        // TaxableAmount is taken from column 25 as given, not derived from Amount
                        // and the discount columns.
                        dr["TaxableAmount"] = Utils.ToDouble(dtRead.Rows[i][25]);
                        // Column 12 holds a combined rate and column 26 a combined tax amount,
                        // each split evenly between SGST and CGST: a rate of 12 and an amount of
                        // 36 give 6 and 18 to each, and IGST stays 0.
                        dr["SGST"] = Utils.ToDouble(dtRead.Rows[i][12]) / 2;
                        dr["SGSTAmount"] = Utils.ToDouble(dtRead.Rows[i][26]) / 2;
                        dr["CGST"] = Utils.ToDouble(dtRead.Rows[i][12]) / 2;
                        dr["CGSTAmount"] = Utils.ToDouble(dtRead.Rows[i][26]) / 2;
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
