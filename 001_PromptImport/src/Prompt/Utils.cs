/*
 * Converts supplier invoice files into pipe-delimited text for COM callers. ImportByFormat maps a
 * lowercased format label to an ImportFormat value. Import turns that enum name into a reader
 * class in the Prompt.Import namespace by reflection, reads the input into a DataTable, and passes
 * it to Common.WriteCSV. Common roots relative paths at the application base directory and creates
 * missing folders before any file is opened. When an import throws, Import writes the exception
 * message into the output file and returns false. Invoice supplies empty column layouts for GST
 * and older invoice tables.
 */
using System;
using System.Data;
using System.IO;
using System.Text;
using System.Xml;

namespace Prompt
{
    class Common
    {
        /// <summary>
        /// Resolves relative names against AppDomain.CurrentDomain.BaseDirectory rather than the
        /// process working directory. For example, "out\a.csv" with base "C:\App\" becomes
        /// "C:\App\out\a.csv", and C:\App\out is created if it is absent. Because of this, calling
        /// it twice on the same name gives the same result.
        /// </summary>
        public static string RootFileNameAndEnsureTargetFolderExists(string fileName)
        {
            string rootedFileName = fileName;
            // Rooted paths pass through unchanged, so only relative names pick up the base
            // directory.
            if (!Path.IsPathRooted(rootedFileName))
            {
                rootedFileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, rootedFileName);
            }

            string directoryName = Path.GetDirectoryName(rootedFileName);
            // GetDirectoryName returns null for a root path, and this check keeps CreateDirectory
            // from being called with it; existing folders are left alone.
            if (!String.IsNullOrEmpty(directoryName) && !Directory.Exists(directoryName))
            {
                Directory.CreateDirectory(directoryName);
            }

            return rootedFileName;
        }

        /// <summary>
        /// Fills null cells in the caller's table in place and optionally writes the table with its
        /// schema to a file. It then returns the same XML as a string. The table stays modified
        /// after the call.
        /// </summary>
        public static string DataTableToXML(DataTable dt, string FileWithPath)
        {
            // this function replaces DBNULL values to default blank values
            foreach (DataColumn dc in dt.Columns)
            {
                // Loops column by column, checking each row's cell in that column, so every cell
                // is visited once.
                foreach (DataRow dr in dt.Rows)
                {
                    // Only the listed column types get a default; a null cell in any other column
                    // type, such as Guid, stays DBNull.
                    if (dr[dc.ColumnName] == DBNull.Value || dr[dc.ColumnName] == null)
                    {
                        // A null date becomes DateTime.MinValue, so the XML shows the earliest
                        // representable date rather than an omitted element.
                        if (dc.DataType == typeof(DateTime)) { dr[dc.ColumnName] = DateTime.MinValue; }
                        if (dc.DataType == typeof(bool)) { dr[dc.ColumnName] = false; }
                        if (dc.DataType == typeof(String)) { dr[dc.ColumnName] = String.Empty; }
                        if (dc.DataType == typeof(short) || dc.DataType == typeof(int) || dc.DataType == typeof(long) || dc.DataType == typeof(ushort) || dc.DataType == typeof(uint) || dc.DataType == typeof(ulong)) { dr[dc.ColumnName] = 0; }
                        if (dc.DataType == typeof(float) || dc.DataType == typeof(double) || dc.DataType == typeof(decimal)) { dr[dc.ColumnName] = 0.0; }
                    }
                }
            }

            // The path is used as given, without the rooting helper, so a relative path resolves
            // against the current working directory; null or empty skips the file.
            if (!String.IsNullOrEmpty(FileWithPath))
            {
                dt.WriteXml(FileWithPath, XmlWriteMode.WriteSchema);
            }
            // A second serialization into memory uses the same schema mode, so the returned string
            // carries the same content as the file.
            using (var stream = new MemoryStream())
            {
                dt.WriteXml(stream, XmlWriteMode.WriteSchema);
                // WriteXml leaves the position at the end of the stream, so the buffer is sized
                // from the length and the stream is rewound before reading.
                byte[] bytes = new byte[stream.Length];
                stream.Seek(0, System.IO.SeekOrigin.Begin);
                stream.Read(bytes, 0, (int)stream.Length);

                // The buffered bytes are decoded as UTF-8 into the returned XML string.
                return System.Text.Encoding.UTF8.GetString(bytes);
            }
        }

