/*
 * Reads a comma-separated invoice export and maps each product line onto the GST invoice table
 * from Invoice.BlankGSTInvoice. Read checks that all required headings exist, then walks the rows,
 * skipping any whose PTS/NDP cell reads Total:. Document date, batch and expiry cells may arrive
 * wrapped as ="..." and are unwrapped before use. Line value is recomputed from quantity and the
 * PTS/NDP price. Taxable value and tax figures come from the file, with SGST and UGST folded into
 * the SGST columns.
 */
using System;
using System.Data;
using System.IO;
using System.Xml;

using Prompt.Library.DataReader;
using Prompt.Library;

namespace Prompt.Import
{
	public class SanofiGST :IImportFormat
	{
		/// <summary>
		/// Target table created in the constructor; Read appends one row per product line and
		/// returns this same table.
		/// </summary>
		private DataTable dtInvoice;

		public SanofiGST()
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
			DataTable dtExcel;
			// Scratch string reused for the three cells that need unwrapping.
			string sValue;
			try
			{
                CSVReader excelReader = new CSVReader(new FileInfo(inFile),',');
				dtExcel = excelReader.CreateDataTable(true);
			}
			catch (Exception ex)
			{
				throw new Exception("\r\nSanofiGST: Failed to Read Invoice", ex);
			}


			// Set when any of the twenty-three required headings is missing; all are tested before
			// the single throw.
			bool formatError = false;

