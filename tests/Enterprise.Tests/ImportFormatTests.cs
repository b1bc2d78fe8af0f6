/*
 * Runs the invoice readers end to end through ImportInvoice.ImportByFormat and checks named fields
 * of the pipe-delimited file that each run writes; one more test checks directly how a workbook's
 * header row names its columns. Folder gives each test a new temporary directory and is shared
 * with ImportInvoiceTests. Workbook turns a comma-separated sample into an .xlsx file in that
 * directory, so the workbook formats can keep text samples like the other formats. The theory
 * takes the output's first line as the header, finds each checked column in it by name, and
 * compares that field on the following lines.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using OfficeOpenXml;
using Prompt;
using Xunit;

namespace Enterprise.Tests
{
    /// <summary>
    /// Each format's sample (Samples/) holds two invoice lines of that reader's own layout. A
    /// sample named "X.xlsx.csv" is written into the workbook "X.xlsx" first: a dd/MM/yyyy cell
    /// becomes a date cell in Excel's built-in short date format (id 14) and a number a number cell.
    /// </summary>
    public class ImportFormatTests
    {
        /// <summary>
        /// Internal so that ImportInvoiceTests can share it. The GUID in "N" form is 32 hex digits
        /// without dashes, so each call gives a new empty folder, and cases that all write
        /// "out.txt" never see each other's files.
        /// </summary>
        internal static string Folder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "enterprise-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static string Workbook(string sample, string folder)
        {
            // The workbook takes the sample's name minus its last extension and is written to the
            // test's folder, not beside the sample: "X.xlsx.csv" becomes folder/X.xlsx, so the
            // reader is given a .xlsx name.
            string file = Path.Combine(folder, Path.GetFileNameWithoutExtension(sample));
            // The package starts empty and reaches disk only through SaveAs; the using block
            // disposes it once the file is saved.
            using (var package = new ExcelPackage())
            {
                // A single sheet holds every sample line in file order, header lines included.
                var sheet = package.Workbook.Worksheets.Add("Invoice");
                string[] lines = File.ReadAllLines(sample);
                for (int row = 0; row < lines.Length; row++)
                {
                    // This is a plain split with no quote handling, so a sample cell cannot itself
                    // contain a comma; "a,,b" gives three cells with an empty middle one.
                    string[] cells = lines[row].Split(',');
                    for (int col = 0; col < cells.Length; col++)
                    {
                        // Set by the exact dd/MM/yyyy test below. Because the invariant culture is
                        // used, "31/12/2026" becomes a DateTime on any machine, while "2026-12-31"
                        // or "1/1/2026" fail this test and fall through to the number and text
                        // cases.
                        DateTime date;
                        // Set by the number test. NumberStyles.Float allows a sign, a decimal
                        // point and an exponent but no thousands separator, so "20.5" and
                        // "9012345" become number cells while "1,250" stays text.
                        double number;
                        // Sheet cells are addressed from 1, hence row + 1 and col + 1: the first
                        // cell of the sample's first line lands in A1.
                        var cell = sheet.Cells[row + 1, col + 1];
                        if (DateTime.TryParseExact(cells[col], "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                        {
                            cell.Value = date;
                            // "mm-dd-yy" is the format string of the built-in short date format
                            // 14, so the saved cell carries a date style, as a date typed into a
                            // spreadsheet would. Empty sample cells further down are left without
                            // any value instead of being set to an empty string.
                            cell.Style.Numberformat.Format = "mm-dd-yy";
                        }
                        else if (double.TryParse(cells[col], NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                            cell.Value = number;
                        else if (cells[col].Length > 0)
                            cell.Value = cells[col];
                    }
                }
                package.SaveAs(new FileInfo(file));
            }
            // This path, not the sample's, is what the reader receives as its input file.
            return file;
        }

        /// <summary>
        /// Writes a three-line sample in the test's folder, so Workbook produces
        /// folder/headed.xlsx, and reads it directly through GetDataTableFromExcel with its header
        /// flag set.
        /// </summary>
        [Fact]
        public void AWorkbookWithAHeaderRowNamesItsColumnsByThatRow()
        {
            string folder = Folder();
            string sample = Path.Combine(folder, "headed.xlsx.csv");
            // The header names are text, while the rows mix codes (text), dd/MM/yyyy dates (date
            // cells) and quantities (number cells).
            File.WriteAllLines(sample, new[] { "code,name,exp,qty", "P1,Dolo,31/12/2026,10", "P2,Pan,30/06/2027,4" });

            var table = new Prompt.Import.MicroGST().GetDataTableFromExcel(Workbook(sample, folder), true);

            // Only the first four names are compared, so columns beyond them do not fail the test.
            Assert.Equal(new[] { "code", "name", "exp", "qty" }, table.Columns.Cast<System.Data.DataColumn>().Take(4).Select(column => column.ColumnName));
            // Two rows, not three, shows that the header row was used for names rather than kept
            // as data.
            Assert.Equal(2, table.Rows.Count);
        }

        /// <summary>
        /// Each check is "Column=first line's value|second line's value" (or one value, for the
        /// first line alone), as the output file writes it.
        /// </summary>
        [Theory]
        [InlineData("sun (gst)", "SunGST.csv", "BillNumber=INV42", "BillDate=05/03/2024 00:00:00", "Expiry=31/12/2026 00:00:00|01/06/2027 00:00:00", "Amount=250|400", "AddlDiscountAmount=5|8")]
        [InlineData("pdc", "PDC.csv", "BillNumber=PD-1", "BillDate=10/01/2024 00:00:00", "Expiry=31/12/2026 00:00:00|30/06/2027 00:00:00", "Rate=20.5|1000", "Amount=205|4000")]
        [InlineData("medica", "Medica.csv", "BillNumber=PD-1", "Qty=10|4", "Amount=199|400")]
        [InlineData("mohan", "Mohan.csv", "BillNumber=M-501", "BillDate=14/02/2024 00:00:00", "Amount=205|400", "VATON=MRP")]
        [InlineData("abbott", "Abbott.csv", "BillNumber=AB-9", "BillDate=02/03/2024 00:00:00", "Amount=180|200", "DiscountRs=0|10")]
        [InlineData("samarth", "Samarth.txt", "BillNumber=SM-77", "BillDate=20/01/2024 00:00:00", "SerialNo=1|2", "Expiry=01/12/2026 00:00:00|01/06/2027 00:00:00", "Amount=205|400")]
        [InlineData("samarth2", "Samarth2.txt", "BillNumber=SM-77", "SerialNo=1|2", "Amount=205|400")]
        [InlineData("marg", "Marg.txt", "Sender=Shree Distributors", "BillNumber=MG-12", "BillDate=15/01/2024 00:00:00", "Amount=200|400")]
        [InlineData("sanofi", "Sanofi.csv", "BillNumber=SN-3", "BillDate=05/02/2024 00:00:00", "Rate=16|35", "Amount=160|105", "VATP=5|12")]
        [InlineData("lupin", "Lupin.csv", "BillNumber=LP-8", "Expiry=31/12/2026 00:00:00|30/06/2027 00:00:00", "Rate=100|100", "Amount=1000|400", "PTS=90|85")]
        [InlineData("abbott (gst)", "AbbottGST.csv", "BillNumber=AG-1", "BillDate=01/03/2024 00:00:00", "Amount=1200|400", "AddlSchemeAmount=120|0", "TaxableAmount=1080|400", "IGST=0|12", "HSN=300490|3004", "BillAmount=1600|1600")]
        [InlineData("awacs (gst)", "AwacsGST.csv", "BillNumber=AW-5", "AwacsUPC=UPC1|UPC2", "Amount=400|250", "AddlDiscountAmount=8|5", "IGST=0|12", "BillAmount=710")]
        [InlineData("skyway (gst)", "SkywayGST.csv", "BillNumber=SK-2", "BillDate=12/02/2024 00:00:00", "Expiry=31/12/2026 00:00:00|30/06/2027 00:00:00", "Amount=500|0", "SGSTAmount=30|9", "PTS=50|0", "HSN=300490|3004", "BillAmount=724")]
        [InlineData("aristo (gst)", "AristoGST.csv", "BillNumber=AR-4", "BillDate=20/02/2024 00:00:00", "Amount=300|180", "AddlSchemeAmount=0|18", "IGST=0|12", "BillAmount=517")]
        [InlineData("cipla (gst)", "CiplaGST.csv", "BillNumber=CP-6", "AddlSchemeAmount=0|10", "TaxableAmount=400|190", "AddlDiscountAmount=4|1.9", "IGSTAmount=0|22.8")]
        [InlineData("macleods (gst)", "MacleodsGST.csv", "BillNumber=ML-3", "BillDate=04/03/2024 00:00:00", "Expiry=31/12/2026 00:00:00|01/06/2027 00:00:00", "Amount=500|100", "TaxableAmount=500|90")]
        [InlineData("mankind (gst)", "MankindGST.csv", "BillNumber=MK-1", "BillDate=11/03/2024 00:00:00", "Amount=300|220", "AddlDiscountAmount=15|10", "BillAmount=560")]
        [InlineData("comsoft (gst)", "ComsoftGST.csv", "BillNumber=CS-7", "BillDate=16/03/2024 00:00:00", "Expiry=31/12/2026 00:00:00|01/01/0001 00:00:00", "Amount=300|500", "BillAmount=900")]
        [InlineData("dr.reddy (gst)", "DrReddyGST.csv", "BillNumber=DR-11", "BillDate=08/03/2024 00:00:00", "Expiry=31/12/2026 00:00:00|30/06/2027 00:00:00", "Amount=450|200", "CGST=6|", "IGST=|12")]
        [InlineData("himalaya (gst)", "HimalayaGST.csv", "BillNumber=HM-9", "BillDate=12/03/2024 00:00:00", "Amount=500|200", "Rate=50|50", "IGSTAmount=0|24")]
        [InlineData("ipca (gst)", "IPCAGST.csv", "BillNumber=IP-4", "BillDate=19/03/2024 00:00:00", "Expiry=31/12/2026 00:00:00|30/06/2027 00:00:00", "ProductName=Zerodol, SP|Lariago \"DS\"", "TaxableAmount=380|500", "SGST=6|", "IGST=|12")]
        [InlineData("overseas (gst)", "OverseasGST.csv", "BillNumber=OV-21", "BillDate=18/03/2024 00:00:00", "Expiry=31/12/2026 00:00:00|30/06/2027 00:00:00", "ProductName=Hepamerz, 150ml|Ursocol", "Amount=600|400", "TaxableAmount=600|360")]
        [InlineData("marg (gst)", "MargGST.csv", "BillNumber=MG-31", "BillDate=21/03/2024 00:00:00", "Expiry=31/12/2026 00:00:00|01/06/2027 00:00:00", "Amount=500|100", "SGST=6|2.5", "CGSTAmount=30|2.25", "BillAmount=654.5")]
        [InlineData("swil (gst)", "SWILGST.csv", "BillNumber=SW-8", "Amount=100|200", "AddlDiscountAmount=0|20", "TaxableAmount=100|180", "SGSTAmount=6|16.2")]
        [InlineData("marg2 (gst)", "MargGST2.txt", "SerialNo=1|2", "BillNumber=MG2-5", "BillDate=23/03/2024 00:00:00", "Amount=500|100", "SGST=6|2.5", "BillAmount=1234")]
        [InlineData("painkiller", "Painkiller.csv", "BillNumber=PK-1", "BillDate=27/03/2024 00:00:00", "Amount=250|180", "TaxableAmount=225|180", "SGSTAmount=13.5|16.2", "BillAmount=455.4")]
        [InlineData("matrix", "Matrix.csv", "SerialNo=1|2", "BillNumber=MX-2", "BillDate=25/03/2024 00:00:00", "Expiry=31/12/2026 00:00:00|30/06/2027 00:00:00", "Amount=150|200", "AddlDiscountAmount=0|20")]
        [InlineData("corona (gst)", "CoronaGST.csv", "SerialNo=1|2", "BillNumber=CR-6", "BillDate=26/03/2024 00:00:00", "Amount=120|150", "IGSTAmount=0|18")]
        [InlineData("c square (gst)", "CSquareGST.csv", "SerialNo=1|2", "BillNumber=CQ-77", "Expiry=31/12/2026 00:00:00|30/06/2027 00:00:00", "TaxableAmount=392|500", "IGSTAmount=|60", "CrNote=|CN-5")]
        [InlineData("c square (mumbai)", "CSquareGST.csv", "BillNumber=CQ-77", "TaxableAmount=392|500")]
        [InlineData("pdc (gst)", "PDCGST.csv", "BillNumber=PG-4", "BillDate=28/03/2024 00:00:00", "TaxableAmount=392|500", "SGSTAmount=23.52|", "CrNoteAmount=0|12.5")]
        [InlineData("c square (bangalore)", "CSquareBangalore.csv", "BillNumber=CB-12", "Amount=200|200", "AddlSchemeAmount=20|10", "TaxableAmount=171|190", "CGSTAmount=10.26|", "IGSTAmount=|22.8")]
        [InlineData("medica (gst)", "MedicaGST.csv", "SerialNo=1|2", "BillNumber=MD-3", "AddlSchemeAmount=50|50", "AddlDiscountAmount=10|0", "TaxableAmount=440|100", "IGSTAmount=|12")]
        [InlineData("medica (gst)", "MedicaGSTVat.csv", "BillNumber=MD-4", "TaxableAmount=500|100", "SGST=6|2.5", "SGSTAmount=30|2.5", "CGSTAmount=30|2.5")]
        [InlineData("samarth (gst)", "SamarthGST.csv", "SerialNo=1|2", "BillNumber=SG-2", "AddlDiscountAmount=8|0", "TaxableAmount=392|500", "IGSTAmount=|60")]
        [InlineData("kluster (gst)", "KlusterGST.csv", "BillNumber=KL-15", "BillDate=03/04/2024 00:00:00", "Amount=200|200", "TaxableAmount=190|200", "SGSTAmount=11.4|5", "BillAmount=422.8")]
        [InlineData("sanofi (gst)", "SanofiGST.csv", "BillNumber=SF-6", "BillDate=02/04/2024 00:00:00", "Batch=SB1|SB2", "Expiry=31/12/2026 00:00:00|30/06/2027 00:00:00", "AddlDiscountAmount=8|0", "SGSTAmount=9.12|12")]
        [InlineData("pharmaexcel (gst)", "PharmaExcelGST.txt", "BillNumber=PE-10", "BillDate=01/04/2024 00:00:00", "Expiry=31/12/2026 00:00:00|30/06/2027 00:00:00", "AddlDiscountAmount=19.5|0", "AddlSchemeAmount=0|30", "Reason=Sale")]
        [InlineData("gofrugal (gst)", "GofrugalGST.csv", "SerialNo=1|2", "BillNumber=GF-20", "AddlSchemeAmount=20|", "TaxableAmount=170|200", "CGSTAmount=10.21|0", "SGSTAmount=10.2|0", "IGSTAmount=0|24")]
        [InlineData("awacs", "Awacs.txt", "Sender=Awacs Pharma|Awacs Pharma", "BillNumber=AWB-1", "BillDate=05/04/2024 00:00:00", "Expiry=31/12/2026 00:00:00|01/06/2027 00:00:00", "Amount=200|200", "VATON=W/Rate|MRP", "SchemeRs=|4")]
        [InlineData("easyac (gst)", "EasyacGST.csv", "BillNumber=EA-3", "BillDate=06/04/2024 00:00:00", "AddlSchemeAmount=20|5", "TaxableAmount=171|95", "SGSTAmount=10.26|4.75", "BillAmount=300")]
        [InlineData("easysol (bangalore)", "EasysolBangalore.csv", "BillNumber=EB-7", "Expiry=31/12/2026 00:00:00|30/06/2027 00:00:00", "Amount=200|150", "TaxableAmount=190|150", "IGSTAmount=0|18")]
        [InlineData("easysol (ahmedabad)", "EasysolAhmedabad.csv", "BillNumber=EH-8", "Expiry=31/12/2026 00:00:00|30/06/2027 00:00:00", "TaxableAmount=190|150", "CGSTAmount=11.4|0", "IGSTAmount=0|18")]
        [InlineData("fdc (gst)", "FDCGST.txt", "BillNumber=FD-9", "BillDate=08/04/2024 00:00:00", "Expiry=31/12/2026 00:00:00|30/06/2027 00:00:00", "Amount=200|400", "Rate=20|100", "SGST=6|", "IGST=|12")]
        [InlineData("bluecross (gst)", "BluecrossGST.txt", "BillNumber=BC-5", "BillDate=09/04/2024 00:00:00", "Expiry=31/12/2026 00:00:00|30/06/2027 00:00:00", "Amount=300|300", "CGSTAmount=18|", "IGSTAmount=|36")]
        [InlineData("indoco (gst)", "IndocoGST.csv", "BillNumber=IN-5", "BillDate=12/04/2024 00:00:00", "Expiry=31/12/2026 00:00:00|30/06/2027 00:00:00", "Amount=200|200", "SGST=6|2.5", "SGSTAmount=12|5")]
        [InlineData("lupin (gst)", "LupinGST.csv", "BillNumber=LG-2", "BillDate=11/04/2024 00:00:00", "Amount=200|200", "SGSTAmount=12|5", "BillAmount=434")]
        [InlineData("visual (gst)", "VisualGST.csv", "BillNumber=VS-4", "BillDate=10/04/2024 00:00:00", "Expiry=31/12/2026 00:00:00|30/06/2027 00:00:00", "TaxableAmount=190|200", "SGSTAmount=11.4|5", "BillAmount=560")]
        [InlineData("technomax (gst)", "TechnomaxGST.csv", "BillNumber=TM-6", "Amount=250|200", "AddlDiscountAmount=25|0", "TaxableAmount=225|200", "IGSTAmount=0|24", "BillAmount=1000")]
        [InlineData("wallace (gst)", "WallaceGST.csv", "BillNumber=WL-1", "Expiry=31/12/2026 00:00:00|30/06/2027 00:00:00", "Amount=200|0", "SGST=6|0", "SGSTAmount=12|0")]
        [InlineData("alembic (gst)", "AlembicGST.csv", "BillNumber=AL-3", "BillDate=15/04/2024 00:00:00", "AddlSchemePerc=5|0", "TaxableAmount=190|200", "SGSTAmount=11.4|", "IGSTAmount=|24")]
        [InlineData("alkem (gst)", "AlkemGST.csv", "BillNumber=AK-8", "Amount=200|180", "TaxableAmount=200|171", "CGSTAmount=12|10.26")]
        [InlineData("apex lab (gst)", "ApexGST.txt", "BillNumber=AP-7", "BillDate=17/04/2024 00:00:00", "Rate=45|20", "Amount=225|200", "IGSTAmount=27|0")]
        [InlineData("eris (gst)", "ErisGST.txt", "BillNumber=ER-2", "BillDate=16/04/2024 00:00:00", "Expiry=31/12/2026 00:00:00|01/06/2027 00:00:00", "Amount=300|300", "AddlSchemeAmount=0|30", "IGSTAmount=0|32.4", "BillAmount=638.4")]
        [InlineData("wockhardt (gst)", "WockhardtGST.csv", "BillNumber=WK-4", "Amount=200|400", "Rate=20|100", "AddlSchemeAmount=20|0", "IGSTAmount=0|48")]
        [InlineData("ajanta (gst)", "AjantaGST.xlsx.csv", "BillNumber=9012345", "BillDate=19/04/2024 00:00:00", "Expiry=31/12/2026 00:00:00|30/06/2027 00:00:00", "Amount=200|200", "SGSTAmount=12|5")]
        [InlineData("micro (gst)", "MicroGST.xlsx.csv", "BillNumber=MC-31", "BillDate=20/04/2024 00:00:00", "Expiry=31/12/2026 00:00:00|30/06/2027 00:00:00", "AddlSchemeAmount=20|0", "AddlDiscountAmount=10|0", "TaxableAmount=170|300")]
        public void EachFormatReadsASampleOfItsOwnLayout(string format, string sample, params string[] checks)
        {
            // Each case gets its own folder, so the shared output name out.txt never clashes
            // between cases.
            string folder = Folder();
            // Samples are looked up in a Samples folder beside the test assembly, so the run does
            // not depend on the current directory.
            string inFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Samples", sample);
            // Only ".xlsx.csv" samples are converted; every other sample, whether .csv or .txt, is
            // handed to the reader as it is.
            if (sample.EndsWith(".xlsx.csv"))
                inFile = Workbook(inFile, folder);
            string outFile = Path.Combine(folder, "out.txt");

            // Format names here are lower case, while ImportInvoiceTests passes a mixed-case name
            // that still reaches its reader, so the lookup does not depend on case. One sample is
            // shared by two format names, and one format is run on two samples.
            bool imported = new ImportInvoice().ImportByFormat(format, inFile, outFile, "P001", "City Pharma");

            // The output file is read before any assertion, so a failed import's text is already
            // at hand for the first one.
            string[] lines = File.ReadAllLines(outFile);
            // On failure the output holds the exception text, and joining its lines turns that
            // text into the assertion message.
            Assert.True(imported, string.Join("\n", lines));
            // The file should hold one header line plus one line per invoice line: three in all
            // for every two-line sample.
            Assert.Equal(3, lines.Length);
            // Columns are found by name, not position. A name missing from the header gives index
            // -1, and indexing the split line with -1 throws, which fails the case.
            var header = lines[0].Split('|').ToList();
            foreach (string check in checks)
            {
                // Everything before the first '=' is the column name: "BillDate=05/03/2024
                // 00:00:00" gives BillDate.
                string column = check.Substring(0, check.IndexOf('='));
                string[] expected = check.Substring(column.Length + 1).Split('|');
                // Putting the column name on both sides makes a failure say which column differs.
                // Dates are expected as dd/MM/yyyy HH:mm:ss, and 01/01/0001 00:00:00 is
                // DateTime.MinValue, which one case expects for a second line's expiry.
                for (int line = 0; line < expected.Length; line++)
                    Assert.Equal(column + "=" + expected[line], column + "=" + lines[line + 1].Split('|')[header.IndexOf(column)]);
            }
        }
    }
}
