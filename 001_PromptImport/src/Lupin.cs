/*
 * Converts a comma-separated invoice export whose column titles sit in its first row of cells into
 * rows of the table that comes from Invoice.BlankInvoice. Read loads the whole file as text with
 * NUL characters removed. It finds each needed column's position by matching titles in row 0
 * through ColumnIndex. It then copies every later row, deriving per-unit PTS, excise and rate by
 * dividing line totals by the sale quantity. A file with no rows, fewer than 33 columns or any
 * missing title yields the output table unchanged, with no exception. Rows accumulate in the
 * dtInvoice field across calls on one instance.
 */
using System;
using System.IO;
using System.Data;
using System.Data.Common;
using Prompt.Library;
using Prompt.Library.DataReader;
using System.Globalization;

namespace Prompt.Import
{
    public class Lupin : IImportFormat
    {
        private DataTable dtInvoice;

        public Lupin()
        {
            dtInvoice = Invoice.BlankInvoice;
        }

        /// <summary>
        /// Returns the position of the first cell in row 0 whose trimmed text equals the trimmed
        /// columnName, ignoring case under the invariant culture. It returns -1 when the table is
        /// empty or nothing matches; for example, a cell reading ' inv date ' matches "Inv Date".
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
            // Every position starts at -1 and is used only after all of the lookups below have
            // succeeded.
            int iBillNumber = -1;
            int iBillDate = -1;
            int iSenderProductCode = -1;
            int iBatch = -1;
            int iExpiry = -1;
            int iQty = -1;
            int iPTR = -1;
            int iPTS = -1;
            int iExcise = -1;
            int iRate = -1;
            int iSenderProductName = -1;
            int iSenderProductPack = -1;
            int iVATP = -1;
            int iMRP = -1;
            int iAddlTax = -1;
            int iNetValue = -1;
            int iVATSurchargeValue = -1;

            #region Read Invoice
            try
            {
                // Removing every NUL character before parsing lets NUL-padded text still split
                // into cells; read or parse errors come back wrapped with the format name.
                CSVReader inv = new CSVReader(System.IO.File.ReadAllText(new FileInfo(inFile).FullName).Replace("\0", ""), ',');
                // The titles are expected as ordinary cell values in row 0, which is why
                // ColumnIndex searches that row and the copy loop starts at 1.
                dt = inv.CreateDataTable(false);
            }
            catch (Exception ex)
            {
                throw new Exception("\r\nLupin: Failed to Read Invoice", ex);
            }
            #endregion

            #region Find Columns

            bool error = false;
            // A table with fewer than 33 columns is treated as a foreign format: Read returns the
            // output table as it stands instead of throwing, unlike the GST readers.
            if (dt.Rows.Count > 0 && dt.Columns.Count >= 33)
            {
                DataRow drHeader = dt.Rows[0];

                iBillNumber = ColumnIndex(dt, "Invoice No");
                if (iBillNumber < 0) error = true;
                iBillDate = ColumnIndex(dt, "Inv Date");
                if (iBillDate < 0) error = true;

                iSenderProductCode = ColumnIndex(dt, "Material Code");
                if (iSenderProductCode < 0) error = true;
                iSenderProductName = ColumnIndex(dt, "Mat Desc");
                if (iSenderProductName < 0) error = true;
                iSenderProductPack = ColumnIndex(dt, "Sale UOM");
                if (iSenderProductPack < 0) error = true;

                iBatch = ColumnIndex(dt, "Batch No.");
                if (iBatch < 0) error = true;
                iExpiry = ColumnIndex(dt, "Expiry Date");
                if (iExpiry < 0) error = true;

                iQty = ColumnIndex(dt, "Sale Qty");
                if (iQty < 0) error = true;
                iPTR = ColumnIndex(dt, "TP");
                if (iPTR < 0) error = true;
                iPTS = ColumnIndex(dt, "PTS Val");
                if (iPTS < 0) error = true;
                iMRP = ColumnIndex(dt, "MRP");
                if (iMRP < 0) error = true;
                // This title must match the full text, including the parenthesised part, after
                // trimming and ignoring case.
                iNetValue = ColumnIndex(dt, "NET VALUE (TP-TD+ED+VAT)");
                if (iNetValue < 0) error = true;
                // iRate holds the 'Vat %' column, which is copied to VATP below, and iVATP holds
                // the 'VAT Amt' column, which is used only in the Rate formula.
                iRate = ColumnIndex(dt, "Vat %");
                if (iRate < 0) error = true;
                iVATP = ColumnIndex(dt, "VAT Amt");
                if (iVATP < 0) error = true;
                iAddlTax = ColumnIndex(dt, "Vat Surcharge");
                if (iAddlTax < 0) error = true;
                iVATSurchargeValue = ColumnIndex(dt, "Vat Surcharge Value");
                if (iVATSurchargeValue < 0) error = true;
                iExcise = ColumnIndex(dt, "Total Excise");
                if (iExcise < 0) error = true;

                // A single missing title is enough to return without adding any rows.
                if (error == true) return this.dtInvoice;
            }
            else
                return this.dtInvoice;
            #endregion

