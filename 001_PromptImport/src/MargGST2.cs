/*
 * Reads a semicolon-separated GST file that has no column titles, where the first cell of each
 * line marks its kind. Item lines are mapped onto the shared GST invoice table by fixed column
 * positions. A first pass over all lines takes the bill number, bill date and a bill-level value
 * from the H001 line. A second pass turns each matching item line into an invoice row that carries
 * those values. Rows accumulate in the dtInvoice field built by the constructor.
 */
using System;
using System.Data;
using System.Linq;
using System.IO;
using System.Web;
using System.Web.Security;
using Prompt.Library.DataReader;

namespace Prompt.Import
{
    public class MargGST2 : IImportFormat
    {
        /// <summary>
        /// Output table created once per instance; each call to Read adds to it.
        /// </summary>
        DataTable dtInvoice;
        public MargGST2()
        {
            dtInvoice = Invoice.BlankGSTInvoice;
        }

        /// <summary>
        /// Returns the invoice table. An empty file returns it unchanged, and a read failure is
        /// rethrown with the original exception as its inner exception.
        /// </summary>
        public DataTable Read(string inFile, string partyCode, string partyName)
        {
            DataTable dtInput;
            bool formatIssueFlag;

            try
            {
                var reader = new CSVReader(new FileInfo(inFile), ';');
                dtInput = reader.CreateDataTable(false);
            }
            catch (Exception ex)
            {
                throw new Exception("\r\nMargGST2: Failed to Read Invoice", ex);
            }

            formatIssueFlag = false;

            if (dtInput.Rows.Count > 0)
            { 
                // A file with fewer than 27 columns is treated as another format and throws.
                if (dtInput.Columns.Count < 27)
                {
                    formatIssueFlag = true;
                }

                if (formatIssueFlag)
                {
                    throw new Exception("\r\nMargGST2: Format not matching with system, Please contact Provider!");
                }

                string billNumber = string.Empty;
                string rowType = string.Empty;
                DateTime invoiceDate = DateTime.MinValue;
                DateTime expiryDate = DateTime.MinValue;
                double taxPerc = 0;

                // When several lines start with H001, the last one overwrites the earlier values,
                // and its values then apply to every item line in the second pass.
                for (int i = 0; i < dtInput.Rows.Count; i++)
                {
                    // Getting Bill Date from H001 Row
                    rowType = Prompt.Library.Utils.ToString(dtInput.Rows[i][0]);
                    if (rowType.StartsWith("H001"))
                    {
                        // Column 2 is the bill number, column 3 the bill date, and column 24 the
                        // value later written to BillAmount on each item row.
                        billNumber = Prompt.Library.Utils.ToString(dtInput.Rows[i][2]);
                        invoiceDate = Prompt.Library.Utils.ToDateTime(Prompt.Library.Utils.ToString(dtInput.Rows[i][3]));
                        // Bill Amount
                        taxPerc = Prompt.Library.Utils.ToDouble(dtInput.Rows[i][24]);
                    }
                }

                for (int i = 0; i < dtInput.Rows.Count; i++)
                {
                    rowType = Prompt.Library.Utils.ToString(dtInput.Rows[i][0]);
                    // An item line starts with T, has at least eight characters and has 001 at
                    // positions 5 to 7. It is only taken when an H001 line supplied a date and a
                    // non-empty bill number, so a file without such a line yields no rows.
                    if (rowType.StartsWith("T") && rowType.Length >= 8 && rowType.Substring(5, 3) == "001" && invoiceDate != DateTime.MinValue && !string.IsNullOrEmpty(billNumber))
                    {
                        DataRow drNew = dtInvoice.NewRow();
                        drNew["UniqueId"] = Guid.NewGuid();
                        // The four characters after T become SerialNo; for example, a line marked
                        // T0003001 gives 3.
                        drNew["SerialNo"] = Prompt.Library.Utils.ToInteger(rowType.Substring(1, 4));
                        drNew["BillNumber"] = billNumber;
                        drNew["BillDate"] = invoiceDate;
                        drNew["ChallanNumber"] = string.Empty;
                        drNew["ChallanDate"] = DateTime.MinValue;
                        drNew["AwacsUPC"] = string.Empty;
                        drNew["SenderProductCode"] = Prompt.Library.Utils.ToString(dtInput.Rows[i][22]);
                        drNew["SenderProductName"] = Prompt.Library.Utils.ToString(dtInput.Rows[i][1]).Trim();
                        drNew["SenderProductPack"] = string.Empty;
                        drNew["SenderProductCreationDate"] = DateTime.MinValue;
                        drNew["HSN"] = string.Empty;
                        drNew["ProductCode"] = Prompt.Library.Utils.ToString(dtInput.Rows[i][22]);
                        drNew["ProductName"] = Prompt.Library.Utils.ToString(dtInput.Rows[i][1]).Trim();
                        drNew["ProductPack"] = string.Empty;
                        drNew["CompanyName"] = string.Empty;
                        drNew["MasterProductCode"] = 0;
                        drNew["MRP"] = Prompt.Library.Utils.ToDouble(dtInput.Rows[i][12]);
                        drNew["Batch"] = Prompt.Library.Utils.ToString(dtInput.Rows[i][17]);
                        drNew["Qty"] = Prompt.Library.Utils.ToDouble(dtInput.Rows[i][7]);
                        drNew["Free"] = Prompt.Library.Utils.ToDouble(dtInput.Rows[i][8]);
                        drNew["Rate"] = Prompt.Library.Utils.ToDouble(dtInput.Rows[i][14]);
                        // Amount is quantity times rate; for example, 12 units at 20 give 240.
                        drNew["Amount"] = Prompt.Library.Utils.ToDouble(drNew["Qty"]) * Prompt.Library.Utils.ToDouble(drNew["Rate"]);

                        expiryDate = DateTime.MinValue;
                        // Resetting expiryDate first keeps a previous line's value from carrying
                        // over if the assignment below were removed; the value is re-read for
                        // every line.
                        expiryDate = Prompt.Library.Utils.ToDateTime(Prompt.Library.Utils.ToString(dtInput.Rows[i][20]));
                        drNew["Expiry"] = expiryDate;

                        drNew["AddlSchemePerc"] = 0;
                        drNew["AddlSchemeAmount"] = 0;
                        drNew["AddlDiscountPerc"] = Prompt.Library.Utils.ToDouble(dtInput.Rows[i][15]);
                        drNew["AddlDiscountAmount"] = Prompt.Library.Utils.ToDouble(dtInput.Rows[i][30]);
                        drNew["DiscountPerc"] = 0;
                        drNew["DiscountAmount"] = 0;
                        drNew["Reason"] = string.Empty;

                        // Taxable amount is read from column 47, not computed.
                        drNew["TaxableAmount"] = Prompt.Library.Utils.ToDouble(dtInput.Rows[i][47]);

                        // The rate in column 24 and the tax amount in column 38 are both split
                        // evenly between SGST and CGST, so 12 and 54 become 6 and 27 for each.
                        // IGST is set to zero on every row.
                        drNew["SGST"] = Prompt.Library.Utils.ToDouble(dtInput.Rows[i][24]) / 2;
                        drNew["SGSTAmount"] = Prompt.Library.Utils.ToDouble(dtInput.Rows[i][38]) / 2;
                        drNew["CGST"] = Prompt.Library.Utils.ToDouble(dtInput.Rows[i][24]) / 2;
                        drNew["CGSTAmount"] = Prompt.Library.Utils.ToDouble(dtInput.Rows[i][38]) / 2;
                        drNew["IGST"] = 0;
                        drNew["IGSTAmount"] = 0;

                        drNew["Cess"] = 0;
                        drNew["CessAmount"] = 0;
                        drNew["CrNote"] = string.Empty;
                        drNew["CrNoteAmount"] = 0;
                        // Every row gets the column-24 value from the H001 line as its BillAmount.
                        drNew["BillAmount"] = taxPerc;
                        
                        drNew["PTR"] = 0;
                        drNew["PTS"] = 0;
                        drNew["PartyCode"] = partyCode;
                        drNew["PartyName"] = partyName;
                        drNew["BatchId"] = Guid.Empty;
                        drNew["BatchDateTime"] = DateTime.MinValue;
                        drNew["Remarks"] = string.Empty;
                        dtInvoice.Rows.Add(drNew);
                    }
                }
            }
            return dtInvoice;
        }
    }
}
