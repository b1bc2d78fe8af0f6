/*
 * Converts a CSV invoice export with named columns into line rows of the blank GST invoice table,
 * one line per data row. The file is read with its first row as header. Read then requires a fixed
 * list of column names and throws when any of them is absent. Values are copied by name, scheme,
 * discount and taxable amounts are computed, and tax rates and amounts are taken straight from the
 * file. Rows are appended to the instance's dtInvoice table, which is returned.
 */
using System;
using System.Linq;
using System.IO;
using System.Data;
using Prompt.Library;
using Prompt.Library.DataReader;

namespace Prompt.Import
{
    public class GofrugalGST : IImportFormat
    {
        /// <summary>
        /// Starts as Invoice.BlankGSTInvoice; Read adds to it without clearing it, so repeated
        /// calls on one instance accumulate lines.
        /// </summary>
        DataTable dtInvoice;
        public GofrugalGST()
        {
            dtInvoice = Invoice.BlankGSTInvoice;
        }
        public DataTable Read(string inFile, string partyCode, string partyName)
        {
            DataTable dtImport;
            try
            {
                //Read CSV File
                CSVReader csv = new CSVReader(new FileInfo(inFile));
                // No delimiter is passed, so CSVReader's default applies; true makes the first row
                // supply the column names looked up below.
                dtImport = csv.CreateDataTable(true);
            }
            catch (Exception ex)
            {
                // Read failures are rethrown with the format name, and the original is kept as the
                // inner exception.
                throw new Exception("\r\nGofrugalGST: Failed to Read Invoice", ex);
            }
            //Check Column risk
            bool blnformatRisk = false;
            // A file without data rows skips the column check and returns the blank table
            // unchanged.
            if (dtImport.Rows.Count > 0)
            {
                // All 22 names are tested before failing, so a single exception reports any
                // combination of missing columns.
                if (!dtImport.Columns.Contains("Invoice_no"))
                    blnformatRisk = true;
                if (!dtImport.Columns.Contains("Invoice_date"))
                    blnformatRisk = true;
                if (!dtImport.Columns.Contains("MRP"))
                    blnformatRisk = true;
                if (!dtImport.Columns.Contains("batch_no"))
                    blnformatRisk = true;
                if (!dtImport.Columns.Contains("expiry_date"))
                    blnformatRisk = true;
                if (!dtImport.Columns.Contains("Qty"))
                    blnformatRisk = true;
                if (!dtImport.Columns.Contains("Free_qty"))
                    blnformatRisk = true;
                if (!dtImport.Columns.Contains("PTR"))
                    blnformatRisk = true;
                if (!dtImport.Columns.Contains("PTS"))
                    blnformatRisk = true;
                if (!dtImport.Columns.Contains("item_code"))
                    blnformatRisk = true;
                if (!dtImport.Columns.Contains("item_name"))
                    blnformatRisk = true;
                if (!dtImport.Columns.Contains("pack"))
                    blnformatRisk = true;
                if (!dtImport.Columns.Contains("ptr_disc_perc"))
                    blnformatRisk = true;
                if (!dtImport.Columns.Contains("spl_disc_ptr_perc"))
                    blnformatRisk = true;
                if (!dtImport.Columns.Contains("igst_perc"))
                    blnformatRisk = true;
                if (!dtImport.Columns.Contains("igst_amt"))
                    blnformatRisk = true;
                if (!dtImport.Columns.Contains("cgst_perc"))
                    blnformatRisk = true;
                if (!dtImport.Columns.Contains("cgst_amt"))
                    blnformatRisk = true;
                if (!dtImport.Columns.Contains("sgst_perc"))
                    blnformatRisk = true;
                if (!dtImport.Columns.Contains("sgst_amt"))
                    blnformatRisk = true;
                if (!dtImport.Columns.Contains("gross_amount"))
                    blnformatRisk = true;
                if (!dtImport.Columns.Contains("amt"))
                    blnformatRisk = true;
                if (blnformatRisk)
                    throw new Exception("\r\nGofrugalGST: Format not matching with system, Please contact Provider!");
                DataRow drInvoice;
                // Every data row becomes a line; unlike the tagged formats, no row type is
                // filtered out.
                for (int i = 0; i < dtImport.Rows.Count; i++)
                {
                    drInvoice = dtInvoice.NewRow();
                    drInvoice["UniqueId"] = Guid.NewGuid();
                    // sno, hsn_code and mfr_name are read but are not in the checked list;
                    // DataRow's string indexer throws ArgumentException when such a column is
                    // absent.
                    drInvoice["SerialNo"] = Utils.ToInteger(dtImport.Rows[i]["sno"]);
                    drInvoice["BillNumber"] = Utils.ToString(dtImport.Rows[i]["Invoice_no"]);
                    drInvoice["BillDate"] = Utils.ToDateTime(dtImport.Rows[i]["Invoice_date"]);
                    drInvoice["ChallanNumber"] = string.Empty;
                    drInvoice["ChallanDate"] = DateTime.MinValue;
                    drInvoice["AwacsUPC"] = string.Empty;
                    drInvoice["SenderProductCode"] = Utils.ToString(dtImport.Rows[i]["item_code"]);
                    drInvoice["SenderProductName"] = Utils.ToString(dtImport.Rows[i]["item_name"]).Trim();
                    drInvoice["SenderProductPack"] = Utils.ToString(dtImport.Rows[i]["pack"]).Trim();
                    drInvoice["SenderProductCreationDate"] = DateTime.MinValue;
                    drInvoice["HSN"] = Utils.ToString(dtImport.Rows[i]["hsn_code"]);
                    drInvoice["ProductCode"] = Utils.ToString(dtImport.Rows[i]["item_code"]);
                    drInvoice["ProductName"] = Utils.ToString(dtImport.Rows[i]["item_name"]).Trim();
                    drInvoice["ProductPack"] = Utils.ToString(dtImport.Rows[i]["pack"]).Trim();
                    drInvoice["CompanyName"] = Utils.ToString(dtImport.Rows[i]["mfr_name"]).Trim();
                    drInvoice["MasterProductCode"] = 0;
                    drInvoice["MRP"] = Utils.ToDouble(dtImport.Rows[i]["MRP"]);
                    drInvoice["Batch"] = Utils.ToString(dtImport.Rows[i]["batch_no"]);
                    drInvoice["Expiry"] = Utils.ToDateTime(dtImport.Rows[i]["expiry_date"]);
                    drInvoice["Qty"] = Utils.ToDouble(dtImport.Rows[i]["Qty"]);
                    drInvoice["Free"] = Utils.ToDouble(dtImport.Rows[i]["Free_qty"]);
                    // DataTable column lookup falls back to a case-insensitive match, so "ptr"
                    // resolves to the checked PTR column.
                    drInvoice["Rate"] = Utils.ToDouble(dtImport.Rows[i]["ptr"]);
                    // Amount is the file's gross_amount rather than quantity times rate.
                    drInvoice["Amount"] = Utils.ToDouble(dtImport.Rows[i]["gross_amount"]);

                    //Addl Scheme Details
                    if (dtImport.Columns.Contains("spl_disc_ptr_perc"))
                        if (Utils.ToDouble(dtImport.Rows[i]["spl_disc_ptr_perc"]) != 0)
                        {
                            // Scheme fields are set only when the percentage is non-zero;
                            // otherwise they keep the new row's defaults. Example: Qty 10 at ptr
                            // 50 with 4% gives 20.00.
                            drInvoice["AddlSchemePerc"] = Utils.ToDouble(dtImport.Rows[i]["spl_disc_ptr_perc"]);
                            drInvoice["AddlSchemeAmount"] = Math.Round((Utils.ToDouble(dtImport.Rows[i]["Qty"])
                                * Utils.ToDouble(dtImport.Rows[i]["ptr"])
                                * Utils.ToDouble(dtImport.Rows[i]["spl_disc_ptr_perc"]) / 100.00), 2);
                        }

                    //Addl Discount Details
                    drInvoice["AddlDiscountPerc"] = Utils.ToDouble(dtImport.Rows[i]["ptr_disc_perc"]);
                    // The additional discount is a percentage of gross_amount, rounded to two
                    // places: 500 at 10% gives 50.00.
                    drInvoice["AddlDiscountAmount"] = Math.Round((Utils.ToDouble(dtImport.Rows[i]["gross_amount"])
                        * Utils.ToDouble(dtImport.Rows[i]["ptr_disc_perc"])) / 100.00, 2);
                    drInvoice["DiscountPerc"] = 0;
                    drInvoice["DiscountAmount"] = 0;
                    drInvoice["Reason"] = string.Empty;

                    //Tax Details
                    drInvoice["TaxableAmount"] = Utils.ToDouble(drInvoice["Amount"]) - Utils.ToDouble(drInvoice["AddlSchemeAmount"])
                        - Utils.ToDouble(drInvoice["AddlDiscountAmount"]) - Utils.ToDouble(drInvoice["DiscountAmount"]);

                    // The taxable amount above is not rounded; for 500 − 20 − 50 − 0 it is 430.
                    // Tax rates and amounts are copied as given and are not recomputed from the
                    // taxable amount.
                    drInvoice["SGST"] = Utils.ToDouble(dtImport.Rows[i]["sgst_perc"]);
                    drInvoice["SGSTAmount"] = Utils.ToDouble(dtImport.Rows[i]["sgst_amt"]);

                    drInvoice["CGST"] = Utils.ToDouble(dtImport.Rows[i]["cgst_perc"]);
                    drInvoice["CGSTAmount"] = Utils.ToDouble(dtImport.Rows[i]["cgst_amt"]);

                    drInvoice["IGST"] = Utils.ToDouble(dtImport.Rows[i]["igst_perc"]);
                    drInvoice["IGSTAmount"] = Utils.ToDouble(dtImport.Rows[i]["igst_amt"]);

                    drInvoice["Cess"] = 0;
                    drInvoice["CessAmount"] = 0;
                    drInvoice["CrNote"] = string.Empty;
                    drInvoice["CrNoteAmount"] = (double)0;
                    // BillAmount is read from amt on each row instead of from a separate total
                    // row.
                    drInvoice["BillAmount"] = Utils.ToDouble(dtImport.Rows[i]["amt"]);

                    // PTR and PTS are stored as 0 here; the ptr value is kept only in Rate.
                    drInvoice["PTR"] = 0;
                    drInvoice["PTS"] = 0;
                    drInvoice["PartyCode"] = partyCode;
                    drInvoice["PartyName"] = partyName;
                    drInvoice["BatchId"] = Guid.Empty;
                    drInvoice["BatchDateTime"] = DateTime.MinValue;
                    drInvoice["Remarks"] = string.Empty;
                    this.dtInvoice.Rows.Add(drInvoice);
                }
            }
            return dtInvoice;
        }
    }
}