            #region Copy in Output Table

            for (int i = 1; i < dt.Rows.Count; i++)
            {
                // Skips title rows that repeat inside the data. This test is an exact,
                // case-sensitive comparison of the bill-number cell, unlike the trimmed,
                // case-insensitive matching in ColumnIndex.
                if (String.Format("{0}",dt.Rows[i][iBillNumber])=="Invoice No")
                {
                    continue;
                }
                DataRow dr = dtInvoice.NewRow();
                // Bill number, product fields and batch are copied as raw cell objects without
                // conversion; name and pack also fill ProductName and ProductPack.
                dr["BillNumber"] = dt.Rows[i][iBillNumber];
                dr["BillDate"] = Utils.ToDateTime(dt.Rows[i][iBillDate]);

                dr["MRP"] = Utils.ToDouble(dt.Rows[i][iMRP]);
                dr["SenderProductCode"] = dt.Rows[i][iSenderProductCode];
                dr["SenderProductName"] = dt.Rows[i][iSenderProductName];
                dr["SenderProductPack"] = dt.Rows[i][iSenderProductPack];
                dr["ProductName"] = dt.Rows[i][iSenderProductName];
                dr["ProductPack"] = dt.Rows[i][iSenderProductPack];

                dr["Batch"] = dt.Rows[i][iBatch];
                
                DateTime exp;
                // Expiry must be exactly eight digits in year, month, day order; any other text
                // leaves Expiry untouched on the new row rather than failing the import.
                if(System.DateTime.TryParseExact(String.Format("{0}", dt.Rows[i][iExpiry]),"yyyyMMdd",CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out exp))
                    dr["Expiry"] = exp;

                dr["PTR"] = Utils.ToDouble(dt.Rows[i][iPTR]);
                // PTS Val and Total Excise are treated as line totals and divided by the sale
                // quantity; for example, PTS Val 500 over qty 10 gives 50 per unit.
                dr["PTS"] = Utils.ToDouble(dt.Rows[i][iQty]) == 0 ? 0 : Utils.ToDouble(dt.Rows[i][iPTS]) / Utils.ToDouble(dt.Rows[i][iQty]);
                dr["Excise"] = Utils.ToDouble(dt.Rows[i][iQty]) == 0 ? 0 : Utils.ToDouble(dt.Rows[i][iExcise]) / Utils.ToDouble(dt.Rows[i][iQty]);
                // Rate is the net value less VAT and VAT surcharge, per unit. For example, net
                // 1180, VAT 170 and surcharge 10 over qty 10 gives 100. A zero quantity gives 0 for
                // this and the per-unit values above.
                dr["Rate"] = Utils.ToDouble(dt.Rows[i][iQty]) == 0 ? 0 : (Utils.ToDouble(dt.Rows[i][iNetValue]) - Utils.ToDouble(dt.Rows[i][iVATP]) - Utils.ToDouble(dt.Rows[i][iVATSurchargeValue]))
                    / Utils.ToDouble(dt.Rows[i][iQty]);
                // Multiplying back by the quantity makes Amount the net value less VAT and
                // surcharge, which is 1000 in the example above.
                dr["Amount"] = Utils.ToDouble(dr["Rate"]) * Utils.ToDouble(dt.Rows[i][iQty]);

                dr["Qty"] = Utils.ToDouble(dt.Rows[i][iQty]);
                dr["Free"] = 0;
                // VATON and VATSales are fixed strings for every row, and Free and the discount
                // and scheme fields are always zero.
                dr["VATP"] = Utils.ToDouble(dt.Rows[i][iRate]);
                dr["AddlTax"] = Utils.ToDouble(dt.Rows[i][iAddlTax]);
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
