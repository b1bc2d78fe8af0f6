/*
 * Converts a comma-separated GST invoice export with named header columns into rows of the table
 * that comes from Invoice.BlankGSTInvoice. Read parses the file with CSVReader, throws if any
 * required header is missing, and copies every data row. While copying, it computes the line
 * amount from quantity and rate, fills in a missing discount amount from the discount percent, and
 * keeps IGST only when neither SGST nor CGST is charged. Output rows go into the dtInvoice field,
 * so repeated Read calls on one instance add to the same table.
 */
using System;
using System.IO;
using System.Data;
using Prompt.Library;
using Prompt.Library.DataReader;

namespace Prompt.Import
{
    public class SamarthGST : IImportFormat
    {
        /// <summary>
        /// Shared output table; Read adds rows to it and returns this same object on every call.
        /// </summary>
        private DataTable dtInvoice;

        public SamarthGST()
        {
            dtInvoice = Invoice.BlankGSTInvoice;
        }

        public DataTable Read(string inFile, string partyCode, string partyName)
        {
            DataTable dt;
            bool error;

            #region Read Invoice

            try
            {
                CSVReader inv = new CSVReader(new FileInfo(inFile), ',');
                // The header line supplies the column names that the checks and the copy loop use
                // to address cells.
                dt = inv.CreateDataTable(true);
            }
            catch (Exception ex)
            {
                throw new Exception("\r\nSamarthGST: Failed to Read Invoice", ex);
            }
            #endregion

            #region Check Columns
            error = false;
            // With no data rows the check is skipped and an empty output is returned; with rows,
            // any missing listed header throws instead of returning.
            if (dt.Rows.Count > 0)
            {
                // SrNo, CompanyName, Scheme, CD, Disc, CNNo and CNAmount are read in the copy loop
                // but are not part of this list.
                if (!dt.Columns.Contains("BillNo")) error = true;
                if (!dt.Columns.Contains("BillDate")) error = true;
                if (!dt.Columns.Contains("ItemCode")) error = true;
                if (!dt.Columns.Contains("ItemDescription")) error = true;
                if (!dt.Columns.Contains("Packing")) error = true;
                if (!dt.Columns.Contains("MRP")) error = true;
                if (!dt.Columns.Contains("BatchNo")) error = true;
                if (!dt.Columns.Contains("ExpDt")) error = true;
                if (!dt.Columns.Contains("Qnty")) error = true;
                if (!dt.Columns.Contains("Free")) error = true;
                if (!dt.Columns.Contains("Rate")) error = true;
                if (!dt.Columns.Contains("ItemValue")) error = true;
                if (!dt.Columns.Contains("NetAmt")) error = true;
                if (!dt.Columns.Contains("SGSTper")) error = true;
                if (!dt.Columns.Contains("SGSTamt")) error = true;
                if (!dt.Columns.Contains("CGSTper")) error = true;
                if (!dt.Columns.Contains("CGSTamt")) error = true;
                if (!dt.Columns.Contains("IGSTper")) error = true;
                if (!dt.Columns.Contains("IGSTamt")) error = true;
                if (!dt.Columns.Contains("Cessper")) error = true;
                if (!dt.Columns.Contains("Cessamt")) error = true;
                if (!dt.Columns.Contains("HSNCode")) error = true;

                if (error)
                    throw new Exception("\r\nSamarthGST: Format not matching with system, Please contact Provider!");
            }
            #endregion

            #region Copy in Output Table

            // Unlike the CSquareGST reader, no row is skipped here, whatever its batch text.
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                DataRow dr = dtInvoice.NewRow();

                // Each row gets a new Guid; the challan, UPC and creation-date fields have no
                // source and take an empty string or DateTime.MinValue.
                dr["UniqueId"] = Guid.NewGuid();
                dr["SerialNo"] = Utils.ToInteger(dt.Rows[i]["SrNo"]);
                dr["BillNumber"] = Utils.ToString(dt.Rows[i]["BillNo"]);
                dr["BillDate"] = Utils.ToDateTime(dt.Rows[i]["BillDate"]);
                dr["ChallanNumber"] = string.Empty;
                dr["ChallanDate"] = DateTime.MinValue;
                dr["AwacsUPC"] = string.Empty;
                dr["SenderProductCode"] = Utils.ToString(dt.Rows[i]["ItemCode"]);
                dr["SenderProductName"] = Utils.ToString(dt.Rows[i]["ItemDescription"]).Trim();
                dr["SenderProductPack"] = Utils.ToString(dt.Rows[i]["Packing"]).Trim();
                dr["SenderProductCreationDate"] = DateTime.MinValue;

                dr["HSN"] = Utils.ToString(dt.Rows[i]["HSNCode"]);
                dr["ProductCode"] = Utils.ToString(dt.Rows[i]["ItemCode"]);
                dr["ProductName"] = Utils.ToString(dt.Rows[i]["ItemDescription"]).Trim();
                dr["ProductPack"] = Utils.ToString(dt.Rows[i]["Packing"]).Trim();
                dr["CompanyName"] = Utils.ToString(dt.Rows[i]["CompanyName"]).Trim();
                dr["MasterProductCode"] = 0;
                dr["MRP"] = Utils.ToDouble(dt.Rows[i]["MRP"]);

                dr["Batch"] = Utils.ToString(dt.Rows[i]["BatchNo"]);
                dr["Expiry"] = Utils.ToDateTime(dt.Rows[i]["ExpDt"]);
                dr["Qty"] = Utils.ToDouble(dt.Rows[i]["Qnty"]);
                dr["Free"] = Utils.ToDouble(dt.Rows[i]["Free"]);
                dr["Rate"] = Utils.ToDouble(dt.Rows[i]["Rate"]);
                // Amount is recomputed as Qty times Rate rather than taken from ItemValue; for
                // example, qty 10 at rate 100 gives 1000.
                dr["Amount"] = Utils.ToDouble(dr["Qty"]) * Utils.ToDouble(dr["Rate"]);

                dr["AddlSchemePerc"] = 0;
                dr["AddlSchemeAmount"] = Math.Round(Utils.ToDouble(dt.Rows[i]["Scheme"]), 2);

                double discPerc = Utils.ToDouble(dt.Rows[i]["CD"]);
                double discAmount = Utils.ToDouble(dt.Rows[i]["Disc"]);
                // When only the percent is given, the amount is derived and rounded to two places,
                // so Amount 1000 with CD 2 and Disc 0 gives 20.00. A non-zero Disc is kept as
                // given even if CD disagrees with it.
                if (discPerc != 0 && discAmount == 0)
                    discAmount = Math.Round(Utils.ToDouble(dr["Amount"]) * discPerc / 100, 2);

                dr["AddlDiscountPerc"] = discPerc;
                dr["AddlDiscountAmount"] = discAmount;
                dr["DiscountPerc"] = 0;
                dr["DiscountAmount"] = 0;
                dr["Reason"] = string.Empty;
                // With that row, scheme 0 and discount 20 give TaxableAmount 1000 - 0 - 20 - 0 =
                // 980.
                dr["TaxableAmount"] = Utils.ToDouble(dr["Amount"]) - Utils.ToDouble(dr["AddlSchemeAmount"])
                        - Utils.ToDouble(dr["AddlDiscountAmount"]) - Utils.ToDouble(dr["DiscountAmount"]);

                // The three tax amounts are read once so that the IGST rule below can compare
                // them.
                double sgstAmt = Utils.ToDouble(dt.Rows[i]["SGSTamt"]);
                double cgstAmt = Utils.ToDouble(dt.Rows[i]["CGSTamt"]);
                double igstAmt = Utils.ToDouble(dt.Rows[i]["IGSTamt"]);
                if (sgstAmt != 0)
                {
                    dr["SGST"] = Utils.ToDouble(dt.Rows[i]["SGSTper"]);
                    dr["SGSTAmount"] = sgstAmt;
                }
                if (cgstAmt != 0)
                {
                    dr["CGST"] = Utils.ToDouble(dt.Rows[i]["CGSTper"]);
                    dr["CGSTAmount"] = cgstAmt;
                }
                // IGST is copied only when both the SGST and CGST amounts are zero, so a row
                // carrying all three keeps just the SGST and CGST pair. Tax columns not taken keep
                // their NewRow values.
                if (igstAmt != 0 && cgstAmt == 0 && sgstAmt == 0)
                {
                    dr["IGST"] = Utils.ToDouble(dt.Rows[i]["IGSTper"]);
                    dr["IGSTAmount"] = Utils.ToDouble(dt.Rows[i]["IGSTamt"]);
                }
                // Cess is set to 0 without reading the cess columns, and BillAmount is NetAmt from
                // the file rather than a total summed here.
                dr["Cess"] = 0;
                dr["CessAmount"] = 0;
                dr["CrNote"] = Utils.ToString(dt.Rows[i]["CNNo"]);
                dr["CrNoteAmount"] = Utils.ToDouble(dt.Rows[i]["CNAmount"]);
                dr["BillAmount"] = Utils.ToDouble(dt.Rows[i]["NetAmt"]);
                dr["PTR"] = 0;
                dr["PTS"] = 0;

                // Party code and name come unchanged from the caller; batch fields take Guid.Empty
                // and DateTime.MinValue.
                dr["PartyCode"] = partyCode;
                dr["PartyName"] = partyName;
                dr["BatchId"] = Guid.Empty;
                dr["BatchDateTime"] = DateTime.MinValue;
                dr["Remarks"] = string.Empty;

                dtInvoice.Rows.Add(dr);
            }

            #endregion

            return dtInvoice;
        }
    }
}
