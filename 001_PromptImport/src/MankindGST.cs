/*
 * Converts a comma-separated Mankind GST invoice file into rows of the standard GST invoice table.
 * Each file row is tagged with a record type in column 0. Read first scans all rows for the bill
 * number and date in H records and for the bill total and invoice-level discount percentage in F
 * records. It then scans again, turning each T record into one invoice row that carries those
 * header values. Columns are read by fixed position, so the file must have at least 31 columns.
 * Digit-string dates are reshaped into slash-separated parts before conversion.
 */
using System;
using System.Data;
using Prompt.Library.DataReader;
using Prompt.Library;

namespace Prompt.Import
{
    /// <summary>
    /// Mankind GST invoice format
    /// </summary>
    public class MankindGST : IImportFormat
    {
        /// <summary>
        /// Rows from every Read on the instance accumulate in this table.
        /// </summary>
        private DataTable dtInvoice;

        public MankindGST()
        {
            dtInvoice = Invoice.BlankGSTInvoice;
        }

        #region IImportFormat Members

        /// <summary>
        /// Returns the invoice table. Nothing is added for an empty file, or when no H record
        /// yields both a bill number and an 8-digit date.
        /// </summary>
        public DataTable Read(string inFile, string partyCode, string partyName)
        {
            DataTable dtFile;
            bool ColumnNameError = false;

            try
            {
                CSVReader csv = new CSVReader(new System.IO.FileInfo(inFile), ',');
                dtFile = csv.CreateDataTable(false);
            }
            catch (Exception ex)
            {
                throw new Exception("\r\nMankindGST: Failed to Read Invoice", ex);
            }

            ColumnNameError = false;
            if (dtFile.Rows.Count > 0)
            {
                // Column 30 (HSN) is the highest index read, so any file with fewer than 31
                // columns is rejected before rows are processed.
                if (dtFile.Columns.Count < 31) ColumnNameError = true;
                if (ColumnNameError) throw new Exception("\r\nMankindGST: Format not matching with system, Please contact Provider!");

                string billNo = string.Empty;
                string billDateString = string.Empty;
                string expDateString = string.Empty;
                DateTime billDate = DateTime.MinValue;
                DateTime expDate = DateTime.MinValue;
                double billAmount = 0;
                double invAddlPercDisc = 0;

                // In this header pass, the last H and F records seen win, and every T row receives
                // those values wherever it sits in the file.
                for (int ctr = 0; ctr < dtFile.Rows.Count; ctr++)
                {
                    //Get Invoice header info
                    if (Utils.ToString(dtFile.Rows[ctr][0]) == "H")
                    {
                        billNo = Utils.ToString(dtFile.Rows[ctr][2]);
                        billDateString = Utils.ToString(dtFile.Rows[ctr][3]).Trim();
                        // A 7-character date is padded to 8 with a leading zero, so 1092019
                        // becomes 01092019 and then 01/09/2019. Any other length leaves billDate
                        // at MinValue.
                        if (billDateString.Length == 7) billDateString = "0" + billDateString;
                        if (billDateString.Length == 8) billDate = Utils.ToDateTime(billDateString.Trim().Substring(0, 2) + "/" + billDateString.Trim().Substring(2, 2) + "/" + billDateString.Trim().Substring(4, 4));
                    }

                    if (Utils.ToString(dtFile.Rows[ctr][0]) == "F")
                    {
                        billAmount = Utils.ToDouble(dtFile.Rows[ctr][21]);
                        invAddlPercDisc = Utils.ToDouble(dtFile.Rows[ctr][18]);
                    }
                }

                for (int ctr = 0; ctr < dtFile.Rows.Count; ctr++)
                {
                    // T rows are emitted only when the header pass produced both a bill date and a
                    // bill number; otherwise the table comes back with no new rows.
                    if (Utils.ToString(dtFile.Rows[ctr][0]) == "T" && billDate != DateTime.MinValue && !string.IsNullOrEmpty(billNo))
                    {
                        DataRow dr = dtInvoice.NewRow();
                        //use junk Id for this time
                        dr["UniqueId"] = Guid.NewGuid();

                        // SerialNo is the file row index plus one, so H and F rows also use up
                        // numbers.
                        dr["SerialNo"] = ctr + 1;
                        dr["BillNumber"] = billNo;
                        dr["BillDate"] = billDate;
                        dr["ChallanNumber"] = string.Empty;
                        dr["ChallanDate"] = DateTime.MinValue;
                        dr["AwacsUPC"] = string.Empty;
                        dr["SenderProductCode"] = Utils.ToString(dtFile.Rows[ctr][4]);
                        dr["SenderProductName"] = Utils.ToString(dtFile.Rows[ctr][5]).Trim();
                        dr["SenderProductPack"] = Utils.ToString(dtFile.Rows[ctr][6]).Trim();
                        dr["SenderProductCreationDate"] = DateTime.MinValue;
                        //HSN
                        dr["HSN"] = Utils.ToString(dtFile.Rows[ctr][30]).Trim().Replace(" ", string.Empty).Replace(".", string.Empty);
                        dr["ProductCode"] = Utils.ToString(dtFile.Rows[ctr][4]);
                        dr["ProductName"] = Utils.ToString(dtFile.Rows[ctr][5]).Trim();
                        dr["ProductPack"] = Utils.ToString(dtFile.Rows[ctr][6]).Trim();
                        dr["CompanyName"] = Utils.ToString(dtFile.Rows[ctr][2]).Trim();
                        dr["MasterProductCode"] = 0;
                        dr["MRP"] = Utils.ToDouble(dtFile.Rows[ctr][12]);
                        dr["Batch"] = Utils.ToString(dtFile.Rows[ctr][8]);
                        dr["Qty"] = Utils.ToDouble(dtFile.Rows[ctr][15]);
                        dr["Free"] = Utils.ToDouble(dtFile.Rows[ctr][16]);
                        // Column 11 serves as both Rate and PTS, and Amount is Qty times that
                        // rate; for example, 10 × 50 = 500.
                        dr["Rate"] = Utils.ToDouble(dtFile.Rows[ctr][11]);
                        dr["Amount"] = Utils.ToDouble(dr["Qty"]) * Utils.ToDouble(dr["Rate"]);

                        // expDate is reset for each row, so an expiry that is neither 7 nor 8
                        // characters long gives MinValue instead of the previous row's date.
                        expDate = DateTime.MinValue;
                        expDateString = Utils.ToString(dtFile.Rows[ctr][9]).Trim();
                        if (expDateString.Length == 7) expDateString = "0" + expDateString;
                        if (expDateString.Length == 8) expDate = Utils.ToDateTime(expDateString.Trim().Substring(0, 2) + "/" + expDateString.Trim().Substring(2, 2) + "/" + expDateString.Trim().Substring(4, 4));
                        dr["Expiry"] = expDate;
                        dr["AddlSchemePerc"] = Utils.ToDouble(dtFile.Rows[ctr][19]);
                        dr["AddlSchemeAmount"] = Utils.ToDouble(dtFile.Rows[ctr][20]);
                        dr["AddlDiscountPerc"] = invAddlPercDisc;
                        // The invoice-level percentage applies after the scheme amount and is
                        // rounded to 2 places: (1000 − 100) × 2 / 100 = 18.00.
                        dr["AddlDiscountAmount"] = Math.Round((Utils.ToDouble(dr["Amount"]) - Utils.ToDouble(dr["AddlSchemeAmount"])) * invAddlPercDisc / 100, 2);
                        dr["DiscountPerc"] = 0;
                        dr["DiscountAmount"] = 0;
                        dr["Reason"] = string.Empty;
                        //Tax
                        //Invoice Header for Tax
                        dr["TaxableAmount"] = Utils.ToDouble(dtFile.Rows[ctr][21]); //Taxable 
                        //Mankind Sends Taxable Amount
                        dr["SGST"] = Utils.ToDouble(dtFile.Rows[ctr][26]);
                        dr["SGSTAmount"] = Utils.ToDouble(dtFile.Rows[ctr][27]);
                        dr["CGST"] = Utils.ToDouble(dtFile.Rows[ctr][22]);
                        dr["CGSTAmount"] = Utils.ToDouble(dtFile.Rows[ctr][23]);
                        // All three tax rate and amount pairs are copied on every row; no choice
                        // between IGST and SGST/CGST is made here.
                        dr["IGST"] = Utils.ToDouble(dtFile.Rows[ctr][24]);
                        dr["IGSTAmount"] = Utils.ToDouble(dtFile.Rows[ctr][25]);
                        dr["Cess"] = 0;
                        dr["CessAmount"] = 0;
                        dr["CrNote"] = string.Empty;
                        dr["CrNoteAmount"] = 0;
                        // Each item row repeats the same F-record total.
                        dr["BillAmount"] = billAmount;

                        dr["PTR"] = Utils.ToDouble(dtFile.Rows[ctr][10]);
                        dr["PTS"] = Utils.ToDouble(dtFile.Rows[ctr][11]);

                        dr["PartyCode"] = partyCode;
                        dr["PartyName"] = partyName;
                        dr["BatchId"] = Guid.Empty;
                        dr["BatchDateTime"] = DateTime.MinValue;
                        dr["Remarks"] = string.Empty;
                        dtInvoice.Rows.Add(dr);
                    }
                }
            }
            return dtInvoice;
        }
        #endregion
    }
}
