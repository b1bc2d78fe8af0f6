/*
 * Converts a comma-separated invoice export into GST invoice rows held by the instance, with one
 * output row per input line. Read parses the file with CSVReader and throws when any of twenty-two
 * required columns is missing. It then maps each line mostly by copying amounts the file already
 * holds: gross value, scheme, discount, tax amounts and net total. Only the taxable value is
 * derived here. Rows accumulate in the field table across calls.
 */
using System;
using System.Data;
using System.IO;
using Prompt.Library.DataReader;
using Prompt.Library;

namespace Prompt.Import {
    public class PDCGST : IImportFormat {
        /// <summary>
        /// Output table taken from Invoice.BlankGSTInvoice in the constructor. Read adds rows to it
        /// and returns it.
        /// </summary>
        DataTable dtInvoice;
        public PDCGST() {
            dtInvoice = Invoice.BlankGSTInvoice;
        }
        /// <summary>
        /// An empty file returns the table with nothing added. SrNo, CompanyName, Scheme, CD, Disc,
        /// CNNo and CNAmount are read without being checked, so a file lacking any of them fails at
        /// the first row with the DataRow indexer's exception.
        /// </summary>
        public DataTable Read(string inFile, string partyCode, string partyName) {
            DataTable dtIn;
            CSVReader objCSVReader;
            bool isInvalid = false;
            // Read errors are rethrown with a format-specific message, with the original kept as
            // the inner exception.
            try {
                objCSVReader = new CSVReader(new FileInfo(inFile), ',');
                dtIn = objCSVReader.CreateDataTable(true);
            } catch(Exception ex) {
                throw new Exception("\r\nPDCGST: Failed to Read Invoice", ex);
            }
            isInvalid = false;
            if(dtIn.Rows.Count > 0) {
                if(!dtIn.Columns.Contains("BillNo"))
                    isInvalid = true;
                if(!dtIn.Columns.Contains("BillDate"))
                    isInvalid = true;
                if(!dtIn.Columns.Contains("ItemCode"))
                    isInvalid = true;
                if(!dtIn.Columns.Contains("ItemDescription"))
                    isInvalid = true;
                if(!dtIn.Columns.Contains("Packing"))
                    isInvalid = true;
                if(!dtIn.Columns.Contains("MRP"))
                    isInvalid = true;
                if(!dtIn.Columns.Contains("BatchNo"))
                    isInvalid = true;
                if(!dtIn.Columns.Contains("ExpDt"))
                    isInvalid = true;
                if(!dtIn.Columns.Contains("Qnty"))
                    isInvalid = true;
                if(!dtIn.Columns.Contains("Free"))
                    isInvalid = true;
                if(!dtIn.Columns.Contains("Rate"))
                    isInvalid = true;
                if(!dtIn.Columns.Contains("ItemValue"))
                    isInvalid = true;
                if(!dtIn.Columns.Contains("NetAmt"))
                    isInvalid = true;
                if(!dtIn.Columns.Contains("SGSTPer"))
                    isInvalid = true;
                if(!dtIn.Columns.Contains("SGSTAmt"))
                    isInvalid = true;
                if(!dtIn.Columns.Contains("CGSTPer"))
                    isInvalid = true;
                if(!dtIn.Columns.Contains("CGSTAmt"))
                    isInvalid = true;
                if(!dtIn.Columns.Contains("IGSTPer"))
                    isInvalid = true;
                if(!dtIn.Columns.Contains("IGSTAmt"))
                    isInvalid = true;
                if(!dtIn.Columns.Contains("CessPer"))
                    isInvalid = true;
                if(!dtIn.Columns.Contains("CessAmt"))
                    isInvalid = true;
                if(!dtIn.Columns.Contains("HSNCode"))
                    isInvalid = true;
                // Any missing required column stops the import before rows of this file are added.
                if(isInvalid)
                    throw new Exception("\r\nPDC-GST: Format not matching with system, Please contact Provider!");
                DataRow row;
                for(int i = 0; i < dtIn.Rows.Count; i++) {
                    row = dtInvoice.NewRow();
                    row["UniqueId"] = Guid.NewGuid();
                    row["SerialNo"] = Utils.ToInteger(dtIn.Rows[i]["SrNo"]);
                    row["BillNumber"] = Utils.ToString(dtIn.Rows[i]["BillNo"]);
                    row["BillDate"] = Utils.ToDateTime(dtIn.Rows[i]["BillDate"]);
                    row["ChallanNumber"] = string.Empty;
                    row["ChallanDate"] = DateTime.MinValue;
                    row["AwacsUPC"] = string.Empty;
                    row["SenderProductCode"] = Utils.ToString(dtIn.Rows[i]["ItemCode"]);
                    row["SenderProductName"] = Utils.ToString(dtIn.Rows[i]["ItemDescription"]).Trim();
                    row["SenderProductPack"] = Utils.ToString(dtIn.Rows[i]["Packing"]).Trim();
                    row["SenderProductCreationDate"] = DateTime.MinValue;
                    row["HSN"] = Utils.ToString(dtIn.Rows[i]["HSNCode"]);
                    row["ProductCode"] = Utils.ToString(dtIn.Rows[i]["ItemCode"]);
                    row["ProductName"] = Utils.ToString(dtIn.Rows[i]["ItemDescription"]).Trim();
                    row["ProductPack"] = Utils.ToString(dtIn.Rows[i]["Packing"]).Trim();
                    row["CompanyName"] = Utils.ToString(dtIn.Rows[i]["CompanyName"]).Trim();
                    row["MasterProductCode"] = 0;
                    row["MRP"] = Utils.ToDouble(dtIn.Rows[i]["MRP"]);
                    row["Batch"] = Utils.ToString(dtIn.Rows[i]["BatchNo"]);
                    row["Expiry"] = Utils.ToDateTime(dtIn.Rows[i]["ExpDt"]);
                    row["Qty"] = Utils.ToDouble(dtIn.Rows[i]["Qnty"]);
                    row["Free"] = Utils.ToDouble(dtIn.Rows[i]["Free"]);
                    row["Rate"] = Utils.ToDouble(dtIn.Rows[i]["Rate"]);
                    // Amounts come straight from the file: Amount is ItemValue, the scheme is
                    // Scheme rounded to 2 places, and the discount amount is Disc, not recomputed
                    // from the CD percent.
                    row["Amount"] = Utils.ToDouble(dtIn.Rows[i]["ItemValue"]);
                    row["AddlSchemePerc"] = 0;
                    row["AddlSchemeAmount"] = Math.Round(Utils.ToDouble(dtIn.Rows[i]["Scheme"]), 2);
                    row["AddlDiscountPerc"] = Utils.ToDouble(dtIn.Rows[i]["CD"]);
                    row["AddlDiscountAmount"] = Utils.ToDouble(dtIn.Rows[i]["Disc"]);
                    row["DiscountPerc"] = 0;
                    row["DiscountAmount"] = 0;
                    row["Reason"] = string.Empty;
                    // TaxableAmount is the only derived value: ItemValue 1000, Scheme 50 and Disc
                    // 19 give 931, left unrounded.
                    row["TaxableAmount"] = Utils.ToDouble(row["Amount"]) - Utils.ToDouble(row["AddlSchemeAmount"]) - Utils.ToDouble(row["AddlDiscountAmount"]) - Utils.ToDouble(row["DiscountAmount"]);
                    // These names differ in case from the checked ones (SGSTamt versus SGSTAmt),
                    // and DataTable lookups fall back to a case-insensitive match, so they
                    // resolve. Each tax is set only when its file amount is non-zero, and both
                    // rate and amount are copied as given.
                    if(Utils.ToDouble(dtIn.Rows[i]["SGSTamt"]) != 0) {
                        row["SGST"] = Utils.ToDouble(dtIn.Rows[i]["SGSTper"]);
                        row["SGSTAmount"] = Utils.ToDouble(dtIn.Rows[i]["SGSTamt"]);
                    }
                    if(Utils.ToDouble(dtIn.Rows[i]["CGSTamt"]) != 0) {
                        row["CGST"] = Utils.ToDouble(dtIn.Rows[i]["CGSTper"]);
                        row["CGSTAmount"] = Utils.ToDouble(dtIn.Rows[i]["CGSTamt"]);
                    }
                    if(Utils.ToDouble(dtIn.Rows[i]["IGSTamt"]) != 0) {
                        row["IGST"] = Utils.ToDouble(dtIn.Rows[i]["IGSTper"]);
                        row["IGSTAmount"] = Utils.ToDouble(dtIn.Rows[i]["IGSTamt"]);
                    }
                    row["Cess"] = 0;
                    row["CessAmount"] = 0;
                    row["CrNote"] = Utils.ToString(dtIn.Rows[i]["CNNo"]);
                    row["CrNoteAmount"] = Utils.ToDouble(dtIn.Rows[i]["CNAmount"]);
                    // BillAmount is NetAmt from the file, independent of the taxable value
                    // computed above.
                    row["BillAmount"] = Utils.ToDouble(dtIn.Rows[i]["NetAmt"]);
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
