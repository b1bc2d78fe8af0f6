/*
 * Imports fixed-width text invoice files by cutting each line at fixed character offsets. Two
 * public formats differ only in the exact line length they require, 257 or 266, and both pass it
 * to one shared static reader. That reader takes a table from Invoice.BlankInvoice on each call
 * and keeps adding one invoice row per line of exactly that length. The first line of any other
 * length ends the import and returns the rows collected so far. The VAT basis is decoded from a
 * one-character flag.
 */
using System;
using System.Data;
using System.IO;
using Prompt.Library;

namespace Prompt.Import
{
    public class Samarth : IImportFormat
    {
        public DataTable Read(string inFile, string partyCode, string partyName)
        {
            // Lines must be exactly 257 characters, so lines of 266 characters stop this reader at
            // once.
            return SamarthNSamarth2.Read(inFile, 257, partyCode, partyName);
        }
    }

    public class Samarth2 : IImportFormat
    {
        public DataTable Read(string inFile, string partyCode, string partyName)
        {
            // Same parsing as above, but it accepts only lines of 266 characters.
            return SamarthNSamarth2.Read(inFile, 266, partyCode, partyName);
        }
    }

    internal static class SamarthNSamarth2
    {
        /// <summary>
        /// Length is the exact line length that counts as a data line, and the field offsets below
        /// are the same for both lengths.
        /// </summary>
        internal static DataTable Read(string inFile, int Length, string partyCode, string partyName)
        {
            DataTable dt = Invoice.BlankInvoice;
            using (FileStream Stream = new FileStream(inFile, FileMode.Open, FileAccess.Read))
            {
                using (StreamReader Reader = new StreamReader(Stream))
                {
                    DataRow drow;
                    string vatOn = string.Empty;
                    // Peek returns a negative value at end of stream, which ends the loop.
                    while (Reader.Peek() >= 0)
                    {
                        string line = Reader.ReadLine();
                        // Any line of a different length ends reading, e.g. a blank line gives
                        // length 0, so it and everything after it are ignored.
                        if (line.Length == Length)
                        {
                            drow = dt.NewRow();

                            // Layout: bill number at 0-7, bill date at 8-17, serial at 18-22,
                            // product code at 23-27, name at 28-52 and pack at 53-59.
                            drow["SerialNo"] = Utils.ToInteger(line.Substring(18, 5).Trim());
                            drow["BillNumber"] = Utils.ToString(line.Substring(0, 8).Trim());
                            drow["BillDate"] = Utils.ToDateTime(line.Substring(8, 10));
                            drow["SenderProductCode"] = Utils.ToString(line.Substring(23, 5).Trim());
                            drow["SenderProductName"] = Utils.ToString(line.Substring(28, 25).Trim());
                            drow["SenderProductPack"] = Utils.ToString(line.Substring(53, 7).Trim());

                            drow["Batch"] = Utils.ToString(line.Substring(100, 10).Trim());
                            // The five-character expiry field gets "01/" in front so that it
                            // converts as a full date.
                            drow["Expiry"] = Utils.ToDateTime("01/" + line.Substring(110, 5).Trim());
                            // Numeric fields follow: rate 115-123, MRP 124-132, amount 133-142,
                            // quantity 143-147 and free 148-152.
                            drow["Rate"] = Utils.ToDouble(line.Substring(115, 9).Trim());
                            drow["MRP"] = Utils.ToDouble(line.Substring(124, 9).Trim());
                            drow["Amount"] = Utils.ToDouble(line.Substring(133, 10).Trim());
                            drow["Qty"] = Utils.ToDouble(line.Substring(143, 5).Trim());
                            drow["Free"] = Utils.ToDouble(line.Substring(148, 5).Trim());
                            drow["VATP"] = Utils.ToDouble(line.Substring(176, 5).Trim());

                            // A V flag at offset 246 means W/Rate and M means MRP, in either case;
                            // any other value leaves VATON empty.
                            vatOn = Utils.ToString(line.Substring(246, 1).Trim());
                            if (vatOn.Trim().ToUpper() == "V")
                            {
                                drow["VATON"] = "W/Rate";
                            }
                            else if(vatOn.Trim().ToUpper() == "M")
                            {
                                drow["VATON"] = "MRP";
                            }
                            else {
                                drow["VATON"] = "";
                            }
                            drow["VATSales"] = "Inclusive";
                            drow["RefUnique"] = Guid.NewGuid();
                            // Challan number and date are cut from the same positions as the bill
                            // number and date.
                            drow["ChallanNumber"] = Utils.ToString(line.Substring(0, 8).Trim());
                            drow["ChallanDate"] = Utils.ToDateTime(line.Substring(8, 10));
                            drow["Reason"] = string.Empty;
                            drow["PTR"] = 0;
                            drow["PTS"] = 0;
                            drow["Excise"] = 0;
                            drow["Remarks"] = string.Empty;
                            drow["SchemeP"] = 0;
                            // Scheme amount is read from characters 153-161.
                            drow["SchemeRs"] = Utils.ToDouble(line.Substring(153, 9).Trim());
                            drow["DiscountP"] = 0;
                            drow["DiscountRs"] = 0;
                            drow["AddlTax"] = 0;
                            drow["BatchID"] = Guid.Empty;
                            drow["BatchDateTime"] = DateTime.MinValue;
                            drow["SenderProductCreationDate"] = DateTime.MinValue;
                            drow["PartyCode"] = partyCode;
                            drow["PartyName"] = partyName;

                            dt.Rows.Add(drow);
                        }
                        else
                        {
                            // Stops at the first line of the wrong length and returns what has
                            // been read so far.
                            return dt;
                        }
                    }
                }
            }
            return dt;
        }
    }
}
