/*
 * Builds GST invoice rows from a comma-separated export in which H lines carry a bill number and
 * date and T lines carry items. After loading the file, Read requires at least 23 columns and an H
 * in the first cell of the first line. It then walks the lines once in order. Each H line replaces
 * the current bill number and date, each T line becomes one invoice row under the most recent H,
 * and any other line is skipped. A file can therefore hold several bills, each row tagged with
 * whichever H line came before it.
 */
namespace Prompt.Import {
    using System;
    using System.Data;
    using System.IO;
    using Prompt.Library;

    public class Matrix : IImportFormat {
        /// <summary>
        /// Created once per instance; Read appends to this same table and returns it.
        /// </summary>
        private DataTable dtInvoice;

        public Matrix() {
            this.dtInvoice = Invoice.BlankGSTInvoice;
        }

        /// <summary>
        /// Searches only the first row for a cell whose trimmed text equals columnName, ignoring
        /// case, and returns the first matching column index. It returns -1 when the table has no
        /// rows or nothing matches. Read uses it to check that the file opens with an H marker.
        /// </summary>
        private int ColumnIndex(DataTable dt, string columnName) {
            if (dt.Rows.Count > 0) {
                DataRow dr = dt.Rows[0];

                for (int i = 0; i < dt.Columns.Count; i++) {
                    if (Utils.ToString(dr[i]).Trim().Equals(columnName.Trim(), StringComparison.InvariantCultureIgnoreCase)) {
                        return i;
                    }
                }
            }

            return(-1);
        }

