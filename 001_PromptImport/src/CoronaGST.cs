/*
 * Turns a comma-separated invoice export, in which every line is a self-contained item row, into
 * rows of the GST invoice table created in the constructor. Read loads the file through CSVReader
 * and rejects a table with fewer than 65 columns. It then maps fixed column positions onto the
 * invoice columns for each line that has a product name. Bill number and date come from each line
 * itself, so one file can hold several bills. The caller's party code and name are stamped on
 * every row, and the method returns the instance's own table.
 */
namespace Prompt.Import {
    using System;
    using System.Data;
    using System.IO;
    using Prompt.Library;

    public class CoronaGST : IImportFormat {
        /// <summary>
        /// Created once per instance; each Read adds rows to this same table and returns it, so a
        /// second Read on one instance returns the earlier rows too.
        /// </summary>
        private DataTable dtInvoice;

        public CoronaGST() {
            this.dtInvoice = Invoice.BlankGSTInvoice;
        }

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

            int colBillNumber = -1;
            int colBillDate = -1;
            int colPcode = -1;
            int colHsn = -1;
            int colBatch = -1;
            int colExpiry = -1;
            int colQty = -1;
            int colFree = -1;
            int colRate = -1;
            int colMrp = -1;
            int colProduct = -1;
            int colPack = -1;
            int colIgst = -1;
            int colIgstAmount = -1;
            int colCgst = -1;
            int colCgstAmount = -1;
            int colSgst = -1;
            int colSgstAmount = -1;
            bool formatNotMatching;

            try {
                // Any failure opening or parsing the file is rethrown with this reader's message
                // and the original exception as the inner exception, so the caller can tell which
                // importer failed.
                Prompt.Library.DataReader.CSVReader reader = new Prompt.Library.DataReader.CSVReader(new FileInfo(inFile), (char)',');
                dtRead = reader.CreateDataTable(false);
            } catch (Exception ex) {
                throw new Exception("\r\nCoronaGST: Failed to Read Invoice", ex);
            }

            formatNotMatching = false;

            // The column count is tested before the row count, so a table with fewer than 65
            // columns throws even if it has no rows. The highest index read below is 50.
            if (dtRead.Columns.Count < 65) {
                formatNotMatching = true;
                throw new Exception("\r\nCoronaGST: Format not matching with system, Please contact Provider!");
            }

