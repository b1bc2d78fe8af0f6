/*
 * Converts a tab-separated FDC GST invoice file into rows of the standard GST invoice table. Read
 * loads the file with CSVReader and uses ColumnIndex to find each column by its header text in row
 * 0. If any required header is absent, the file is rejected; HSN Code is the only optional one.
 * Each later row with a product name becomes one invoice row. The gross amount is rebuilt from the
 * taxable amount plus the scheme discount, and the rate is derived from that amount. A single tax
 * percentage is filed as IGST or split evenly into SGST and CGST.
 */
using System;
using System.Data;
using System.IO;
using Prompt.Library.DataReader;
using Prompt.Library;

namespace Prompt.Import
{
    /// <summary>
    /// FDC GST invoice format
    /// </summary>
    public class FDCGST : IImportFormat
    {
        /// <summary>
        /// The table is filled by every Read call on the instance and is not cleared between files.
        /// </summary>
        private DataTable dtInvoice;

        public FDCGST()
        {
            dtInvoice = Invoice.BlankGSTInvoice;
        }

        /// <summary>
        /// Scans the cells of row 0 for one equal to columnName after trimming, ignoring case, and
        /// returns its index. An empty table or no match gives -1, which Read treats as a missing
        /// header unless the column is optional.
        /// </summary>
        private int ColumnIndex(DataTable dt, string columnName)
        {
            if (dt.Rows.Count > 0)
            {
                DataRow dr = dt.Rows[0];
                for (int ctr = 0; ctr < dt.Columns.Count; ctr++)
                {
                    if (Utils.ToString(dr[ctr]).Trim().Equals(columnName.Trim(), StringComparison.InvariantCultureIgnoreCase)) return ctr;
                }
            }
            return -1;
        }

        #region IImportFormat Members

