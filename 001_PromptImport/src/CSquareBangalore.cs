/*
 * Converts a comma-separated invoice export into rows of the GST invoice table held by the
 * instance, with one output row per input line except lines whose batch is NOSTOCK. The
 * constructor takes the blank table from Invoice.BlankGSTInvoice. Read parses the file with
 * CSVReader, checks that the expected columns exist, then maps each line field by field. Along the
 * way it derives amount, scheme, discount and taxable value, and also the tax amounts when the
 * file gives only rates. Rows are appended to the table held in the field and are never cleared
 * here, so a second Read on one instance returns the rows of both files.
 */
using System;
using System.Data;
using System.IO;
using Prompt.Library.DataReader;
using Prompt.Library;

namespace Prompt.Import {
    public class CSquareBangalore : IImportFormat {
        /// <summary>
        /// Output table, created once in the constructor and filled by Read, which returns this
        /// same object.
        /// </summary>
        DataTable dtInvoice;
        public CSquareBangalore() {
            dtInvoice = Invoice.BlankGSTInvoice;
        }
        /// <summary>
        /// partyCode and partyName are copied unchanged into every produced row. An input file with
        /// no data rows, or one missing any of the fifteen required columns, gets nothing added by
        /// this call and raises no error.
        /// </summary>
        public DataTable Read(string inFile, string partyCode, string partyName) {
            DataTable dtIn;
            CSVReader objCSVReader;
            bool isInvalid = false;
            // Any failure opening or parsing the file is rethrown with a format-specific message,
            // with the original kept as the inner exception.
            try {
                objCSVReader = new CSVReader(new FileInfo(inFile), ',');
                dtIn = objCSVReader.CreateDataTable(true);
            } catch(Exception ex) {
                throw new Exception("\r\nCSquareGST: Failed to Read Invoice", ex);
            }
            isInvalid = false;
            // The column checks only run when there is at least one row, so an empty file goes
            // straight to returning the table.
            if(dtIn.Rows.Count > 0) {
                if(!dtIn.Columns.Contains("invno"))
                    isInvalid = true;
                if(!dtIn.Columns.Contains("invdate"))
                    isInvalid = true;
                if(!dtIn.Columns.Contains("itemcode"))
                    isInvalid = true;
                if(!dtIn.Columns.Contains("itemname"))
                    isInvalid = true;
                if(!dtIn.Columns.Contains("packname"))
                    isInvalid = true;
                if(!dtIn.Columns.Contains("itemmrp"))
                    isInvalid = true;
                if(!dtIn.Columns.Contains("batchno"))
                    isInvalid = true;
                if(!dtIn.Columns.Contains("expdate"))
                    isInvalid = true;
                if(!dtIn.Columns.Contains("invqty"))
                    isInvalid = true;
                if(!dtIn.Columns.Contains("invscqty"))
                    isInvalid = true;
                if(!dtIn.Columns.Contains("salerate"))
                    isInvalid = true;
                if(!dtIn.Columns.Contains("cgstper"))
                    isInvalid = true;
                if(!dtIn.Columns.Contains("sgstper"))
                    isInvalid = true;
                if(!dtIn.Columns.Contains("igstper"))
                    isInvalid = true;
                if(!dtIn.Columns.Contains("invamt"))
                    isInvalid = true;
                // A missing required column is not reported; the table is returned as it stands.
                // Columns read below but not checked here (mktgcomp, schper, invscdis, invdisc,
                // crntno, crntamt) must still exist, because the DataRow indexer throws for an
                // unknown column name.
                if(isInvalid)
                    return this.dtInvoice;
                DataRow row;
                for(int i = 0; i < dtIn.Rows.Count; i++) {
                    // DataTable column lookups fall back to a case-insensitive match, so "BatchNo"
                    // finds the batchno column. Rows whose batch is NOSTOCK in any letter case are
                    // dropped.
                    if(Utils.ToString(dtIn.Rows[i]["BatchNo"]).Equals("NOSTOCK", StringComparison.InvariantCultureIgnoreCase))
                        continue;
                    row = dtInvoice.NewRow();
                    row["UniqueId"] = Guid.NewGuid();
                    // SerialNo follows the input position, not the output count, so skipped
                    // NOSTOCK rows leave gaps. If the first line is skipped, the next written row
                    // gets 2.
                    row["SerialNo"] = (i + 1);
                    row["BillNumber"] = Utils.ToString(dtIn.Rows[i]["invno"]);
                    row["BillDate"] = Utils.ToDateTime(dtIn.Rows[i]["invdate"]);
                    row["ChallanNumber"] = string.Empty;
                    row["ChallanDate"] = DateTime.MinValue;
                    row["AwacsUPC"] = string.Empty;
                    row["SenderProductCode"] = Utils.ToString(dtIn.Rows[i]["itemcode"]);
                    row["SenderProductName"] = Utils.ToString(dtIn.Rows[i]["itemname"]).Trim();
                    row["SenderProductPack"] = Utils.ToString(dtIn.Rows[i]["packname"]).Trim();
                    row["SenderProductCreationDate"] = DateTime.MinValue;
                    // When both hsnsaccode and hsnCode columns exist, hsnCode is assigned second
                    // and wins. With neither column, HSN is not set.
                    if(dtIn.Columns.Contains("hsnsaccode"))
                        row["HSN"] = Utils.ToString(dtIn.Rows[i]["hsnsaccode"]);
                    if(dtIn.Columns.Contains("hsnCode"))
                        row["HSN"] = Utils.ToString(dtIn.Rows[i]["hsnCode"]);
                    row["ProductCode"] = Utils.ToString(dtIn.Rows[i]["itemcode"]);
                    row["ProductName"] = Utils.ToString(dtIn.Rows[i]["itemname"]).Trim();
                    row["ProductPack"] = Utils.ToString(dtIn.Rows[i]["packname"]).Trim();
                    row["CompanyName"] = Utils.ToString(dtIn.Rows[i]["mktgcomp"]).Trim();
                    row["MasterProductCode"] = 0;
                    row["MRP"] = Utils.ToDouble(dtIn.Rows[i]["itemmrp"]);
                    row["Batch"] = Utils.ToString(dtIn.Rows[i]["batchno"]);
                    row["Expiry"] = Utils.ToDateTime(dtIn.Rows[i]["expdate"]);
                    row["Qty"] = Utils.ToDouble(dtIn.Rows[i]["invqty"]);
                    row["Free"] = Utils.ToDouble(dtIn.Rows[i]["invscqty"]);
                    row["Rate"] = Utils.ToDouble(dtIn.Rows[i]["salerate"]);
                    // Amount is Qty times Rate, e.g. 10 × 50 = 500. The free quantity is not
                    // priced.
                    row["Amount"] = Utils.ToDouble(row["Qty"]) * Utils.ToDouble(row["Rate"]);
                    row["AddlSchemePerc"] = Utils.ToDouble(dtIn.Rows[i]["schper"]);
                    // Scheme amount is the schper share of Amount plus the flat invscdis value,
                    // rounded to 2 places. With Amount 500, schper 2 and invscdis 5 it is 10 + 5 =
                    // 15.
                    row["AddlSchemeAmount"] = Math.Round(Utils.ToDouble(row["Amount"]) * Utils.ToDouble(row["AddlSchemePerc"]) / 100 + Utils.ToDouble(dtIn.Rows[i]["invscdis"]), 2);
                    row["AddlDiscountPerc"] = Utils.ToDouble(dtIn.Rows[i]["invdisc"]);
                    // Cash discount is charged on Amount after the scheme, not on the gross: (500
                    // − 15) × 3% = 14.55.
                    row["AddlDiscountAmount"] =Math.Round((Utils.ToDouble(row["Amount"]) - Utils.ToDouble(row["AddlSchemeAmount"])) * Utils.ToDouble(row["AddlDiscountPerc"]) / 100, 2);
                    row["DiscountPerc"] = 0;
                    row["DiscountAmount"] = 0;
                    row["Reason"] = string.Empty;
                    // Continuing the example, TaxableAmount = 500 − 15 − 14.55 − 0 = 470.45. It is
                    // not rounded, and the computed tax amounts below are based on it.
                    row["TaxableAmount"] = Utils.ToDouble(row["Amount"]) - Utils.ToDouble(row["AddlSchemeAmount"]) - Utils.ToDouble(row["AddlDiscountAmount"]) - Utils.ToDouble(row["DiscountAmount"]);
                    // When the file carries a cgstAmt column, all three rates and amounts are
                    // taken from the file as given, which requires sgstAmt and igstAmt columns as
                    // well.
                    if(dtIn.Columns.Contains("cgstAmt")) {
                        row["CGST"] = Utils.ToDouble(dtIn.Rows[i]["cgstper"]);
                        row["CGSTAmount"] = Utils.ToDouble(dtIn.Rows[i]["cgstAmt"]);
                        row["SGST"] = Utils.ToDouble(dtIn.Rows[i]["sgstper"]);
                        row["SGSTAmount"] = Utils.ToDouble(dtIn.Rows[i]["sgstAmt"]);
                        row["IGST"] = Utils.ToDouble(dtIn.Rows[i]["igstper"]);
                        row["IGSTAmount"] = Utils.ToDouble(dtIn.Rows[i]["igstAmt"]);
                    }
                    else {
                        // Otherwise each tax is computed from TaxableAmount only when its rate is
                        // non-zero, e.g. 6% of 470.45 = 28.227, rounded to 28.23. A zero-rate tax
                        // leaves both of its columns unset.
                        if(Utils.ToDouble(dtIn.Rows[i]["cgstper"]) != 0) {
                            row["CGST"] = Utils.ToDouble(dtIn.Rows[i]["cgstper"]);
                            row["CGSTAmount"] = Math.Round(Utils.ToDouble(row["TaxableAmount"]) * Utils.ToDouble(row["CGST"]) / 100, 2);
                        }
                        if(Utils.ToDouble(dtIn.Rows[i]["sgstper"]) != 0) {
                            row["SGST"] = Utils.ToDouble(dtIn.Rows[i]["sgstper"]);
                            row["SGSTAmount"] = Math.Round(Utils.ToDouble(row["TaxableAmount"]) * Utils.ToDouble(row["SGST"]) / 100, 2);
                        }
                        if(Utils.ToDouble(dtIn.Rows[i]["igstper"]) != 0) {
                            row["IGST"] = Utils.ToDouble(dtIn.Rows[i]["igstper"]);
                            row["IGSTAmount"] = Math.Round(Utils.ToDouble(row["TaxableAmount"]) * Utils.ToDouble(row["IGST"]) / 100, 2);
                        }
                    }
                    row["Cess"] = 0;
                    row["CessAmount"] = 0;
                    row["CrNote"] = Utils.ToString(dtIn.Rows[i]["crntno"]);
                    row["CrNoteAmount"] = Utils.ToDouble(dtIn.Rows[i]["crntamt"]);
                    // BillAmount is the invoice total read from invamt, not a sum of the line
                    // values computed above.
                    row["BillAmount"] = Utils.ToDouble(dtIn.Rows[i]["invamt"]);
                    row["PTR"] = 0;
                    row["PTS"] = 0;
                    row["PartyCode"] = partyCode;
                    row["PartyName"] = partyName;
                    row["BatchId"] = Guid.Empty;
                    row["BatchDateTime"] = DateTime.MinValue;
                    row["Remarks"] = string.Empty;
                    dtInvoice.Rows.Add(row);
                }
            }
            return this.dtInvoice;
        }
    }
}
