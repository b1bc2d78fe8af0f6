/*
 * Converts a comma-separated invoice file whose first row holds column captions into line rows of
 * the blank GST invoice table. ColumnIndex searches that first row for each expected caption, and
 * Read throws when any caption is missing. Each later row is then mapped through the found
 * positions into one invoice line, with the single tax percent and tax value split evenly into
 * SGST and CGST. Rows are appended to dtInvoice, which Read returns.
 */
using System;
using System.IO;
using System.Data;
using Prompt.Library;
using Prompt.Library.DataReader;

namespace Prompt.Import
{
    public class IndocoGST : IImportFormat
    {
        /// <summary>
        /// Starts as Invoice.BlankGSTInvoice; Read appends to it and never clears it, so lines from
        /// earlier calls on the same instance remain.
        /// </summary>
        DataTable dtInvoice;
        public IndocoGST()
        {
            dtInvoice = Invoice.BlankGSTInvoice;
        }

        /// <summary>
        /// Finds a caption in row 0 using a trimmed, case-insensitive invariant comparison and
        /// returns the first matching position, or -1 when none matches. With fewer than two rows
        /// it returns -1 without searching, so a caption row with no data is never examined.
        /// </summary>
        private int ColumnIndex(DataTable dt, string columnName)
        {
            if (dt.Rows.Count > 1)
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
            DataTable dtImport;
            // Both are reset from every row, so each line carries its own bill number and date
            // instead of a shared header.
            string strBillNumber = string.Empty, strBillDate = string.Empty;

            //Invoice Header
            int inv_docno = -1;
            // Each position starts at -1 and is filled by ColumnIndex once the file has at least
            // one data row.
            int inv_docdate = -1;
            int invdet_prodcode = -1;
            int batch_no = -1;
            int exp_date = -1;
            int charged_qty = -1;
            int free_qty = -1;
            int mrp = -1;
            int pts = -1;
            int ptr = -1;
            int Description = -1;
            int Pack = -1;
            int TaxRate = -1;
            int SGSTPercent = -1;
            int CGSTPercent = -1;
            int TaxValue = -1;
            int SGSTAmount = -1;
            int CGSTAmount = -1;
            try
            {
                //Read CSV File
                CSVReader csv = new CSVReader(new FileInfo(inFile), ',');
                // false: the captions are loaded as data in row 0 rather than as column names,
                // which is why ColumnIndex scans that row.
                dtImport = csv.CreateDataTable(false);
            }
            catch (Exception ex)
            {
                throw new Exception("\r\nIndoco-GST: Failed to Read Invoice", ex);
            }

            //Check Column risk
            bool blnformatRisk = false;
            // The checks run only when at least one data row follows the captions; otherwise the
            // loop below does not execute either, and the blank table is returned.
            if (dtImport.Rows.Count > 1)
            {
                inv_docno = this.ColumnIndex(dtImport, "INV_DOCNO");
                if (inv_docno < 0)
                    blnformatRisk = true;
                inv_docdate = this.ColumnIndex(dtImport, "INV_DOCDATE");
                if (inv_docdate < 0)
                    blnformatRisk = true;
                invdet_prodcode = this.ColumnIndex(dtImport, "INVDET_PRODCODE");
                if (invdet_prodcode < 0)
                    blnformatRisk = true;
                batch_no = this.ColumnIndex(dtImport, "BATCH_NO");
                if (batch_no < 0)
                    blnformatRisk = true;
                exp_date = this.ColumnIndex(dtImport, "EXP_DATE");
                if (exp_date < 0)
                    blnformatRisk = true;
                charged_qty = this.ColumnIndex(dtImport, "CHARGED_QTY");
                if (charged_qty < 0)
                    blnformatRisk = true;
                free_qty = this.ColumnIndex(dtImport, "FREE_QTY");
                if (free_qty < 0)
                    blnformatRisk = true;
                mrp = this.ColumnIndex(dtImport, "PTS");
                if (mrp < 0)
                    blnformatRisk = true;
                mrp = this.ColumnIndex(dtImport, "MRP");
                if (mrp < 0)
                    blnformatRisk = true;
                pts = this.ColumnIndex(dtImport, "PTS");
                if (pts < 0)
                    blnformatRisk = true;
                ptr = this.ColumnIndex(dtImport, "PTR");
                if (ptr < 0)
                    blnformatRisk = true;
                Description = this.ColumnIndex(dtImport, "PROD_NAME");
                if (Description < 0)
                    blnformatRisk = true;
                Pack = this.ColumnIndex(dtImport, "PACK");
                if (Pack < 0)
                    blnformatRisk = true;
                // TAX_PERCENT backs three indexes and TAX_VALUE another three, so all of them
                // point to the same two columns; the split into halves is done per row.
                TaxRate = this.ColumnIndex(dtImport, "TAX_PERCENT");
                if (TaxRate < 0)
                    blnformatRisk = true;
                SGSTPercent = this.ColumnIndex(dtImport, "TAX_PERCENT");
                if (SGSTPercent < 0)
                    blnformatRisk = true;
                CGSTPercent = this.ColumnIndex(dtImport, "TAX_PERCENT");
                if (CGSTPercent < 0)
                    blnformatRisk = true;
                TaxValue = this.ColumnIndex(dtImport, "TAX_VALUE");
                if (TaxValue < 0)
                    blnformatRisk = true;
                SGSTAmount = this.ColumnIndex(dtImport, "TAX_VALUE");
                if (SGSTAmount < 0)
                    blnformatRisk = true;
                CGSTAmount = this.ColumnIndex(dtImport, "TAX_VALUE");
                if (CGSTAmount < 0)
                    blnformatRisk = true;
                if (blnformatRisk)
                    throw new Exception("\r\nIndoco-GST: Format not matching with system, Please contact Provider!");
            }

            DataRow drInvoice;
            // Starts at 1 so the caption row is skipped.
            for (int i = 1; i < dtImport.Rows.Count; i++)
            {
                drInvoice = dtInvoice.NewRow();
                drInvoice["UniqueId"] = Guid.NewGuid();
                strBillNumber = Utils.ToString(dtImport.Rows[i][inv_docno]).Trim();
                strBillDate = Utils.ToString(dtImport.Rows[i][inv_docdate]).Trim();

                // SerialNo is i + 1, so the first data row, at index 1, gets 2.
                drInvoice["SerialNo"] = i + 1;
                drInvoice["BillNumber"] = strBillNumber;
                drInvoice["BillDate"] = Utils.ToDateTime(strBillDate);
                drInvoice["ChallanNumber"] = string.Empty;
                drInvoice["ChallanDate"] = DateTime.MinValue;
                drInvoice["AwacsUPC"] = string.Empty;
                drInvoice["SenderProductCode"] = Utils.ToString(dtImport.Rows[i][invdet_prodcode]);
                drInvoice["SenderProductName"] = Utils.ToString(dtImport.Rows[i][Description]).Trim();
                drInvoice["SenderProductPack"] = Utils.ToString(dtImport.Rows[i][Pack]).Trim();
                drInvoice["SenderProductCreationDate"] = DateTime.MinValue;
                drInvoice["HSN"] = string.Empty;
                drInvoice["ProductCode"] = Utils.ToString(dtImport.Rows[i][invdet_prodcode]);
                drInvoice["ProductName"] = Utils.ToString(dtImport.Rows[i][Description]).Trim();
                drInvoice["ProductPack"] = Utils.ToString(dtImport.Rows[i][Pack]).Trim();
                drInvoice["CompanyName"] = string.Empty;
                drInvoice["MasterProductCode"] = 0;
                drInvoice["MRP"] = Utils.ToDouble(dtImport.Rows[i][mrp]);
                drInvoice["Batch"] = Utils.ToString(dtImport.Rows[i][batch_no]);
                // Leading apostrophes are trimmed from the expiry text before it is parsed, so
                // '2025-12-31 is read as 2025-12-31.
                drInvoice["Expiry"] = Utils.ToDateTime(Utils.ToString(dtImport.Rows[i][exp_date]).TrimStart('\''));
                drInvoice["Qty"] = Utils.ToDouble(dtImport.Rows[i][charged_qty]);
                drInvoice["Free"] = Utils.ToDouble(dtImport.Rows[i][free_qty]);
                // Rate and PTS both come from the PTS column, and Amount is Qty × Rate, e.g. 10 ×
                // 45.50 = 455.
                drInvoice["Rate"] = Utils.ToDouble(dtImport.Rows[i][pts]);
                drInvoice["Amount"] = Utils.ToDouble(drInvoice["Qty"]) * Utils.ToDouble(drInvoice["Rate"]);
                drInvoice["AddlSchemePerc"] = 0;
                drInvoice["AddlSchemeAmount"] = 0;
                drInvoice["AddlDiscountPerc"] = 0;
                drInvoice["AddlDiscountAmount"] = 0;
                drInvoice["DiscountPerc"] = 0;
                drInvoice["DiscountAmount"] = 0;
                drInvoice["Reason"] = string.Empty;
                // All discounts above are 0, so the taxable amount equals Amount.
                drInvoice["TaxableAmount"] = Utils.ToDouble(drInvoice["Amount"]) - Utils.ToDouble(drInvoice["AddlDiscountAmount"]);
                // TAX_PERCENT 12 yields SGST 6 and CGST 6, and TAX_VALUE 54.60 yields 27.30 each;
                // the amounts are halved from the file value, not recomputed.
                drInvoice["SGST"] = Utils.ToDouble(dtImport.Rows[i][SGSTPercent]) / 2;
                drInvoice["SGSTAmount"] = Utils.ToDouble(dtImport.Rows[i][SGSTAmount]) / 2;
                drInvoice["CGST"] = Utils.ToDouble(dtImport.Rows[i][CGSTPercent]) / 2;
                drInvoice["CGSTAmount"] = Utils.ToDouble(dtImport.Rows[i][CGSTAmount]) / 2;
                drInvoice["Cess"] = 0;
                drInvoice["CessAmount"] = 0;
                drInvoice["CrNote"] = string.Empty;
                drInvoice["CrNoteAmount"] = 0;
                // No bill total is read from this format, so BillAmount stays 0.
                drInvoice["BillAmount"] = 0;
                drInvoice["PTR"] = Utils.ToDouble(dtImport.Rows[i][ptr]);
                drInvoice["PTS"] = Utils.ToDouble(dtImport.Rows[i][pts]);
                drInvoice["PartyCode"] = partyCode;
                drInvoice["PartyName"] = partyName;
                drInvoice["BatchId"] = Guid.Empty;
                drInvoice["BatchDateTime"] = DateTime.MinValue;
                drInvoice["Remarks"] = string.Empty;

                this.dtInvoice.Rows.Add(drInvoice);
            }
            return dtInvoice;
        }
    }
}
