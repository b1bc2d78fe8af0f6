/*
 * Converts a tab-separated Bluecross GST invoice file into rows of the standard GST invoice table.
 * The constructor takes its table from Invoice.BlankGSTInvoice, and Read fills that table.
 * CSVReader loads the file as text cells, and ColumnIndex finds each required column by matching
 * header text in the first row. If any header is missing, the import stops with an exception. Each
 * later data row becomes one invoice row: quantities and prices are copied, the amount is computed
 * from quantity and rate, and tax is filed either as IGST or as an SGST/CGST pair.
 */
using System;
using System.Data;
using Prompt.Library.DataReader;
using Prompt.Library;

namespace Prompt.Import
{
    /// <summary>
    /// Bluecross GST invoice format
    /// </summary>
    public class BluecrossGST : IImportFormat
    {
        /// <summary>
        /// Every Read call appends to this one table, so reading two files with the same instance
        /// returns the rows of both.
        /// </summary>
        private DataTable dtInvoice;

        public BluecrossGST()
        {
            dtInvoice = Invoice.BlankGSTInvoice;
        }

        /// <summary>
        /// Returns the index of the first column whose row-0 cell equals columnName, ignoring
        /// surrounding whitespace and letter case, or -1 when nothing matches. The search only runs
        /// when the table has more than one row, so a file holding just a header row gives -1 for
        /// every name.
        /// </summary>
        private int ColumnIndex(DataTable dt, string columnName)
        {
            if (dt.Rows.Count > 1)
            {
                DataRow dr = dt.Rows[0];
                for (int ctr = 0; ctr < dt.Columns.Count; ctr++)
                {
                    // Both sides are trimmed, so a search name with a leading tab such as
                    // "\tINV.NO" still matches a cell reading INV.NO.
                    if (Utils.ToString(dr[ctr]).Trim().Equals(columnName.Trim(), StringComparison.InvariantCultureIgnoreCase)) return ctr;
                }
            }
            return -1;
        }

        #region IImportFormat Members

