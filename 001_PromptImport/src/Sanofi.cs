/*
 * Converts a comma-separated invoice export whose column titles sit in its first row of cells into
 * rows of the table that comes from Invoice.BlankInvoice. Read strips NUL characters from the file
 * text and locates each needed column by its title in row 0 through ColumnIndex. It then copies
 * every later row, taking the rate from the PTS/NDP column and the amount from Total_Val. When the
 * file is empty, has fewer than 33 columns or lacks a title, the output table is returned as it
 * stands with no exception. Rows accumulate in dtInvoice across calls on one instance.
 */
using System;
using System.IO;
using System.Data;
using System.Data.Common;
using Prompt.Library;
using Prompt.Library.DataReader;

namespace Prompt.Import
{
    public class Sanofi : IImportFormat
    {
        private DataTable dtInvoice;

        public Sanofi()
        {
            dtInvoice = Invoice.BlankInvoice;
        }

        /// <summary>
        /// Finds the first cell of row 0 whose trimmed text equals the trimmed title, ignoring
        /// case, so ' doc_no' matches "Doc_No". It returns -1 for an empty table or when nothing
        /// matches.
        /// </summary>
        private int ColumnIndex(DataTable dt, string columnName)
        {
            if (dt.Rows.Count > 0)
            {
                DataRow dr = dt.Rows[0];
                for (int i = 0; i < dt.Columns.Count; i++)
                {
                    if (Utils.ToString(dr[i]).Trim().Equals(columnName.Trim(), StringComparison.InvariantCultureIgnoreCase))
                        return i;
                }
            }
            return -1;
        }

