/*
 * Parses a semicolon-delimited text export line by line into the invoice table from
 * Invoice.BlankInvoice, which carries VAT and excise columns rather than GST ones. Lines starting
 * with C001001 set a sender name that is carried onto later item lines. Lines starting with T,
 * four digits and 001 each become one invoice row, with fields read by fixed position. A failure
 * on any line stops the read with an exception giving the line counter and the raw text.
 */
using System;
using System.Data;
using System.IO;
using System.Text.RegularExpressions;
using Prompt.Library;

namespace Prompt.Import {
    public class Marg : IImportFormat {
        DataTable dt;
        /// <summary>
        /// Line counter used in error messages. It is incremented for every line read, including
        /// blank ones, and is never reset, so on a reused instance it keeps counting on from the
        /// previous file.
        /// </summary>
        int row;
        /// <summary>
        /// Matches item lines: the letter T in either case, exactly four digits, then 001 at the
        /// very start of the line.
        /// </summary>
        Regex validProduct = new Regex(@"^T[0-9]{4,4}001", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        Regex senderRegex = new Regex(@"^C001001", RegexOptions.Compiled | RegexOptions.IgnoreCase);
		public Marg() {
            dt = Invoice.BlankInvoice;
		}

        public DataTable Read(string inFile, string partyCode, string partyName)
        {
            using (FileStream stream = File.OpenRead(@inFile))
            {
                using (StreamReader reader = new StreamReader(stream))
                {
					string line = string.Empty;
					string billNumber = string.Empty;
					string sender = string.Empty;
					DateTime billDate = DateTime.MinValue;
                    while (reader.Peek() >= 0)
                    {
						line = reader.ReadLine();
						row++;
						if(!String.IsNullOrEmpty(line.Trim())) {
                        	try
                        	{
                                // The sender is the second field of the sender line and stays in
                                // effect for all following item lines. Item lines that come before
                                // any sender line get an empty sender.
                                if (senderRegex.IsMatch(line))
                                    sender = line.Split(';')[1];
                                if (validProduct.IsMatch(line))
                                {
                                    // Fields are taken by fixed index up to 30, so an item line
                                    // needs at least 31 semicolon-separated fields. Fewer fields
                                    // raise an IndexOutOfRangeException, which the catch below
                                    // rewraps.
                                    string[] arr = line.Split(';');
                                    if (arr.Length > 0)
                                    {
                                        billNumber = arr[3].Trim();
                                        billDate = Utils.ToDateTime(arr[4].Trim());
                                        DataRow saleRow = dt.NewRow();
                                        saleRow["Sender"] = sender.Trim();
                                        saleRow["BillNumber"] = billNumber;
                                        saleRow["BillDate"] = billDate;
                                        saleRow["AwacsUPC"] = string.Empty;
                                        saleRow["SenderProductCode"] = arr[22];
                                        saleRow["SenderProductName"] = arr[1].Trim();
                                        saleRow["SenderProductPack"] = string.Empty;
                                        saleRow["ProductName"] = arr[1].Trim();
                                        saleRow["ProductPack"] = string.Empty;
                                        saleRow["Batch"] = arr[17].Trim();
                                        saleRow["Expiry"] = Utils.ToDateTime(arr[20]);
                                        // Field 5 is used as PTR, PTS and Rate alike, and Amount
                                        // is field 5 times the quantity in field 7, e.g. 42.5 × 4
                                        // = 170.
                                        saleRow["PTR"] = Utils.ToDouble(arr[5].Trim());
                                        saleRow["PTS"] = Utils.ToDouble(arr[5].Trim());
                                        saleRow["Excise"] = Utils.ToDouble(arr[26].Trim());
                                        saleRow["Rate"] = Utils.ToDouble(arr[5].Trim());
                                        saleRow["MRP"] = Utils.ToDouble(arr[12].Trim());
                                        saleRow["Amount"] = Utils.ToDouble(arr[5].Trim()) * Utils.ToDouble(arr[7].Trim());
                                        saleRow["Qty"] = Utils.ToDouble(arr[7].Trim());
                                        saleRow["Free"] = Utils.ToDouble(arr[8].Trim());
                                        saleRow["VATP"] = Utils.ToDouble(arr[24].Trim());
                                        // VAT is stored as the rate from field 24 plus two fixed
                                        // mode strings; no VAT amount is computed here.
                                        saleRow["VATON"] = "W/Rate";
                                        saleRow["VATSales"] = "Inclusive";
                                        saleRow["DiscountP"] = Utils.ToDouble(arr[15].Trim());
                                        saleRow["DiscountRs"] = Utils.ToDouble(arr[30].Trim());
                                        saleRow["SchemeP"] = 0.00;
                                        saleRow["SchemeRs"] = 0.00;
                                        saleRow["RefUnique"] = Guid.NewGuid();
                                        // Challan number and date are copied from the bill number
                                        // and bill date.
                                        saleRow["ChallanNumber"] = billNumber;
                                        saleRow["ChallanDate"] = billDate;
                                        saleRow["Reason"] = string.Empty;
                                        saleRow["Remarks"] = string.Empty;
                                        saleRow["AddlTax"] = 0;
                                        saleRow["BatchID"] = Guid.Empty;
                                        saleRow["BatchDateTime"] = DateTime.MinValue;
                                        saleRow["SenderProductCreationDate"] = DateTime.MinValue;
                                        saleRow["PartyCode"] = partyCode;
                                        saleRow["PartyName"] = partyName;
                                        dt.Rows.Add(saleRow);
                                    }
                                }
                        	}
                        	catch (Exception e)
                        	{
                            	// The new exception carries the original message text, the line
                            	// counter and the raw line.
                            	throw new Exception(string.Format("Exception: {0},  Line: {1},  Raw Data: {2}", e.Message, row, line));
                        	}
						}
                    }
                }
            }
            return dt;
        }
	}
}
