/*
 * Converts a comma-separated invoice file with no header row into line rows of the blank GST
 * invoice table; the first column tags each row as H, F or T. A first pass collects the bill
 * number and packed bill date from H rows and the bill total from F rows. A second pass turns each
 * T row into an invoice line that repeats those values. SGST and CGST rates come from separate
 * columns, and their amounts are computed from the taxable amount. Rows are appended to dtInvoice,
 * which Read returns.
 */
using System;
using System.Linq;
using System.IO;
using System.Data;
using Prompt.Library;
using Prompt.Library.DataReader;

namespace Prompt.Import
{
    public class LupinGST : IImportFormat
    {
        /// <summary>
        /// Starts as Invoice.BlankGSTInvoice; Read appends to it without clearing it, so repeated
        /// calls on one instance accumulate lines.
        /// </summary>
        DataTable dtInvoice;
        public LupinGST()
        {
            dtInvoice = Invoice.BlankGSTInvoice;
        }

        public DataTable Read(string inFile, string partyCode, string partyName)
        {
            DataTable dtImport;
            try
            {
                //Read CSV File
                CSVReader csv = new CSVReader(new FileInfo(inFile), ',');
                // false: there is no header row, so all columns below are read by position.
                dtImport = csv.CreateDataTable(false);
            }
            catch (Exception ex)
            {
                throw new Exception("\r\nLupinGST: Failed to Read Invoice", ex);
            }
            //Check Column risk
            bool blnformatRisk = false;
            if (dtImport.Rows.Count > 0)
            {
                // Files with fewer than 25 columns fail here; the highest position read below is
                // 23, on F rows.
                if (dtImport.Columns.Count < 25)
                    blnformatRisk = true;

                if (blnformatRisk)
                    throw new Exception("\r\nLupinGST: Format not matching with system, Please contact Provider!");
                string strBillNumber = string.Empty;
                string strBillDate = string.Empty;
                string strBatchNo = string.Empty;
                DateTime dtBillDate = DateTime.MinValue;
                DateTime Expiry = DateTime.MinValue;
                double dblBillAmount = 0;
                double dblDiscount = 0;

                // Each H or F row overwrites the collected values, so with several headers the
                // last one applies to every line.
                for (int i = 0; i < dtImport.Rows.Count; i++)
                {
                    if (Utils.ToString(dtImport.Rows[i][0]) == "H")
                    {
                        strBillNumber = Utils.ToString(dtImport.Rows[i][2]);
                        // The bill date is a run of digits: 7 characters get a leading zero and 8
                        // are split 2/2/4, so 1042024 becomes 01042024 and then 01/04/2024; any
                        // other length leaves dtBillDate at MinValue, and then no lines are
                        // emitted.
                        strBillDate = Utils.ToString(dtImport.Rows[i][3]).Trim();
                        if (strBillDate.Length == 7)
                            strBillDate = "0" + strBillDate;
                        if (strBillDate.Length == 8)
                            dtBillDate = Utils.ToDateTime(strBillDate.Trim().Substring(0, 2) + "/" + strBillDate.Trim().Substring(2, 2) + "/" + strBillDate.Trim().Substring(4, 4));

                    }

                    if (Utils.ToString(dtImport.Rows[i][0]) == "F")
                    {
                        dblBillAmount = Utils.ToDouble(dtImport.Rows[i][23]);
                        // dblDiscount is only ever set to 0, so AddlDiscountPerc is 0 on every
                        // line.
                        dblDiscount = 0;

                    }
                }
                for (int i = 0; i < dtImport.Rows.Count; i++)
                {
                    // T rows become lines only once a non-empty bill number and a date other than
                    // DateTime.MinValue have been collected.
                    if (Utils.ToString(dtImport.Rows[i][0]) == "T" & dtBillDate != DateTime.MinValue &
                        !string.IsNullOrEmpty(strBillNumber))
                    {
                        DataRow drInvoice = dtInvoice.NewRow();
                        drInvoice["UniqueId"] = Guid.NewGuid();
                        // SerialNo is the 1-based position in the file, counting H and F rows as
                        // well.
                        drInvoice["SerialNo"] = i + 1;
                        drInvoice["BillNumber"] = strBillNumber;
                        drInvoice["BillDate"] = dtBillDate;
                        drInvoice["ChallanNumber"] = string.Empty;
                        drInvoice["ChallanDate"] = DateTime.MinValue;
                        // Column 4 fills the UPC as well as the sender and own product codes.
                        drInvoice["AwacsUPC"] = Utils.ToString(dtImport.Rows[i][4]);
                        drInvoice["SenderProductCode"] = Utils.ToString(dtImport.Rows[i][4]);
                        drInvoice["SenderProductName"] = Utils.ToString(dtImport.Rows[i][5]).Trim();
                        drInvoice["SenderProductPack"] = Utils.ToString(dtImport.Rows[i][6]).Trim();
                        drInvoice["SenderProductCreationDate"] = DateTime.MinValue;
                        drInvoice["HSN"] = string.Empty;
                        drInvoice["ProductCode"] = Utils.ToString(dtImport.Rows[i][4]);
                        drInvoice["ProductName"] = Utils.ToString(dtImport.Rows[i][5]).Trim();
                        drInvoice["ProductPack"] = Utils.ToString(dtImport.Rows[i][6]).Trim();
                        drInvoice["CompanyName"] = Utils.ToString(dtImport.Rows[i][2]).Trim();
                        drInvoice["MasterProductCode"] = 0;
                        drInvoice["MRP"] = Utils.ToDouble(dtImport.Rows[i][16]);
                        drInvoice["Batch"] = Utils.ToString(dtImport.Rows[i][8]);
                        drInvoice["Qty"] = Utils.ToDouble(dtImport.Rows[i][20]);
                        drInvoice["Free"] = Utils.ToDouble(dtImport.Rows[i][21]);
                        // Rate reads column 14, the same column stored as PTS below; Amount is Qty
                        // × Rate, e.g. 10 × 45.50 = 455.
                        drInvoice["Rate"] = Utils.ToDouble(dtImport.Rows[i][14]);
                        drInvoice["Amount"] = Utils.ToDouble(drInvoice["Qty"]) * Utils.ToDouble(drInvoice["Rate"]);

                        //Expiry
                        Expiry = DateTime.MinValue;
                        // The expiry in column 9 uses the same packed-digit rule as the bill date,
                        // and any other length leaves DateTime.MinValue.
                        strBatchNo = Utils.ToString(dtImport.Rows[i][9]).Trim();
                        if (strBatchNo.Length == 7)
                            strBatchNo = "0" + strBatchNo;
                        if (strBatchNo.Length == 8)
                            Expiry = Utils.ToDateTime(strBatchNo.Trim().Substring(0, 2) + "/" + strBatchNo.Trim().Substring(2, 2) + "/" + strBatchNo.Trim().Substring(4, 4));
                        drInvoice["Expiry"] = Expiry;

                        //Addl Scheme Details
                        drInvoice["AddlSchemePerc"] = 0;
                        drInvoice["AddlSchemeAmount"] = 0;

                        //Addl Discount Details
                        drInvoice["AddlDiscountPerc"] = dblDiscount;
                        drInvoice["AddlDiscountAmount"] = 0;
                        drInvoice["DiscountPerc"] = 0;
                        drInvoice["DiscountAmount"] = 0;
                        drInvoice["Reason"] = string.Empty;

                        //Tax Details
                        drInvoice["TaxableAmount"] = Math.Round(Utils.ToDouble(drInvoice["Amount"]) - Utils.ToDouble(drInvoice["AddlSchemeAmount"]) - Utils.ToDouble(drInvoice["AddlDiscountAmount"]), 2);

                        // With scheme and discount both 0, the taxable amount above equals Amount
                        // rounded to two places. The SGST and CGST rates come from columns 11 and
                        // 12 separately, and on 455 at 6% each amount is 27.30.
                        drInvoice["SGST"] = Utils.ToDouble(dtImport.Rows[i][11]);
                        drInvoice["SGSTAmount"] = Math.Round(Utils.ToDouble(drInvoice["TaxableAmount"]) * Utils.ToDouble(drInvoice["SGST"]) / 100.00, 2);

                        drInvoice["CGST"] = Utils.ToDouble(dtImport.Rows[i][12]);
                        drInvoice["CGSTAmount"] = Math.Round(Utils.ToDouble(drInvoice["TaxableAmount"]) * Utils.ToDouble(drInvoice["CGST"]) / 100.00, 2);

                        drInvoice["IGST"] = 0;
                        drInvoice["IGSTAmount"] = 0;

                        drInvoice["Cess"] = 0;
                        drInvoice["CessAmount"] = 0;
                        drInvoice["CrNote"] = string.Empty;
                        drInvoice["CrNoteAmount"] = 0;
                        // Every line repeats the bill total taken from column 23 of the F row.
                        drInvoice["BillAmount"] = dblBillAmount;

                        drInvoice["PTR"] = Utils.ToDouble(dtImport.Rows[i][13]);
                        drInvoice["PTS"] = Utils.ToDouble(dtImport.Rows[i][14]);
                        drInvoice["PartyCode"] = partyCode;
                        drInvoice["PartyName"] = partyName;
                        drInvoice["BatchId"] = Guid.Empty;
                        drInvoice["BatchDateTime"] = DateTime.MinValue;
                        drInvoice["Remarks"] = string.Empty;


                        this.dtInvoice.Rows.Add(drInvoice);
                    }
                }
            }
            return dtInvoice;
        }
    }
}
