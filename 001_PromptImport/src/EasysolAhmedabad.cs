/*
 * Imports a comma-separated invoice whose first line carries column headings, turning each data
 * line into one row of the blank GST invoice table taken from Invoice.BlankGSTInvoice. Read loads
 * the file with CSVReader and finds every needed heading through ColumnIndex. It rejects the file
 * if any required heading is absent; HSNCode and COMPANY are optional. Each raw line then becomes
 * one invoice row, with discount, taxable and tax amounts recomputed from that line's amount and
 * percentages. Rows go into the dtInvoice field set up in the constructor, so calling Read twice
 * on one instance appends the second file's rows after the first's.
 */
using System;
using System.IO;
using System.Data;
using Prompt;
using Prompt.Library.DataReader;
using Prompt.Library;

namespace Prompt.Import
{
    public class EasysolAhmedabad : IImportFormat
    {
        /// <summary>
        /// Result table filled by Read and handed back to the caller as the same object on every
        /// call, not a fresh table per call.
        /// </summary>
        private DataTable dtInvoice;

        public EasysolAhmedabad()
        {
            dtInvoice = Invoice.BlankGSTInvoice;
        }

        /// <summary>
        /// Returns the invoice table for inFile, stamping every row with the given party code and
        /// name. Throws, with the reader's error as inner exception, when the file cannot be read.
        /// Throws a format error when the file has lines but lacks a required heading. A file with
        /// no data lines skips the heading checks and returns the table without new rows.
        /// </summary>
        public DataTable Read(string inFile, string partyCode, string partyName)
        {
            DataTable dtInvoiceRaw;
            string tmpTypeExpiry;
            DateTime type;

            try
            {
                // ColumnIndex below matches on column names, so this read relies on the first line
                // becoming the headings.
                CSVReader reader = new CSVReader(new FileInfo(inFile), ',');
                dtInvoiceRaw = reader.CreateDataTable(true);
            }
            catch (Exception ex)
            {
                throw new Exception("\r\nEasysolAhmedabad: Failed to Read Invoice", ex);
            }

            // Each index starts at -1, the value ColumnIndex returns for a missing heading. A
            // missing required heading sets isInvalidFormat instead of throwing at once, so every
            // heading is looked up before the single format error is raised.
            bool isInvalidFormat = false;
            int colBillNo = -1;
            int colBillDate = -1;
            int colProductCode = -1;
            int colProductName = -1;
            int colProductPack = -1;
            int colHSN = -1;
            int colBatch = -1;
            int colExpiry = -1;

            int colMRP = -1;
            int colQty = -1;
            int colFreeQty = -1;
            int colRate = -1;
            int colDiscAmount = -1;
            int colAmount = -1;

            int colCGST = -1;
            int colSGST = -1;
            int colIGST = -1;
            int colInvoiceAmount = -1;
            int colCompanyName = -1;

            // Headings are looked up only when the file has data lines; with none, the indices
            // stay -1, but the loop below never runs, so they are never used.
            if (dtInvoiceRaw.Rows.Count > 0)
            {
                colBillNo = ColumnIndex(dtInvoiceRaw, "BILL NO.");
                if (colBillNo < 0)
                {
                    isInvalidFormat = true;
                }

                colBillDate = ColumnIndex(dtInvoiceRaw, "DATE");
                if (colBillDate < 0)
                {
                    isInvalidFormat = true;
                }

                colProductCode = ColumnIndex(dtInvoiceRaw, "CODE");
                if (colProductCode < 0)
                {
                    isInvalidFormat = true;
                }

                colProductName = ColumnIndex(dtInvoiceRaw, "ITEM NAME");
                if (colProductName < 0)
                {
                    isInvalidFormat = true;
                }

                colProductPack = ColumnIndex(dtInvoiceRaw, "PACK");
                if (colProductPack < 0)
                {
                    isInvalidFormat = true;
                }

                // HSNCode is optional: a missing heading leaves -1 and the HSN field is simply not
                // filled.
                colHSN = ColumnIndex(dtInvoiceRaw, "HSNCode");

                colBatch = ColumnIndex(dtInvoiceRaw, "BATCH");
                if (colBatch < 0)
                {
                    isInvalidFormat = true;
                }

                colExpiry = ColumnIndex(dtInvoiceRaw, "EXPIRY");
                if (colExpiry < 0)
                {
                    isInvalidFormat = true;
                }

                colMRP = ColumnIndex(dtInvoiceRaw, "MRP");
                if (colMRP < 0)
                {
                    isInvalidFormat = true;
                }

                colQty = ColumnIndex(dtInvoiceRaw, "QTY");
                if (colQty < 0)
                {
                    isInvalidFormat = true;
                }

                colFreeQty = ColumnIndex(dtInvoiceRaw, "F.QTY");
                if (colFreeQty < 0)
                {
                    isInvalidFormat = true;
                }

                colRate = ColumnIndex(dtInvoiceRaw, "SRATE");
                if (colRate < 0)
                {
                    isInvalidFormat = true;
                }

                colAmount = ColumnIndex(dtInvoiceRaw, "AMOUNT");
                if (colAmount < 0)
                {
                    isInvalidFormat = true;
                }

                colCGST = ColumnIndex(dtInvoiceRaw, "CGST");
                if (colCGST < 0)
                {
                    isInvalidFormat = true;
                }

                colSGST = ColumnIndex(dtInvoiceRaw, "SGST");
                if (colSGST < 0)
                {
                    isInvalidFormat = true;
                }

                colIGST = ColumnIndex(dtInvoiceRaw, "IGST");
                if (colIGST < 0)
                {
                    isInvalidFormat = true;
                }
                // The DIS column is used further down as a percentage, not as an amount, whatever
                // the variable name says.
                colDiscAmount = ColumnIndex(dtInvoiceRaw, "DIS");
                if (colDiscAmount < 0)
                {
                    isInvalidFormat = true;
                }

                colInvoiceAmount = ColumnIndex(dtInvoiceRaw, "INVAMT");
                if (colInvoiceAmount < 0)
                {
                    isInvalidFormat = true;
                }

                // COMPANY is optional in the same way as HSNCode.
                colCompanyName = ColumnIndex(dtInvoiceRaw, "COMPANY");

                if (isInvalidFormat)
                {
                    throw new Exception("\r\nEasysolAhmedabad: Format not matching with system, Please contact Provider!");
                }
            }

            for (int i = 0; i < dtInvoiceRaw.Rows.Count; i++)
            {
                DataRow dr = dtInvoice.NewRow();

                // SerialNo numbers the output rows from 1 in file order, one per data line.
                dr["UniqueId"] = Guid.NewGuid();
                dr["SerialNo"] = i + 1;
                dr["BillNumber"] = Utils.ToString(dtInvoiceRaw.Rows[i][colBillNo]);
                dr["BillDate"] = Utils.ToDateTime(dtInvoiceRaw.Rows[i][colBillDate]);
                // Fields this format does not supply get an empty string, zero or
                // DateTime.MinValue.
                dr["ChallanNumber"] = string.Empty;
                dr["ChallanDate"] = DateTime.MinValue;
                dr["AwacsUPC"] = string.Empty;
                dr["SenderProductCode"] = Utils.ToString(dtInvoiceRaw.Rows[i][colProductCode]);
                dr["SenderProductName"] = Utils.ToString(dtInvoiceRaw.Rows[i][colProductName]).Trim();
                dr["SenderProductPack"] = Utils.ToString(dtInvoiceRaw.Rows[i][colProductPack]).Trim();
                dr["SenderProductCreationDate"] = DateTime.MinValue;

                if (colHSN >= 0)
                {
                    dr["HSN"] = Utils.ToString(dtInvoiceRaw.Rows[i][colHSN]);
                }

                // Product code, name and pack are written with the same values both to the sender
                // fields above and to these main product fields.
                dr["ProductCode"] = Utils.ToString(dtInvoiceRaw.Rows[i][colProductCode]);
                dr["ProductName"] = Utils.ToString(dtInvoiceRaw.Rows[i][colProductName]).Trim();
                dr["ProductPack"] = Utils.ToString(dtInvoiceRaw.Rows[i][colProductPack]).Trim();

                if (colCompanyName >= 0)
                {
                    dr["CompanyName"] = Utils.ToString(dtInvoiceRaw.Rows[i][colCompanyName]).Trim();
                }

                dr["MasterProductCode"] = 0;
                dr["MRP"] = Utils.ToDouble(dtInvoiceRaw.Rows[i][colMRP]);
                dr["Batch"] = Utils.ToString(dtInvoiceRaw.Rows[i][colBatch]);
                // Only a five-character expiry is parsed, with "01/" put in front. Any other
                // length keeps DateTime.MinValue, and the check below also treats a MinValue
                // result from Utils.ToDateTime as no date.
                tmpTypeExpiry = Utils.ToString(dtInvoiceRaw.Rows[i][colExpiry]).Trim();

                type = DateTime.MinValue;
                if (tmpTypeExpiry.Length == 5)
                {
                    type = Utils.ToDateTime("01/" + tmpTypeExpiry);
                }

                // A parsed date moves to the last day of its month: 1 March 2026 plus one month is
                // 1 April 2026, minus one day gives 31 March 2026.
                if (type != DateTime.MinValue)
                {
                    type = type.AddMonths(1).AddDays(-1);
                }

                dr["Expiry"] = type;

                dr["Qty"] = Utils.ToDouble(dtInvoiceRaw.Rows[i][colQty]);
                dr["Free"] = Utils.ToDouble(dtInvoiceRaw.Rows[i][colFreeQty]);
                dr["Rate"] = Utils.ToDouble(dtInvoiceRaw.Rows[i][colRate]);
                dr["Amount"] = Utils.ToDouble(dtInvoiceRaw.Rows[i][colAmount]);

                dr["AddlSchemePerc"] = 0;
                dr["AddlSchemeAmount"] = 0;
                dr["AddlDiscountPerc"] = Utils.ToDouble(dtInvoiceRaw.Rows[i][colDiscAmount]);
                // The discount is the DIS percentage of the amount less the scheme amount, rounded
                // to two places. For example, Amount 1000, scheme 0 and DIS 10 give 100.00.
                dr["AddlDiscountAmount"] = Math.Round(((Utils.ToDouble(dr["Amount"]) - Utils.ToDouble(dr["AddlSchemeAmount"])) * Utils.ToDouble(dr["AddlDiscountPerc"]) / 100), 2);
                dr["DiscountPerc"] = 0;
                dr["DiscountAmount"] = 0;
                dr["Reason"] = string.Empty;
                // Taxable amount is the amount less scheme, additional discount and discount. In
                // the example above this is 1000 - 0 - 100 - 0 = 900, and a CGST of 6 then gives
                // 54.00 on the next line.
                dr["TaxableAmount"] = Utils.ToDouble(dr["Amount"]) - Utils.ToDouble(dr["AddlSchemeAmount"]) - Utils.ToDouble(dr["AddlDiscountAmount"]) - Utils.ToDouble(dr["DiscountAmount"]);
                dr["CGST"] = Utils.ToDouble(dtInvoiceRaw.Rows[i][colCGST]);
                dr["CGSTAmount"] = Math.Round(Utils.ToDouble(dr["TaxableAmount"]) * Utils.ToDouble(dr["CGST"]) / 100, 2);
                dr["SGST"] = Utils.ToDouble(dtInvoiceRaw.Rows[i][colSGST]);
                dr["SGSTAmount"] = Math.Round(Utils.ToDouble(dr["TaxableAmount"]) * Utils.ToDouble(dr["SGST"]) / 100, 2);
                dr["IGST"] = Utils.ToDouble(dtInvoiceRaw.Rows[i][colIGST]);
                dr["IGSTAmount"] = Math.Round(Utils.ToDouble(dr["TaxableAmount"]) * Utils.ToDouble(dr["IGST"]) / 100, 2);
                dr["Cess"] = 0;
                dr["CessAmount"] = 0;
                dr["CrNote"] = string.Empty;
                dr["CrNoteAmount"] = 0;
                // BillAmount is read per line from INVAMT, not summed from the lines.
                dr["BillAmount"] = Utils.ToDouble(dtInvoiceRaw.Rows[i][colInvoiceAmount]);
                dr["PTR"] = 0;
                dr["PTS"] = 0;
                dr["PartyCode"] = partyCode;
                dr["PartyName"] = partyName;
                dr["BatchId"] = Guid.Empty;
                dr["BatchDateTime"] = DateTime.MinValue;
                dr["Remarks"] = string.Empty;
                dtInvoice.Rows.Add(dr);
            }

            return dtInvoice;
        }

        /// <summary>
        /// Returns the index of the first column whose trimmed name equals the trimmed columnName,
        /// ignoring case under the invariant culture. Returns -1 when nothing matches or the table
        /// has no columns; for example, a heading " Batch " matches "BATCH".
        /// </summary>
        private int ColumnIndex(DataTable dt, string columnName)
        {
            if (dt.Columns.Count > 0)
            {
                for (int colIndex = 0; colIndex < dt.Columns.Count; colIndex++)
                {
                    if (Utils.ToString(dt.Columns[colIndex].ColumnName).Trim().Equals(columnName.Trim(), StringComparison.InvariantCultureIgnoreCase))
                    {
                        return colIndex;
                    }
                }
            }
            return -1;
        }
    }
}
