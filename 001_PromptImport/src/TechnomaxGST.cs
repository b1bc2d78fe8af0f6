/*
 * Imports a comma-separated invoice with no heading line, in which the first field of each line
 * tags its kind: "H" lines carry the bill number and date, an "F" line carries the bill total and
 * "T" lines carry the items. Read makes three passes over the loaded lines. It collects the header
 * values first so that every item row can be stamped with them, then builds one row of the
 * constructor's blank GST table per "T" line. Read_back reads a different layout of at least 115
 * columns by fixed positions, checking label text in the first line before mapping rows. Both
 * methods append to the same dtInvoice field and return it.
 */
using System;
using System.IO;
using System.Data;
using Prompt;
using Prompt.Library.DataReader;
using Prompt.Library;

namespace Prompt.Import
{
    public class TechnomaxGST : IImportFormat
    {
        /// <summary>
        /// Result table shared by Read and Read_back; rows from every call on this instance collect
        /// here.
        /// </summary>
        private DataTable dtInvoice;

        public TechnomaxGST()
        {
            dtInvoice = Invoice.BlankGSTInvoice;
        }

        /// <summary>
        /// Finds a column by matching columnName against the cell text of the first line rather
        /// than against column names, which suits files read without a heading row. Matching is
        /// trimmed and case-insensitive, and the first match wins. Returns -1 when the table has no
        /// lines or nothing matches.
        /// </summary>
        private int ColumnIndex(DataTable dt, string columnName)
        {
            if (dt.Rows.Count > 0)
            {
                DataRow dr = dt.Rows[0];
                for (int i = 0; i < dt.Columns.Count; i++)
                {
                    if (Utils.ToString(dr[i]).Trim().Equals(columnName.Trim(), StringComparison.InvariantCultureIgnoreCase))
                    {
                        return i;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Returns the first line's text at columnIndex, or an empty string when there are no
        /// lines. Callers must pass an index below the column count; Read_back ensures this by
        /// requiring 115 columns before asking for index 114 at most.
        /// </summary>
        private string ColumnValue(DataTable dt, int columnIndex)
        {
            if (dt.Rows.Count > 0)
            {
                return Utils.ToString(dt.Rows[0][columnIndex]);
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns the invoice table built from the "T" lines of inFile. Throws, with the reader's
        /// error inside, when reading fails. Throws a format error when the file has lines but
        /// fewer than 31 columns, since index 30 is the highest position read.
        /// </summary>
        public DataTable Read(string inFile, string partyCode, string partyName)
        {
            DataTable dtInvoiceRaw;
            try
            {
                CSVReader reader = new CSVReader(new FileInfo(inFile), ',');
                // Every field below is read by position, never by heading.
                dtInvoiceRaw = reader.CreateDataTable(false);
            }
            catch (Exception ex)
            {
                throw new Exception("\r\nTechnomaxGST: Failed to Read Invoice", ex);
            }

            bool isInvalidFormat = false;
            if (dtInvoiceRaw.Rows.Count > 0)
            {
                if (dtInvoiceRaw.Columns.Count < 31)
                {
                    isInvalidFormat = true;
                }

                if (isInvalidFormat)
                {
                    throw new Exception("\r\nTechnomaxGST: Format not matching with system, Please contact Provider!");
                }

                // Header values live outside the loops so that the later item pass can copy them
                // into every row.
                string billNumber = string.Empty;
                string tmpBillDate = string.Empty;
                string tmpExpDate = string.Empty;
                DateTime billDate = DateTime.MinValue;
                DateTime expDate = DateTime.MinValue;
                double billAmount = 0;

                #region H Row
                // If several "H" lines exist, each overwrites the one before, so the last one's
                // number and date apply to every item.
                for (int rowIndex = 0; rowIndex < dtInvoiceRaw.Rows.Count; rowIndex++)
                {
                    if (Utils.ToString(dtInvoiceRaw.Rows[rowIndex][0]) == "H")
                    {
                        billNumber = Utils.ToString(dtInvoiceRaw.Rows[rowIndex][2]);

                        #region BillDate
                        tmpBillDate = Utils.ToString(dtInvoiceRaw.Rows[rowIndex][3]).Trim();
                        // A seven-digit date gets a leading zero: 1052024 becomes 01052024, which
                        // is then split into 01/05/2024 for Utils.ToDateTime. Any other length
                        // leaves billDate at DateTime.MinValue, which blocks every item below.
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
                // The bill total comes from column 21 of an "F" line. The last such line wins, and
                // with none the total stays 0.
                for (int rowIndex = 0; rowIndex < dtInvoiceRaw.Rows.Count; rowIndex++)
                {
                    if (Utils.ToString(dtInvoiceRaw.Rows[rowIndex][0]) == "F")
                    {
                        billAmount = Utils.ToDouble(dtInvoiceRaw.Rows[rowIndex][21]);
                    }
                }

                #endregion

                #region T Rows
                for (int rowIndex = 0; rowIndex < dtInvoiceRaw.Rows.Count; rowIndex++)
                {
                    // Items are kept only when a bill number and a parsed bill date were found.
                    // Otherwise no rows are added and the method returns without raising an error.
                    if (Utils.ToString(dtInvoiceRaw.Rows[rowIndex][0]) == "T" && billDate != DateTime.MinValue && !string.IsNullOrEmpty(billNumber))
                    {
                        DataRow dr = dtInvoice.NewRow();

                        dr["UniqueId"] = Guid.NewGuid();
                        // SerialNo is the line's position in the file plus one, so numbers skip
                        // the positions of "H" and "F" lines; items on the second to fourth lines
                        // get 2, 3 and 4.
                        dr["SerialNo"] = rowIndex + 1;
                        dr["BillNumber"] = billNumber;
                        dr["BillDate"] = billDate;
                        dr["ChallanNumber"] = string.Empty;
                        dr["ChallanDate"] = DateTime.MinValue;
                        dr["AwacsUPC"] = Utils.ToString(dtInvoiceRaw.Rows[rowIndex][4]);
                        dr["SenderProductCode"] = Utils.ToString(dtInvoiceRaw.Rows[rowIndex][3]);
                        dr["SenderProductName"] = Utils.ToString(dtInvoiceRaw.Rows[rowIndex][5]).Trim();
                        dr["SenderProductPack"] = Utils.ToString(dtInvoiceRaw.Rows[rowIndex][6]).Trim();
                        dr["SenderProductCreationDate"] = DateTime.MinValue;
                        // HSN has its spaces and dots removed, so "3004.90" becomes "300490".
                        dr["HSN"] = Utils.ToString(dtInvoiceRaw.Rows[rowIndex][30]).Trim().Replace(" ", string.Empty).Replace(".", string.Empty);
                        dr["ProductCode"] = Utils.ToString(dtInvoiceRaw.Rows[rowIndex][3]);
                        dr["ProductName"] = Utils.ToString(dtInvoiceRaw.Rows[rowIndex][5]).Trim();
                        dr["ProductPack"] = Utils.ToString(dtInvoiceRaw.Rows[rowIndex][6]).Trim();
                        dr["CompanyName"] = Utils.ToString(dtInvoiceRaw.Rows[rowIndex][2]).Trim();
                        dr["MasterProductCode"] = 0;
                        dr["MRP"] = Utils.ToDouble(dtInvoiceRaw.Rows[rowIndex][12]);
                        dr["Batch"] = Utils.ToString(dtInvoiceRaw.Rows[rowIndex][8]);
                        dr["Qty"] = Utils.ToDouble(dtInvoiceRaw.Rows[rowIndex][15]);
                        dr["Free"] = Utils.ToDouble(dtInvoiceRaw.Rows[rowIndex][16]);
                        dr["Rate"] = Utils.ToDouble(dtInvoiceRaw.Rows[rowIndex][10]);
                        // Amount is quantity times the column-10 price, which is also stored as
                        // PTR below.
                        dr["Amount"] = Utils.ToDouble(dr["Qty"]) * Utils.ToDouble(dr["Rate"]);
                        
                        #region ExpDate
                        // Reset for each item so that an unparseable expiry does not inherit the
                        // previous line's date. The same seven-to-eight digit padding as the bill
                        // date applies.
                        expDate = DateTime.MinValue;
                        tmpExpDate = Utils.ToString(dtInvoiceRaw.Rows[rowIndex][9]).Trim();
                        if (tmpExpDate.Length == 7)
                        {
                            tmpExpDate = "0" + tmpExpDate;
                        }
                        
                        if (tmpExpDate.Length == 8)
                        {
                            expDate = Utils.ToDateTime(tmpExpDate.Trim().Substring(0, 2) + "/" +
                                        tmpExpDate.Trim().Substring(2, 2) + "/" +
                                        tmpExpDate.Trim().Substring(4, 4));
                        }
                        dr["Expiry"] = expDate;
                        #endregion

                        dr["AddlSchemePerc"] = Utils.ToDouble(dtInvoiceRaw.Rows[rowIndex][19]);
                        dr["AddlSchemeAmount"] = Utils.ToDouble(dtInvoiceRaw.Rows[rowIndex][20]);
                        dr["AddlDiscountPerc"] = Utils.ToDouble(dtInvoiceRaw.Rows[rowIndex][17]);

                        // The additional discount is the gap between the column-10 and column-11
                        // prices over the whole quantity. For example, Qty 10 with 50 in column 10
                        // and 45 in column 11 gives Amount 500, TaxableAmount 450 and a discount
                        // of 50.00.
                        dr["AddlDiscountAmount"] = Math.Round(Utils.ToDouble(dr["Amount"]) -
                            (Utils.ToDouble(dr["Qty"]) * Utils.ToDouble(dtInvoiceRaw.Rows[rowIndex][11])), 2);
                        dr["DiscountPerc"] = 0;
                        dr["DiscountAmount"] = 0;
                        dr["Reason"] = string.Empty;
                        // Taxable amount is quantity times the column-11 price, which is also
                        // stored as PTS; this value is not rounded.
                        dr["TaxableAmount"] = Utils.ToDouble(dr["Qty"]) *
                            Utils.ToDouble(dtInvoiceRaw.Rows[rowIndex][11]);
                        // GST rates and amounts are copied from the file, not recomputed.
                        dr["SGST"] = Utils.ToDouble(dtInvoiceRaw.Rows[rowIndex][26]);
                        dr["SGSTAmount"] = Utils.ToDouble(dtInvoiceRaw.Rows[rowIndex][27]);
                        dr["CGST"] = Utils.ToDouble(dtInvoiceRaw.Rows[rowIndex][22]);
                        dr["CGSTAmount"] = Utils.ToDouble(dtInvoiceRaw.Rows[rowIndex][23]);
                        dr["IGST"] = 0.00;
                        dr["IGSTAmount"] = 0.00;
                        // IGST is filled from columns 24 and 25 only when both the SGST and CGST
                        // amounts are exactly zero; otherwise IGST stays 0 even if the file holds
                        // a value there.
                        if ((Utils.ToDouble(dtInvoiceRaw.Rows[rowIndex][27]) == 0.00) &&
                            (Utils.ToDouble(dtInvoiceRaw.Rows[rowIndex][23]) == 0.00))
                        {
                            dr["IGST"] = Utils.ToDouble(dtInvoiceRaw.Rows[rowIndex][24]);
                            dr["IGSTAmount"] = Utils.ToDouble(dtInvoiceRaw.Rows[rowIndex][25]);
                        }
                        dr["Cess"] = 0;
                        dr["CessAmount"] = 0;
                        dr["CrNote"] = string.Empty;
                        dr["CrNoteAmount"] = 0;
                        // Every item carries the bill total from the "F" line.
                        dr["BillAmount"] = billAmount;
                        dr["PTR"] = Utils.ToDouble(dtInvoiceRaw.Rows[rowIndex][10]);
                        dr["PTS"] = Utils.ToDouble(dtInvoiceRaw.Rows[rowIndex][11]);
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
        
        /// <summary>
        /// Reads a second layout by fixed column positions, checked against label text in the first
        /// line. Throws when loading fails, when the table has fewer than 115 columns, or when any
        /// label check fails. The column check comes before the line check, so the loaded table
        /// needs 115 columns before any line is looked at.
        /// </summary>
        public DataTable Read_back(string inFile, string partyCode, string partyName)
        {
            DataTable dtInvoiceRaw;
            int colBillNumber = -1;
            int colBillDate = -1;
            int colProductName = -1;
            int colProductPack = -1;
            int colHSN = -1;
            int colBatch = -1;
            int colExpiry = -1;
            int colQty = -1;
            int colMRP = -1;
            int colRate = -1;
            int colPTR = -1;
            int colAddlDiscountAmount = -1;
            int colTaxableAmt = -1;
            int colTaxPerc = -1;
            int colTaxAmt = -1;
            bool isInvalidFormat = false;

            try
            {
                dtInvoiceRaw = CSVFile.CSV.LoadDataTable(inFile, false, true, ',', '"');
            }
            catch (Exception ex)
            {
                throw new Exception("\r\nTechnomaxGST: Failed to Read Invoice", ex);
            }

            isInvalidFormat = false;
            // Index 114 is the highest position read below, so 115 columns keep ColumnValue and
            // the fixed positions in range.
            if (dtInvoiceRaw.Columns.Count < 115)
            {
                isInvalidFormat = true;
                throw new Exception("\r\nTechnomaxGST: Format not matching with system, Please contact Provider!");
            }

            if (dtInvoiceRaw.Rows.Count > 0)
            {
                #region Visual Validate Format
                // The first line must hold these four labels at these positions. All four are
                // checked before a single format error is thrown.
                if (!ColumnValue(dtInvoiceRaw, 23).Equals("Mobile", StringComparison.InvariantCultureIgnoreCase))
                {
                    isInvalidFormat = true;
                }

                if (!ColumnValue(dtInvoiceRaw, 31).Equals("GST No.", StringComparison.InvariantCultureIgnoreCase))
                {
                    isInvalidFormat = true;
                }

                if (!ColumnValue(dtInvoiceRaw, 33).Equals("PAN No.", StringComparison.InvariantCultureIgnoreCase))
                {
                    isInvalidFormat = true;
                }

                if (!ColumnValue(dtInvoiceRaw, 114).Equals("E.& O.E.", StringComparison.InvariantCultureIgnoreCase))
                {
                    isInvalidFormat = true;
                }
                #endregion

                #region Colomn From VisualBilling
                // Positions for this layout are fixed constants rather than found through
                // ColumnIndex.
                colBillNumber = 16;
                if (colBillNumber < 0)
                {
                    isInvalidFormat = true;
                }

                colBillDate = 40;
                if (colBillDate < 0)
                {
                    isInvalidFormat = true;
                }

                colHSN = 66;
                if (colHSN < 0)
                {
                    isInvalidFormat = true;
                }

                colBatch = 75;
                if (colBatch < 0)
                {
                    isInvalidFormat = true;
                }

                colExpiry = 76;
                if (colExpiry < 0)
                {
                    isInvalidFormat = true;
                }

                colQty = 73;
                if (colQty < 0)
                {
                    isInvalidFormat = true;
                }

                colRate = 78;
                if (colRate < 0)
                {
                    isInvalidFormat = true;
                }

                colMRP = 67;
                if (colMRP < 0)
                {
                    isInvalidFormat = true;
                }

                colPTR = 77;
                if (colPTR < 0)
                {
                    isInvalidFormat = true;
                }

                colProductName = 68;
                if (colProductName < 0)
                {
                    isInvalidFormat = true;
                }

                colProductPack = 71;
                if (colProductPack < 0)
                {
                    isInvalidFormat = true;
                }

                colAddlDiscountAmount = 79;
                if (colAddlDiscountAmount < 0)
                {
                    isInvalidFormat = true;
                }

                colTaxPerc = 81;
                if (colTaxPerc < 0)
                {
                    isInvalidFormat = true;
                }

                colTaxAmt = 82;
                if (colTaxAmt < 0)
                {
                    isInvalidFormat = true;
                }

                colTaxableAmt = 80;
                #endregion

                if (isInvalidFormat)
                {
                    throw new Exception("\r\nTechnomaxGST: Format not matching with system, Please contact Provider!");
                }

                DataRow dr;

                for (int i = 0; i < dtInvoiceRaw.Rows.Count; i++)
                {
                    // Lines with a blank product name are skipped. SerialNo keeps the file
                    // position plus one, so skipped lines leave gaps in the numbering.
                    if (!string.IsNullOrEmpty(Utils.ToString(dtInvoiceRaw.Rows[i][colProductName]).Trim()))
                    {
                        dr = dtInvoice.NewRow();
                        dr["UniqueId"] = Guid.NewGuid();
                        dr["SerialNo"] = i + 1;
                        dr["BillNumber"] = Utils.ToString(dtInvoiceRaw.Rows[i][colBillNumber]);
                        dr["BillDate"] = Utils.ToDateTime(dtInvoiceRaw.Rows[i][colBillDate]);
                        dr["ChallanNumber"] = string.Empty;
                        dr["ChallanDate"] = DateTime.MinValue;
                        dr["AwacsUPC"] = string.Empty;
                        dr["SenderProductCode"] = string.Empty;
                        dr["SenderProductName"] = Utils.ToString(dtInvoiceRaw.Rows[i][colProductName]).Trim();
                        dr["SenderProductPack"] = Utils.ToString(dtInvoiceRaw.Rows[i][colProductPack]).Trim();
                        dr["SenderProductCreationDate"] = DateTime.MinValue;
                        if (colHSN >= 0)
                        {
                            dr["HSN"] = Utils.ToString(dtInvoiceRaw.Rows[i][colHSN]);
                        }
                        dr["ProductCode"] = string.Empty;
                        dr["ProductName"] = Utils.ToString(dtInvoiceRaw.Rows[i][colProductName]).Trim();
                        dr["ProductPack"] = Utils.ToString(dtInvoiceRaw.Rows[i][colProductPack]).Trim();
                        dr["CompanyName"] = string.Empty;
                        dr["MasterProductCode"] = 0;
                        dr["MRP"] = Utils.ToDouble(dtInvoiceRaw.Rows[i][colMRP]);
                        dr["Batch"] = Utils.ToString(dtInvoiceRaw.Rows[i][colBatch]);
                        // Expiry text goes straight to Utils.ToDateTime, with none of the padding
                        // or month-end adjustment used in Read.
                        dr["Expiry"] = Utils.ToDateTime(Utils.ToString(dtInvoiceRaw.Rows[i][colExpiry]));
                        dr["Qty"] = Utils.ToDouble(dtInvoiceRaw.Rows[i][colQty]);
                        dr["Free"] = 0;
                        dr["Rate"] = Utils.ToDouble(dtInvoiceRaw.Rows[i][colRate]);
                        // Amount is quantity times rate, while the discount and taxable amount are
                        // taken from their own columns rather than derived from Amount.
                        dr["Amount"] = Utils.ToDouble(dtInvoiceRaw.Rows[i][colQty]) * Utils.ToDouble(dtInvoiceRaw.Rows[i][colRate]);
                        dr["AddlSchemePerc"] = 0;
                        dr["AddlSchemeAmount"] = 0;
                        dr["AddlDiscountPerc"] = 0;
                        dr["AddlDiscountAmount"] = Utils.ToDouble(dtInvoiceRaw.Rows[i][colAddlDiscountAmount]);                        
                        dr["DiscountPerc"] = 0;
                        dr["DiscountAmount"] = 0;
                        dr["Reason"] = string.Empty;
                        dr["TaxableAmount"] = Utils.ToDouble(dtInvoiceRaw.Rows[i][colTaxableAmt]);
                        dr["IGST"] = 0;
                        dr["IGSTAmount"] = 0;
                        // One combined tax rate and amount are split evenly into SGST and CGST: a
                        // rate of 12 and an amount of 54 give 6 and 27 for each, and IGST stays 0.
                        dr["SGST"] = Utils.ToDouble(dtInvoiceRaw.Rows[i][colTaxPerc])/2;
                        dr["SGSTAmount"] = Utils.ToDouble(dtInvoiceRaw.Rows[i][colTaxAmt])/2;
                        dr["CGST"] = Utils.ToDouble(dtInvoiceRaw.Rows[i][colTaxPerc])/2;
                        dr["CGSTAmount"] = Utils.ToDouble(dtInvoiceRaw.Rows[i][colTaxAmt])/2;
                        dr["Cess"] = 0;
                        dr["CessAmount"] = 0;
                        dr["CrNote"] = string.Empty;
                        dr["CrNoteAmount"] = 0;
                        // This layout gives no bill total, so BillAmount is 0, as are PTS and
                        // Free.
                        dr["BillAmount"] = 0;
                        dr["PTR"] = Utils.ToDouble(dtInvoiceRaw.Rows[i][colPTR]);
                        dr["PTS"] = 0;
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
    }
}
