/*
 * Imports a comma-separated invoice with exactly 23 fields per line and no heading line, in which
 * the first field marks "H" header lines and "T" item lines. Read scans the lines three times:
 * once for the bill number and date, once for the bill total, and once to turn each "T" line into
 * a row of the constructor's blank GST table. Discount and tax amounts are computed here from the
 * file's percentages, with one combined GST rate split evenly into SGST and CGST. Rows are
 * appended to the dtInvoice field, so repeated Read calls on one instance accumulate.
 */
using System;
using System.IO;
using System.Data;
using Prompt;
using Prompt.Library.DataReader;
using Prompt.Library;

namespace Prompt.Import
{
    public class VisualGST : IImportFormat
    {
        /// <summary>
        /// Result table returned by Read, the same object on every call.
        /// </summary>
        private DataTable dtInvoice;

        public VisualGST()
        {
            dtInvoice = Invoice.BlankGSTInvoice;
        }

        /// <summary>
        /// Throws, with the reader's error inside, when loading fails. Throws a format error when
        /// the file has lines and a column count other than 23; index 22, which holds HSN, is the
        /// last position read.
        /// </summary>
        public DataTable Read(string inFile, string partyCode, string partyName)
        {
            DataTable dtInvoiceRaw;
            try
            {
                CSVReader reader = new CSVReader(new FileInfo(inFile), ',');
                dtInvoiceRaw = reader.CreateDataTable(false);
            }
            catch (Exception ex)
            {
                throw new Exception("\r\nVisualGST: Failed to Read Invoice", ex);
            }

            bool isInvalidFormat = false;
            if (dtInvoiceRaw.Rows.Count > 0)
            {
                if (dtInvoiceRaw.Columns.Count != 23)
                {
                    isInvalidFormat = true;
                }

                if (isInvalidFormat)
                {
                    throw new Exception("\r\nVisualGST: Format not matching with system, Please contact Provider!");
                }

                string billNumber = string.Empty;
                string tmpBillDate = string.Empty;
                string tmpExpDate = string.Empty;
                DateTime billDate = DateTime.MinValue;
                DateTime expDate = DateTime.MinValue;
                double billAmount = 0;

                #region H Row
                // The last "H" line wins for both the bill number (column 1) and the date (column
                // 3). A seven-digit date gets a leading zero, so 1052024 becomes 01052024 and then
                // 01/05/2024; other lengths leave DateTime.MinValue.
                for (int rowIndex = 0; rowIndex < dtInvoiceRaw.Rows.Count; rowIndex++)
                {
                    if (Utils.ToString(dtInvoiceRaw.Rows[rowIndex][0]) == "H")
                    {
                        billNumber = Utils.ToString(dtInvoiceRaw.Rows[rowIndex][1]);

                        #region BillDate
                        tmpBillDate = Utils.ToString(dtInvoiceRaw.Rows[rowIndex][3]).Trim();
                        if (tmpBillDate.Length == 7)
                        {
                            tmpBillDate = "0" + tmpBillDate;
                        }

                        if (tmpBillDate.Length == 8)
                        {
                            billDate = Utils.ToDateTime(tmpBillDate.Trim().Substring(0, 2) + "/" +
                                        tmpBillDate.Trim().Substring(2, 2) + "/" +
                                        tmpBillDate.Trim().Substring(4, 4));
                        }
                        #endregion
                    }
                }

                #endregion

                #region F Row
                // The bill total is taken from column 13 of an "H" line, again keeping the last
                // one, and stays 0 if there is none.
                for (int rowIndex = 0; rowIndex < dtInvoiceRaw.Rows.Count; rowIndex++)
                {
                    if (Utils.ToString(dtInvoiceRaw.Rows[rowIndex][0]) == "H")
                    {
                        billAmount = Utils.ToDouble(dtInvoiceRaw.Rows[rowIndex][13]);
                    }
                }

                #endregion

                #region T Rows
                for (int rowIndex = 0; rowIndex < dtInvoiceRaw.Rows.Count; rowIndex++)
                {
                    // Items are kept only once a bill number and a parsed bill date exist;
                    // otherwise the method returns with no rows added and no error.
                    if (Utils.ToString(dtInvoiceRaw.Rows[rowIndex][0]) == "T" && billDate != DateTime.MinValue && !string.IsNullOrEmpty(billNumber))
                    {
                        DataRow dr = dtInvoice.NewRow();

                        dr["UniqueId"] = Guid.NewGuid();
                        // SerialNo is the file position plus one, so header lines leave gaps in
                        // the numbering.
                        dr["SerialNo"] = rowIndex + 1;
                        dr["BillNumber"] = billNumber;
                        dr["BillDate"] = billDate;
                        dr["ChallanNumber"] = string.Empty;
                        dr["ChallanDate"] = DateTime.MinValue;
                        dr["AwacsUPC"] = string.Empty;
                        dr["SenderProductCode"] = Utils.ToString(dtInvoiceRaw.Rows[rowIndex][3]);
                        dr["SenderProductName"] = Utils.ToString(dtInvoiceRaw.Rows[rowIndex][2]).Trim();
                        dr["SenderProductPack"] = string.Empty;
                        dr["SenderProductCreationDate"] = DateTime.MinValue;
                        // HSN loses its spaces and dots, so "3004.90" becomes "300490".
                        dr["HSN"] = Utils.ToString(dtInvoiceRaw.Rows[rowIndex][22]).Trim().Replace(" ", string.Empty).Replace(".", string.Empty);
                        dr["ProductCode"] = Utils.ToString(dtInvoiceRaw.Rows[rowIndex][3]);
                        dr["ProductName"] = Utils.ToString(dtInvoiceRaw.Rows[rowIndex][2]).Trim();
                        dr["ProductPack"] = string.Empty;
                        dr["CompanyName"] = Utils.ToString(dtInvoiceRaw.Rows[rowIndex][5]).Trim();
                        dr["MasterProductCode"] = 0;
                        dr["MRP"] = Utils.ToDouble(dtInvoiceRaw.Rows[rowIndex][8]);
                        dr["Batch"] = Utils.ToString(dtInvoiceRaw.Rows[rowIndex][6]);
                        dr["Qty"] = Utils.ToDouble(dtInvoiceRaw.Rows[rowIndex][9]);
                        dr["Free"] = Utils.ToDouble(dtInvoiceRaw.Rows[rowIndex][10]);
                        dr["Rate"] = Utils.ToDouble(dtInvoiceRaw.Rows[rowIndex][11]);
                        dr["Amount"] = Utils.ToDouble(dr["Qty"]) * Utils.ToDouble(dr["Rate"]);

                        #region ExpDate
                        expDate = DateTime.MinValue;
                        // Leading apostrophes are stripped. A five-character value then has its
                        // characters 0-1 and 3-4 built into a date text: "03/26" gives
                        // "01/03/2026". If that parses as 1 March 2026, it moves to 1 April and
                        // back one day to 31 March 2026. Other lengths leave DateTime.MinValue.
                        tmpExpDate = Utils.ToString(dtInvoiceRaw.Rows[rowIndex][7]).TrimStart(new char[] { '\'' });
                        if (tmpExpDate.Length == 5)
                        {
                            DateTime tmpDate = Utils.ToDateTime("01/" +
                                        tmpExpDate.Trim().Substring(0, 2) + "/20" +
                                        tmpExpDate.Trim().Substring(3, 2));
                            tmpDate = tmpDate.AddMonths(1);
                            expDate = tmpDate.AddDays(-1);
                        }
                        dr["Expiry"] = expDate;
                        #endregion

                        dr["AddlSchemePerc"] = 0;
                        dr["AddlSchemeAmount"] = 0;
                        dr["AddlDiscountPerc"] = Utils.ToDouble(dtInvoiceRaw.Rows[rowIndex][12]);
                        // The discount is the column-12 percentage of Amount, rounded to two
                        // places, and the taxable amount is what remains. For example, Qty 10 at
                        // Rate 50 gives Amount 500; a 10% discount gives 50.00 and TaxableAmount
                        // 450.00.
                        dr["AddlDiscountAmount"] = Math.Round((Utils.ToDouble(dr["Amount"]) * Utils.ToDouble(dr["AddlDiscountPerc"])) / 100, 2);
                        dr["DiscountPerc"] = 0;
                        dr["DiscountAmount"] = 0;
                        dr["Reason"] = string.Empty;
                        dr["TaxableAmount"] = Math.Round((Utils.ToDouble(dr["Amount"]) - Utils.ToDouble(dr["AddlDiscountAmount"])), 2);
                        // Column 13 holds one combined rate, halved into SGST and CGST. With 12,
                        // each half is 6, so each amount is 450 times 6 / 100 = 27.00. Both
                        // amounts use the SGST rate, which equals the CGST rate here, so they come
                        // out the same.
                        dr["SGST"] = Utils.ToDouble(dtInvoiceRaw.Rows[rowIndex][13]) / 2;
                        dr["SGSTAmount"] = Math.Round((Utils.ToDouble(dr["TaxableAmount"]) * Utils.ToDouble(dr["SGST"])) / 100, 2);
                        dr["CGST"] = Utils.ToDouble(dtInvoiceRaw.Rows[rowIndex][13]) / 2;
                        dr["CGSTAmount"] = Math.Round((Utils.ToDouble(dr["TaxableAmount"]) * Utils.ToDouble(dr["SGST"])) / 100, 2);
                        dr["IGST"] = 0;
                        dr["IGSTAmount"] = 0;
                        dr["Cess"] = 0;
                        dr["CessAmount"] = 0;
                        dr["CrNote"] = string.Empty;
                        dr["CrNoteAmount"] = 0;
                        // Every item carries the bill total found in the second pass.
                        dr["BillAmount"] = billAmount;
                        dr["PTR"] = 0;
                        dr["PTS"] = 0;
                        dr["PartyCode"] = partyCode;
                        dr["PartyName"] = partyName;
                        dr["BatchId"] = Guid.Empty;
                        dr["BatchDateTime"] = DateTime.MinValue;
                        dr["Remarks"] = string.Empty;
                        dtInvoice.Rows.Add(dr);
                    }
                }

                #endregion
            }

            return dtInvoice;
        }
    }
}
