/*
 * Imports a comma-separated invoice whose first line names the columns, mapping each data row into
 * the blank non-GST invoice table set up in the constructor. Read loads the file, requires twelve
 * named columns, and adds one invoice row per data row. Optional columns are used when present and
 * replaced by 0 otherwise. When a required column is missing, Read returns the table without
 * adding rows instead of throwing; only a read failure raises an exception. The table is held in a
 * field, so each Read on the same instance appends to and returns the same table.
 */
using System;
using System.Data;
using Prompt.Library.DataReader;
using System.IO;
using Prompt.Library;

namespace Prompt.Import
{
    public class Abbott : IImportFormat
    {
        DataTable dtInvoice;
        public Abbott()
        {
            dtInvoice = Invoice.BlankInvoice;
        }

        public DataTable Read(string inFile, string partyCode, string partyName)
        {
            DataTable dtFile;
            try
            {
                CSVReader cr;
                cr = new CSVReader(new FileInfo(inFile), ',');
                // true makes the first line the column names, so every field below is looked up by
                // its heading text.
                dtFile = cr.CreateDataTable(true);
            }
            catch(Exception ex)
            {
                throw new Exception("\r\nAbbott: Failed to Read Invoice", ex);
            }
            bool invalid = false;
            // With no data rows, validation is skipped and the table is returned as is.
            if (dtFile.Rows.Count > 0)
            {
                if (!dtFile.Columns.Contains("Inv #"))
                    invalid = true;
                if (!dtFile.Columns.Contains("Inv Date"))
                    invalid = true;
                if (!dtFile.Columns.Contains("RP"))
                    invalid = true;
                if (!dtFile.Columns.Contains("Batch No."))
                    invalid = true;
                if (!dtFile.Columns.Contains("Expiry Date"))
                    invalid = true;
                if (!dtFile.Columns.Contains("Quantity"))
                    invalid = true;
                if (!dtFile.Columns.Contains("Free"))
                    invalid = true;
                if (!dtFile.Columns.Contains("DP"))
                    invalid = true;
                if (!dtFile.Columns.Contains("Mat No."))
                    invalid = true;
                if (!dtFile.Columns.Contains("Mat Desc"))
                    invalid = true;
                if (!dtFile.Columns.Contains("Disc_%"))
                    invalid = true;
                if (!dtFile.Columns.Contains("Discount"))
                    invalid = true;

                // A missing column returns the table with no new rows, which is the same result an
                // empty file gives.
                if (invalid)
                    return dtInvoice;
                DataRow drNew;
                for (int r = 0; r < dtFile.Rows.Count; r++)
                {
                    drNew = dtInvoice.NewRow();
                    // Bill number, product code, names and batch are copied as the raw cell
                    // objects rather than converted with Utils.ToString.
                    drNew["BillNumber"] = dtFile.Rows[r]["Inv #"];
                    drNew["BillDate"] = Utils.ToDateTime(dtFile.Rows[r]["Inv Date"]);
                    drNew["MRP"] = Utils.ToDouble(dtFile.Rows[r]["RP"]);
                    drNew["SenderProductCode"] = dtFile.Rows[r]["Mat No."];
                    drNew["SenderProductName"] = dtFile.Rows[r]["Mat Desc"];
                    drNew["SenderProductPack"] = string.Empty;
                    drNew["ProductName"] = dtFile.Rows[r]["Mat Desc"];
                    drNew["ProductPack"] = string.Empty;
                    drNew["Batch"] = dtFile.Rows[r]["Batch No."];
                    drNew["Expiry"] = Utils.ToDateTime(dtFile.Rows[r]["Expiry Date"]);
                    // TP is optional. PTR is 0 when that column is absent.
                    if (dtFile.Columns.Contains("TP"))
                        drNew["PTR"] = Utils.ToDouble(dtFile.Rows[r]["TP"]);
                    else
                        drNew["PTR"] = 0;
                    drNew["PTS"] = 0;
                    drNew["Excise"] = 0;
                    drNew["Rate"] = Utils.ToDouble(dtFile.Rows[r]["DP"]);
                    // Value is used only when the column exists and the row's Discount is 0.
                    // Otherwise Amount is Quantity times DP, e.g. Quantity 10 and DP 12.5 give
                    // 125, whatever Value holds.
                    if (dtFile.Columns.Contains("Value") && Utils.ToDouble(dtFile.Rows[r]["Discount"]) == 0)//If the invoice has a discount, then we need to calculate the Amount by multiplying Quantity and Rate.
                        drNew["Amount"] = Utils.ToDouble(dtFile.Rows[r]["Value"]);
                    else
                        drNew["Amount"] = Utils.ToDouble(dtFile.Rows[r]["Quantity"]) * Utils.ToDouble(dtFile.Rows[r]["DP"]);
                    drNew["Qty"] = Utils.ToDouble(dtFile.Rows[r]["Quantity"]);
                    drNew["Free"] = Utils.ToDouble(dtFile.Rows[r]["Free"]);
                    // "CST/VAT %" is optional and defaults to 0. VAT is always marked as on rate
                    // and inclusive for this format.
                    if (dtFile.Columns.Contains("CST/VAT %"))
                        drNew["VATP"] = Utils.ToDouble(dtFile.Rows[r]["CST/VAT %"]);
                    else
                        drNew["VATP"] = 0;
                    drNew["VATON"] = "W/Rate";
                    drNew["VATSales"] = "Inclusive";
                    drNew["DiscountP"] = Utils.ToDouble(dtFile.Rows[r]["Disc_%"]);
                    drNew["DiscountRs"] = Utils.ToDouble(dtFile.Rows[r]["Discount"]);
                    drNew["SchemeP"] = 0;
                    drNew["SchemeRs"] = 0;
                    // Each row gets a new GUID as its reference. Challan number and date repeat
                    // the invoice number and date.
                    drNew["RefUnique"] = Guid.NewGuid();
                    drNew["ChallanNumber"] = dtFile.Rows[r]["Inv #"];
                    drNew["ChallanDate"] = Utils.ToDateTime(dtFile.Rows[r]["Inv Date"]);
                    drNew["Reason"] = string.Empty;
                    drNew["Remarks"] = string.Empty;
                    drNew["AddlTax"] = 0;
                    drNew["BatchID"] = Guid.Empty;
                    drNew["BatchDateTime"] = DateTime.MinValue;
                    drNew["SenderProductCreationDate"] = DateTime.MinValue;
                    drNew["PartyCode"] = partyCode;
                    drNew["PartyName"] = partyName;
                    dtInvoice.Rows.Add(drNew);
                }
            }
            return dtInvoice;
        }
    }
}