        /// <summary>
        /// Writes a header line of column names, then one line per row, with fields separated by
        /// "|" despite the method name. Values are written as-is, with no quoting or escaping.
        /// File.Create overwrites any existing file.
        /// </summary>
        public static void WriteCSV(string fileName, DataTable dt)
        {
            // The name is rooted again here, so callers may pass either a relative or an already
            // rooted path.
            fileName = RootFileNameAndEnsureTargetFolderExists(fileName);

            // Prepare the output file to write
            using (TextWriter writer = new StreamWriter(File.Create(fileName)))
            {
                // Write the header
                string line = "";

                foreach (System.Data.DataColumn col in dt.Columns)
                {
                    // Every name is followed by a separator, and the trailing one is trimmed
                    // below. For example, columns A and B give "A|B|" and then "A|B".
                    line = line + col.ColumnName + "|";
                }

                // The length check covers a table with no columns, which writes an empty header
                // line.
                if (line.Length > 0 && line.Substring(line.Length - 1) == "|")
                    line = line.Substring(0, line.Length - 1);
                writer.WriteLine(line);

                // Convert all required fields to CSV Format
                foreach (System.Data.DataRow row in dt.Rows)
                {
                    line = "";
                    foreach (var value in row.ItemArray)
                    {
                        // Each value is formatted with the en-GB culture, so dates print day-first
                        // and doubles use "." as the decimal point regardless of machine settings.
                        // DBNull values convert to an empty field.
                        line = line + Convert.ToString(value, new System.Globalization.CultureInfo("en-GB")) + "|";
                    }

                    // Same trailing-separator trim as the header; a row with no columns becomes an
                    // empty line.
                    if (line.Length > 0 && line.Substring(line.Length - 1) == "|")
                        line = line.Substring(0, line.Length - 1);
                    writer.WriteLine(line);
                }
                writer.Close();
            }
        }
    }

    /// <summary>
    /// COM-visible entry point under the ProgId "Prompt.ImportInvoice", implementing
    /// IInvoiceImport.
    /// </summary>
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDual)]
    [System.Runtime.InteropServices.ComSourceInterfaces(typeof(IInvoiceImport))]
    [System.Runtime.InteropServices.ProgId("Prompt.ImportInvoice")]
    [System.Runtime.InteropServices.ComVisible(true)]
    public class ImportInvoice : IInvoiceImport
    {
        /// <summary>
        /// The enum name of Format must match a class Prompt.Import.&lt;Name&gt; in this assembly
        /// that implements IImportFormat and has a public parameterless constructor. A missing
        /// class or constructor throws inside the try, so the message goes to outFile and the
        /// method returns false. A class that exists but does not implement the interface returns
        /// false without writing anything.
        /// </summary>
        public bool Import(ImportFormat Format, string inFile, string outFile, string partyCode, string partyName)
        {
            try
            {
                DataTable dt = null;
                // An undefined enum value gives a null name, so the type string becomes
                // "Prompt.Import., ..." and the lookup below finds nothing.
                string ImportName = Enum.GetName(typeof(Prompt.ImportFormat), Format);
                // The assembly-qualified name limits the lookup to this assembly. Type.GetType
                // returns null when nothing matches, and Activator.CreateInstance then throws
                // ArgumentNullException, which lands in the catch.
                Import.IImportFormat reader = Activator.CreateInstance(Type.GetType(string.Format("Prompt.Import.{0}, {1}", ImportName, System.Reflection.Assembly.GetExecutingAssembly().FullName))) as Import.IImportFormat;
                if (reader != null)
                {
                    // The input path also goes through the helper, so a missing input folder is
                    // created before the reader runs.
                    dt = reader.Read(Common.RootFileNameAndEnsureTargetFolderExists(inFile), partyCode, partyName);
                    // outFile is replaced by its rooted form; the catch block roots it again, with
                    // the same result.
                    outFile = Common.RootFileNameAndEnsureTargetFolderExists(outFile);

                    // If the reader returns a null table, WriteCSV throws after creating the file,
                    // and the catch then overwrites that file with the message.
                    Common.WriteCSV(outFile, dt);
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Replaces any partial output with a single line "Exception: <message>", at the
                // same rooted path as the output. If outFile itself cannot be created, that
                // exception escapes to the COM caller.
                using (FileStream stream = File.Create(Common.RootFileNameAndEnsureTargetFolderExists(outFile)))
                {
                    using (TextWriter writer = new StreamWriter(stream))
                    {
                        // Round-tripping the message through ASCII turns every non-ASCII character
                        // into '?', so the error line is pure ASCII.
                        writer.Write(Encoding.ASCII.GetChars(Encoding.ASCII.GetBytes("Exception: " + ex.Message)));
                        writer.Close();
                    }
                    stream.Close();
                }
            }

            // Reached after a caught exception, and when the created instance is not an
            // IImportFormat.
            return false;
        }

        /// <summary>
        /// Maps a display label to an ImportFormat value. Matching ignores case only; spacing and
        /// parentheses must match exactly. An unknown label returns false without touching any
        /// file.
        /// </summary>
        public bool ImportByFormat(string Format, string inFile, string outFile, string partyCode, string partyName)
        {
            // Null becomes empty so that ToLowerInvariant cannot throw; an empty label matches no
            // case and falls through to false.
            if (String.IsNullOrEmpty(Format))
                Format = String.Empty;

            // Invariant lowercasing makes matching independent of the machine culture. For
            // example, "Marg (GST)" becomes "marg (gst)" and selects MargGST, while "Marg(GST)"
            // matches nothing.
            Format = Format.ToLowerInvariant();

            switch (Format)
            {
                case "pharmaexcel":
                    return Import(ImportFormat.PharmaExcel, inFile, outFile, partyCode, partyName);

                case "awacs":
                    return Import(ImportFormat.Awacs, inFile, outFile, partyCode, partyName);

                case "c square":
                    return Import(ImportFormat.CSquare, inFile, outFile, partyCode, partyName);

                case "mankind":
                    return Import(ImportFormat.Mankind, inFile, outFile, partyCode, partyName);

                case "sun":
                    return Import(ImportFormat.Sun, inFile, outFile, partyCode, partyName);

                case "medica":
                    return Import(ImportFormat.Medica, inFile, outFile, partyCode, partyName);

                case "mohan":
                    return Import(ImportFormat.Mohan, inFile, outFile, partyCode, partyName);

                case "pdc":
                    return Import(ImportFormat.PDC, inFile, outFile, partyCode, partyName);

                case "samarth":
                    return Import(ImportFormat.Samarth, inFile, outFile, partyCode, partyName);

                case "samarth2":
                    return Import(ImportFormat.Samarth2, inFile, outFile, partyCode, partyName);

                case "abbott":
                    return Import(ImportFormat.Abbott, inFile, outFile, partyCode, partyName);

                case "ipca":
                    return Import(ImportFormat.IPCA, inFile, outFile, partyCode, partyName);

                case "ranbaxy":
                    return Import(ImportFormat.Ranbaxy, inFile, outFile, partyCode, partyName);

                case "sanofi":
                    return Import(ImportFormat.Sanofi, inFile, outFile, partyCode, partyName);

                case "lupin":
                    return Import(ImportFormat.Lupin, inFile, outFile, partyCode, partyName);

                case "marg":
                    return Import(ImportFormat.Marg, inFile, outFile, partyCode, partyName);

                case "marg (gst)":
                    return Import(ImportFormat.MargGST, inFile, outFile, partyCode, partyName);

                case "marg2 (gst)":
                    return Import(ImportFormat.MargGST2, inFile, outFile, partyCode, partyName);

                case "swil (gst)":
                    return Import(ImportFormat.SWILGST, inFile, outFile, partyCode, partyName);

                case "samarth (gst)":
                    return Import(ImportFormat.SamarthGST, inFile, outFile, partyCode, partyName);

                case "medica (gst)":
                    return Import(ImportFormat.MedicaGST, inFile, outFile, partyCode, partyName);

                case "gofrugal (gst)":
                    return Import(ImportFormat.GofrugalGST, inFile, outFile, partyCode, partyName);

                case "pdc (gst)":
                    return Import(ImportFormat.PDCGST, inFile, outFile, partyCode, partyName);

                // Both labels select the same format, so they produce identical output.
                case "c square (gst)":
                case "c square (mumbai)":
                    return Import(ImportFormat.CSquareGST, inFile, outFile, partyCode, partyName);

                case "c square (bangalore)":
                    return Import(ImportFormat.CSquareBangalore, inFile, outFile, partyCode, partyName);

                case "kluster (gst)":
                    return Import(ImportFormat.KlusterGST, inFile, outFile, partyCode, partyName);

                case "awacs (gst)":
                    return Import(ImportFormat.AwacsGST, inFile, outFile, partyCode, partyName);

                case "sanofi (gst)":
                    return Import(ImportFormat.SanofiGST, inFile, outFile, partyCode, partyName);

                case "pharmaexcel (gst)":
                    return Import(ImportFormat.PharmaExcelGST, inFile, outFile, partyCode, partyName);

                case "ipca (gst)":
                    return Import(ImportFormat.IPCAGST, inFile, outFile, partyCode, partyName);

                case "mankind (gst)":
                    return Import(ImportFormat.MankindGST, inFile, outFile, partyCode, partyName);

                case "sun (gst)":
                    return Import(ImportFormat.SunGST, inFile, outFile, partyCode, partyName);

                case "fdc (gst)":
                    return Import(ImportFormat.FDCGST, inFile, outFile, partyCode, partyName);

                case "abbott (gst)":
                    return Import(ImportFormat.AbbottGST, inFile, outFile, partyCode, partyName);

                case "wockhardt (gst)":
                    return Import(ImportFormat.WockhardtGST, inFile, outFile, partyCode, partyName);

                case "ajanta (gst)":
                    return Import(ImportFormat.AjantaGST, inFile, outFile, partyCode, partyName);

                case "alembic (gst)":
                    return Import(ImportFormat.AlembicGST, inFile, outFile, partyCode, partyName);

                case "overseas (gst)":
                    return Import(ImportFormat.OverseasGST, inFile, outFile, partyCode, partyName);

                case "himalaya (gst)":
                    return Import(ImportFormat.HimalayaGST, inFile, outFile, partyCode, partyName);

                case "comsoft (gst)":
                    return Import(ImportFormat.ComsoftGST, inFile, outFile, partyCode, partyName);

                case "skyway (gst)":
                    return Import(ImportFormat.SkywayGST, inFile, outFile, partyCode, partyName);

                case "easysol (bangalore)":
                    return Import(ImportFormat.EasysolBangalore, inFile, outFile, partyCode, partyName);

                case "easysol (ahmedabad)":
                    return Import(ImportFormat.EasysolAhmedabad, inFile, outFile, partyCode, partyName);

                case "matrix":
                    return Import(ImportFormat.Matrix, inFile, outFile, partyCode, partyName);

                case "painkiller":
                    return Import(ImportFormat.Painkiller, inFile, outFile, partyCode, partyName);

                case "corona (gst)":
                    return Import(ImportFormat.CoronaGST, inFile, outFile, partyCode, partyName);

                case "technomax (gst)":
                    return Import(ImportFormat.TechnomaxGST, inFile, outFile, partyCode, partyName);

                case "visual (gst)":
                    return Import(ImportFormat.VisualGST, inFile, outFile, partyCode, partyName);

                case "bluecross (gst)":
                    return Import(ImportFormat.BluecrossGST, inFile, outFile, partyCode, partyName);

                case "micro (gst)":
                    return Import(ImportFormat.MicroGST, inFile, outFile, partyCode, partyName);

                case "lupin (gst)":
                    return Import(ImportFormat.LupinGST, inFile, outFile, partyCode, partyName);

                case "easyac (gst)":
                    return Import(ImportFormat.EasyacGST, inFile, outFile, partyCode, partyName);

                case "indoco (gst)":
                    return Import(ImportFormat.IndocoGST, inFile, outFile, partyCode, partyName);

                case "alkem (gst)":
                    return Import(ImportFormat.AlkemGST, inFile, outFile, partyCode, partyName);

                case "aristo (gst)":
                    return Import(ImportFormat.AristoGST, inFile, outFile, partyCode, partyName);

                case "apex lab (gst)":
                    return Import(ImportFormat.ApexGST, inFile, outFile, partyCode, partyName);

                case "dr.reddy (gst)":
                    return Import(ImportFormat.DrReddyGST, inFile, outFile, partyCode, partyName);

                case "wallace (gst)":
                    return Import(ImportFormat.WallaceGST, inFile, outFile, partyCode, partyName);

                case "cipla (gst)":
                    return Import(ImportFormat.CiplaGST, inFile, outFile, partyCode, partyName);

                case "eris (gst)":
                    return Import(ImportFormat.ErisGST, inFile, outFile, partyCode, partyName);

                case "macleods (gst)":
                    return Import(ImportFormat.MacleodsGST, inFile, outFile, partyCode, partyName);
            }

            return false;
        }
    }

    /// <summary>
    /// Each property builds a new empty DataTable on every get, so a caller can add rows without
    /// affecting tables handed to other callers.
    /// </summary>
    class Invoice
    {
        /// <summary>
        /// GST invoice layout. Column order here is the field order WriteCSV emits, so reordering
        /// or inserting columns shifts every consumer's field positions. Tax is split into SGST,
        /// CGST, IGST and Cess, each with a percentage and an amount.
        /// </summary>
        public static DataTable BlankGSTInvoice
        {
            get
            {
                return
                    new DataTable("GSTInvoice")
                    {
                        Columns =
                        { 
                            {"UniqueId", typeof(Guid)},
                            {"SerialNo", typeof(int)},
                            {"Sender", typeof(string)},
                            {"Receiver", typeof(string)},
                            {"BillNumber", typeof(string)},
                            {"BillDate", typeof(DateTime)},
                            {"ChallanNumber", typeof(string)},
                            {"ChallanDate", typeof(DateTime)},
                            {"AwacsUPC", typeof(string)},
                            {"SenderProductCode", typeof(string)},
                            {"SenderProductName", typeof(string)},
                            {"SenderProductPack", typeof(string)},
                            {"SenderProductCreationDate", typeof(DateTime)},
                            {"MasterProductCode", typeof(int)},
                            {"MRP", typeof(double)},
                            {"Batch", typeof(string)},
                            {"Expiry", typeof(DateTime)},
                            {"Qty", typeof(double)},
                            {"Free", typeof(double)},
                            {"Rate", typeof(double)},
                            {"Amount", typeof(double)},
                            {"AddlDiscountPerc", typeof(double)},
                            {"AddlDiscountAmount", typeof(double)},
                            {"AddlSchemePerc", typeof(double)},
                            {"AddlSchemeAmount", typeof(double)},
                            {"DiscountPerc", typeof(double)},
                            {"DiscountAmount", typeof(double)},
                            {"TaxableAmount", typeof(double)},
                            {"SGST", typeof(double)},
                            {"SGSTAmount", typeof(double)},
                            {"CGST", typeof(double)},
                            {"CGSTAmount", typeof(double)},
                            {"IGST", typeof(double)},
                            {"IGSTAmount", typeof(double)},
                            {"Cess", typeof(double)},
                            {"CessAmount", typeof(double)},
                            {"Reason", typeof(string)},
                            {"CrNote", typeof(string)},
                            {"CrNoteAmount", typeof(double)},
                            {"BillAmount", typeof(double)},
                            {"PTR", typeof(double)},
                            {"PTS", typeof(double)},
                            {"Remarks", typeof(string)},
                            {"BatchId", typeof(Guid)},
                            {"BatchDateTime", typeof(DateTime)},
                            {"PartyMasterLink", typeof(Guid)},
                            {"ProductMasterLink", typeof(Guid)},
                            {"PartyCode", typeof(string)},
                            {"PartyName", typeof(string)},
                            {"HSN", typeof(string)},
                            {"ProductCode", typeof(string)},
                            {"ProductName", typeof(string)},
                            {"ProductPack", typeof(string)},
                            {"CompanyName", typeof(string)},
                        },
                    };
            }
        }

        /// <summary>
        /// Older invoice layout with VAT, additional tax and excise fields instead of the GST
        /// split. It names its key column RefUnique and spells BatchID where the GST table uses
        /// UniqueId and BatchId, so code that reads columns by name must match the layout it
        /// receives.
        /// </summary>
        public static DataTable BlankInvoice
        {
            get
            {
                return
                   new DataTable("Invoice")
                   {
                       Columns =
                       { 
		    {"SerialNo", typeof(int)},
		    {"RefUnique", typeof(Guid)},
		    {"Sender", typeof(string)},
		    {"Receiver", typeof(string)},
		    {"BillNumber", typeof(string)},
		    {"BillDate", typeof(DateTime)},
		    {"ChallanNumber", typeof(string)},
		    {"ChallanDate", typeof(DateTime)},
		    {"AwacsUPC", typeof(string)},
		    {"SenderProductCode", typeof(string)},
		    {"SenderProductName", typeof(string)},
		    {"SenderProductPack", typeof(string)},
		    {"SenderProductCreationDate", typeof(DateTime)},
		    {"MasterProductCode", typeof(int)},
		    {"MRP", typeof(double)},
		    {"Batch", typeof(string)},
		    {"Expiry", typeof(DateTime)},
		    {"Qty", typeof(double)},
		    {"Free", typeof(double)},
		    {"Rate", typeof(double)},
		    {"Amount", typeof(double)},
		    {"SchemeP", typeof(double)},
		    {"SchemeRs", typeof(double)},
		    {"DiscountP", typeof(double)},
		    {"DiscountRs", typeof(double)},
		    {"VATON", typeof(string)},
		    {"VATSales", typeof(string)},
		    {"VATP", typeof(double)},
		    {"AddlTax", typeof(double)},
		    {"Reason", typeof(string)},
		    {"PTR", typeof(double)},
		    {"PTS", typeof(double)},
		    {"Excise", typeof(double)},
		    {"Remarks", typeof(string)},
		    {"BatchID", typeof(Guid)},
		    {"BatchDateTime", typeof(DateTime)},
		    {"PartyMasterLink", typeof(Guid)},
		    {"ProductMasterLink", typeof(Guid)},
		    {"PartyCode", typeof(string)},
		    {"PartyName", typeof(string)},
		    {"ProductCode", typeof(string)},
		    {"ProductName", typeof(string)},
		    {"ProductPack", typeof(string)},
		},
                   };
            }
        }
    }
}