			if (dtExcel.Rows.Count > 0)
			{
				#region Check Columns

				if (!dtExcel.Columns.Contains("Doc_No"))
				{
					formatError = true;
				}
				if (!dtExcel.Columns.Contains("Doc_Date"))
				{
					formatError = true;
				}
				if (!dtExcel.Columns.Contains("Product_Code"))
				{
					formatError = true;
				}
				if (!dtExcel.Columns.Contains("HSN_CODE"))
				{
					formatError = true;
				}
				if (!dtExcel.Columns.Contains("Product_Name"))
				{
					formatError = true;
				}
				if (!dtExcel.Columns.Contains("UOM"))
				{
					formatError = true;
				}
				if (!dtExcel.Columns.Contains("Charged_Qty"))
				{
					formatError = true;
				}
				if (!dtExcel.Columns.Contains("Free_Qty"))
				{
					formatError = true;
				}
				if (!dtExcel.Columns.Contains("Batch_No"))
				{
					formatError = true;
				}
				if (!dtExcel.Columns.Contains("EXP_Date"))
				{
					formatError = true;
				}
				if (!dtExcel.Columns.Contains("MRP"))
				{
					formatError = true;
				}
				if (!dtExcel.Columns.Contains("PTR/WP"))
				{
					formatError = true;
				}
				if (!dtExcel.Columns.Contains("PTS/NDP"))
				{
					formatError = true;
				}
				if (!dtExcel.Columns.Contains("SGST%"))
				{
					formatError = true;
				}
				if (!dtExcel.Columns.Contains("SGSTR"))
				{
					formatError = true;
				}
				if (!dtExcel.Columns.Contains("UGST%"))
				{
					formatError = true;
				}
				if (!dtExcel.Columns.Contains("UGSTR"))
				{
					formatError = true;
				}
				if (!dtExcel.Columns.Contains("CGST%"))
				{
					formatError = true;
				}
				if (!dtExcel.Columns.Contains("CGSTR"))
				{
					formatError = true;
				}
				if (!dtExcel.Columns.Contains("IGST%"))
				{
					formatError = true;
				}
				if (!dtExcel.Columns.Contains("IGSTR"))
				{
					formatError = true;
				}
				if (!dtExcel.Columns.Contains("C_DISC"))
				{
					formatError = true;
				}
				if (!dtExcel.Columns.Contains("TAXABLE"))
				{
					formatError = true;
				}
				

							

				#endregion

				if (formatError)
				{
					throw new Exception("\r\nSanofiGST: Format not matching with system, Please contact Provider!");
				}
				else
				{
					for (int indRows = 0; indRows < dtExcel.Rows.Count; indRows++)
					{
						// Total rows are recognised only by the exact text Total: in the rate
						// column; any other row, including a blank one, becomes an invoice row.
						if (Utils.ToString(dtExcel.Rows[indRows]["PTS/NDP"]) != "Total:")
						{
							DataRow dr;
							dr = dtInvoice.NewRow();


							dr["UniqueId"] = Guid.NewGuid();
							// Serial uses the source row index, so a skipped total row leaves a
							// gap in the numbering.
							dr["SerialNo"] = indRows + 1;

							dr["BillNumber"] = Utils.ToString(dtExcel.Rows[indRows]["Doc_No"]);

							sValue = Utils.ToString(dtExcel.Rows[indRows]["Doc_Date"]);
							// Strips leading = signs and then quotes from both ends, so the cell
							// text ="05/07/2017" becomes 05/07/2017 before parsing.
							sValue = sValue.TrimStart(new char[]{'='});
							sValue = sValue.TrimStart(new char[]{'"'});
							sValue = sValue.TrimEnd(new char[]{'"'});
							dr["BillDate"] = Utils.ToDateTime(sValue);

							dr["ChallanNumber"] = string.Empty;
							dr["ChallanDate"] = DateTime.MinValue;
							dr["AwacsUPC"] = string.Empty;
							dr["SenderProductCode"] = Utils.ToString(dtExcel.Rows[indRows]["Product_Code"]);
							dr["SenderProductName"] = Utils.ToString(dtExcel.Rows[indRows]["Product_Name"]).Trim();
							dr["SenderProductPack"] = Utils.ToString(dtExcel.Rows[indRows]["UOM"]).Trim();
							dr["SenderProductCreationDate"] = DateTime.MinValue;
							dr["HSN"] = Utils.ToString(dtExcel.Rows[indRows]["HSN_CODE"]);
							dr["ProductCode"] = Utils.ToString(dtExcel.Rows[indRows]["Product_Code"]);
							dr["ProductName"] = Utils.ToString(dtExcel.Rows[indRows]["Product_Name"]).Trim();
							dr["ProductPack"] = Utils.ToString(dtExcel.Rows[indRows]["UOM"]).Trim();
							dr["CompanyName"] = string.Empty;
							dr["MasterProductCode"] = 0;
							dr["MRP"] = Utils.ToDouble(dtExcel.Rows[indRows]["MRP"]);

							sValue = Utils.ToString(dtExcel.Rows[indRows]["Batch_No"]);
							sValue = sValue.TrimStart(new char[]{'='});
							sValue = sValue.TrimStart(new char[]{'"'});
							sValue = sValue.TrimEnd(new char[]{'"'});
							// Batch gets the same unwrapping and is stored as the remaining text.
							dr["Batch"] = sValue;

							sValue = Utils.ToString(dtExcel.Rows[indRows]["EXP_Date"]);
							sValue = sValue.TrimStart(new char[]{'='});
							sValue = sValue.TrimStart(new char[]{'"'});
							sValue = sValue.TrimEnd(new char[]{'"'});
							dr["Expiry"] = Utils.ToDateTime(sValue);

							dr["Qty"] = Utils.ToDouble(dtExcel.Rows[indRows]["Charged_Qty"]);
							dr["Free"] = Utils.ToDouble(dtExcel.Rows[indRows]["Free_Qty"]);
							dr["Rate"] = Utils.ToDouble(dtExcel.Rows[indRows]["PTS/NDP"]);
							// Line value uses the PTS/NDP price as Rate: Qty 10 at 25 gives 250.
							dr["Amount"] = Utils.ToDouble(dr["Qty"]) * Utils.ToDouble(dr["Rate"]);
							dr["AddlSchemePerc"] = 0;
							dr["AddlSchemeAmount"] = 0;
							dr["AddlDiscountPerc"] = 0;
							// C_DISC is stored with its sign flipped, so -15 in the file becomes
							// 15 here.
							dr["AddlDiscountAmount"] = -Utils.ToDouble(dtExcel.Rows[indRows]["C_DISC"]);
							dr["DiscountPerc"] = 0;
							dr["DiscountAmount"] = 0;
							dr["Reason"] = string.Empty;
							dr["TaxableAmount"] = Utils.ToDouble(dtExcel.Rows[indRows]["TAXABLE"]);
							// SGST and UGST are added into one rate and one amount: 6% SGST with
							// 0% UGST stays 6, and 0% SGST with 6% UGST also gives 6.
							dr["SGST"] = Utils.ToDouble(dtExcel.Rows[indRows]["SGST%"]) + Utils.ToDouble(dtExcel.Rows[indRows]["UGST%"]);
							dr["SGSTAmount"] = Utils.ToDouble(dtExcel.Rows[indRows]["SGSTR"]) + Utils.ToDouble(dtExcel.Rows[indRows]["UGSTR"]);
							dr["CGST"] = Utils.ToDouble(dtExcel.Rows[indRows]["CGST%"]);
							dr["CGSTAmount"] = Utils.ToDouble(dtExcel.Rows[indRows]["CGSTR"]);
							dr["IGST"] = Utils.ToDouble(dtExcel.Rows[indRows]["IGST%"]);
							dr["IGSTAmount"] = Utils.ToDouble(dtExcel.Rows[indRows]["IGSTR"]);
							dr["Cess"] = 0;
							dr["CessAmount"] = 0;
							dr["CrNote"] = string.Empty;
							dr["CrNoteAmount"] = 0;
							// No bill total is read for this format; each line carries 0.
							dr["BillAmount"] = 0;
							dr["PTR"] = Utils.ToDouble(dtExcel.Rows[indRows]["PTR/WP"]);
							dr["PTS"] = Utils.ToDouble(dtExcel.Rows[indRows]["PTS/NDP"]);
						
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
