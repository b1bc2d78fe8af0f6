/*
 * Turns a CSV invoice file with a header row into rows of the standard invoice table, one output
 * row for each input row. The constructor takes the table from Invoice.BlankInvoice, and Read adds
 * to that same field and returns it, so repeated calls on one instance add to the same table. Read
 * first requires eleven named columns. It then maps each row, using the optional PTR, GrsAmt,
 * VatPer and SchQtyAdjInAmt columns when they exist and fixed defaults when they do not.
 */
using System;
using System.Data;
using System.IO;
using Prompt.Library.DataReader;
using Prompt.Library;

namespace Prompt.Import
{
    public class PDC : IImportFormat
    {
        /// <summary>
        /// Table that Read fills and returns; rows from earlier calls stay in it.
        /// </summary>
        private DataTable dtInvoice;

        public PDC()
        {
            dtInvoice = Invoice.BlankInvoice;
        }

        public DataTable Read(string inFile, string partyCode, string partyName)
        {
            DataTable dt;
            try
            {
                // The first line is used as the header, so the column checks below match names
                // taken from the file.
                CSVReader objReader = new CSVReader(new FileInfo(inFile));
                dt = objReader.CreateDataTable(true);
            }
            catch (Exception ex)
            {
                // Read errors are rethrown under the format name with the original as the inner
                // exception.
                throw new Exception("\r\nPDC: Failed to Read Invoice", ex);
            }

            bool InvalidFormat = false;
            // No data rows means no validation and no rows added.
            if (dt.Rows.Count > 0)
            {
                //Check Format is Correct for Import
                if (!dt.Columns.Contains("InvNo")) { InvalidFormat = true; }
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

                // If any required column is missing, the table comes back as it was, with no
                // exception raised.
                if (InvalidFormat) { return dtInvoice; }

                DataRow drow;
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    drow = dtInvoice.NewRow();

                    // Each input row produces exactly one invoice row.
                    drow["BillNumber"] = dt.Rows[i]["InvNo"];
                    drow["BillDate"] = Utils.ToDateTime(dt.Rows[i]["InvDate"]);
                    drow["MRP"] = Utils.ToDouble(dt.Rows[i]["MRP"]);
                    drow["SenderProductCode"] = dt.Rows[i]["PrCode"];
                    drow["SenderProductName"] = dt.Rows[i]["ProductDesc"];
                    drow["SenderProductPack"] = dt.Rows[i]["PPack"];

                    // Own product name and pack are set to the sender's values.
                    drow["ProductName"] = dt.Rows[i]["ProductDesc"];
                    drow["ProductPack"] = dt.Rows[i]["PPack"];

                    drow["Batch"] = dt.Rows[i]["BatchNo"];
                    drow["Expiry"] = Utils.ToDateTime(dt.Rows[i]["ExpDate"]);
                    // PTR is used only when the column exists, and is 0 otherwise.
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
                    // Amount uses GrsAmt when it is present, otherwise Qty times Rate, e.g. Qty 6
                    // and Rate 20 give 120.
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
                    // VAT percent defaults to 0 without a VatPer column.
                    if (dt.Columns.Contains("VatPer"))
                    {
                        drow["VATP"] = Utils.ToDouble(dt.Rows[i]["VatPer"]);
                    }
                    else
                    {
                        drow["VATP"] = 0;
                    }
                    // VAT basis is fixed as W/Rate for this format.
                    drow["VATON"] = "W/Rate";
                    drow["VATSales"] = "Inclusive";
                    drow["DiscountP"] = 0;
                    drow["DiscountRs"] = 0;

                    drow["SchemeP"] = 0;
                    // Scheme amount is Rate times SchQtyAdjInAmt, e.g. Rate 20 and 1.5 give 30,
                    // and is 0 when the column is absent.
                    if (dt.Columns.Contains("SchQtyAdjInAmt"))
                    {
                        drow["SchemeRs"] = Utils.ToDouble(dt.Rows[i]["Rate"]) * Utils.ToDouble(dt.Rows[i]["SchQtyAdjInAmt"]);
                    }
                    else
                    {
                        drow["SchemeRs"] = 0;
                    }
                    // A fresh Guid is created for each row.
                    drow["RefUnique"] = Guid.NewGuid();
                    // Challan fields reuse the invoice number and date.
                    drow["ChallanNumber"] = dt.Rows[i]["InvNo"];
                    drow["ChallanDate"] = Utils.ToDateTime(dt.Rows[i]["InvDate"]);
                    drow["Reason"] = string.Empty;
                    drow["Remarks"] = string.Empty;
                    drow["AddlTax"] = 0;
                    // Batch identity and dates are placeholders because the file has none.
                    drow["BatchID"] = Guid.Empty;
                    drow["BatchDateTime"] = DateTime.MinValue;
                    drow["SenderProductCreationDate"] = DateTime.MinValue;
                    // Party code and name come from the caller for every row.
                    drow["PartyCode"] = partyCode;
                    drow["PartyName"] = partyName;

                    dtInvoice.Rows.Add(drow);
                }
            }
            return dtInvoice;
        }
    }
}