        /// <summary>
        /// Parses inFile and returns the invoice table, copying partyCode and partyName onto each
        /// added row. A file with no rows returns the table with nothing added.
        /// </summary>
        public DataTable Read(string inFile, string partyCode, string partyName)
        {
            DataTable dtFile;
            //Column Index
            int index_BillNumber = -1;
            int index_BillDate = -1;
            int index_AwacsUPC = -1;
            int index_AwacsProductName = -1;
            int index_HSN = -1;
            int index_Batch = -1;
            int index_Expiry = -1;
            int index_Qty = -1;
            int index_Free = -1;
            int index_BillRate = -1;
            int index_MRP = -1;
            int index_PTS = -1;
            int index_PTR = -1;
            int index_ProductName = -1;
            int index_AmountDiscount = -1;
            int index_PercDiscount = -1;
            int index_Tax = -1;
            int index_IGSTAmount = -1;
            int index_SGSTAmount = -1;
            int index_CGSTAmount = -1;
            int index_TaxableAmount = -1;

            bool ColumnNameError = false;

            try
            {
                // Cells are split on tab, and header labels are read as the cells of row 0.
                CSVReader csv = new CSVReader(new FileInfo(inFile), '\t');
                dtFile = csv.CreateDataTable(false);
            }
            catch (Exception ex)
            {
                // Read failures are rethrown with the format name, keeping the original as the
                // inner exception.
                throw new Exception("\r\nFDC-GST: Failed to Read Invoice", ex);
            }

            ColumnNameError = false;
            if (dtFile.Rows.Count > 0)
            {
                index_BillNumber = ColumnIndex(dtFile, "Invoice No.");
                if (index_BillNumber < 0) ColumnNameError = true;

                index_BillDate = ColumnIndex(dtFile, "Inv. Date");
                if (index_BillDate < 0) ColumnNameError = true;

                index_AwacsUPC = ColumnIndex(dtFile, "Product Code");
                if (index_AwacsUPC < 0) ColumnNameError = true;

                // HSN Code is the only lookup that does not set the error flag. A file without it
                // still imports, and the HSN field is left unset because of the index check
                // further down.
                index_HSN = ColumnIndex(dtFile, "HSN Code");

                index_Batch = ColumnIndex(dtFile, "Batch No.");
                if (index_Batch < 0) ColumnNameError = true;

                index_Expiry = ColumnIndex(dtFile, "Exp. Date");
                if (index_Expiry < 0) ColumnNameError = true;

                index_Qty = ColumnIndex(dtFile, "Billing Quantity");
                if (index_Qty < 0) ColumnNameError = true;

                index_Free = ColumnIndex(dtFile, "Free Quantity");
                if (index_Free < 0) ColumnNameError = true;

                index_BillRate = ColumnIndex(dtFile, "Billing Rate");
                if (index_BillRate < 0) ColumnNameError = true;

                index_MRP = ColumnIndex(dtFile, "MRP");
                if (index_MRP < 0) ColumnNameError = true;

                index_PTS = ColumnIndex(dtFile, "PTS");
                if (index_PTS < 0) ColumnNameError = true;

                index_PTR = ColumnIndex(dtFile, "PTR");
                if (index_PTR < 0) ColumnNameError = true;

                index_ProductName = ColumnIndex(dtFile, "Product Name");
                if (index_ProductName < 0) ColumnNameError = true;

                // "Disc." and "Disc. %" are compared as whole trimmed cells, so the two headers
                // never match each other.
                index_AmountDiscount = ColumnIndex(dtFile, "Disc.");
                if (index_AmountDiscount < 0) ColumnNameError = true;

                index_PercDiscount = ColumnIndex(dtFile, "Disc. %");
                if (index_PercDiscount < 0) ColumnNameError = true;

                index_Tax = ColumnIndex(dtFile, "Tax %");
                if (index_Tax < 0) ColumnNameError = true;

                // Per-item tax amounts come from the JOCG, JOSG and JOIG columns, while the single
                // Tax % column supplies the rate.
                index_CGSTAmount = ColumnIndex(dtFile, "JOCG");
                if (index_CGSTAmount < 0) ColumnNameError = true;

                index_SGSTAmount = ColumnIndex(dtFile, "JOSG");
                if (index_SGSTAmount < 0) ColumnNameError = true;

                index_IGSTAmount = ColumnIndex(dtFile, "JOIG");
                if (index_IGSTAmount < 0) ColumnNameError = true;

                index_TaxableAmount = ColumnIndex(dtFile, "Taxable Amt.");
                if (index_TaxableAmount < 0) ColumnNameError = true;

                // If any of the nineteen required headers is missing, the file is rejected here,
                // before any invoice row is built.
                if (ColumnNameError) throw new Exception("\r\nFDC-GST: Format not matching with system, Please contact Provider!");

                for (int ctr = 1; ctr < dtFile.Rows.Count; ctr++)
                {
                    // Data starts at row 1. Rows whose product name is blank after trimming
                    // produce no invoice row but still advance ctr, so SerialNo values can have
                    // gaps.
                    if (!string.IsNullOrEmpty(Utils.ToString(dtFile.Rows[ctr][index_ProductName]).Trim()))
                    {
                        DataRow dr = dtInvoice.NewRow();
                        //use junk Id for this time
                        dr["UniqueId"] = Guid.NewGuid();

                        // SerialNo is ctr + 1, so the first item row gets 2.
                        dr["SerialNo"] = ctr + 1;
                        dr["BillNumber"] = Utils.ToString(dtFile.Rows[ctr][index_BillNumber]);
                        dr["BillDate"] = Utils.ToDateTime(dtFile.Rows[ctr][index_BillDate]);
                        dr["ChallanNumber"] = string.Empty;
                        dr["ChallanDate"] = DateTime.MinValue;
                        dr["AwacsUPC"] = string.Empty;
                        // The Product Code column fills both SenderProductCode and ProductCode,
                        // while the AwacsUPC field itself stays empty even though its index is
                        // named index_AwacsUPC.
                        dr["SenderProductCode"] = Utils.ToString(dtFile.Rows[ctr][index_AwacsUPC]);
                        dr["SenderProductName"] = Utils.ToString(dtFile.Rows[ctr][index_ProductName]).Trim();
                        dr["SenderProductPack"] = string.Empty;
                        dr["SenderProductCreationDate"] = DateTime.MinValue;
                        if (index_HSN >= 0)
                            dr["HSN"] = Utils.ToString(dtFile.Rows[ctr][index_HSN]);

                        dr["ProductCode"] = Utils.ToString(dtFile.Rows[ctr][index_AwacsUPC]);
                        dr["ProductName"] = Utils.ToString(dtFile.Rows[ctr][index_ProductName]).Trim();
                        dr["ProductPack"] = string.Empty;
                        dr["CompanyName"] = string.Empty;
                        dr["MasterProductCode"] = 0;
                        dr["MRP"] = Utils.ToDouble(dtFile.Rows[ctr][index_MRP]);
                        dr["Batch"] = Utils.ToString(dtFile.Rows[ctr][index_Batch]);
                        //09/2019
                        dr["Expiry"] = Utils.ToDateTime("01." + Utils.ToString(dtFile.Rows[ctr][index_Expiry])).AddMonths(1).AddDays(-1);
                        dr["Qty"] = Utils.ToDouble(dtFile.Rows[ctr][index_Qty]);
                        dr["Free"] = Utils.ToDouble(dtFile.Rows[ctr][index_Free]);
                        // Minus signs are trimmed from both ends of the discount cells, so "-5"
                        // becomes 5 and discounts are stored as positive values.
                        dr["AddlSchemePerc"] = Utils.ToDouble(Utils.ToString(dtFile.Rows[ctr][index_PercDiscount]).Trim(new char[] { '-' }));
                        dr["AddlSchemeAmount"] = Utils.ToDouble(Utils.ToString(dtFile.Rows[ctr][index_AmountDiscount]).Trim(new char[] { '-' }));
                        dr["AddlDiscountPerc"] = 0;
                        dr["AddlDiscountAmount"] = 0;
                        dr["DiscountPerc"] = 0;
                        dr["DiscountAmount"] = 0;
                        // Amount adds the scheme discount back onto the file's taxable amount; for
                        // example, 900 + 100 = 1000. The Rate below is derived from this sum.
                        dr["Amount"] = Utils.ToDouble(dtFile.Rows[ctr][index_TaxableAmount]) + Utils.ToDouble(dr["AddlSchemeAmount"]);

                        // The rate comes from the gross amount per billed unit, rounded to 3
                        // places. Example: 1000 / 10 = 100.000. A Qty of zero gives a rate of 0.
                        dr["Rate"] = Utils.ToDouble(dr["Qty"]) == 0 ? 0 : Math.Round(Utils.ToDouble(dr["Amount"]) / Utils.ToDouble(dr["Qty"]), 3);
                        dr["Reason"] = string.Empty;
                        //Tax
                        //Invoice Header for Tax
                        dr["TaxableAmount"] = Utils.ToDouble(dtFile.Rows[ctr][index_TaxableAmount]);
                        // Only a positive JOIG amount selects IGST at the full Tax % rate. Zero or
                        // negative splits Tax % evenly, so 12 gives SGST 6 and CGST 6, with the
                        // amounts taken from JOSG and JOCG.
                        if (Utils.ToDouble(dtFile.Rows[ctr][index_IGSTAmount]) > 0) //IGST
                        {
                            dr["IGST"] = Utils.ToDouble(dtFile.Rows[ctr][index_Tax]);
                            dr["IGSTAmount"] = Utils.ToDouble(dtFile.Rows[ctr][index_IGSTAmount]);
                        }
                        else
                        {
                            dr["SGST"] = Utils.ToDouble(dtFile.Rows[ctr][index_Tax]) / 2;
                            dr["SGSTAmount"] = Utils.ToDouble(dtFile.Rows[ctr][index_SGSTAmount]);
                            dr["CGST"] = Utils.ToDouble(dtFile.Rows[ctr][index_Tax]) / 2;
                            dr["CGSTAmount"] = Utils.ToDouble(dtFile.Rows[ctr][index_CGSTAmount]);
                        }
                        dr["Cess"] = 0;
                        dr["CessAmount"] = 0;
                        dr["CrNote"] = string.Empty;
                        dr["CrNoteAmount"] = 0;
                        // No invoice total is read in this format, so BillAmount is 0 on every
                        // row.
                        dr["BillAmount"] = 0;

                        dr["PTR"] = Utils.ToDouble(dtFile.Rows[ctr][index_PTR]);
                        // PTR and PTS come from their own columns and are independent of the
                        // derived Rate.
                        dr["PTS"] = Utils.ToDouble(dtFile.Rows[ctr][index_PTS]);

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
        #endregion
    }
}
