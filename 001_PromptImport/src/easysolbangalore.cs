/*
 * Imports a comma-separated GST invoice whose first line names the columns, with one item per data
 * row. Read loads the file, requires 22 named columns, and throws if any is missing. It then maps
 * each row into the GST invoice table created by the constructor. Amount, the additional discount
 * and the taxable amount are calculated from quantity, rate and discount percentage. Tax rates,
 * tax amounts and the invoice total are copied from the file as given. The expiry date is moved to
 * the last day of its month. The table is held by the instance, so repeated Read calls append to
 * the same table.
 */
using System;
using System.Data;
using System.Linq;
using Prompt.Library.DataReader;
using System.IO;
using Prompt.Library;

namespace Prompt.Import
{
    public class EasysolBangalore : IImportFormat
    {
        DataTable dtInvoice;
        public EasysolBangalore()
        {
            dtInvoice = Invoice.BlankGSTInvoice;
        }

        public DataTable Read(string inFile, string partyCode, string partyName)
        {
            DataTable dtFile;
            // Reused for each row and overwritten before it is read.
            DateTime expdate = DateTime.MinValue;
            try
            {
                CSVReader cr;
                cr = new CSVReader(new FileInfo(inFile), ',');
                // true makes the first line the headings, so every field below is read by column
                // name.
                dtFile = cr.CreateDataTable(true);
            }
            catch(Exception ex)
            {
                throw new Exception("\r\nEasysolBangalore: Failed to Read Invoice", ex);
            }
            bool invalid = false;
            // An empty file returns the table without validation.
            if (dtFile.Rows.Count > 0)
            {
                if (!dtFile.Columns.Contains("BILL NO."))
                    invalid = true;
                if (!dtFile.Columns.Contains("DATE"))
                    invalid = true;
                if (!dtFile.Columns.Contains("CODE"))
                    invalid = true;
                if (!dtFile.Columns.Contains("ITEM NAME"))
                    invalid = true;
                if (!dtFile.Columns.Contains("PACK"))
                    invalid = true;
                if (!dtFile.Columns.Contains("MRP"))
                    invalid = true;
                if (!dtFile.Columns.Contains("BATCH"))
                    invalid = true;
                if (!dtFile.Columns.Contains("EXPIRY"))
                    invalid = true;
                if (!dtFile.Columns.Contains("QTY"))
                    invalid = true;
                if (!dtFile.Columns.Contains("F.QTY"))
                    invalid = true;
                if (!dtFile.Columns.Contains("SRATE"))
                    invalid = true;
                // AMOUNT must be present, even though Amount is computed below from QTY and SRATE
                // rather than read from this column.
                if (!dtFile.Columns.Contains("AMOUNT"))
                    invalid = true;
                if (!dtFile.Columns.Contains("CGST"))
                    invalid = true;
                if (!dtFile.Columns.Contains("SGST"))
                    invalid = true;
                if (!dtFile.Columns.Contains("IGST"))
                    invalid = true;
                if (!dtFile.Columns.Contains("CGSTAmt"))
                    invalid = true;
                if (!dtFile.Columns.Contains("SGSTAmt"))
                    invalid = true;
                if (!dtFile.Columns.Contains("IGSTAmt"))
                    invalid = true;
                if (!dtFile.Columns.Contains("HSNCode"))
                    invalid = true;
                if (!dtFile.Columns.Contains("DIS"))
                    invalid = true;
                if (!dtFile.Columns.Contains("INV.AMT"))
                    invalid = true;
                if (!dtFile.Columns.Contains("COMPANY"))
                    invalid = true;
                if (invalid)
                    throw new Exception("\r\nEasysolBangalore: Format not matching with system, Please contact Provider!");
                DataRow drNew;
                for (int r = 0; r < dtFile.Rows.Count; r++)
                {
                    drNew = dtInvoice.NewRow();
                    drNew["UniqueId"] = Guid.NewGuid();
                    // SerialNo is one-based: data row 0 becomes 1.
                    drNew["SerialNo"] = r + 1;
                    drNew["BillNumber"] = Utils.ToString(dtFile.Rows[r]["BILL NO."]);
                    drNew["BillDate"] = Utils.ToDateTime(dtFile.Rows[r]["DATE"]);
                    drNew["ChallanNumber"] = string.Empty;
                    drNew["ChallanDate"] = DateTime.MinValue;
                    drNew["AwacsUPC"] = string.Empty;
                    drNew["SenderProductCode"] = Utils.ToString(dtFile.Rows[r]["CODE"]);
                    drNew["SenderProductName"] = Utils.ToString(dtFile.Rows[r]["ITEM NAME"]).Trim();
                    drNew["SenderProductPack"] = Utils.ToString(dtFile.Rows[r]["PACK"]).Trim();
                    drNew["SenderProductCreationDate"] = DateTime.MinValue;
                    drNew["HSN"] = Utils.ToString(dtFile.Rows[r]["HSNCode"]);
                    drNew["ProductCode"] = Utils.ToString(dtFile.Rows[r]["CODE"]);
                    drNew["ProductName"] = Utils.ToString(dtFile.Rows[r]["ITEM NAME"]).Trim();
                    drNew["ProductPack"] = Utils.ToString(dtFile.Rows[r]["PACK"]).Trim();
                    drNew["CompanyName"] = Utils.ToString(dtFile.Rows[r]["COMPANY"]).Trim();
                    drNew["MasterProductCode"] = 0;
                    drNew["MRP"] = Utils.ToDouble(dtFile.Rows[r]["MRP"]);
                    drNew["Batch"] = Utils.ToString(dtFile.Rows[r]["BATCH"]);
                    // EXPIRY is moved to the last day of its month, e.g. 15/03/2025 becomes
                    // 31/03/2025.
                    expdate = Utils.ToDateTime(dtFile.Rows[r]["EXPIRY"]);
                    // Going to day 1 first keeps AddMonths from clamping the day. From 31/01,
                    // AddMonths(1) alone would give the end of February, and subtracting a day
                    // would land on the wrong date. From 01/01 the steps give 01/02 and then
                    // 31/01.
                    if (expdate != DateTime.MinValue)
                        expdate = expdate.AddDays(1 - expdate.Day).AddMonths(1).AddDays(-1);
                    drNew["Expiry"] = expdate;
                    drNew["Qty"] = Utils.ToDouble(dtFile.Rows[r]["QTY"]);
                    drNew["Free"] = Utils.ToDouble(dtFile.Rows[r]["F.QTY"]);
                    drNew["Rate"] = Utils.ToDouble(dtFile.Rows[r]["SRATE"]);
                    // Amount is QTY times SRATE, e.g. 10 × 12.5 = 125. The free quantity is not
                    // priced.
                    drNew["Amount"] = Utils.ToDouble(drNew["Qty"]) * Utils.ToDouble(drNew["Rate"]);
                    drNew["AddlSchemePerc"] = 0;
                    drNew["AddlSchemeAmount"] = 0;
                    drNew["AddlDiscountPerc"] = Utils.ToDouble(dtFile.Rows[r]["DIS"]);
                    // The discount applies to Amount after the scheme amount (0 here) and is
                    // rounded to two decimals: (125 − 0) × 10 / 100 = 12.5.
                    drNew["AddlDiscountAmount"] = Math.Round(((Utils.ToDouble(drNew["Amount"]) - Utils.ToDouble(drNew["AddlSchemeAmount"])) * Utils.ToDouble(drNew["AddlDiscountPerc"]) / 100), 2);
                    drNew["DiscountPerc"] = 0;
                    drNew["DiscountAmount"] = 0;
                    drNew["Reason"] = string.Empty;
                    // Taxable amount subtracts the scheme amount, the additional discount and the
                    // zero trade discount: 125 − 0 − 12.5 − 0 = 112.5. The tax amounts below are
                    // copied from the file, not derived from this value.
                    drNew["TaxableAmount"] = Utils.ToDouble(drNew["Amount"]) - Utils.ToDouble(drNew["AddlSchemeAmount"]) - Utils.ToDouble(drNew["AddlDiscountAmount"]) - Utils.ToDouble(drNew["DiscountAmount"]);
                    drNew["CGST"] = Utils.ToDouble(dtFile.Rows[r]["CGST"]);
                    drNew["CGSTAmount"] = Utils.ToDouble(dtFile.Rows[r]["CGSTAmt"]);
                    drNew["SGST"] = Utils.ToDouble(dtFile.Rows[r]["SGST"]);
                    drNew["SGSTAmount"] = Utils.ToDouble(dtFile.Rows[r]["SGSTAmt"]);
                    drNew["IGST"] = Utils.ToDouble(dtFile.Rows[r]["IGST"]);
                    drNew["IGSTAmount"] = Utils.ToDouble(dtFile.Rows[r]["IGSTAmt"]);
                    drNew["Cess"] = 0;
                    drNew["CessAmount"] = 0;
                    drNew["CrNote"] = string.Empty;
                    drNew["CrNoteAmount"] = 0;
                    // Each row carries the invoice total from its own INV.AMT cell.
                    drNew["BillAmount"] = Utils.ToDouble(dtFile.Rows[r]["INV.AMT"]);
                    // PTR and PTS are not read from this format and are set to 0.
                    drNew["PTR"] = 0;
                    drNew["PTS"] = 0;
                    drNew["PartyCode"] = partyCode;
                    drNew["PartyName"] = partyName;
                    drNew["BatchId"] = Guid.Empty;
                    drNew["BatchDateTime"] = DateTime.MinValue;
                    drNew["Remarks"] = string.Empty;
                    dtInvoice.Rows.Add(drNew);
                }
            }
            return dtInvoice;
        }
    }
}
