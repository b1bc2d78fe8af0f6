/*
 * Reads a pipe-delimited invoice file with one product line per row and maps each row onto the GST
 * invoice table from Invoice.BlankGSTInvoice. After confirming that all required column headings
 * exist, Read rebuilds the packed invoice date and the short expiry forms as day/month/year
 * strings. It moves a parsed expiry to the last day of its month and derives a cash discount from
 * the line amounts. Tax rates, tax amounts, taxable amount, PTR, PTS and bill total are copied
 * from the file as given, and every data row becomes an invoice row.
 */
using System;
using System.Data;
using System.IO;
using System.Xml;

using Prompt.Library.DataReader;
using Prompt.Library;

namespace Prompt.Import
{
	public class PharmaExcelGST : IImportFormat
	{
		/// <summary>
		/// Target table created in the constructor; Read appends one row per data row and returns
		/// this same table.
		/// </summary>
		private DataTable dtInvoice;

		public PharmaExcelGST()
		{
			dtInvoice = Invoice.BlankGSTInvoice;
		}
		#region IImportFormat Members

		/// <summary>
		/// An input with no data rows skips the heading checks and returns the table unchanged.
		/// Read failures are wrapped with the format name, and any missing heading throws before
		/// rows are built.
		/// </summary>
		public DataTable Read(string inFile, string partyCode, string partyName)
		{
			// Per-row working values, reassigned on every pass of the loop below.
			string invoiceDate = string.Empty;
			string expiry = string.Empty;
			DateTime dtExpiry;
			double cashDiscount = 0;

			DataTable dtExcel;
			try
			{
                CSVReader excelReader = new CSVReader(new FileInfo(inFile), '|');
				dtExcel = excelReader.CreateDataTable(true);
			}
			catch (Exception ex)
			{
				throw new Exception("\r\nPharmaExcelGST: Failed to Read Invoice", ex);
			}


			// Set when any of the thirty-two required headings is absent; all are tested before
			// the single throw.
			bool formatError = false;

			if (dtExcel.Rows.Count > 0)
			{
				#region Check Columns

				if (!dtExcel.Columns.Contains("Invoice#"))
				{
					formatError = true;
				}
				if (!dtExcel.Columns.Contains("InvoiceDate"))
				{
					formatError = true;
				}
				if (!dtExcel.Columns.Contains("ProductCode"))
				{
					formatError = true;
				}
				if (!dtExcel.Columns.Contains("Product"))
				{
					formatError = true;
				}
				if (!dtExcel.Columns.Contains("Pack"))
				{
					formatError = true;
				}
				if (!dtExcel.Columns.Contains("Company"))
				{
					formatError = true;
				}
				if (!dtExcel.Columns.Contains("MRP"))
				{
					formatError = true;
				}
				if (!dtExcel.Columns.Contains("Batch"))
				{
					formatError = true;
				}
				if (!dtExcel.Columns.Contains("Expiry"))
				{
					formatError = true;
				}
				if (!dtExcel.Columns.Contains("Qty"))
				{
					formatError = true;
				}
				if (!dtExcel.Columns.Contains("Free"))
				{
					formatError = true;
				}
				if (!dtExcel.Columns.Contains("Rate"))
				{
					formatError = true;
				}
				if (!dtExcel.Columns.Contains("Amount"))
				{
					formatError = true;
				}
				if (!dtExcel.Columns.Contains("CashDiscount%"))
				{
					formatError = true;
				}
				if (!dtExcel.Columns.Contains("ProductDiscount%"))
				{
					formatError = true;
				}
				if (!dtExcel.Columns.Contains("ProductDiscount"))
				{
					formatError = true;
				}
				if (!dtExcel.Columns.Contains("ExtraScheme%"))
				{
					formatError = true;
				}
				if (!dtExcel.Columns.Contains("ExtraScheme"))
				{
					formatError = true;
				}
				if (!dtExcel.Columns.Contains("TaxableAmount"))
				{
					formatError = true;
				}
				if (!dtExcel.Columns.Contains("SGST"))
				{
					formatError = true;
				}
				if (!dtExcel.Columns.Contains("SGSTAmount"))
				{
					formatError = true;
				}
				if (!dtExcel.Columns.Contains("CGST"))
				{
					formatError = true;
				}
				if (!dtExcel.Columns.Contains("CGSTAmount"))
				{
					formatError = true;
				}
				if (!dtExcel.Columns.Contains("IGST"))
				{
					formatError = true;
				}
				if (!dtExcel.Columns.Contains("IGSTAmount"))
				{
					formatError = true;
				}
				if (!dtExcel.Columns.Contains("Cess"))
				{
					formatError = true;
				}
				if (!dtExcel.Columns.Contains("CessAmount"))
				{
					formatError = true;
				}
				if (!dtExcel.Columns.Contains("PTR"))
				{
					formatError = true;
				}
				if (!dtExcel.Columns.Contains("PTS"))
				{
					formatError = true;
				}
				if (!dtExcel.Columns.Contains("HSN"))
				{
					formatError = true;
				}
				if (!dtExcel.Columns.Contains("BillAmount"))
				{
					formatError = true;
				}
				if (!dtExcel.Columns.Contains("Type"))
				{
					formatError = true;
				}
				
							

				#endregion

				if (formatError)
				{
					throw new Exception("\r\nPharmaExcelGST: Format not matching with system, Please contact Provider!");
				}
				else
				{
					for (int indRows = 0; indRows < dtExcel.Rows.Count; indRows++)
					{
						invoiceDate = Utils.ToString(dtExcel.Rows[indRows]["InvoiceDate"]);
						// A value shorter than eight characters gets one leading zero; only a
						// value that then has exactly eight characters is rearranged, and any
						// other length is passed on unchanged.
						if (invoiceDate.Length < 8)
						{
							invoiceDate = "0" + invoiceDate;
						}
						if (invoiceDate.Length == 8)
						{
							// Eight characters are read as year, month, day and rebuilt as
							// day/month/year: 20170705 becomes 05/07/2017.
							invoiceDate = invoiceDate.Substring(6, 2) + "/" + invoiceDate.Substring(4, 2) + "/" + invoiceDate.Substring(0, 4);
						}

						expiry = Utils.ToString(dtExcel.Rows[indRows]["Expiry"]);
						// Month with two-digit year: 07/19 becomes 01/07/2019, which is already
						// ten characters and so passes the steps below untouched.
						if (expiry.Length == 5 && expiry.Contains("/"))
						{
							expiry = "01/" + expiry.Substring(0, 2) + "/20" + expiry.Substring(3, 2);
						}

						// A five-character value without a slash gains a leading zero, so 72019
						// becomes 072019 and is then handled as month plus four-digit year.
						if (expiry.Length < 6)
						{
							expiry = "0" + expiry;
						}
						if (expiry.Length == 6)
						{
							// Six characters are read as month then year: 072019 becomes
							// 01/07/2019.
							expiry = "01/" + expiry.Substring(0, 2) + "/" + expiry.Substring(2, 4);
						}
						// Anything still shorter than ten characters is blanked before parsing.
						if (expiry.Length < 10)
						{
							expiry = string.Empty;
						}
						dtExpiry = Utils.ToDateTime(expiry);
						// A parsed expiry is moved to the last day of its month: 01/07/2019 plus
						// one month is 01/08/2019, and subtracting its day number 1 gives
						// 31/07/2019. The step is skipped when the result is DateTime.MinValue.
						if (dtExpiry != DateTime.MinValue)
						{
							dtExpiry = dtExpiry.AddMonths(1);
							dtExpiry = dtExpiry.AddDays(-dtExpiry.Day);
						}
						DataRow dr;
						dr = dtInvoice.NewRow();

						dr["UniqueId"] = Guid.NewGuid();
						// Serial follows the source row index, starting at 1.
						dr["SerialNo"] = indRows + 1;

						dr["BillNumber"] = Utils.ToString(dtExcel.Rows[indRows]["Invoice#"]);
						dr["BillDate"] = Utils.ToDateTime(invoiceDate);
						dr["ChallanNumber"] = string.Empty;
						dr["ChallanDate"] = DateTime.MinValue;
						dr["AwacsUPC"] = string.Empty;
						dr["SenderProductCode"] = Utils.ToString(dtExcel.Rows[indRows]["ProductCode"]);
						dr["SenderProductName"] = Utils.ToString(dtExcel.Rows[indRows]["Product"]).Trim();
						dr["SenderProductPack"] = Utils.ToString(dtExcel.Rows[indRows]["Pack"]).Trim();
						dr["SenderProductCreationDate"] = DateTime.MinValue;
						dr["HSN"] = Utils.ToString(dtExcel.Rows[indRows]["HSN"]);
						dr["ProductCode"] = Utils.ToString(dtExcel.Rows[indRows]["ProductCode"]);
						dr["ProductName"] = Utils.ToString(dtExcel.Rows[indRows]["Product"]).Trim();
						dr["ProductPack"] = Utils.ToString(dtExcel.Rows[indRows]["Pack"]).Trim();
						dr["CompanyName"] = Utils.ToString(dtExcel.Rows[indRows]["Company"]).Trim();
						dr["MasterProductCode"] = 0;
						dr["MRP"] = Utils.ToDouble(dtExcel.Rows[indRows]["MRP"]);
						dr["Batch"] = Utils.ToString(dtExcel.Rows[indRows]["Batch"]);
						dr["Expiry"] = dtExpiry;
						dr["Qty"] = Utils.ToDouble(dtExcel.Rows[indRows]["Qty"]);
						dr["Free"] = Utils.ToDouble(dtExcel.Rows[indRows]["Free"]);
						dr["Rate"] = Utils.ToDouble(dtExcel.Rows[indRows]["Rate"]);
						dr["Amount"] = Utils.ToDouble(dtExcel.Rows[indRows]["Amount"]);
						// Cash discount applies to what is left after extra scheme and product
						// discount: Amount 1000, ExtraScheme 50, ProductDiscount 50 and
						// CashDiscount% 2 give 900 * 2 / 100 = 18.
						cashDiscount = Utils.ToDouble(dtExcel.Rows[indRows]["Amount"]) -
							Utils.ToDouble(dtExcel.Rows[indRows]["ExtraScheme"]) -
							Utils.ToDouble(dtExcel.Rows[indRows]["ProductDiscount"]);
						cashDiscount = cashDiscount * Utils.ToDouble(dtExcel.Rows[indRows]["CashDiscount%"])/100;
						dr["AddlSchemePerc"] = Utils.ToDouble(dtExcel.Rows[indRows]["ExtraScheme%"]);
						dr["AddlSchemeAmount"] = Utils.ToDouble(dtExcel.Rows[indRows]["ExtraScheme"]);
						// Product and cash discounts are merged into the additional-discount
						// columns: the percentages are summed, and the amount becomes
						// ProductDiscount 50 + 18 = 68 in the example above.
						dr["AddlDiscountPerc"] = Utils.ToDouble(dtExcel.Rows[indRows]["ProductDiscount%"]) + Utils.ToDouble(dtExcel.Rows[indRows]["CashDiscount%"]);
						dr["AddlDiscountAmount"] = Utils.ToDouble(dtExcel.Rows[indRows]["ProductDiscount"]) + cashDiscount;
						dr["DiscountPerc"] = 0;
						dr["DiscountAmount"] = 0;
						// The file's Type value is carried in Reason.
						dr["Reason"] = Utils.ToString(dtExcel.Rows[indRows]["Type"]);
						// Taxable value and every tax figure are taken from the file, not
						// recomputed from the amounts and discounts above.
						dr["TaxableAmount"] = Utils.ToDouble(dtExcel.Rows[indRows]["TaxableAmount"]);
						dr["SGST"] = Utils.ToDouble(dtExcel.Rows[indRows]["SGST"]);
						dr["SGSTAmount"] = Utils.ToDouble(dtExcel.Rows[indRows]["SGSTAmount"]);
						dr["CGST"] = Utils.ToDouble(dtExcel.Rows[indRows]["CGST"]);
						dr["CGSTAmount"] = Utils.ToDouble(dtExcel.Rows[indRows]["CGSTAmount"]);
						dr["IGST"] = Utils.ToDouble(dtExcel.Rows[indRows]["IGST"]);
						dr["IGSTAmount"] = Utils.ToDouble(dtExcel.Rows[indRows]["IGSTAmount"]);
						dr["Cess"] = Utils.ToDouble(dtExcel.Rows[indRows]["Cess"]);
						dr["CessAmount"] = Utils.ToDouble(dtExcel.Rows[indRows]["CessAmount"]);
						dr["CrNote"] = string.Empty;
						dr["CrNoteAmount"] = 0;
						dr["BillAmount"] = Utils.ToDouble(dtExcel.Rows[indRows]["BillAmount"]);
						dr["PTR"] = Utils.ToDouble(dtExcel.Rows[indRows]["PTR"]);
						dr["PTS"] = Utils.ToDouble(dtExcel.Rows[indRows]["PTS"]);
						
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
		#endregion
	}
}
