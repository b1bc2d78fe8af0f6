/*
 * Converts a delimited invoice export into GST invoice rows held by the instance, with one output
 * row per input line. Read parses the file with a CSVReader built without an explicit delimiter,
 * and throws when any of fourteen required columns is missing. It then maps each line, taking the
 * gross amount and, where present, the tax amounts from the file, while deriving scheme, cash
 * discount and taxable value. When the file has only a single VAT rate, that rate is split into
 * SGST and CGST. Rows accumulate in the field table across calls.
 */
using System;
using System.Data;
using System.IO;
using Prompt.Library.DataReader;
using Prompt.Library;

namespace Prompt.Import {
    public class MedicaGST : IImportFormat {
        DataTable dtInvoice;
        public MedicaGST() {
            dtInvoice = Invoice.BlankGSTInvoice;
        }
        /// <summary>
        /// An empty file returns the table with nothing added. Columns read but not in the required
        /// list (MyItemNo, HSNCode, Manufacturer, CNote, InvAmt, and SchQtyAdjInAmt when the scheme
        /// percent is absent or zero) must exist too, because the DataRow indexer throws for
        /// unknown names.
        /// </summary>
        public DataTable Read(string inFile, string partyCode, string partyName) {
            DataTable dtIn;
            CSVReader objCSVReader;
            bool isInvalid = false;
            try {
                objCSVReader = new CSVReader(new FileInfo(inFile));
                dtIn = objCSVReader.CreateDataTable(true);
            } catch(Exception ex) {
                throw new Exception("\r\nMedicaGST: Failed to Read Invoice", ex);
            }
            isInvalid = false;
            if(dtIn.Rows.Count > 0) {
                if(!dtIn.Columns.Contains("InvNo"))
                    isInvalid = true;
                if(!dtIn.Columns.Contains("InvDate"))
                    isInvalid = true;
                if(!dtIn.Columns.Contains("MRP"))
                    isInvalid = true;
                if(!dtIn.Columns.Contains("BatchNo"))
                    isInvalid = true;
                if(!dtIn.Columns.Contains("ExpDate"))
                    isInvalid = true;
                if(!dtIn.Columns.Contains("Qty"))
                    isInvalid = true;
                if(!dtIn.Columns.Contains("Free"))
                    isInvalid = true;
                if(!dtIn.Columns.Contains("Rate"))
                    isInvalid = true;
                if(!dtIn.Columns.Contains("PrCode"))
                    isInvalid = true;
                if(!dtIn.Columns.Contains("ProductDesc"))
                    isInvalid = true;
                if(!dtIn.Columns.Contains("PPack"))
                    isInvalid = true;
                if(!dtIn.Columns.Contains("CDPer"))
                    isInvalid = true;
                if(!dtIn.Columns.Contains("GrsAmt"))
                    isInvalid = true;
                if(!dtIn.Columns.Contains("INetAmt"))
                    isInvalid = true;
				// A missing required column aborts the import before any row of this file is
				// added.
				if(isInvalid)
                    throw new Exception("\r\nMedicaGST: Format not matching with system, Please contact Provider!");
                DataRow row;
                for(int i = 0; i < dtIn.Rows.Count; i++) {
                    row = dtInvoice.NewRow();
                    row["UniqueId"] = Guid.NewGuid();
                    // SerialNo comes from the file's MyItemNo rather than from the line position.
                    row["SerialNo"] = Utils.ToInteger(dtIn.Rows[i]["MyItemNo"]);
                    row["BillNumber"] = Utils.ToString(dtIn.Rows[i]["InvNo"]);
                    row["BillDate"] = Utils.ToDateTime(dtIn.Rows[i]["InvDate"]);
                    row["ChallanNumber"] = string.Empty;
                    row["ChallanDate"] = DateTime.MinValue;
                    row["AwacsUPC"] = string.Empty;
                    row["SenderProductCode"] = Utils.ToString(dtIn.Rows[i]["PrCode"]);
                    row["SenderProductName"] = Utils.ToString(dtIn.Rows[i]["ProductDesc"]).Trim();
                    row["SenderProductPack"] = Utils.ToString(dtIn.Rows[i]["PPack"]).Trim();
                    row["SenderProductCreationDate"] = DateTime.MinValue;
                    row["HSN"] = Utils.ToString(dtIn.Rows[i]["HSNCode"]);
                    row["ProductCode"] = Utils.ToString(dtIn.Rows[i]["PrCode"]);
                    row["ProductName"] = Utils.ToString(dtIn.Rows[i]["ProductDesc"]).Trim();
                    row["ProductPack"] = Utils.ToString(dtIn.Rows[i]["PPack"]).Trim();
                    row["CompanyName"] = Utils.ToString(dtIn.Rows[i]["Manufacturer"]).Trim();
                    row["MasterProductCode"] = 0;
                    row["MRP"] = Utils.ToDouble(dtIn.Rows[i]["MRP"]);
                    row["Batch"] = Utils.ToString(dtIn.Rows[i]["BatchNo"]);
                    row["Expiry"] = Utils.ToDateTime(dtIn.Rows[i]["ExpDate"]);
                    row["Qty"] = Utils.ToDouble(dtIn.Rows[i]["Qty"]);
                    row["Free"] = Utils.ToDouble(dtIn.Rows[i]["Free"]);
                    row["Rate"] = Utils.ToDouble(dtIn.Rows[i]["Rate"]);
                    // Amount is the file's gross amount GrsAmt, not Qty times Rate recomputed
                    // here.
                    row["Amount"] = Utils.ToDouble(dtIn.Rows[i]["GrsAmt"]);
					// With a non-zero schper, the scheme is that percent of Qty times Rate, e.g.
					// 10 × 50 × 2% = 10. Otherwise SchQtyAdjInAmt is multiplied by Rate: 2 × 50 =
					// 100, recorded with a zero percent.
					if(dtIn.Columns.Contains("schper") && Utils.ToDouble(dtIn.Rows[i]["schper"]) != 0) {
                        row["AddlSchemePerc"] = Utils.ToDouble(dtIn.Rows[i]["schper"]);
                        row["AddlSchemeAmount"] = Math.Round(Utils.ToDouble(dtIn.Rows[i]["Qty"]) * Utils.ToDouble(dtIn.Rows[i]["Rate"]) * Utils.ToDouble(dtIn.Rows[i]["schper"]) / 100, 2);
					} else {
                        row["AddlSchemePerc"] = 0;
                        row["AddlSchemeAmount"] = Math.Round(Utils.ToDouble(dtIn.Rows[i]["SchQtyAdjInAmt"]) * Utils.ToDouble(dtIn.Rows[i]["Rate"]), 2);
					}
                    row["AddlDiscountPerc"] = Utils.ToDouble(dtIn.Rows[i]["CDPer"]);
                    // Cash discount is taken on GrsAmt itself, not on the amount left after the
                    // scheme: 1000 × 2% = 20.
                    row["AddlDiscountAmount"] = Math.Round(Utils.ToDouble(dtIn.Rows[i]["GrsAmt"]) * Utils.ToDouble(dtIn.Rows[i]["CDPer"]) / 100, 2);
                    row["DiscountPerc"] = 0;
                    row["DiscountAmount"] = 0;
                    row["Reason"] = string.Empty;
                    // With GrsAmt 1000, scheme 100 and discount 20, TaxableAmount = 880, left
                    // unrounded.
                    row["TaxableAmount"] = Utils.ToDouble(row["Amount"]) - Utils.ToDouble(row["AddlSchemeAmount"]) - Utils.ToDouble(row["AddlDiscountAmount"]) - Utils.ToDouble(row["DiscountAmount"]);
                    // When SGSTPer exists, each tax's rate and amount are copied from the file
                    // only if its amount is non-zero, so the CGST and IGST columns must be present
                    // too. Taxes with a zero amount stay unset.
                    if(dtIn.Columns.Contains("SGSTPer")) {
                        if(Utils.ToDouble(dtIn.Rows[i]["SGSTAmt"]) != 0) {
                            row["SGST"] = Utils.ToDouble(dtIn.Rows[i]["SGSTPer"]);
                            row["SGSTAmount"] = Utils.ToDouble(dtIn.Rows[i]["SGSTAmt"]);
                        }
                        if(Utils.ToDouble(dtIn.Rows[i]["CGSTAmt"]) != 0) {
                            row["CGST"] = Utils.ToDouble(dtIn.Rows[i]["CGSTPer"]);
                            row["CGSTAmount"] = Utils.ToDouble(dtIn.Rows[i]["CGSTAmt"]);
                        }
                        if(Utils.ToDouble(dtIn.Rows[i]["IGSTAmt"]) != 0) {
                            row["IGST"] = Utils.ToDouble(dtIn.Rows[i]["IGSTPer"]);
                            row["IGSTAmount"] = Utils.ToDouble(dtIn.Rows[i]["IGSTAmt"]);
                        }
                    } else if(dtIn.Columns.Contains("VATPer")) {
						// The single VAT rate is split evenly into SGST and CGST.
						row["SGST"] = Utils.ToDouble(dtIn.Rows[i]["VATPer"]) / 2;
						row["CGST"] = Utils.ToDouble(dtIn.Rows[i]["VATPer"]) / 2;
                        // With VATPer 12 each half is 6%, giving 52.80 on a taxable value of 880.
                        // If neither SGSTPer nor VATPer exists, no tax is set.
                        row["SGSTAmount"] = Math.Round(Utils.ToDouble(row["TaxableAmount"]) * Utils.ToDouble(row["SGST"]) / 100, 2);
                        row["CGSTAmount"] = Math.Round(Utils.ToDouble(row["TaxableAmount"]) * Utils.ToDouble(row["CGST"]) / 100, 2);
                    }
                    row["Cess"] = 0;
                    row["CessAmount"] = 0;
                    row["CrNote"] = string.Empty;
                    row["CrNoteAmount"] = Utils.ToDouble(dtIn.Rows[i]["CNote"]);
                    // BillAmount is the file's InvAmt, not a total of the computed line values.
                    // The credit note number is left blank and only the CNote amount is kept.
                    row["BillAmount"] = Utils.ToDouble(dtIn.Rows[i]["InvAmt"]);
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
