/*
 * Checks how ImportInvoice.ImportByFormat fails, and how the string extensions ReadCSVLine and
 * ReadCSVTable parse text. Each import test uses a fresh folder from ImportFormatTests.Folder and
 * inspects the output file. That file holds exception text on failure, only a header line when no
 * invoice lines are read, and does not exist at all for an unknown name.
 */
using System;
using System.IO;
using Prompt;
using Prompt.Library.DataReader;
using Xunit;

namespace Enterprise.Tests
{
    public class ImportInvoiceTests
    {
        [Fact]
        public void AFileOfAnotherLayoutOrAFormatWithoutAReaderWritesTheException()
        {
            string folder = ImportFormatTests.Folder();
            string inFile = Path.Combine(folder, "short.csv");
            // Two short lines ending in \n, with far fewer fields than the reader's layout needs.
            File.WriteAllText(inFile, "H,1,INV42,05032024\nT,1,SUN,X,P1\n");
            string outFile = Path.Combine(folder, "out.txt");

            Assert.False(new ImportInvoice().ImportByFormat("Sun (GST)", inFile, outFile, "P001", "City Pharma"));
            // A reader's rejection is written as "Exception: ", then CR LF, then the reader's
            // class name and message, with no trailing line break.
            Assert.Equal("Exception: \r\nSunGST: Format not matching with system, Please contact Provider!", File.ReadAllText(outFile));

            // An enum format that the test expects to have no reader also fails and writes an
            // exception; only the prefix is checked.
            Assert.False(new ImportInvoice().ImportByFormat("ranbaxy", inFile, outFile, "P001", "City Pharma"));
            Assert.StartsWith("Exception: ", File.ReadAllText(outFile));
        }

        [Fact]
        public void AnAbbottFileWithoutAColumnThatItReadsImportsNoLines()
        {
            string folder = ImportFormatTests.Folder();
            string inFile = Path.Combine(folder, "abbott.csv");
            // The header lacks a column that the reader reads, so the import still succeeds but
            // writes only its header line.
            File.WriteAllText(inFile, "Inv #,Inv Date,RP,Batch No.,Expiry Date,Quantity,Free,DP,Mat No.,Mat Desc,Value\nAB-9,02/03/2024,30,B1,31/12/2026,10,0,18,A1,Brufen,180\n");
            string outFile = Path.Combine(folder, "out.txt");

            Assert.True(new ImportInvoice().ImportByFormat("abbott", inFile, outFile, "P001", "City Pharma"));
            Assert.Single(File.ReadAllLines(outFile));
        }

        [Fact]
        public void AnUnknownFormatNameWritesNothing()
        {
            string outFile = Path.Combine(ImportFormatTests.Folder(), "out.txt");

            // An unknown or null name returns false without writing, so the output file never
            // appears.
            Assert.False(new ImportInvoice().ImportByFormat("no such format", "in.csv", outFile, "P001", "City Pharma"));
            Assert.False(new ImportInvoice().ImportByFormat(null, "in.csv", outFile, "P001", "City Pharma"));
            Assert.False(File.Exists(outFile));
        }

        [Fact]
        public void CsvLinesKeepQuotedCellsWhole()
        {
            // Quotes are removed, a doubled quote inside them becomes one, an empty field stays
            // "", and unquoted spaces are kept: " 12 " is not trimmed.
            Assert.Equal(new object[] { "Dolo, 650", "say \"hi\"", "", " 12 " }, "\"Dolo, 650\",\"say \"\"hi\"\"\",, 12 ".ReadCSVLine());
        }

        [Fact]
        public void CsvTablesAreAsWideAsTheWidestRowAndNamedByTheirHeader()
        {
            // The blank third name and the repeated "Code" become Column3 and Column4, and Column5
            // comes from the five-cell row. The quoted CR LF stays inside its cell, and the
            // trailing blank lines add no rows.
            var table = "Code,Name,,Code\nP1,\"Line\r\nbreak\"\nP2,Pan,40,x,extra\n\n".ReadCSVTable(true);

            Assert.Equal(new[] { "Code", "Name", "Column3", "Column4", "Column5" }, new[] { table.Columns[0].ColumnName, table.Columns[1].ColumnName, table.Columns[2].ColumnName, table.Columns[3].ColumnName, table.Columns[4].ColumnName });
            Assert.Equal(2, table.Rows.Count);
            Assert.Equal("Line\r\nbreak", table.Rows[0]["Name"]);
            // The first row has only two cells, so its third column is DBNull, not an empty
            // string.
            Assert.Equal(DBNull.Value, table.Rows[0][2]);
            Assert.Equal("extra", table.Rows[1][4]);

            // The delimiter defaults to a comma, so "a;b" is one cell, and without a header flag
            // the first line is read as data.
            var raw = "a;b\nc".ReadCSVTable(false);
            Assert.Single(raw.Columns);
            Assert.Equal("a;b", raw.Rows[0][0]);
        }
    }
}
