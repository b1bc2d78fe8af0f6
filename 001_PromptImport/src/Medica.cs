/*
 * Reads a supplier invoice CSV file with a header row and turns each of its rows into one row of
 * the standard invoice table. The constructor takes that table from Invoice.BlankInvoice, and Read
 * adds rows to the same field and returns it, so calling Read again on one instance adds rows to
 * the same table. Before any row is mapped, eleven required column names are checked. Optional
 * columns (PTR, GrsAmt, VatPer, SchQtyAdjInAmt) are used when present, and fixed defaults fill the
 * rest.
 */
using System;
using System.Data;
using System.IO;
using Prompt.Library.DataReader;
using Prompt.Library;

namespace Prompt.Import
{
    public class Medica : IImportFormat
    {
        /// <summary>
        /// Output table shared by every Read call on this instance; rows accumulate and are never
        /// cleared here.
        /// </summary>
        private DataTable dtInvoice;

        public Medica()
        {
            dtInvoice = Invoice.BlankInvoice;
        }

        public DataTable Read(string inFile, string partyCode, string partyName)
        {
            DataTable dt;
            try
            {
                // The first row is passed as the header, so column names come from the file and
                // the checks below depend on them.
                CSVReader objReader = new CSVReader(new FileInfo(inFile));
                dt = objReader.CreateDataTable(true);
            }
            catch (Exception ex)
            {
                // Any reader failure is rethrown with the format name, keeping the original error
                // as the inner exception.
                throw new Exception("\r\nMedica: Failed to Read Invoice", ex);
            }

            bool InvalidFormat = false;
            // A file with no data rows skips validation and returns the table with nothing added.
            if (dt.Rows.Count > 0)
            {
                //Check Format is Correct for Import
                if (!dt.Columns.Contains("InvNo")) { InvalidFormat = true; }
                // Column names must match exactly as they appear in the header.
                if (!dt.Columns.Contains("InvDate")) { InvalidFormat = true; }
                if (!dt.Columns.Contains("MRP")) { InvalidFormat = true; }
                if (!dt.Columns.Contains("BatchNo")) { InvalidFormat = true; }
                if (!dt.Columns.Contains("ExpDate")) { InvalidFormat = true; }
                if (!dt.Columns.Contains("Qty")) { InvalidFormat = true; }
                if (!dt.Columns.Contains("Free")) { InvalidFormat = true; }
                if (!dt.Columns.Contains("Rate")) { InvalidFormat = true; }
                if (!dt.Columns.Contains("PrCode")) { InvalidFormat = true; }
                if (!dt.Columns.Contains("ProductDesc")) { InvalidFormat = true; }
                if (!dt.Columns.Contains("PPack")) { InvalidFormat = true; }

                // A missing column returns the table without adding rows and without raising an
                // error, so the caller cannot tell a bad file from an empty one.
                if (InvalidFormat) { return dtInvoice; }

                DataRow drow;
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    drow = dtInvoice.NewRow();

                    // Bill number is copied as read, while dates and numbers go through the Utils
                    // converters.
                    drow["BillNumber"] = dt.Rows[i]["InvNo"];
                    drow["BillDate"] = Utils.ToDateTime(dt.Rows[i]["InvDate"]);
                    drow["MRP"] = Utils.ToDouble(dt.Rows[i]["MRP"]);
                    drow["SenderProductCode"] = dt.Rows[i]["PrCode"];
                    drow["SenderProductName"] = dt.Rows[i]["ProductDesc"];
                    drow["SenderProductPack"] = dt.Rows[i]["PPack"];
                    
                    // Product name and pack start as the sender's own values.
                    drow["ProductName"] = dt.Rows[i]["ProductDesc"];
                    drow["ProductPack"] = dt.Rows[i]["PPack"];
                    
                    drow["Batch"] = dt.Rows[i]["BatchNo"];
                    drow["Expiry"] = Utils.ToDateTime(dt.Rows[i]["ExpDate"]);
                    // PTR is optional and becomes 0 when the column is absent.
                    if (dt.Columns.Contains("PTR"))
                    {
                        drow["PTR"] = Utils.ToDouble(dt.Rows[i]["PTR"]);
                    }
                    else
                    {
                        drow["PTR"] = 0;
                    }
                    drow["PTS"] = 0;
                    drow["Excise"] = 0;
                    drow["Rate"] = Utils.ToDouble(dt.Rows[i]["Rate"]);
                    // Amount is GrsAmt when that column exists; otherwise it is Qty times Rate,
                    // e.g. Qty 10 and Rate 12.5 give 125.
                    if (dt.Columns.Contains("GrsAmt"))
                    {
                        drow["Amount"] = Utils.ToDouble(dt.Rows[i]["GrsAmt"]);
                    }
                    else
                    {
                        drow["Amount"] = Utils.ToDouble(dt.Rows[i]["Qty"]) * Utils.ToDouble(dt.Rows[i]["Rate"]);
                    }
                    drow["Qty"] = Utils.ToDouble(dt.Rows[i]["Qty"]);
                    drow["Free"] = Utils.ToDouble(dt.Rows[i]["Free"]);
                    if (dt.Columns.Contains("VatPer"))
                    {
                        drow["VATP"] = Utils.ToDouble(dt.Rows[i]["VatPer"]);
                    }
                    else
                    {
                        drow["VATP"] = 0;
                    }
                    // VAT basis and sales mode are fixed for this format, not read from the file.
                    drow["VATON"] = "W/Rate";
                    drow["VATSales"] = "Inclusive";
                    drow["DiscountP"] = 0;
                    drow["DiscountRs"] = 0;
                    
                    drow["SchemeP"] = 0;
                    // Scheme amount is Rate times SchQtyAdjInAmt, e.g. Rate 12.5 and 2 give 25;
                    // without the column it is 0.
                    if (dt.Columns.Contains("SchQtyAdjInAmt"))
                    {
                        drow["SchemeRs"] = Utils.ToDouble(dt.Rows[i]["Rate"]) * Utils.ToDouble(dt.Rows[i]["SchQtyAdjInAmt"]);
                    }
                    else
                    {
                        drow["SchemeRs"] = 0;
                    }
                    // Each row gets its own new Guid.
                    drow["RefUnique"] = Guid.NewGuid();
                    // Challan number and date repeat the invoice number and date.
                    drow["ChallanNumber"] = dt.Rows[i]["InvNo"];
                    drow["ChallanDate"] = Utils.ToDateTime(dt.Rows[i]["InvDate"]);
                    drow["Reason"] = string.Empty;
                    drow["Remarks"] = string.Empty;
                    drow["AddlTax"] = 0;
                    // Empty Guid and DateTime.MinValue fill batch fields that this file does not
                    // supply.
                    drow["BatchID"] = Guid.Empty;
                    drow["BatchDateTime"] = DateTime.MinValue;
                    drow["SenderProductCreationDate"] = DateTime.MinValue;
                    // Party code and name from the caller are stamped on every row.
                    drow["PartyCode"] = partyCode;
                    drow["PartyName"] = partyName;
                    
                    dtInvoice.Rows.Add(drow);
                }
            }
            return dtInvoice;
        }
    }
}