        public DataTable Read(string inFile, string partyCode, string partyName) {
            DataTable dtRead;

            string billNumber = string.Empty;
            DateTime billDate = DateTime.MinValue;

            int colHsn = -1;
            int colProduct = -1;
            int colPack = -1;
            int colMrp = -1;
            int colBatch = -1;
            int colExpiry = -1;
            int colQty = -1;
            int colFree = -1;
            int colRate = -1;
            int colDiscountPerc = -1;
            int colDiscountAmount = -1;
            int colAmountTaxable = -1;
            int colCgstPerc = -1;
            int colCgstAmount = -1;
            int colSgstPerc = -1;
            int colSgstAmount = -1;
            bool formatNotMatching;

            try {
                Prompt.Library.DataReader.CSVReader reader = new Prompt.Library.DataReader.CSVReader(new FileInfo(inFile), (char)',');
                dtRead = reader.CreateDataTable(false);
            } catch (Exception ex) {
                // Read errors are rethrown with this reader's message and the original exception
                // as the inner one.
                throw new Exception("\r\nMatrix: Failed to Read Invoice", ex);
            }

            formatNotMatching = false;

            if (dtRead.Rows.Count > 0) {
                // Item fields sit at fixed zero-based positions on T lines. The highest used is
                // 22, which is why fewer than 23 columns is rejected.
                colProduct = 3;
                colPack = 4;
                colMrp = 5;
                colBatch = 6;
                colExpiry = 7;
                colQty = 9;
                colFree = 10;
                colRate = 11;
                colDiscountAmount = 13;
                colDiscountPerc = 12;
                colAmountTaxable = 14;
                colSgstPerc = 19;
                colSgstAmount = 20;
                colCgstPerc = 21;
                colCgstAmount = 22;

                if (dtRead.Columns.Count < 23) {
                    formatNotMatching = true;
                }

                // Evaluated only when the column count passed. Any result other than 0 means the
                // first cell of the first line is not H: an H further right gives a positive
                // index, and no H gives -1.
                if (!formatNotMatching && this.ColumnIndex(dtRead, "H") != 0) {
                    formatNotMatching = true;
                }

                if (formatNotMatching) {
                    throw new Exception("\r\nMatrix: Format not matching with system, Please contact Provider!");
                }

                for (int i = 0; i < dtRead.Rows.Count; i++) {
                    // Bill number and date persist in locals across lines. The check above
                    // guarantees an H line comes first, so every T line has a bill.
                    if (Utils.ToString(dtRead.Rows[i][0]) == "H") {
                        billNumber = Utils.ToString(dtRead.Rows[i][1]);
                        billDate = Utils.ToDateTime(dtRead.Rows[i][2]);
                        continue;
                    }

                    if (Utils.ToString(dtRead.Rows[i][0]) != "T") {
                        continue;
                    }

                    DataRow dr = this.dtInvoice.NewRow();

                    dr["UniqueId"] = Guid.NewGuid();
                    // SerialNo is the raw zero-based line index, so the first item after a single
                    // H line gets 1.
                    dr["SerialNo"] = i;
                    dr["BillNumber"] = billNumber;
                    dr["BillDate"] = billDate;
                    dr["ChallanNumber"] = string.Empty;
                    dr["ChallanDate"] = DateTime.MinValue;
                    dr["AwacsUPC"] = string.Empty;
                    // No product code column is mapped, so both code fields stay empty.
                    dr["SenderProductCode"] = string.Empty;
                    dr["SenderProductName"] = Utils.ToString(dtRead.Rows[i][colProduct]).Trim();
                    dr["SenderProductPack"] = Utils.ToString(dtRead.Rows[i][colPack]).Trim();
                    dr["SenderProductCreationDate"] = DateTime.MinValue;

                    if (colHsn >= 0) {
                        dr["HSN"] = Utils.ToString(dtRead.Rows[i][colHsn]);
                    }

                    dr["ProductCode"] = string.Empty;
                    dr["ProductName"] = Utils.ToString(dtRead.Rows[i][colProduct]).Trim();
                    dr["ProductPack"] = Utils.ToString(dtRead.Rows[i][colPack]).Trim();
                    dr["CompanyName"] = string.Empty;
                    dr["MasterProductCode"] = 0;
                    dr["MRP"] = Utils.ToDouble(dtRead.Rows[i][colMrp]);
                    dr["Batch"] = Utils.ToString(dtRead.Rows[i][colBatch]);
                    // The expiry text is prefixed with a day of 01 and handed to Utils.ToDateTime,
                    // then moved forward one month and back one day. When parsing yields the first
                    // of a month, this gives the last day of that month; for a 30-day month the
                    // result is day 30.
                    dr["Expiry"] = Utils.ToDateTime("01/" + Utils.ToString(dtRead.Rows[i][colExpiry])).AddMonths(1).AddDays(-1);
                    dr["Qty"] = Utils.ToDouble(dtRead.Rows[i][colQty]);
                    dr["Free"] = Utils.ToDouble(dtRead.Rows[i][colFree]);
                    dr["Rate"] = Utils.ToDouble(dtRead.Rows[i][colRate]);
                    // Amount is gross Qty times Rate, before any discount.
                    dr["Amount"] = Utils.ToDouble(dtRead.Rows[i][colQty]) * Utils.ToDouble(dtRead.Rows[i][colRate]);
                    dr["AddlSchemePerc"] = 0;
                    dr["AddlSchemeAmount"] = 0;
                    dr["AddlDiscountPerc"] = Utils.ToDouble(dtRead.Rows[i][colDiscountPerc]);
                    // Column 13 is treated as a per-unit net value: the discount is gross Amount
                    // minus Qty times that value, rounded to 2 places. For example, Qty 10 at Rate
                    // 5 with 4.5 in column 13 gives 50 minus 45, so 5.
                    dr["AddlDiscountAmount"] = Math.Round(Utils.ToDouble(dr["Amount"]) - (Utils.ToDouble(dtRead.Rows[i][colQty]) * Utils.ToDouble(dtRead.Rows[i][colDiscountAmount])), 2);
                    dr["DiscountPerc"] = 0;
                    dr["DiscountAmount"] = 0;
                    dr["Reason"] = string.Empty;
                    // Taxable amount and the tax figures are copied from the file as given: SGST
                    // rate and amount from columns 19 and 20, CGST from 21 and 22.
                    dr["TaxableAmount"] = Utils.ToDouble(dtRead.Rows[i][colAmountTaxable]);
                    dr["SGST"] = Utils.ToDouble(dtRead.Rows[i][colSgstPerc]);
                    dr["SGSTAmount"] = Utils.ToDouble(dtRead.Rows[i][colSgstAmount]);
                    dr["CGST"] = Utils.ToDouble(dtRead.Rows[i][colCgstPerc]);
                    dr["CGSTAmount"] = Utils.ToDouble(dtRead.Rows[i][colCgstAmount]);
                    dr["Cess"] = 0;
                    dr["CessAmount"] = 0;
                    dr["CrNote"] = string.Empty;
                    dr["CrNoteAmount"] = 0;
                    dr["BillAmount"] = 0;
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

            return this.dtInvoice;
        }
    }
}
