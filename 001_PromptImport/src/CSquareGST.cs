/*
 * Converts a comma-separated invoice export whose first line names the columns into rows of the
 * GST invoice table that comes from Invoice.BlankGSTInvoice. Read loads the file through CSVReader
 * and throws if any required header is missing. It then maps each data row into the output field
 * by field, skipping rows whose batch is NOSTOCK. The output is the dtInvoice field, which only
 * the constructor assigns, so a second Read on the same instance adds its rows after those of the
 * first and returns the same table.
 */
using System;
using System.IO;
using System.Data;
using Prompt.Library;
using Prompt.Library.DataReader;

namespace Prompt.Import
{
    public class CSquareGST : IImportFormat
    {
        /// <summary>
        /// Output table that Read fills and returns; it lives as long as the instance, not one
        /// call.
        /// </summary>
        private DataTable dtInvoice;

        public CSquareGST()
        {
            dtInvoice = Invoice.BlankGSTInvoice;
        }

        /// <summary>
        /// Returns the filled output table, with partyCode and partyName stamped unchanged on every
        /// added row. Read failures are rethrown wrapped with the format name, and a header
        /// mismatch throws rather than returning an empty table.
        /// </summary>
        public DataTable Read(string inFile, string partyCode, string partyName)
        {
            DataTable dt;
            bool error;

            #region Read Invoice

            try
            {
                CSVReader inv = new CSVReader(new FileInfo(inFile), ',');
                // Columns are addressed by name from here on, unlike the formats in this document
                // that pass false and search row 0 for title text.
                dt = inv.CreateDataTable(true);
            }
            catch (Exception ex)
            {
                throw new Exception("\r\nCSquareGST: Failed to Read Invoice", ex);
            }
            #endregion

            #region Check Columns
            error = false;
            // The header check runs only when there is at least one data row; an empty file skips
            // it, and Read returns the output table with nothing added.
            if (dt.Rows.Count > 0)
            {
                // Every listed header must be present; the copy loop also reads SrNo, CompanyName,
                // Scheme, CD, Disc, CNNo and CNAmount, which this list does not include.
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
                    throw new Exception("\r\nCSquareGST: Format not matching with system, Please contact Provider!");
            }
            #endregion

            #region Copy in Output Table

            for(int i = 0;i < dt.Rows.Count; i++)
                {
                    // A row whose batch reads NOSTOCK, in any letter case, produces no output row.
                    if (Utils.ToString(dt.Rows[i]["BatchNo"]).Equals("NOSTOCK", StringComparison.InvariantCultureIgnoreCase))
                        continue;

                    DataRow dr = dtInvoice.NewRow();

                    // Each output row gets a fresh Guid; the challan, UPC and creation-date fields
                    // have no source column and take an empty string or DateTime.MinValue.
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

                    // The sender's item code, description and pack fill both the Sender fields and
                    // the plain product fields, while MasterProductCode stays 0.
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
                    dr["Amount"] = Utils.ToDouble(dt.Rows[i]["ItemValue"]);

                    dr["AddlSchemePerc"] = 0;
                    // Scheme is rounded to two places before it enters TaxableAmount; CD is copied
                    // as the discount percent and Disc as the discount amount, both unchanged.
                    dr["AddlSchemeAmount"] = Math.Round(Utils.ToDouble(dt.Rows[i]["Scheme"]), 2);
                    dr["AddlDiscountPerc"] = Utils.ToDouble(dt.Rows[i]["CD"]);
                    dr["AddlDiscountAmount"] = Utils.ToDouble(dt.Rows[i]["Disc"]);
                    dr["DiscountPerc"] = 0;
                    dr["DiscountAmount"] = 0;
                    dr["Reason"] = string.Empty;
                    // Worked example: ItemValue 1000, Scheme 50.456 rounded to 50.46 and Disc 20
                    // give 1000 - 50.46 - 20 - 0 = 929.54, since DiscountAmount was set to 0 just
                    // above.
                    dr["TaxableAmount"] = Utils.ToDouble(dr["Amount"]) - Utils.ToDouble(dr["AddlSchemeAmount"])
                            - Utils.ToDouble(dr["AddlDiscountAmount"]) - Utils.ToDouble(dr["DiscountAmount"]);

                    // Each tax pair is written only when its amount is non-zero; otherwise its
                    // rate and amount columns keep whatever NewRow gave them. SGST, CGST and IGST
                    // are tested independently, so a row with all three amounts fills all three
                    // pairs.
                    if (Utils.ToDouble(dt.Rows[i]["SGSTamt"]) != 0)
                    {
                        dr["SGST"] = Utils.ToDouble(dt.Rows[i]["SGSTper"]);
                        dr["SGSTAmount"] = Utils.ToDouble(dt.Rows[i]["SGSTamt"]);
                    }
                    if (Utils.ToDouble(dt.Rows[i]["CGSTamt"]) != 0)
                    {
                        dr["CGST"] = Utils.ToDouble(dt.Rows[i]["CGSTper"]);
                        dr["CGSTAmount"] = Utils.ToDouble(dt.Rows[i]["CGSTamt"]);
                    }
                    if (Utils.ToDouble(dt.Rows[i]["IGSTamt"]) != 0)
                    {
                        dr["IGST"] = Utils.ToDouble(dt.Rows[i]["IGSTper"]);
                        dr["IGSTAmount"] = Utils.ToDouble(dt.Rows[i]["IGSTamt"]);
                    }
                    // Cess is set to 0 without reading the cess columns, and BillAmount is the
                    // file's NetAmt as given, not a total recomputed from the taxable amount and
                    // taxes.
                    dr["Cess"] = 0;
                    dr["CessAmount"] = 0;
                    dr["CrNote"] = Utils.ToString(dt.Rows[i]["CNNo"]);
                    dr["CrNoteAmount"] = Utils.ToDouble(dt.Rows[i]["CNAmount"]);
                    dr["BillAmount"] = Utils.ToDouble(dt.Rows[i]["NetAmt"]);
                    dr["PTR"] = 0;
                    dr["PTS"] = 0;

                    dr["PartyCode"] = partyCode;
                    dr["PartyName"] = partyName;
                    // Batch fields take Guid.Empty and DateTime.MinValue, and the row then joins
                    // the shared output table.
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
