/*
 * Imports a comma-separated invoice with no heading line, where the first field of each row marks
 * its kind. H rows carry the invoice number and date, F rows carry the bill total, and T rows
 * carry the items. Read loads the file and rejects it when it has fewer than 25 columns. It then
 * makes two passes: the first collects values from all H and F rows, the second turns each T row
 * into a GST invoice row. Because the first pass finishes before any item is written, every item
 * gets the values from the last H and F rows in the file, wherever they appear. Rows are appended
 * to a table held by the instance.
 */
using System;
using System.Data;
using Prompt.Library.DataReader;
using System.IO;
using Prompt.Library;

namespace Prompt.Import
{
    public class ComsoftGST : IImportFormat
    {
        DataTable dtInvoice;
        public ComsoftGST()
        {
            dtInvoice = Invoice.BlankGSTInvoice;
        }

        public DataTable Read(string inFile, string partyCode, string partyName)
        {
            DataTable dtFile;
            try
            {
                CSVReader cr;
                cr = new CSVReader(new FileInfo(inFile), ',');
                // false means no heading line, so every field is read by position.
                dtFile = cr.CreateDataTable(false);
            }
            catch(Exception ex)
            {
                throw new Exception("\r\nComsoftGST: Failed to Read Invoice", ex);
            }
            bool invalid = false;
            if (dtFile.Rows.Count > 0)
            {
                // Only the column count is checked. The highest position read below is 22, which
                // stays within the 25-column minimum.
                if (dtFile.Columns.Count < 25)
                    invalid = true;
                if (invalid)
                    throw new Exception("\r\nComsoftGST: Format not matching with system, Please contact Provider!");
                string invoiceNumber = string.Empty;
                string expiry = string.Empty;
                DateTime invoicedate = DateTime.MinValue;
                DateTime expdate = DateTime.MinValue;
                // Stays 0 when the file has no F row.
                double billAmount = 0.0;
                for (int r = 0; r < dtFile.Rows.Count; r++)
                {
                    // The converted first field is compared with ==, so the row marker must match
                    // exactly.
                    if(Utils.ToString(dtFile.Rows[r][0])=="H")
                    {
                        invoiceNumber = Utils.ToString(dtFile.Rows[r][9]);
                        invoicedate = Utils.ToDateTime(Utils.ToString(dtFile.Rows[r][10]).Trim());
                    }
                    if(Utils.ToString(dtFile.Rows[r][0])=="F")
                    {
                        billAmount = Utils.ToDouble(dtFile.Rows[r][13]);
                    }
                }
                DataRow drNew;
                for (int r = 0; r < dtFile.Rows.Count; r++)
                {
                    // Items are written only when an H row supplied both a date and a number.
                    // Otherwise the table is returned without new rows.
                    if (Utils.ToString(dtFile.Rows[r][0]) == "T" && invoicedate != DateTime.MinValue
                        && !string.IsNullOrEmpty(invoiceNumber))
                    {
                        drNew = dtInvoice.NewRow();
                        drNew["UniqueId"] = Guid.NewGuid();
                        // SerialNo is the one-based row position in the file. H and F rows count
                        // toward it, so item numbers can have gaps.
                        drNew["SerialNo"] = r + 1;
                        drNew["BillNumber"] = invoiceNumber;
                        drNew["BillDate"] = invoicedate;
                        drNew["ChallanNumber"] = string.Empty;
                        drNew["ChallanDate"] = DateTime.MinValue;
                        drNew["AwacsUPC"] = string.Empty;
                        drNew["SenderProductCode"] = Utils.ToString(dtFile.Rows[r][2]);
                        drNew["SenderProductName"] = Utils.ToString(dtFile.Rows[r][3]).Trim();
                        drNew["SenderProductPack"] = string.Empty;
                        drNew["SenderProductCreationDate"] = DateTime.MinValue;
                        drNew["HSN"] = string.Empty;
                        drNew["ProductCode"] = Utils.ToString(dtFile.Rows[r][2]);
                        drNew["ProductName"] = Utils.ToString(dtFile.Rows[r][3]).Trim();
                        drNew["ProductPack"] = string.Empty;
                        drNew["CompanyName"] = string.Empty;
                        drNew["MasterProductCode"] = 0;
                        drNew["MRP"] = Utils.ToDouble(dtFile.Rows[r][9]); //09 is MRP
                        drNew["Batch"] = Utils.ToString(dtFile.Rows[r][7]);
                        drNew["Qty"] = Utils.ToDouble(dtFile.Rows[r][4]); //04 is Quantity
                        drNew["Free"] = 0;
                        drNew["Rate"] = Utils.ToDouble(dtFile.Rows[r][10]);
                        // Amount is recomputed from the Qty and Rate just stored, e.g. Qty 10 and
                        // Rate 12.5 give 125. No amount column is read from the file.
                        drNew["Amount"]= Utils.ToDouble(drNew["Qty"])* Utils.ToDouble(drNew["Rate"]);
                        expdate = DateTime.MinValue;
                        // Leading apostrophes are removed. The first two characters then become
                        // the month and the next two the year, e.g. '0325 becomes 01/03/25.
                        expiry = Utils.ToString(dtFile.Rows[r][8]).TrimStart(new char[] { '\'' });
                        // An expiry shorter than four characters stays MinValue.
                        if (expiry.Trim().Length >= 4)
                            expdate = Utils.ToDateTime("01/" + expiry.Trim().Substring(0, 2) + "/" + expiry.Trim().Substring(2, 2));
                        // A date other than MinValue is moved to the last day of its month, e.g.
                        // 01/03/25 becomes 31/03/25. MinValue stays as the no-expiry value.
                        if (expdate != DateTime.MinValue)
                            expdate = expdate.AddMonths(1).AddDays(-1);
                        drNew["Expiry"] = expdate;
                        drNew["AddlSchemePerc"] = Utils.ToDouble(dtFile.Rows[r][11]);
                        drNew["AddlSchemeAmount"] = Utils.ToDouble(dtFile.Rows[r][12]);
                        drNew["AddlDiscountPerc"] = Utils.ToDouble(dtFile.Rows[r][13]);
                        drNew["AddlDiscountAmount"] = Utils.ToDouble(dtFile.Rows[r][14]);
                        drNew["DiscountPerc"] = 0;
                        drNew["DiscountAmount"] = 0;
                        drNew["Reason"] = string.Empty;
                        drNew["TaxableAmount"] = Utils.ToDouble(dtFile.Rows[r][22]); //22 is TaxableAmount
                        drNew["SGST"] = Utils.ToDouble(dtFile.Rows[r][16]); //16 is SGST
                        drNew["SGSTAmount"] = Utils.ToDouble(dtFile.Rows[r][17]); //17 is SGSTValue
                        drNew["CGST"] = Utils.ToDouble(dtFile.Rows[r][18]); //18 is CGST
                        drNew["CGSTAmount"] = Utils.ToDouble(dtFile.Rows[r][19]); //19 is CGSTValue
                        drNew["IGST"] = Utils.ToDouble(dtFile.Rows[r][20]);
                        drNew["IGSTAmount"] = Utils.ToDouble(dtFile.Rows[r][21]);
                        drNew["Cess"] = 0;
                        drNew["CessAmount"] = 0;
                        drNew["CrNote"] = string.Empty;
                        drNew["CrNoteAmount"] = 0;
                        // Every item repeats the same bill total taken from the last F row.
                        drNew["BillAmount"] = billAmount;
                        drNew["PTR"] = Utils.ToDouble(dtFile.Rows[r][10]); //10 is PTR
                        drNew["PTS"] = Utils.ToDouble(dtFile.Rows[r][10]); //10 is PTS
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
