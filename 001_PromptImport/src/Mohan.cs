/*
 * Reads an invoice CSV file whose rows are marked by a Type column: 'H' rows carry invoice-level
 * values and 'D' rows carry line items. Read first checks nine column names, then looks up the
 * invoice number and date in 'H' rows. The lookup uses a column named with a leading space ("
 * Code") and matching values that also start with a space. Every 'D' row becomes one row of the
 * invoice table taken in the constructor, and all of them share the same bill number and date.
 * Rows accumulate in that field across Read calls on one instance.
 */
using System;
using System.Data;
using Prompt.Library.DataReader;
using System.IO;
using Prompt.Library;

namespace Prompt.Import
{
    public class Mohan : IImportFormat
    {
        /// <summary>
        /// Output table from Invoice.BlankInvoice; Read adds to it and returns it.
        /// </summary>
        private DataTable dtInvoice;

        public Mohan()
        {
            dtInvoice = Invoice.BlankInvoice;
        }

        public DataTable Read(string inFile, string partyCode, string partyName)
        {
            DataTable dt;
            // Invoice-level values are read once from header rows and copied onto every detail
            // row.
            string BillNumber = string.Empty;
            DateTime? BillDate = null;
            try
            {
                CSVReader objReader = new CSVReader(new FileInfo(inFile));
                dt = objReader.CreateDataTable(true);
            }
            catch (Exception ex)
            {
                // Reader errors are wrapped with the format name and kept as the inner exception.
                throw new Exception("\r\nMohan: Failed to Read Invoice", ex);
            }

            bool InvalidFormat = false;
            // An empty file skips every check and returns the table unchanged.
            if (dt.Rows.Count > 0)
            {
                //Check Format is Correct for Import
                if (!dt.Columns.Contains("MRP")) { InvalidFormat = true; }
                if (!dt.Columns.Contains("Batch No.")) { InvalidFormat = true; }
                if (!dt.Columns.Contains("Exp. Date")) { InvalidFormat = true; }
                if (!dt.Columns.Contains("Quantity")) { InvalidFormat = true; }
                if (!dt.Columns.Contains("Free")) { InvalidFormat = true; }
                if (!dt.Columns.Contains("Selling Rate")) { InvalidFormat = true; }
                if (!dt.Columns.Contains("Code")) { InvalidFormat = true; }
                if (!dt.Columns.Contains("Name")) { InvalidFormat = true; }
                if (!dt.Columns.Contains("Packing")) { InvalidFormat = true; }

                // The invoice number is the Name value of the first 'H' row whose " Code" value is
                // " Inv.No."; any further matches are ignored.
                DataRow[] drBillNo = dt.Select("[Type]='H' AND [ Code]=' Inv.No.'");
                if (drBillNo.Length < 1) { InvalidFormat = true; }
                else { BillNumber = Utils.ToString(drBillNo[0]["Name"]); }

                // The invoice date comes from the Name value of the first matching ' Inv. Date'
                // header row.
                DataRow[] drBillRate = dt.Select("[Type]='H' AND [ Code]=' Inv. Date'");
                if (drBillRate.Length < 1) { InvalidFormat = true; }
                else { BillDate = Utils.ToDateTime(drBillRate[0]["Name"]); }

                // A missing column or header row returns without adding rows and without an error.
                if (InvalidFormat) { return dtInvoice; }

                DataRow drow;
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    // Only 'D' rows produce invoice rows, and all other Type values are skipped.
                    if (dt.Rows[i]["Type"].ToString() == "D")
                    {
                        drow = dtInvoice.NewRow();

                        drow["BillNumber"] = BillNumber;
                        // BillDate is a nullable DateTime, set once from the header row.
                        drow["BillDate"] = BillDate;
                        drow["MRP"] = Utils.ToDouble(dt.Rows[i]["MRP"]);
                        drow["SenderProductCode"] = dt.Rows[i]["Code"];
                        drow["SenderProductName"] = dt.Rows[i]["Name"];
                        drow["SenderProductPack"] = dt.Rows[i]["Packing"];

                        // Product name and pack start as the sender's values.
                        drow["ProductName"] = dt.Rows[i]["Name"];
                        drow["ProductPack"] = dt.Rows[i]["Packing"];

                        drow["Batch"] = dt.Rows[i]["Batch No."];
                        drow["Expiry"] = Utils.ToDateTime(dt.Rows[i]["Exp. Date"]);
                        // This format supplies no PTR, so it is fixed at 0.
                        drow["PTR"] = 0;
                        drow["PTS"] = 0;
                        drow["Excise"] = 0;
                        drow["Rate"] = Utils.ToDouble(dt.Rows[i]["Selling Rate"]);
                        // Amount is taken from the file when that column exists, otherwise it is
                        // Quantity times Selling Rate, e.g. 4 and 30 give 120.
                        if (dt.Columns.Contains("Amount"))
                        {
                            drow["Amount"] =  Utils.ToDouble(dt.Rows[i]["Amount"]); 
                        }
                        else
                        {
                            drow["Amount"] = Utils.ToDouble(dt.Rows[i]["Quantity"]) * Utils.ToDouble(dt.Rows[i]["Selling Rate"]); 
                        }
                        drow["Qty"] = Utils.ToDouble(dt.Rows[i]["Quantity"]);
                        drow["Free"] = Utils.ToDouble(dt.Rows[i]["Free"]);
                        // VAT percent is optional and becomes 0 without a "VAT %" column.
                        if (dt.Columns.Contains("VAT %"))
                        {
                            drow["VATP"] = Utils.ToDouble(dt.Rows[i]["VAT %"]);
                        }
                        else
                        {
                            drow["VATP"] = 0;
                        }
                        // VAT basis for this format is always MRP.
                        drow["VATON"] = "MRP";
                        drow["VATSales"] = "Inclusive";
                        drow["DiscountP"] = 0;
                        drow["DiscountRs"] = 0;
                        drow["SchemeP"] = 0;
                        // This format supplies no scheme or discount values, so they are 0.
                        drow["SchemeRs"] = 0;
                        // A new Guid gives each row its own reference.
                        drow["RefUnique"] = Guid.NewGuid();
                        drow["ChallanNumber"] = BillNumber;
                        drow["ChallanDate"] = BillDate;
                        drow["Reason"] = string.Empty;
                        drow["Remarks"] = string.Empty;
                        drow["AddlTax"] = 0;
                        // Empty Guid and DateTime.MinValue fill batch fields that the file does
                        // not provide.
                        drow["BatchID"] = Guid.Empty;
                        drow["BatchDateTime"] = DateTime.MinValue;
                        drow["SenderProductCreationDate"] = DateTime.MinValue;
                        // The caller's party code and name go on every row.
                        drow["PartyCode"] = partyCode;
                        drow["PartyName"] = partyName;

                        dtInvoice.Rows.Add(drow);
                    }
                }
            }
            return dtInvoice;
        }
    }
}
