/*
 * Reads a comma-separated invoice file and maps it onto the GST invoice table supplied by
 * Invoice.BlankGSTInvoice. A Type column marks each row as a header (H), detail (D) or footer (F)
 * entry. Read first checks that every expected column heading exists. It then makes one pass to
 * collect the bill number and date from header rows and the bill amount from the footer row, and a
 * second pass that turns each detail row into an invoice row. Line value, discount amount and the
 * SGST/CGST split are computed here rather than copied from the file.
 */
using System;
using System.Data;
using System.IO;
using System.Xml;

using Prompt.Library.DataReader;
using Prompt.Library;

namespace Prompt.Import
{
	public class KlusterGST : IImportFormat
	{
		/// <summary>
		/// Target table created in the constructor; Read appends one row per accepted detail line
		/// and returns this same table.
		/// </summary>
		private DataTable dtInvoice;

		public KlusterGST()
		{
			dtInvoice = Invoice.BlankGSTInvoice;
		}
		#region IImportFormat Members

		/// <summary>
		/// An input with no data rows skips every check and returns the table as it is. Read
		/// failures are rethrown wrapped with the format name, and a missing heading raises a
		/// format exception before any row is added.
		/// </summary>
		public DataTable Read(string inFile, string partyCode, string partyName)
		{
			DataTable dtExcel;
			try
			{
                CSVReader excelReader = new CSVReader(new FileInfo(inFile),',');
				dtExcel = excelReader.CreateDataTable(true);
			}
			catch (Exception ex)
			{
				throw new Exception("\r\nKlusterGST: Failed to Read Invoice", ex);
			}


			// Set when any of the fourteen required headings is missing; the checks do not stop
			// early, so all are tested before the single throw.
			bool formatError = false;

			if (dtExcel.Rows.Count > 0)
			{
				#region Check Columns

				if (!dtExcel.Columns.Contains("Type"))
				{
					formatError = true;
				}
				if (!dtExcel.Columns.Contains("Code"))
				{
					formatError = true;
				}
				if (!dtExcel.Columns.Contains("Name"))
				{
					formatError = true;
				}
				if (!dtExcel.Columns.Contains("Packing"))
				{
					formatError = true;
				}
				if (!dtExcel.Columns.Contains("Quantity"))
				{
					formatError = true;
				}
				if (!dtExcel.Columns.Contains("Free"))
				{
					formatError = true;
				}
				if (!dtExcel.Columns.Contains("Selling Rate"))
				{
					formatError = true;
				}
				if (!dtExcel.Columns.Contains("MRP"))
				{
					formatError = true;
				}
				if (!dtExcel.Columns.Contains("Batch No."))
				{
					formatError = true;
				}
				if (!dtExcel.Columns.Contains("Exp. Date"))
				{
					formatError = true;
				}
				if (!dtExcel.Columns.Contains("Discount"))
				{
					formatError = true;
				}
				if (!dtExcel.Columns.Contains("VAT %"))
				{
					formatError = true;
				}
				if (!dtExcel.Columns.Contains("VAT Amt"))
				{
					formatError = true;
				}
				if (!dtExcel.Columns.Contains("Amount"))
				{
					formatError = true;
				}

				#endregion

				if (formatError)
				{
					throw new Exception("\r\nKlusterGST: Format not matching with system, Please contact Provider!");
				}
				else
				{
					// Filled by the first pass, where Code holds the label and Name holds the
					// value; if a label repeats, the later row wins.
					string BillNumber = string.Empty;
					DateTime BillDate = DateTime.MinValue;
					double DocumentAmount = 0;

					for (int indRows = 0; indRows < dtExcel.Rows.Count; indRows++)
					{
						if (Utils.ToString(dtExcel.Rows[indRows]["Type"]) == "H")
						{
							if (Utils.ToString(dtExcel.Rows[indRows]["Code"]).Trim().Equals("Inv.No.", StringComparison.InvariantCultureIgnoreCase)) 
							{
								BillNumber = Utils.ToString(dtExcel.Rows[indRows]["Name"]);
							}
							if (Utils.ToString(dtExcel.Rows[indRows]["Code"]).Trim().Equals("Inv. Date", StringComparison.InvariantCultureIgnoreCase)) 
							{
								BillDate = Utils.ToDateTime(dtExcel.Rows[indRows]["Name"]);
							}
						}
						if (Utils.ToString(dtExcel.Rows[indRows]["Type"]) == "F") 
						{
							if (Utils.ToString(dtExcel.Rows[indRows]["Code"]).Trim().Equals("Bill Amount", StringComparison.InvariantCultureIgnoreCase)) 
							{
								DocumentAmount = Utils.ToDouble(dtExcel.Rows[indRows]["Name"]);
							}
						}
					}

					// Detail rows are kept only when both a bill number and a bill date were
					// found; otherwise the loop adds nothing and the table comes back without new
					// rows.
					for (int indRows = 0; indRows < dtExcel.Rows.Count; indRows++)
					{
						if (Utils.ToString(dtExcel.Rows[indRows]["Type"]) == "D" &&
							BillDate != DateTime.MinValue && 
							!string.IsNullOrEmpty(BillNumber))
						{
							DataRow dr;
							dr = dtInvoice.NewRow();
							
							dr["UniqueId"] = Guid.NewGuid();
							// Serial follows the source row position, so header rows leave gaps:
							// for rows H, H, D, D, F the two detail lines get serials 3 and 4.
							dr["SerialNo"] = indRows + 1;
							
							dr["BillNumber"] = BillNumber;
							dr["BillDate"] = BillDate;
							dr["ChallanNumber"] = string.Empty;
							dr["ChallanDate"] = DateTime.MinValue;
							dr["AwacsUPC"] = string.Empty;
							dr["SenderProductCode"] = Utils.ToString(dtExcel.Rows[indRows]["Code"]).Trim();
							dr["SenderProductName"] = Utils.ToString(dtExcel.Rows[indRows]["Name"]).Trim();
							dr["SenderProductPack"] = Utils.ToString(dtExcel.Rows[indRows]["Packing"]).Trim();
							dr["SenderProductCreationDate"] = DateTime.MinValue;
							dr["HSN"] = string.Empty;
							dr["ProductCode"] = Utils.ToString(dtExcel.Rows[indRows]["Code"]).Trim();
							dr["ProductName"] = Utils.ToString(dtExcel.Rows[indRows]["Name"]).Trim();
							dr["ProductPack"] = Utils.ToString(dtExcel.Rows[indRows]["Packing"]).Trim();
							dr["CompanyName"] = string.Empty;
							dr["MasterProductCode"] = 0;
							
							dr["MRP"] = Utils.ToDouble(dtExcel.Rows[indRows]["MRP"]);
							dr["Batch"] = Utils.ToString(dtExcel.Rows[indRows]["Batch No."]).Trim();
							dr["Expiry"] = Utils.ToDateTime(dtExcel.Rows[indRows]["Exp. Date"]);
							dr["Qty"] = Utils.ToDouble(dtExcel.Rows[indRows]["Quantity"]);
							dr["Free"] = Utils.ToDouble(dtExcel.Rows[indRows]["Free"]);
							dr["Rate"] = Utils.ToDouble(dtExcel.Rows[indRows]["Selling Rate"]);
							// Line value is recomputed rather than read from the Amount column:
							// Qty 10 at Rate 25 gives 250.
							dr["Amount"] = Utils.ToDouble(dr["Qty"]) * Utils.ToDouble(dr["Rate"]);
							dr["AddlSchemePerc"] = 0;
							dr["AddlSchemeAmount"] = 0;
							dr["AddlDiscountPerc"] = Utils.ToDouble(dtExcel.Rows[indRows]["Discount"]);
							// Discount is a percentage of that line value: 250 at 20 gives 50, and
							// TaxableAmount below becomes 250 - 0 - 50 - 0 = 200.
							dr["AddlDiscountAmount"] = Utils.ToDouble(dr["Amount"]) * Utils.ToDouble(dr["AddlDiscountPerc"]) / 100;
							dr["DiscountPerc"] = 0;
							dr["DiscountAmount"] = 0;
							dr["Reason"] = string.Empty;
							dr["TaxableAmount"] = Utils.ToDouble(dr["Amount"]) - 
													Utils.ToDouble(dr["AddlSchemeAmount"]) -
													Utils.ToDouble(dr["AddlDiscountAmount"]) - 
													Utils.ToDouble(dr["DiscountAmount"]);
							// VAT % is split evenly into SGST and CGST: 12 gives 6 each, and each
							// amount is rounded to two decimals, so 200 at 6% gives 12.00.
							dr["SGST"] = Utils.ToDouble(dtExcel.Rows[indRows]["VAT %"]) / 2;
							dr["SGSTAmount"] = Math.Round(Utils.ToDouble(dr["TaxableAmount"]) * Utils.ToDouble(dr["SGST"]) / 100, 2);
							dr["CGST"] = Utils.ToDouble(dtExcel.Rows[indRows]["VAT %"]) / 2;
							dr["CGSTAmount"] = Math.Round(Utils.ToDouble(dr["TaxableAmount"]) * Utils.ToDouble(dr["CGST"]) / 100, 2);
							dr["IGST"] = 0;
							dr["IGSTAmount"] = 0;
							dr["Cess"] = 0;
							dr["CessAmount"] = 0;
							dr["CrNote"] = string.Empty;
							dr["CrNoteAmount"] = 0;
							// Every line of the bill carries the same footer total, or 0 when no
							// Bill Amount footer row was seen.
							dr["BillAmount"] = DocumentAmount;
							dr["PTR"] = 0;
							dr["PTS"] = 0;
							
							dr["PartyCode"] = partyCode;
							dr["PartyName"] = partyName;
							
							dr["BatchId"] = Guid.Empty;
							dr["BatchDateTime"] = DateTime.MinValue;
							dr["Remarks"] = string.Empty;
							dtInvoice.Rows.Add(dr);
						}
					}
				}
			}
			return dtInvoice;
		}
		#endregion
	}
}
