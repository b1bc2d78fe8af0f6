// Stand-in for the outside CSVFile library, which no package registry here serves. It holds only
// the members that the IPCA, Overseas and Technomax GST readers call, written from those callers.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;

namespace CSVFile
{
    /// <summary>
    /// Reads a whole delimited file. Text between qualifiers keeps delimiters and line breaks, and
    /// a doubled qualifier inside them stands for one qualifier. Empty lines are skipped.
    /// </summary>
    public class CSVReader
    {
        private readonly string filename;
        private readonly char delimiter;
        private readonly char qualifier;
        private readonly bool firstRowAreHeaders;

        public CSVReader(string filename, char delimiter, char qualifier, bool firstRowAreHeaders)
        {
            this.filename = filename;
            this.delimiter = delimiter;
            this.qualifier = qualifier;
            this.firstRowAreHeaders = firstRowAreHeaders;
        }

        /// <summary>
        /// A table of string columns. The first row names them when either this call or the
        /// constructor says so, unless headers are given. With ignoreDimensionErrors a row may be
        /// shorter or longer than the others and the table is as wide as the widest; without it a
        /// row of another width throws.
        /// </summary>
        public DataTable ReadAsDataTable(bool firstRowAreHeaders, bool ignoreDimensionErrors, string[] headers)
        {
            List<List<string>> rows = Parse(File.ReadAllText(filename));
            if (headers == null && (firstRowAreHeaders || this.firstRowAreHeaders) && rows.Count > 0)
            {
                headers = rows[0].ToArray();
                rows.RemoveAt(0);
            }

            int width = headers != null ? headers.Length : 0;
            foreach (List<string> row in rows)
            {
                if (!ignoreDimensionErrors && rows[0].Count != row.Count)
                    throw new Exception(string.Format("Row {0} has {1} columns, not {2}.", rows.IndexOf(row) + 1, row.Count, rows[0].Count));
                width = Math.Max(width, row.Count);
            }

            DataTable table = new DataTable();
            for (int i = 0; i < width; i++)
                table.Columns.Add(headers != null && i < headers.Length ? headers[i] : "Column" + (i + 1), typeof(string));
            foreach (List<string> row in rows)
                table.Rows.Add(row.ToArray());
            return table;
        }

        private List<List<string>> Parse(string text)
        {
            List<List<string>> rows = new List<List<string>>();
            List<string> row = new List<string>();
            StringBuilder cell = new StringBuilder();
            bool inQualifier = false;
            bool empty = true;
            for (int i = 0; i <= text.Length; i++)
            {
                char c = i < text.Length ? text[i] : '\n';
                if (inQualifier && i < text.Length)
                {
                    if (c != qualifier)
                        cell.Append(c);
                    else if (i + 1 < text.Length && text[i + 1] == qualifier)
                        cell.Append(text[++i]);
                    else
                        inQualifier = false;
                }
                else if (c == qualifier)
                {
                    inQualifier = true;
                    empty = false;
                }
                else if (c == delimiter)
                {
                    row.Add(cell.ToString());
                    cell.Length = 0;
                    empty = false;
                }
                else if (c == '\r' || c == '\n')
                {
                    if (!empty)
                    {
                        row.Add(cell.ToString());
                        rows.Add(row);
                    }
                    row = new List<string>();
                    cell.Length = 0;
                    empty = true;
                }
                else
                {
                    cell.Append(c);
                    empty = false;
                }
            }
            return rows;
        }
    }

    public static class CSV
    {
        public static DataTable LoadDataTable(string filename, bool firstRowAreHeaders, bool ignoreDimensionErrors, char delimiter, char qualifier)
        {
            return new CSVReader(filename, delimiter, qualifier, firstRowAreHeaders).ReadAsDataTable(firstRowAreHeaders, ignoreDimensionErrors, null);
        }
    }
}