        /// <summary>
        /// Reads inFile and returns the invoice table, with partyCode and partyName stamped on
        /// every added row. A file with one row or fewer skips all header checks and returns the
        /// table unchanged.
        /// </summary>
        public DataTable Read(string inFile, string partyCode, string partyName)
        {
            DataTable dtFile;
            string strInvoiceDate = string.Empty;
            string strBillNumber = string.Empty;

            //Column Index
            int index_BillDate = -1;
            int index_BillNumber = -1;
            int index_ProductCode = -1;
            int index_Batch = -1;
            int index_ExpDate = -1;
            int index_Qty = -1;
            int index_Free = -1;
            int index_MRP = -1;
            int index_BillRate = -1;
            int index_PTS = -1;
            int index_PTR = -1;
            int index_ProductName = -1;
            int index_Packing = -1;


            int index_IGSTRate = -1;
            int index_CGSTRate = -1;
            int index_SGSTRate = -1;
            int index_IGSTAmount = -1;
            int index_CGSTAmount = -1;
            int index_SGSTAmount = -1;

            bool ColumnNameError = false;

            try
            {
                // Cells are split on tab, and the header labels are expected as ordinary cells in
                // row 0, where ColumnIndex searches for them.
                CSVReader csv = new CSVReader(new System.IO.FileInfo(inFile), '\t');
                dtFile = csv.CreateDataTable(false);
            }
            catch (Exception ex)
            {
                // Any failure while reading is rethrown under the format name, and the original
                // exception is kept as the inner exception.
                throw new Exception("\r\nBluecross-GST: Failed to Read Invoice", ex);
            }

            ColumnNameError = false;
            if (dtFile.Rows.Count > 1)
            {
                // Each lookup below only raises the flag, so all headers are checked before a
                // single throw.
                index_BillDate = ColumnIndex(dtFile, "INV.DATE");
                if (index_BillDate < 0) ColumnNameError = true;

                index_BillNumber = ColumnIndex(dtFile, "\tINV.NO");
                if (index_BillNumber < 0) ColumnNameError = true;

                index_ProductCode = ColumnIndex(dtFile, "CODE");
                if (index_ProductCode < 0) ColumnNameError = true;

                index_Batch = ColumnIndex(dtFile, "BATCH");
                if (index_Batch < 0) ColumnNameError = true;

                index_ExpDate = ColumnIndex(dtFile, "EXP_DATE");
                if (index_ExpDate < 0) ColumnNameError = true;

                index_Qty = ColumnIndex(dtFile, "SALE_QTY");
                if (index_Qty < 0) ColumnNameError = true;

                index_Free = ColumnIndex(dtFile, "FREE_QTY");
                if (index_Free < 0) ColumnNameError = true;

                // The bill rate index and the PTS index are both looked up from the PTS header, so
                // they always point at the same column.
                index_BillRate = ColumnIndex(dtFile, "PTS");
                if (index_BillRate < 0) ColumnNameError = true;

                index_MRP = ColumnIndex(dtFile, "MRP");
                if (index_MRP < 0) ColumnNameError = true;

                index_PTS = ColumnIndex(dtFile, "PTS");
                if (index_PTS < 0) ColumnNameError = true;

                index_PTR = ColumnIndex(dtFile, "PTR");
                if (index_PTR < 0) ColumnNameError = true;

                index_ProductName = ColumnIndex(dtFile, "MATERIAL.DESCRIPTION");
                if (index_ProductName < 0) ColumnNameError = true;

                index_Packing = ColumnIndex(dtFile, "PACK_SIZE");
                if (index_Packing < 0) ColumnNameError = true;

                index_IGSTRate = ColumnIndex(dtFile, "IRATE");
                if (index_IGSTRate < 0) ColumnNameError = true;

                index_CGSTRate = ColumnIndex(dtFile, "CRATE");
                if (index_CGSTRate < 0) ColumnNameError = true;

                index_SGSTRate = ColumnIndex(dtFile, "SRATE");
                if (index_SGSTRate < 0) ColumnNameError = true;

                index_IGSTAmount = ColumnIndex(dtFile, "IGST");
                if (index_IGSTAmount < 0) ColumnNameError = true;

                index_CGSTAmount = ColumnIndex(dtFile, "CGST");
                if (index_CGSTAmount < 0) ColumnNameError = true;

                index_SGSTAmount = ColumnIndex(dtFile, "SGST");
                if (index_SGSTAmount < 0) ColumnNameError = true;

                // If any one of the nineteen headers looked up above is missing, the file is
                // rejected before any invoice row is built.
                if (ColumnNameError) throw new Exception("\r\nBluecross-GST: Format not matching with system, Please contact Provider!");

                //Read Invoice file
                for (int ctr = 2; ctr < dtFile.Rows.Count; ctr++)
                {
                    // The loop starts at row 2, so neither the header row 0 nor row 1 becomes an
                    // item.
                    DataRow dr = dtInvoice.NewRow();
                    //use junk Id for this time
                    dr["UniqueId"] = Guid.NewGuid();

                    // Bill number and date are read per row, so one file can carry several bills
                    // and each item keeps its own.
                    strInvoiceDate = Utils.ToString(dtFile.Rows[ctr][index_BillDate]).Trim();
                    strBillNumber = Utils.ToString(dtFile.Rows[ctr][index_BillNumber]).Trim();
                    // SerialNo is ctr + 1, so the first item gets 3.
                    dr["SerialNo"] = ctr + 1;
                    dr["BillNumber"] = strBillNumber;
                    dr["BillDate"] = Utils.ToDateTime(strInvoiceDate);
                    dr["ChallanNumber"] = string.Empty;
                    dr["ChallanDate"] = DateTime.MinValue;
                    dr["AwacsUPC"] = string.Empty;
                    dr["SenderProductCode"] = Utils.ToString(dtFile.Rows[ctr][index_ProductCode]);
                    dr["SenderProductName"] = Utils.ToString(dtFile.Rows[ctr][index_ProductName]).Trim();
                    dr["SenderProductPack"] = Utils.ToString(dtFile.Rows[ctr][index_Packing]).Trim();
                    dr["SenderProductCreationDate"] = DateTime.MinValue;
                    //HSN
                    dr["HSN"] = string.Empty;
                    // The file's code, name and pack fill both the sender's product fields and the
                    // product's own fields.
                    dr["ProductCode"] = Utils.ToString(dtFile.Rows[ctr][index_ProductCode]);
                    dr["ProductName"] = Utils.ToString(dtFile.Rows[ctr][index_ProductName]).Trim();
                    dr["ProductPack"] = Utils.ToString(dtFile.Rows[ctr][index_Packing]).Trim();
                    dr["CompanyName"] = string.Empty;
                    dr["MasterProductCode"] = 0;
                    dr["MRP"] = Utils.ToDouble(dtFile.Rows[ctr][index_MRP]);
                    dr["Batch"] = Utils.ToString(dtFile.Rows[ctr][index_Batch]);
                    //15/11
                    dr["Expiry"] = Utils.ToDateTime(Utils.ToString(dtFile.Rows[ctr][index_ExpDate]).TrimStart(new char[] { '\'' }));
                    dr["Qty"] = Utils.ToDouble(dtFile.Rows[ctr][index_Qty]);
                    dr["Free"] = Utils.ToDouble(dtFile.Rows[ctr][index_Free]);
                    // Rate is taken from the PTS column, so Amount is Qty times PTS; for example,
                    // 10 units at 25.5 give 255.
                    dr["Rate"] = Utils.ToDouble(dtFile.Rows[ctr][index_PTS]);

                    dr["Amount"] = Utils.ToDouble(dr["Qty"]) * Utils.ToDouble(dr["Rate"]);

                    dr["AddlSchemePerc"] = 0;
                    dr["AddlSchemeAmount"] = 0;

                    dr["AddlDiscountPerc"] = 0;
                    dr["AddlDiscountAmount"] = 0;

                    dr["DiscountPerc"] = 0;
                    dr["DiscountAmount"] = 0;

                    dr["Reason"] = string.Empty;
                    //Tax
                    //Invoice Header for Tax

                    dr["TaxableAmount"] = Utils.ToDouble(dr["Amount"]) - Utils.ToDouble(dr["AddlDiscountAmount"]);
                    // AddlDiscountAmount was set to 0 above, so TaxableAmount equals Amount. A
                    // nonzero IGST amount, positive or negative, selects IGST. Otherwise the SGST
                    // and CGST rates and amounts are copied, and the IGST fields are left unset.
                    if (Utils.ToDouble(dtFile.Rows[ctr][index_IGSTAmount]) != 0) //IGST
                    {
                        dr["IGST"] = Utils.ToDouble(dtFile.Rows[ctr][index_IGSTRate]);
                        dr["IGSTAmount"] = Utils.ToDouble(dtFile.Rows[ctr][index_IGSTAmount]);
                    }
                    else
                    {
                        dr["SGST"] = Utils.ToDouble(dtFile.Rows[ctr][index_SGSTRate]);
                        dr["SGSTAmount"] = Utils.ToDouble(dtFile.Rows[ctr][index_SGSTAmount]);
                        dr["CGST"] = Utils.ToDouble(dtFile.Rows[ctr][index_CGSTRate]);
                        dr["CGSTAmount"] = Utils.ToDouble(dtFile.Rows[ctr][index_CGSTAmount]);
                    }
                    dr["Cess"] = 0;
                    dr["CessAmount"] = 0;
                    dr["CrNote"] = string.Empty;
                    dr["CrNoteAmount"] = 0;
                    // No bill total is read from this format, so BillAmount is 0 on every row.
                    dr["BillAmount"] = 0;

                    dr["PTR"] = Utils.ToDouble(dtFile.Rows[ctr][index_PTR]);
                    dr["PTS"] = Utils.ToDouble(dtFile.Rows[ctr][index_PTS]);

                    dr["PartyCode"] = partyCode;
                    dr["PartyName"] = partyName;
                    // BatchId is the empty Guid and BatchDateTime the minimum date on every row
                    // returned here.
                    dr["BatchId"] = Guid.Empty;
                    dr["BatchDateTime"] = DateTime.MinValue;
                    dr["Remarks"] = string.Empty;
                    dtInvoice.Rows.Add(dr);
                }
            }
            return dtInvoice;
        }
        #endregion
    }
}
