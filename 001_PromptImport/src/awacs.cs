/*
 * Parses a line-based invoice file in which each H line sets the current bill number and date, and
 * each T line becomes one invoice row stamped with the latest header seen. Read streams the file
 * line by line, skips blank lines and lines with any other first character, splits the rest on
 * commas, and reads fields by position. Header state carries forward, so T lines before any H line
 * get an empty bill number and DateTime.MinValue. Any exception while handling a line is rethrown
 * with the running line count and the raw line text. Rows are appended to a table held by the
 * instance.
 */
using System;
using System.IO;
using System.Data;
using Prompt.Library;

namespace Prompt.Import
{
    public class Awacs : IImportFormat
    {
        /// <summary>
        /// Blank invoice table created once per instance. Read appends to it and returns it.
        /// </summary>
        private DataTable dt;
        public Awacs()
        {
            dt = Invoice.BlankInvoice;
        }

        /// <summary>
        /// Counts every line read, blank ones included, and is never reset. On a second Read call
        /// on the same instance, the count continues from the first.
        /// </summary>
        int row = 0;
        public DataTable Read(string inFile, string partyCode, string partyName)
        {
            using (FileStream fs = File.OpenRead(inFile))
            {
                using (StreamReader sr = new StreamReader(fs))
                {
                    string line = string.Empty;
                    string billNumber = string.Empty;
                    DateTime billDate = DateTime.MinValue;
                    // Peek returns -1 at end of stream, which ends the loop.
                    while (sr.Peek() >= 0)
                    {
                        line = sr.ReadLine();
                        row++;
                        if (!string.IsNullOrEmpty(line.Trim()))
                        {
                            try
                            {
                                // Only the first character decides the line type. It is compared
                                // after upper-casing, so lower-case h and t are handled the same
                                // way.
                                if (line.Substring(0, 1).Trim().ToUpper() == "H")//"H"
                                {
                                    // Empty entries are dropped here, so positions 2 and 3 count
                                    // only non-empty fields. T lines below keep their empty
                                    // fields.
                                    string[] hdr = line.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                                    if (hdr.Length > 0)
                                    {
                                        billNumber = hdr[2].Trim();
                                        hdr[3] = hdr[3].Trim();
                                        // The date is split into two, two and four digits joined
                                        // by slashes. A seven-digit value gets a leading zero
                                        // first, e.g. 1032025 becomes 01032025 and then
                                        // 01/03/2025.
                                        if (hdr[3].Length == 7)
                                        {
                                            hdr[3] = "0" + hdr[3];
                                        }
                                        // Any other length leaves billDate at the value from the
                                        // previous header.
                                        if (hdr[3].Length == 8)
                                        {
                                            billDate = Utils.ToDateTime(hdr[3].Trim().Substring(0, 2) + "/" + hdr[3].Trim().Substring(2, 2) + "/" + hdr[3].Trim().Substring(4, 4));
                                        }
                                    }
                                }
                                else if (line.Substring(0, 1).Trim().ToUpper() == "T")//"T"
                                {
                                    string[] trn = line.Split(new char[] { ',' });
                                    if (trn.Length > 0)
                                    {
                                        DataRow dr = dt.NewRow();
                                        dr["Sender"] = trn[1].Trim();
                                        dr["BillNumber"] = billNumber;
                                        dr["BillDate"] = billDate;
                                        dr["AwacsUPC"] = trn[4].Trim();
                                        dr["SenderProductCode"] = trn[3].Trim();
                                        dr["SenderProductName"] = trn[5].Trim();
                                        dr["SenderProductPack"] = trn[6].Trim();
                                        dr["ProductName"] = trn[5].Trim();
                                        dr["ProductPack"] = trn[6].Trim();
                                        dr["Batch"] = trn[8].Trim();
                                        trn[9] = trn[9].Trim();
                                        if (trn[9].Length == 7)
                                        {
                                            trn[9] = "0" + trn[9];
                                        }
                                        // Unlike the header date, values longer than eight
                                        // characters are accepted, and only their first eight are
                                        // used. Shorter values leave Expiry unset.
                                        if (trn[9].Length >= 8)
                                        {
                                            dr["Expiry"] = Utils.ToDateTime(trn[9].Trim().Substring(0, 2) + "/" + trn[9].Trim().Substring(2, 2) + "/" + trn[9].Trim().Substring(4, 4));
                                        }
                                        dr["PTR"] = Utils.ToDouble(trn[13].Trim());
                                        dr["PTS"] = Utils.ToDouble(trn[14].Trim());
                                        dr["Excise"] = Utils.ToDouble(trn[18].Trim());
                                        // Rate is the PTS field at position 14. Amount below is
                                        // that field times the quantity at position 20, e.g. 12.5
                                        // × 10 = 125.
                                        dr["Rate"] = Utils.ToDouble(trn[14].Trim());
                                        dr["MRP"] = Utils.ToDouble(trn[16].Trim());
                                        dr["Amount"] = Utils.ToDouble(trn[14].Trim()) * Utils.ToDouble(trn[20].Trim());
                                        dr["Qty"] = Utils.ToDouble(trn[20].Trim());
                                        dr["Free"] = Utils.ToDouble(trn[21].Trim());
                                        dr["VATP"] = Utils.ToDouble(trn[12].Trim());
                                        // A value of 1 in field 10 marks VAT on rate; any other
                                        // value gives MRP.
                                        if (Utils.ToInteger(trn[10].Trim()) == 1)
                                        {
                                            dr["VATON"] = "W/Rate";
                                        }
                                        else
                                        {
                                            dr["VATON"] = "MRP";
                                        }
                                        dr["VATSales"] = "Inclusive";
                                        dr["DiscountP"] = 0.00;
                                        dr["DiscountRs"] = 0.00;
                                        // Scheme fields exist only on lines of 26 fields or
                                        // more.
                                        if (trn.Length > 25)
                                        {
                                            dr["SchemeP"] = Utils.ToDouble(trn[24].Trim());
                                            dr["SchemeRs"] = Utils.ToDouble(trn[25].Trim());
                                        }
                                        dr["RefUnique"] = Guid.NewGuid();
                                        // Challan number and date repeat the current header's bill
                                        // number and date.
                                        dr["ChallanNumber"] = billNumber;
                                        dr["ChallanDate"] = billDate;
                                        dr["Reason"] = string.Empty;
                                        dr["Remarks"] = string.Empty;
                                        dr["AddlTax"] = 0;
                                        dr["BatchID"] = System.Guid.Empty;
                                        dr["BatchDateTime"] = DateTime.MinValue;
                                        dr["SenderProductCreationDate"] = DateTime.MinValue;
                                        dr["PartyCode"] = partyCode;
                                        dr["PartyName"] = partyName;
                                        dt.Rows.Add(dr);
                                    }
                                }
                            }
                            catch (System.Exception ex)
                            {
                                // The original exception is not attached. Only its message, the
                                // line count and the raw line are kept in the new exception.
                                throw new Exception(string.Format("Exception: {0},  Line: {1},  Raw Data: {2}", ex.Message, row, line));
                            }
                        }
                    }
                }
            }
            return dt;
        }
    }
}
