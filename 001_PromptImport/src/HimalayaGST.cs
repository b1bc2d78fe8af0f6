/*
 * Turns a comma-separated GST invoice export into rows of the shared GST invoice table. In this
 * export the column titles sit on the file's second line and item data starts on the third. Read
 * loads the file into a raw table, uses ColumnIndex to find each required column by its title, and
 * throws if any title is missing. It then maps each line that has a product description onto a new
 * invoice row. The output is the dtInvoice field built once in the constructor, so each call to
 * Read on the same instance adds to the rows already there.
 */
using System;
using System.Data;
using System.Linq;
using System.IO;
using System.Web;
using System.Web.Security;

namespace Prompt.Import
{
    public class HimalayaGST : IImportFormat
    {
        /// <summary>
        /// Output table that Read fills and returns; it is created once per instance, not once per
        /// call.
        /// </summary>
        DataTable dtInvoice;
        public HimalayaGST()
        {
            dtInvoice = Invoice.BlankGSTInvoice;
        }

        /// <summary>
        /// Finds a column by matching its trimmed title against the cells of the second raw row
        /// (index 1), ignoring case, and returns the first match. It returns -1 when the title is
        /// absent or the table has fewer than two rows, so a one-line file fails every lookup and
        /// Read reports a format error.
        /// </summary>
        int ColumnIndex(DataTable dt, string columnName)
        {
            if (dt.Rows.Count > 1)
            {
                DataRow dr = dt.Rows[1];
                for (int i = 0; i < dt.Columns.Count; i++)
                {
                    if (Prompt.Library.Utils.ToString(dr[i]).Trim().Equals(columnName.Trim(), StringComparison.InvariantCultureIgnoreCase))
                    {
                        return i;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Returns the invoice table with one row per item line, with partyCode and partyName
        /// copied onto every row. A file with no rows returns the table unchanged. A read failure
        /// is rethrown with the original exception kept as its inner exception. A missing required
        /// title throws before any row is added.
        /// </summary>
        public DataTable Read(string inFile, string partyCode, string partyName)
        {
            DataTable dtInput = null;
            int idxBillNumber = -1;
            int idxBillDate = -1;
            int idxProductCode = -1;
            int idxHSN = -1;
            int idxBatch = -1;
            int idxExpiry = -1;
            int idxQty = -1;
            int idxMRP = -1;
            int idxPTR = -1;
            int idxProductName = -1;
            int idxDiscountAmount = -1;
            int idxDiscountRate = -1;
            int idxIGSTPer = -1;
            int idxIGSTAmt = -1;
            int idxCGSTPer = -1;
            int idxCGSTAmt = -1;
            int idxSGSTPer = -1;
            int idxSGSTAmt = -1;
            int idxTaxableValue = -1;
            bool formatIssueFlag;

            try
            {
                var reader = new Prompt.Library.DataReader.CSVReader(new FileInfo(inFile), ',');
                // The raw table holds the title lines as ordinary rows, which is why ColumnIndex
                // searches row contents rather than column names.
                dtInput = reader.CreateDataTable(false);
            }
            catch (Exception ex)
            {
                throw new Exception("\r\nHimalayaGST: Failed to Read Invoice", ex);
            }

            formatIssueFlag = false;

            // Each lookup below only sets the flag, so every title is checked before a single
            // exception covers the whole set.
            if (dtInput.Rows.Count > 0)
            {
                idxBillNumber = ColumnIndex(dtInput, "Billing No");
                if (idxBillNumber < 0)
                    formatIssueFlag = true;

                idxBillDate = ColumnIndex(dtInput, "Billing Date");
                if (idxBillDate < 0)
                    formatIssueFlag = true;

                idxProductCode = ColumnIndex(dtInput, "Material Code");
                if (idxProductCode < 0)
                    formatIssueFlag = true;

                idxProductName = ColumnIndex(dtInput, "Material Description");
                if (idxProductName < 0)
                    formatIssueFlag = true;

                idxBatch = ColumnIndex(dtInput, "Batch No");
                if (idxBatch < 0)
                    formatIssueFlag = true;

                idxExpiry = ColumnIndex(dtInput, "Expiry Date");
                if (idxExpiry < 0)
                    formatIssueFlag = true;

                idxQty = ColumnIndex(dtInput, "Quantity");
                if (idxQty < 0)
                    formatIssueFlag = true;

                idxMRP = ColumnIndex(dtInput, "MRP");
                if (idxMRP < 0)
                    formatIssueFlag = true;

                idxPTR = ColumnIndex(dtInput, "PTR");
                if (idxPTR < 0)
                    formatIssueFlag = true;

                idxDiscountAmount = ColumnIndex(dtInput, "Discount Amount");
                if (idxDiscountAmount < 0)
                    formatIssueFlag = true;

                idxDiscountRate = ColumnIndex(dtInput, "Discount Rate");
                if (idxDiscountRate < 0)
                    formatIssueFlag = true;

                idxIGSTPer = ColumnIndex(dtInput, "IGST%");
                if (idxIGSTPer < 0)
                    formatIssueFlag = true;

                idxIGSTAmt = ColumnIndex(dtInput, "IGST");
                if (idxIGSTAmt < 0)
                    formatIssueFlag = true;

                idxCGSTPer = ColumnIndex(dtInput, "CGST%");
                if (idxCGSTPer < 0)
                    formatIssueFlag = true;

                idxCGSTAmt = ColumnIndex(dtInput, "CGST");
                if (idxCGSTAmt < 0)
                    formatIssueFlag = true;

                idxSGSTPer = ColumnIndex(dtInput, "SGST%");
                if (idxSGSTPer < 0)
                    formatIssueFlag = true;

                idxSGSTAmt = ColumnIndex(dtInput, "SGST");
                if (idxSGSTAmt < 0)
                    formatIssueFlag = true;

                idxTaxableValue = ColumnIndex(dtInput, "Taxable Value");
                if (idxTaxableValue < 0)
                    formatIssueFlag = true;

                if (formatIssueFlag)
                {
                    // Because this check runs before the loop, a file with any missing title adds
                    // no rows at all.
                    throw new Exception("\r\nHimalayaGST: Format not matching with system, Please contact Provider!");
                }

                // Row idx started from 2
                for (int i = 2; i < dtInput.Rows.Count; i++)
                {
                    // The scan starts at index 2 because indexes 0 and 1 hold the lines up to and
                    // including the titles. Lines whose description is empty or only whitespace
                    // are skipped, which drops blank trailing lines.
                    if (!string.IsNullOrEmpty(Prompt.Library.Utils.ToString(dtInput.Rows[i][idxProductName]).Trim()))
                    {
                        DataRow drNew = dtInvoice.NewRow();
                        drNew["UniqueId"] = Guid.NewGuid();
                        // SerialNo is the 1-based line number in the file: index 2, the first data
                        // line, gives 3.
                        drNew["SerialNo"] = i + 1;
                        drNew["BillNumber"] = Prompt.Library.Utils.ToString(dtInput.Rows[i][idxBillNumber]);

                        string day = Prompt.Library.Utils.ToString(dtInput.Rows[i][idxBillDate]);
                        // The bill date is expected as eight characters, year first. Any other
                        // length leaves BillDate unset.
                        if (day.Length == 8)
                        {
                            // Reorders the text into day/month/year before conversion: characters
                            // 6 and 7 become the day, 4 and 5 the month, and 0 to 3 the year.
                            drNew["BillDate"] = Prompt.Library.Utils.ToDateTime(day.Substring(6, 2) + "/" + day.Substring(4, 2) + "/" + day.Substring(0, 4));
                        }

                        drNew["ChallanNumber"] = string.Empty;
                        drNew["ChallanDate"] = DateTime.MinValue;
                        drNew["AwacsUPC"] = string.Empty;
                        drNew["SenderProductCode"] = Prompt.Library.Utils.ToString(dtInput.Rows[i][idxProductCode]);
                        drNew["SenderProductName"] = Prompt.Library.Utils.ToString(dtInput.Rows[i][idxProductName]).Trim();
                        drNew["SenderProductPack"] = string.Empty;
                        drNew["SenderProductCreationDate"] = DateTime.MinValue;

                        if (idxHSN >= 0)
                        {
                            drNew["HSN"] = Prompt.Library.Utils.ToString(dtInput.Rows[i][idxHSN]);
                        }
                        drNew["ProductCode"] = Prompt.Library.Utils.ToString(dtInput.Rows[i][idxProductCode]);
                        drNew["ProductName"] = Prompt.Library.Utils.ToString(dtInput.Rows[i][idxProductName]).Trim();
                        drNew["ProductPack"] = string.Empty;
                        drNew["CompanyName"] = string.Empty;
                        drNew["MasterProductCode"] = 0;
                        drNew["MRP"] = Prompt.Library.Utils.ToDouble(dtInput.Rows[i][idxMRP]);
                        drNew["Batch"] = Prompt.Library.Utils.ToString(dtInput.Rows[i][idxBatch]);

                        string expCom = Prompt.Library.Utils.ToString(dtInput.Rows[i][idxExpiry]);
                        // Expiry is parsed the same way as the bill date, and only when the value
                        // has exactly eight characters.
                        if (expCom.Length == 8)
                        {
                            drNew["Expiry"] = Prompt.Library.Utils.ToDateTime(expCom.Substring(6, 2) + "/" + expCom.Substring(4, 2) + "/" + expCom.Substring(0, 4));
                        }
                        drNew["Qty"] = Prompt.Library.Utils.ToDouble(dtInput.Rows[i][idxQty]);
                        drNew["Free"] = 0;

                        // Amount is the gross before discount, rebuilt by adding the discount back
                        // to the taxable value; for example, taxable 450 plus discount 50 gives
                        // 500.
                        drNew["Amount"] = Prompt.Library.Utils.ToDouble(dtInput.Rows[i][idxTaxableValue]) + Prompt.Library.Utils.ToDouble(dtInput.Rows[i][idxDiscountAmount]);

                        // Rate is gross divided by quantity, rounded to 3 places. For example,
                        // taxable 900 plus discount 100 over quantity 8 gives 125.000. A zero quantity gives 0.
                        drNew["Rate"] = Prompt.Library.Utils.ToDouble(drNew["Qty"]) == 0 ? 0 : Math.Round(Prompt.Library.Utils.ToDouble(drNew["Amount"]) / Prompt.Library.Utils.ToDouble(drNew["Qty"]),3);

                        // The file's discount rate and discount amount go into the scheme fields,
                        // while the other discount fields are set to zero.
                        drNew["AddlSchemePerc"] = Prompt.Library.Utils.ToDouble(dtInput.Rows[i][idxDiscountRate]);
                        drNew["AddlSchemeAmount"] = Prompt.Library.Utils.ToDouble(dtInput.Rows[i][idxDiscountAmount]);

                        drNew["AddlDiscountPerc"] = 0;
                        drNew["AddlDiscountAmount"] = 0;
                        drNew["DiscountPerc"] = 0;
                        drNew["DiscountAmount"] = 0;
                        drNew["Reason"] = string.Empty;
                        // Taxable value and the percentage and amount for each of IGST, SGST and
                        // CGST are copied as given, with no splitting or recomputing.
                        drNew["TaxableAmount"] = Prompt.Library.Utils.ToDouble(dtInput.Rows[i][idxTaxableValue]);
                        drNew["IGST"] = Prompt.Library.Utils.ToDouble(dtInput.Rows[i][idxIGSTPer]);
                        drNew["IGSTAmount"] = Prompt.Library.Utils.ToDouble(dtInput.Rows[i][idxIGSTAmt]);
                        drNew["SGST"] = Prompt.Library.Utils.ToDouble(dtInput.Rows[i][idxSGSTPer]);
                        drNew["SGSTAmount"] = Prompt.Library.Utils.ToDouble(dtInput.Rows[i][idxSGSTAmt]);
                        drNew["CGST"] = Prompt.Library.Utils.ToDouble(dtInput.Rows[i][idxCGSTPer]);
                        drNew["CGSTAmount"] = Prompt.Library.Utils.ToDouble(dtInput.Rows[i][idxCGSTAmt]);
                        drNew["Cess"] = 0;
                        drNew["CessAmount"] = 0;
                        drNew["CrNote"] = string.Empty;
                        drNew["CrNoteAmount"] = 0;
                        drNew["BillAmount"] = 0;
                        // PTR comes straight from the file. PTS, free quantity, cess and bill
                        // amount have no source column here and are set to zero.
                        drNew["PTR"] = Prompt.Library.Utils.ToDouble(dtInput.Rows[i][idxPTR]);
                        drNew["PTS"] = 0;
                        drNew["PartyCode"] = partyCode;
                        drNew["PartyName"] = partyName;
                        drNew["BatchId"] = Guid.Empty;
                        drNew["BatchDateTime"] = DateTime.MinValue;
                        drNew["Remarks"] = string.Empty;
                        dtInvoice.Rows.Add(drNew);
                    }
                }
            }
            // Returns the shared table, which also holds rows added by earlier calls on this
            // instance.
            return dtInvoice;
        }
    }
}
