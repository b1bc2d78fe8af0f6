/*
 * Converts a comma-separated invoice file with no header row into line rows of the blank GST
 * invoice table; the first column tags each row as H, F or T. A first pass over all rows takes the
 * bill number and date from H rows and the bill total from F rows. A second pass turns each T row
 * into one invoice line that carries those header values. Lines are appended to the instance's
 * dtInvoice table, which Read returns.
 */
using System;
using System.Linq;
using System.IO;
using System.Data;
using Prompt.Library;
using Prompt.Library.DataReader;

namespace Prompt.Import
{
    public class EasyacGST : IImportFormat
    {
        /// <summary>
        /// Starts as Invoice.BlankGSTInvoice and only grows: Read appends to it and never clears
        /// it, so a second Read on the same instance returns the rows of both files.
        /// </summary>
        DataTable dtInvoice;
        public EasyacGST()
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
                // false: the file has no header row, so every column below is addressed by
                // position.
                dtImport = csv.CreateDataTable(false);
            }
            catch (Exception ex)
            {
                // Any reading failure is rethrown with the format name in front, and the original
                // error is kept as the inner exception.
                throw new Exception("\r\nEasyacGST: Failed to Read Invoice", ex);
            }
            //Check Column risk
            bool blnformatRisk = false;
            // An empty file skips the format check and both passes, and the table comes back with
            // no new rows.
            if (dtImport.Rows.Count > 0)
            {
                // Positions up to 25 are read below, so a file with fewer columns fails here
                // instead of inside the loop.
                if (dtImport.Columns.Count < 26)
                    blnformatRisk = true;

                if (blnformatRisk)
                    throw new Exception("\r\nEasyacGST: Format not matching with system, Please contact Provider!");
                string strBillNumber = string.Empty;
                string strChallanNumber = string.Empty;
                string strBatchNo = string.Empty;
                DateTime strBillDate = DateTime.MinValue;
                DateTime strChallanDate = DateTime.MinValue;
                double dblBillAmount = 0;
                // Each H or F row overwrites these values, so when a file holds several headers
                // the last bill number, date and total apply to every line.
                for (int i = 0; i < dtImport.Rows.Count; i++)
                {
                    if (Utils.ToString(dtImport.Rows[i][0]) == "H")
                    {
                        strBillNumber = Utils.ToString(dtImport.Rows[i][2]).Trim();
                        strBillDate = Utils.ToDateTime(Utils.ToString(dtImport.Rows[i][3]));
                    }

                    if (Utils.ToString(dtImport.Rows[i][0]) == "F")
                    {
                        // On F rows column 21 is the bill total; on T rows the same position is
                        // read as the free quantity.
                        dblBillAmount = Utils.ToDouble(dtImport.Rows[i][21]);

                    }
                }
                for (int i = 0; i < dtImport.Rows.Count; i++)
                {
                    // Lines are emitted only after a header has supplied a non-empty bill number
                    // and a date other than DateTime.MinValue; otherwise the file yields no lines.
                    if (Utils.ToString(dtImport.Rows[i][0]) == "T" & strBillDate != DateTime.MinValue &
                        !string.IsNullOrEmpty(strBillNumber))
                    {
                        DataRow drInvoice = dtInvoice.NewRow();
                        drInvoice["UniqueId"] = Guid.NewGuid();
                        // SerialNo is the 1-based row position in the file, counting H and F rows
                        // too, so the first T row after a single header gets 2.
                        drInvoice["SerialNo"] = i + 1;
                        drInvoice["BillNumber"] = strBillNumber;
                        drInvoice["BillDate"] = strBillDate;
                        drInvoice["ChallanNumber"] = string.Empty;
                        drInvoice["ChallanDate"] = DateTime.MinValue;
                        // Columns 3, 5 and 6 fill both the sender and the own product code, name
                        // and pack, and column 2 gives the company name.
                        drInvoice["AwacsUPC"] = Utils.ToString(dtImport.Rows[i][4]);
                        drInvoice["SenderProductCode"] = Utils.ToString(dtImport.Rows[i][3]).Trim();
                        drInvoice["SenderProductName"] = Utils.ToString(dtImport.Rows[i][5]).Trim();
                        drInvoice["SenderProductPack"] = Utils.ToString(dtImport.Rows[i][6]).Trim();
                        drInvoice["SenderProductCreationDate"] = DateTime.MinValue;
                        drInvoice["HSN"] = string.Empty;
                        drInvoice["ProductCode"] = Utils.ToString(dtImport.Rows[i][3]).Trim();
                        drInvoice["ProductName"] = Utils.ToString(dtImport.Rows[i][5]).Trim();
                        drInvoice["ProductPack"] = Utils.ToString(dtImport.Rows[i][6]).Trim();
                        drInvoice["CompanyName"] = Utils.ToString(dtImport.Rows[i][2]).Trim();
                        drInvoice["MasterProductCode"] = 0;
                        drInvoice["MRP"] = Utils.ToDouble(dtImport.Rows[i][16]);
                        drInvoice["Batch"] = Utils.ToString(dtImport.Rows[i][8]);
                        drInvoice["Qty"] = Utils.ToDouble(dtImport.Rows[i][20]);
                        drInvoice["Free"] = Utils.ToDouble(dtImport.Rows[i][21]);
                        drInvoice["Rate"] = Utils.ToDouble(dtImport.Rows[i][13]);
                        // Amount is quantity times rate before any deduction, for example 10 ×
                        // 45.50 = 455.
                        drInvoice["Amount"] = Utils.ToDouble(drInvoice["Qty"]) * Utils.ToDouble(drInvoice["Rate"]);

                        //Expiry
                        DateTime Expiry = DateTime.MinValue;
                        // Column 9 holds the expiry as a run of digits: a 7-character value gets a
                        // leading zero and an 8-character value is split 2/2/4 with slashes, so
                        // 3122025 becomes 03122025 and then 03/12/2025; any other length leaves
                        // DateTime.MinValue.
                        strBatchNo = Utils.ToString(dtImport.Rows[i][9]).Trim();
                        if (strBatchNo.Length == 7)
                            strBatchNo = "0" + strBatchNo;
                        if (strBatchNo.Length == 8)
                            Expiry = Utils.ToDateTime(strBatchNo.Trim().Substring(0, 2) + "/" + strBatchNo.Trim().Substring(2, 2) + "/" + strBatchNo.Trim().Substring(4, 4));
                        drInvoice["Expiry"] = Expiry;

                        //Addl Scheme Details
                        drInvoice["AddlSchemePerc"] = Utils.ToDouble(Utils.ToString(dtImport.Rows[i][24]).TrimEnd('-'));
                        // Like the percentage above, the amount has trailing minus signs stripped
                        // before parsing; the discount columns 22 and 23 below are read the same
                        // way.
                        drInvoice["AddlSchemeAmount"] = Utils.ToDouble(Utils.ToString(dtImport.Rows[i][25]).TrimEnd('-'));
                        // A zero scheme amount is derived from the percentage instead: an Amount
                        // of 1000 at 5% gives 50.00.
                        if (Utils.ToDouble(drInvoice["AddlSchemeAmount"]) == 0)
                            drInvoice["AddlSchemeAmount"] = Math.Round((Utils.ToDouble(drInvoice["Amount"]) * Utils.ToDouble(drInvoice["AddlSchemePerc"]) / 100.00), 2);

                        //Addl Discount Details
                        drInvoice["AddlDiscountPerc"] = Utils.ToDouble(Utils.ToString(dtImport.Rows[i][22]).TrimEnd('-'));
                        drInvoice["AddlDiscountAmount"] = Utils.ToDouble(Utils.ToString(dtImport.Rows[i][23]).TrimEnd('-'));

                        drInvoice["DiscountPerc"] = 0;
                        drInvoice["DiscountAmount"] = 0;
                        drInvoice["Reason"] = string.Empty;
                        //Tax Details
                        drInvoice["TaxableAmount"] = Math.Round(Utils.ToDouble(drInvoice["Amount"]) - Utils.ToDouble(drInvoice["AddlSchemeAmount"]) - Utils.ToDouble(drInvoice["AddlDiscountAmount"]), 2);

                        // The taxable amount above is Amount less scheme and additional discount,
                        // rounded, e.g. 1000 − 50 − 20 = 930. Column 12 is one combined rate that
                        // is split evenly, so 12 gives SGST 6 and CGST 6, and each amount on 930
                        // is 55.80.
                        drInvoice["SGST"] = Utils.ToDouble(dtImport.Rows[i][12]) / 2;
                        drInvoice["SGSTAmount"] = Math.Round(Utils.ToDouble(drInvoice["TaxableAmount"]) * Utils.ToDouble(drInvoice["SGST"]) / 100.00, 2);

                        drInvoice["CGST"] = Utils.ToDouble(dtImport.Rows[i][12]) / 2;
                        drInvoice["CGSTAmount"] = Math.Round(Utils.ToDouble(drInvoice["TaxableAmount"]) * Utils.ToDouble(drInvoice["CGST"]) / 100.00, 2);
                        drInvoice["IGST"] = 0;
                        drInvoice["IGSTAmount"] = 0;

                        drInvoice["Cess"] = 0;
                        drInvoice["CessAmount"] = 0;
                        drInvoice["CrNote"] = string.Empty;
                        drInvoice["CrNoteAmount"] = 0;
                        // Every line repeats the whole-bill total taken from the F row.
                        drInvoice["BillAmount"] = dblBillAmount;

                        // PTR reads the same column 13 as Rate, and PTS reads column 14.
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
