/*
 * Turns a comma-separated invoice export into rows of the standard GST invoice table. Read loads
 * the file through CSVReader, then ColumnIndex looks up each needed header on the second row of
 * the read table. Each missing required column adds a line to validationMessage, and the whole
 * list is thrown at once if any column is missing. Rows from index 2 onward that carry an invoice
 * number are mapped into the table the constructor obtained from Invoice.BlankGSTInvoice. The tax
 * is split per row into IGST or SGST/CGST, depending on that row's IGST amount.
 */
using System;
using Prompt.Library.DataReader;
using System.Data;
using Prompt.Library;

namespace Prompt.Import
{
    public class AlembicGST : IImportFormat
    {
        /// <summary>
        /// Output table, assigned once in the constructor; Read adds rows to it and returns it.
        /// </summary>
        private DataTable dtInvoice;
        /// <summary>
        /// Holds one line per missing column, for example "Column: 'Inv #' missing!" followed by a
        /// line break; Read puts this list in front of its format exception.
        /// </summary>
        String validationMessage = String.Empty;

        public AlembicGST()
        {
            dtInvoice = Invoice.BlankGSTInvoice;
        }

        /// <summary>
        /// Matches trimmed header text on row 1, not row 0, ignoring case, and returns the first
        /// hit. It needs more than two rows, so a file of two rows or fewer yields -1 for every
        /// name, and Read then reports every required column as missing.
        /// </summary>
        private int ColumnIndex(DataTable dt, string columnName)
        {
            if (dt.Rows.Count > 2)
            {
                DataRow dr = dt.Rows[1];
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
        /// Throws when the file cannot be read or any required column is missing. A file with no
        /// rows returns the table without new rows.
        /// </summary>
        public DataTable Read(string inFile, string partyCode, string partyName)
        {
            DataRow dtRow;
            DataTable dtIn;
            int colBillNumber = -1;
            int colBillDate = -1;
            int colProductCode = -1;
            int colHSN = -1;
            int colProductName = -1;
            int colProductBatch = -1;
            int colExpiryDate = -1;
            int colQty = -1;
            int colFree = -1;
            int colDP = -1;
            int colPTS = -1;
            int colTP = -1;
            int colRP = -1;
            int colAmount = -1;
            int colDV = -1;
            int colDPerc = -1;
            int colIGSTPerc = -1;
            int colCGSTPerc = -1;
            int colSGSTPerc = -1;
            int colIGSTAmt = -1;
            int colSGSTAmt = -1;
            int colCGSTAmt = -1;
            int colInvoiceValue = -1;
            int colTaxValue = -1;
            // valid becomes true when any required column is missing, and a true value makes Read
            // throw.
            bool valid = false;

            // A read failure is rethrown with the format name in the message and the original
            // exception kept as the inner exception.
            try
            {
                CSVReader reader = new CSVReader(new System.IO.FileInfo(inFile), ',');
                dtIn = reader.CreateDataTable(false);
            }
            catch (Exception ex)
            {
                throw new Exception("\r\nAlembicGST: Failed to Read Invoice", ex);
            }

            valid = false;

            if (dtIn.Rows.Count > 0)
            {
                // Each required lookup appends a message and sets the flag instead of throwing, so
                // one exception can list every absent column.
                colBillNumber = ColumnIndex(dtIn, "Inv #");
                if (colBillNumber < 0)
                {
                    valid = true;
                    validationMessage += "Column: 'Inv #' missing!\r\n";
                }
                colBillDate = ColumnIndex(dtIn, "Inv Date");
                if (colBillDate < 0)
                {
                    valid = true;
                    validationMessage += "Column: 'Inv Date' missing!\r\n";
                }
                colProductCode = ColumnIndex(dtIn, "Mat No.");
                if (colProductCode < 0)
                {
                    valid = true;
                    validationMessage += "Column: 'Mat No.' missing!\r\n";
                }
                // HSN Code is optional and adds no message when absent; the row's HSN is then left
                // unset.
                colHSN = ColumnIndex(dtIn, "HSN Code");
                colProductBatch = ColumnIndex(dtIn, "Batch No.");
                if (colProductBatch < 0)
                {
                    valid = true;
                    validationMessage += "Column: 'Batch No.' missing!\r\n";
                }
                colExpiryDate = ColumnIndex(dtIn, "Expiry Date");
                if (colExpiryDate < 0)
                {
                    valid = true;
                    validationMessage += "Column: 'Expiry Date' missing!\r\n";
                }
                colQty = ColumnIndex(dtIn, "Quantity");
                if (colQty < 0)
                {
                    valid = true;
                    validationMessage += "Column: 'Quantity' missing!\r\n";
                }
                colFree = ColumnIndex(dtIn, "Free");
                if (colFree < 0)
                {
                    valid = true;
                    validationMessage += "Column: 'Free' missing!\r\n";
                }
                colDP = ColumnIndex(dtIn, "DP");
                if (colDP < 0)
                {
                    valid = true;
                    validationMessage += "Column: 'DP' missing!\r\n";
                }
                // RP supplies MRP further down, and TP supplies PTR.
                colRP = ColumnIndex(dtIn, "RP");
                if (colRP < 0)
                {
                    valid = true;
                    validationMessage += "Column: 'RP' missing!\r\n";
                }
                // The DP header is looked up a second time for PTS, so Rate and PTS share one
                // column, and a missing DP is listed twice in the message.
                colPTS = ColumnIndex(dtIn, "DP");
                if (colPTS < 0)
                {
                    valid = true;
                    validationMessage += "Column: 'DP' missing!\r\n";
                }
                colTP = ColumnIndex(dtIn, "TP");
                if (colTP < 0)
                {
                    valid = true;
                    validationMessage += "Column: 'TP' missing!\r\n";
                }
                colAmount = ColumnIndex(dtIn, "Amount");
                if (colAmount < 0)
                {
                    valid = true;
                    validationMessage += "Column: 'Amount' missing!\r\n";
                }
                colProductName = ColumnIndex(dtIn, "Mat Desc");
                if (colProductName < 0)
                {
                    valid = true;
                    validationMessage += "Column: 'Mat Desc' missing!\r\n";
                }
                // Discount feeds AddlSchemeAmount and Disc_% feeds AddlSchemePerc.
                colDV = ColumnIndex(dtIn, "Discount");
                if (colDV < 0)
                {
                    valid = true;
                    validationMessage += "Column: 'Discount' missing!\r\n";
                }
                colDPerc = ColumnIndex(dtIn, "Disc_%");
                if (colDPerc < 0)
                {
                    valid = true;
                    validationMessage += "Column: 'Disc_%' missing!\r\n";
                }
                colIGSTPerc = ColumnIndex(dtIn, "IGST%");
                if (colIGSTPerc < 0)
                {
                    valid = true;
                    validationMessage += "Column: 'IGST%' missing!\r\n";
                }
                colCGSTPerc = ColumnIndex(dtIn, "CGST%");
                if (colCGSTPerc < 0)
                {
                    valid = true;
                    validationMessage += "Column: 'CGST%' missing!\r\n";
                }
                colSGSTPerc = ColumnIndex(dtIn, "SGST%");
                if (colSGSTPerc < 0)
                {
                    valid = true;
                    validationMessage += "Column: 'SGST%' missing!\r\n";
                }
                // The IGST amount column is read on each row to choose between the IGST and the
                // SGST/CGST assignments.
                colIGSTAmt = ColumnIndex(dtIn, "IGST");
                if (colIGSTAmt < 0)
                {
                    valid = true;
                    validationMessage += "Column: 'IGST' missing!\r\n";
                }
                colCGSTAmt = ColumnIndex(dtIn, "CGST");
                if (colCGSTAmt < 0)
                {
                    valid = true;
                    validationMessage += "Column: 'CGST' missing!\r\n";
                }
                colSGSTAmt = ColumnIndex(dtIn, "SGST");
                if (colSGSTAmt < 0)
                {
                    valid = true;
                    validationMessage += "Column: 'SGST' missing!\r\n";
                }
                // Value becomes TaxableAmount, and Tax Value becomes the tax amount; Amount is a
                // separate column.
                colInvoiceValue = ColumnIndex(dtIn, "Value");
                if (colInvoiceValue < 0)
                {
                    valid = true;
                    validationMessage += "Column: 'Value' missing!\r\n";
                }
                colTaxValue = ColumnIndex(dtIn, "Tax Value");
                if (colTaxValue < 0)
                {
                    valid = true;
                    validationMessage += "Column: 'Tax Value' missing!\r\n";
                }

                // The exception text is the collected list followed by the format line, so two
                // missing columns give two lines before it.
                if (valid)
                {
                    throw new Exception(validationMessage + "\r\nAlembicGST: Format not matching with system, Please contact Provider!");
                }

                //I m skiping the first two lines
                for (int i = 2; i < dtIn.Rows.Count; i++)
                {
                    // Rows whose Inv # cell is empty after conversion are skipped, so blank lines
                    // add nothing and leave gaps in SerialNo.
                    if (!String.IsNullOrEmpty(Utils.ToString(dtIn.Rows[i][colBillNumber])))
                    {
                        dtRow = dtInvoice.NewRow();
                        dtRow["UniqueId"] = Guid.NewGuid();
                        // SerialNo is the 1-based position in the read table, so the first data
                        // row, index 2, gets 3.
                        dtRow["SerialNo"] = (i + 1);
                        dtRow["BillNumber"] = Utils.ToString(dtIn.Rows[i][colBillNumber]);
                        dtRow["BillDate"] = Utils.ToDateTime(dtIn.Rows[i][colBillDate]);
                        dtRow["ChallanNumber"] = String.Empty;
                        dtRow["ChallanDate"] = DateTime.MinValue;
                        dtRow["AwacsUPC"] = String.Empty;
                        dtRow["SenderProductCode"] = Utils.ToString(dtIn.Rows[i][colProductCode]);
                        // Names are only trimmed here; any line breaks inside the text are kept.
                        dtRow["SenderProductName"] = Utils.ToString(dtIn.Rows[i][colProductName]).Trim();
                        dtRow["SenderProductPack"] = String.Empty;
                        dtRow["SenderProductCreationDate"] = DateTime.MinValue;
                        if (colHSN >= 0)
                        {
                            dtRow["HSN"] = Utils.ToString(dtIn.Rows[i][colHSN]);
                        }
                        dtRow["ProductCode"] = Utils.ToString(dtIn.Rows[i][colProductCode]);
                        dtRow["ProductName"] = Utils.ToString(dtIn.Rows[i][colProductName]).Trim();
                        dtRow["ProductPack"] = String.Empty;
                        dtRow["CompanyName"] = String.Empty;
                        dtRow["MasterProductCode"] = 0;
                        // MRP comes from the RP column.
                        dtRow["MRP"] = Utils.ToDouble(dtIn.Rows[i][colRP]);
                        dtRow["Batch"] = Utils.ToString(dtIn.Rows[i][colProductBatch]);
                        dtRow["Expiry"] = Utils.ToDateTime(Utils.ToString(dtIn.Rows[i][colExpiryDate]));
                        dtRow["Qty"] = Utils.ToDouble(dtIn.Rows[i][colQty]);
                        dtRow["Free"] = Utils.ToDouble(dtIn.Rows[i][colFree]);
                        dtRow["Amount"] = Utils.ToDouble(dtIn.Rows[i][colAmount]);
                        dtRow["Rate"] = Utils.ToDouble(dtIn.Rows[i][colDP]);
                        // Every hyphen is removed from the discount percentage before conversion,
                        // so "-10" becomes 10, while AddlSchemeAmount below keeps the Discount
                        // value with its sign.
                        dtRow["AddlSchemePerc"] = Utils.ToDouble(Utils.ToString(dtIn.Rows[i][colDPerc]).Replace("-", String.Empty));
                        dtRow["AddlSchemeAmount"] = Utils.ToDouble(dtIn.Rows[i][colDV]);
                        dtRow["AddlDiscountPerc"] = 0;
                        dtRow["AddlDiscountAmount"] = 0;
                        dtRow["DiscountPerc"] = 0;
                        dtRow["DiscountAmount"] = 0;
                        dtRow["Reason"] = String.Empty;
                        // TaxableAmount is taken from the Value column, not from Amount.
                        dtRow["TaxableAmount"] = Utils.ToDouble(dtIn.Rows[i][colInvoiceValue]);                        
                        // An IGST amount above zero marks the row as IGST and assigns it the whole
                        // Tax Value. A zero or negative amount takes the SGST/CGST path, and the
                        // fields of the branch not taken are not assigned here.
                        if (Utils.ToDouble(dtIn.Rows[i][colIGSTAmt]) > 0)
                        {
                            dtRow["IGST"] = Utils.ToDouble(dtIn.Rows[i][colIGSTPerc]);
                            dtRow["IGSTAmount"] = Utils.ToDouble(dtIn.Rows[i][colTaxValue]);
                        }
                        else
                        {
                            dtRow["SGST"] = Utils.ToDouble(dtIn.Rows[i][colSGSTPerc]);
                            // Tax Value is split evenly without rounding; for example, 120.05
                            // gives 60.025 to each of SGST and CGST.
                            dtRow["SGSTAmount"] = Utils.ToDouble(dtIn.Rows[i][colTaxValue]) / 2;
                            dtRow["CGST"] = Utils.ToDouble(dtIn.Rows[i][colCGSTPerc]);
                            dtRow["CGSTAmount"] = Utils.ToDouble(dtIn.Rows[i][colTaxValue]) / 2;
                        }
                        dtRow["Cess"] = 0;
                        dtRow["CessAmount"] = 0;
                        dtRow["CrNote"] = String.Empty;
                        dtRow["CrNoteAmount"] = 0;
                        dtRow["BillAmount"] = 0;
                        // PTR comes from TP, and PTS comes from DP, the same column as Rate.
                        dtRow["PTR"] = Utils.ToDouble(dtIn.Rows[i][colTP]);
                        dtRow["PTS"] = Utils.ToDouble(dtIn.Rows[i][colPTS]);
                        dtRow["PartyCode"] = partyCode;
                        dtRow["PartyName"] = partyName;
                        dtRow["BatchId"] = Guid.Empty;
                        dtRow["BatchDateTime"] = DateTime.MinValue;
                        dtRow["Remarks"] = String.Empty;
                        dtInvoice.Rows.Add(dtRow);
                    }
                }
            }
            // Also reached when no row carries an invoice number, leaving the table without new
            // rows.
            return dtInvoice;
        }
    }
}