        public DataTable Read(string inFile, string partyCode, string partyName)
        {
            DataTable dt;
            int iBillNumber = -1;
            int iBillDate = -1;
            int iSenderProductCode = -1;
            int iBatch = -1;
            int iExpiry = -1;
            int iQty = -1;
            int iFree = -1;
            int iPTR = -1;
            int iPTS = -1;
            int iExcise = -1;
            int iRate = -1;
            int iAmount = -1;
            int iSenderProductName = -1;
            int iSenderProductPack = -1;
            int iVATP = -1;
            int iMRP = -1;

            #region Read Invoice
            try
            {
                // NUL characters are removed from the whole text before parsing, and any failure
                // is rethrown with the format name attached.
                CSVReader inv = new CSVReader(System.IO.File.ReadAllText(new FileInfo(inFile).FullName).Replace("\0", ""), ',');
                dt = inv.CreateDataTable(false);
            }
            catch (Exception ex)
            {
                throw new Exception("\r\nSanofi: Failed to Read Invoice", ex);
            }
            #endregion

            #region Find Columns

            bool error = false;
            // Both conditions must hold, and every title looked up below must be found, before any
            // row is copied.
            if (dt.Rows.Count > 0 && dt.Columns.Count >= 33)
            {
                DataRow drHeader = dt.Rows[0];

                iBillNumber = ColumnIndex(dt, "Doc_No");
                if (iBillNumber < 0) error = true;
                iBillDate = ColumnIndex(dt, "Doc_Date");
                if (iBillDate < 0) error = true;

                iSenderProductCode = ColumnIndex(dt, "Product_Code");
                if (iSenderProductCode < 0) error = true;
                iSenderProductName = ColumnIndex(dt, "Product_Name");
                if (iSenderProductName < 0) error = true;
                iSenderProductPack = ColumnIndex(dt, "UOM");
                if (iSenderProductPack < 0) error = true;

                iBatch = ColumnIndex(dt, "Batch_No");
                if (iBatch < 0) error = true;
                iExpiry = ColumnIndex(dt, "EXP_Date");
                if (iExpiry < 0) error = true;

                iQty = ColumnIndex(dt, "Charged_Qty");
                if (iQty < 0) error = true;
                iFree = ColumnIndex(dt, "Free_Qty");
                if (iFree < 0) error = true;
                iPTR = ColumnIndex(dt, "PTR/WP");
                if (iPTR < 0) error = true;
                iPTS = ColumnIndex(dt, "PTS/NDP");
                if (iPTS < 0) error = true;
                iMRP = ColumnIndex(dt, "MRP");
                if (iMRP < 0) error = true;
                iExcise = ColumnIndex(dt, "RP");
                if (iExcise < 0) error = true;
                iAmount = ColumnIndex(dt, "Total_Val");
                if (iAmount < 0) error = true;
                iVATP = ColumnIndex(dt, "TAX_%");
                if (iVATP < 0) error = true;
                iRate = ColumnIndex(dt, "Tax_Val");
                if (iRate < 0) error = true;

                // One missing title is enough to return without adding any rows.
                if (error == true) return this.dtInvoice;
            }
            else
                return this.dtInvoice;
            #endregion

            #region Copy in Output Table

            // Starts at 1 to pass over the title row; unlike the Lupin reader, there is no check
            // for title rows repeated further down.
            for (int i = 1; i < dt.Rows.Count; i++)
            {
                DataRow dr = dtInvoice.NewRow();
                // Bill number, product code, name, pack and batch are copied as raw cell objects;
                // name and pack also fill ProductName and ProductPack.
                dr["BillNumber"] = dt.Rows[i][iBillNumber];
                dr["BillDate"] = Utils.ToDateTime(dt.Rows[i][iBillDate]);

                dr["MRP"] = Utils.ToDouble(dt.Rows[i][iMRP]);
                dr["SenderProductCode"] = dt.Rows[i][iSenderProductCode];
                dr["SenderProductName"] = dt.Rows[i][iSenderProductName];
                dr["SenderProductPack"] = dt.Rows[i][iSenderProductPack];
                dr["ProductName"] = dt.Rows[i][iSenderProductName];
                dr["ProductPack"] = dt.Rows[i][iSenderProductPack];

                dr["Batch"] = dt.Rows[i][iBatch];
                dr["Expiry"] = Utils.ToDateTime(dt.Rows[i][iExpiry]);

                // PTR comes from PTR/WP and Rate from PTS/NDP, while PTS and Excise are fixed at
                // 0. Amount is Total_Val as given, not Rate times Qty.
                dr["PTR"] = Utils.ToDouble(dt.Rows[i][iPTR]);
                dr["PTS"] = 0;
                dr["Excise"] = 0;
                dr["Rate"] = Utils.ToDouble(dt.Rows[i][iPTS]);
                dr["Amount"] = Utils.ToDouble(dt.Rows[i][iAmount]);

                dr["Qty"] = Utils.ToDouble(dt.Rows[i][iQty]);
                dr["Free"] = Utils.ToDouble(dt.Rows[i][iFree]);
                // Leading apostrophes are trimmed from the tax percent before conversion, so a
                // cell reading '12 becomes 12.
                dr["VATP"] = Utils.ToDouble(Utils.ToString(dt.Rows[i][iVATP]).TrimStart('\''));
                // VATON and VATSales are fixed strings for every row, and the discount, scheme and
                // AddlTax fields are all zero.
                dr["VATON"] = "W/Rate";
                dr["VATSales"] = "Inclusive";
                dr["DiscountP"] = 0.0;
                dr["DiscountRs"] = 0.0;
                dr["SchemeP"] = 0;
                dr["SchemeRs"] = 0;
                dr["RefUnique"] = Guid.NewGuid();
                // The bill number and date double as the challan number and date.
                dr["ChallanNumber"] = dt.Rows[i][iBillNumber];
                dr["ChallanDate"] = Utils.ToDateTime(dt.Rows[i][iBillDate]);
                dr["Reason"] = String.Empty;
                dr["Remarks"] = String.Empty;
                dr["AddlTax"] = 0;
                dr["BatchID"] = Guid.Empty;
                dr["BatchDateTime"] = DateTime.MinValue;
                dr["SenderProductCreationDate"] = DateTime.MinValue;

                dr["PartyCode"] = partyCode;
                dr["PartyName"] = partyName;

                dtInvoice.Rows.Add(dr);
            }
            #endregion

            return dtInvoice;
        }
    }
}