            // With no rows the mapping is skipped and the table is returned as it stands.
            if (dtRead.Rows.Count > 0) {
                // Positions are fixed zero-based indexes into each line and no header text is
                // consulted. If the export changes its column order, different values land in each
                // field.
                colBillNumber = 3;
                if (colBillNumber < 0) {
                    formatNotMatching = true;
                }
                colBillDate = 34;
                if (colBillDate < 0) {
                    formatNotMatching = true;
                }
                colPcode = 5;
                if (colPcode < 5) {
                    formatNotMatching = true;
                }
                colHsn = -1;
                colBatch = 6;
                if (colBatch < 0) {
                    formatNotMatching = true;
                }
                colExpiry = 50;
                if (colExpiry < 0) {
                    formatNotMatching = true;
                }
                colQty = 7;
                if (colQty < 0) {
                    formatNotMatching = true;
                }
                colFree = 8;
                if (colFree < 0) {
                    formatNotMatching = true;
                }
                colRate = 10;
                if (colRate < 0) {
                    formatNotMatching = true;
                }
                colMrp = 48;
                if (colMrp < 0) {
                    formatNotMatching = true;
                }
                colProduct = 40;
                if (colProduct < 0) {
                    formatNotMatching = true;
                }
                colPack = 47;
                if (colPack < 0) {
                    formatNotMatching = true;
                }
                colCgst = 15;
                if (colCgst < 0) {
                    formatNotMatching = true;
                }
                colCgstAmount = 21;
                if (colCgstAmount < 0) {
                    formatNotMatching = true;
                }
                colSgst = 16;
                if (colSgst < 0) {
                    formatNotMatching = true;
                }
                colSgstAmount = 22;
                if (colSgstAmount < 0) {
                    formatNotMatching = true;
                }
                colIgst = 14;
                if (colIgst < 0) {
                    formatNotMatching = true;
                }
                colIgstAmount = 20;
                if (colIgstAmount < 0) {
                    formatNotMatching = true;
                }
                if (formatNotMatching) {
                    throw new Exception("\r\nCoronaGST: Format not matching with system, Please contact Provider!");
                }

                for (int i = 0; i < dtRead.Rows.Count; i++) {
                    // Only lines with non-blank text in column 40 become invoice rows. Other lines
                    // are dropped without error.
                    if(!string.IsNullOrEmpty(Utils.ToString(dtRead.Rows[i][colProduct]).Trim())) {

                    DataRow dr = this.dtInvoice.NewRow();

                    dr["UniqueId"] = Guid.NewGuid();
                    // SerialNo is the one-based line position in the file and counts skipped
                    // lines, so if the second line has no product the numbers run 1, 3, 4.
                    dr["SerialNo"] = i+1;
                    dr["BillNumber"] = Utils.ToString(dtRead.Rows[i][colBillNumber]);
                    dr["BillDate"] = Utils.ToDateTime(dtRead.Rows[i][colBillDate]);
                    dr["ChallanNumber"] = string.Empty;
                    dr["ChallanDate"] = DateTime.MinValue;
                    dr["AwacsUPC"] = string.Empty;
                    // Sender and own product code, name and pack read the same columns, so no
                    // product mapping happens here and MasterProductCode stays 0.
                    dr["SenderProductCode"] = Utils.ToString(dtRead.Rows[i][colPcode]);
                    dr["SenderProductName"] = Utils.ToString(dtRead.Rows[i][colProduct]).Trim();
                    dr["SenderProductPack"] = Utils.ToString(dtRead.Rows[i][colPack]).Trim();
                    dr["SenderProductCreationDate"] = DateTime.MinValue;

                    if (colHsn >= 0) {
                        dr["HSN"] = Utils.ToString(dtRead.Rows[i][colHsn]);
                    }

                    dr["ProductCode"] = Utils.ToString(dtRead.Rows[i][colPcode]);
                    dr["ProductName"] = Utils.ToString(dtRead.Rows[i][colProduct]).Trim();
                    dr["ProductPack"] = Utils.ToString(dtRead.Rows[i][colPack]).Trim();
                    dr["CompanyName"] = string.Empty;
                    dr["MasterProductCode"] = 0;
                    dr["MRP"] = Utils.ToDouble(dtRead.Rows[i][colMrp]);
                    dr["Batch"] = Utils.ToString(dtRead.Rows[i][colBatch]);
                    // Column 50 is turned into text before it is handed to Utils.ToDateTime, while
                    // BillDate passes the raw cell.
                    dr["Expiry"] = Utils.ToDateTime(Utils.ToString(dtRead.Rows[i][colExpiry]));
                    dr["Qty"] = Utils.ToDouble(dtRead.Rows[i][colQty]);
                    dr["Free"] = Utils.ToDouble(dtRead.Rows[i][colFree]);
                    dr["Rate"] = Utils.ToDouble(dtRead.Rows[i][colRate]);
                    // Amount and TaxableAmount are both plain Qty times Rate with no discount
                    // taken off: Qty 3 at Rate 20 gives 60 for each.
                    dr["Amount"] = Utils.ToDouble(dtRead.Rows[i][colQty]) * Utils.ToDouble(dtRead.Rows[i][colRate]);
                    dr["AddlSchemePerc"] = 0;
                    dr["AddlSchemeAmount"] = 0;
                    dr["AddlDiscountPerc"] = 0;
                    dr["AddlDiscountAmount"] = 0;
                    dr["DiscountPerc"] = 0;
                    dr["DiscountAmount"] = 0;
                    dr["Reason"] = string.Empty;
                    dr["TaxableAmount"] = Utils.ToDouble(dtRead.Rows[i][colQty]) * Utils.ToDouble(dtRead.Rows[i][colRate]);
                    // Tax rates and amounts are copied from the file as given, not recomputed from
                    // TaxableAmount: IGST from columns 14 and 20, SGST from 16 and 22, CGST from
                    // 15 and 21.
                    dr["IGST"] = Utils.ToDouble(dtRead.Rows[i][colIgst]);
                    dr["IGSTAmount"] = Utils.ToDouble(dtRead.Rows[i][colIgstAmount]);
                    dr["SGST"] = Utils.ToDouble(dtRead.Rows[i][colSgst]);
                    dr["SGSTAmount"] = Utils.ToDouble(dtRead.Rows[i][colSgstAmount]);
                    dr["CGST"] = Utils.ToDouble(dtRead.Rows[i][colCgst]);
                    dr["CGSTAmount"] = Utils.ToDouble(dtRead.Rows[i][colCgstAmount]);
                    dr["Cess"] = 0;
                    dr["CessAmount"] = 0;
                    dr["CrNote"] = string.Empty;
                    dr["CrNoteAmount"] = 0;
                    // BillAmount, PTR and PTS stay 0 because no file column is mapped to them.
                    dr["BillAmount"] = 0;
                    dr["PTR"] = 0;
                    dr["PTS"] = 0;
                    // The caller's party code and name go on every row unchanged.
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
