using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;

namespace Prompt.Library.DataReader
{
    /// <summary>
    /// Reads delimited text, from a file or from a string, one record at a time. A cell may be
    /// quoted with double quotes; inside quotes the delimiter and line breaks are kept and a doubled
    /// quote stands for one quote. Empty lines are skipped.
    /// </summary>
    public class CSVReader : IDisposable
    {
        private readonly TextReader reader;
        private readonly char delimiter;

        public CSVReader(FileInfo file) : this(file, ',')
        {
        }

        public CSVReader(FileInfo file, char delimiter)
        {
            this.reader = new StreamReader(file.FullName, Encoding.Default, true);
            this.delimiter = delimiter;
        }

        public CSVReader(string text) : this(text, ',')
        {
        }

        public CSVReader(string text, char delimiter)
        {
            this.reader = new StringReader(text ?? string.Empty);
            this.delimiter = delimiter;
        }

        /// <summary>
        /// The cells of the next record as strings, or null at the end of the input.
        /// </summary>
        public List<object> ReadRow()
        {
            int c;
            while ((c = reader.Peek()) == '\r' || c == '\n')
                reader.Read();
            if (c < 0)
                return null;

            List<object> row = new List<object>();
            StringBuilder cell = new StringBuilder();
            bool quoted = false;
            while ((c = reader.Read()) >= 0)
            {
                if (quoted)
                {
                    if (c != '"')
                        cell.Append((char)c);
                    else if (reader.Peek() == '"')
                        cell.Append((char)reader.Read());
                    else
                        quoted = false;
                }
                else if (c == '"')
                    quoted = true;
                else if (c == delimiter)
                {
                    row.Add(cell.ToString());
                    cell.Length = 0;
                }
                else if (c == '\r' || c == '\n')
                {
                    if (c == '\r' && reader.Peek() == '\n')
                        reader.Read();
                    break;
                }
                else
                    cell.Append((char)c);
            }
            row.Add(cell.ToString());
            return row;
        }

        /// <summary>
        /// Reads every remaining record into a table of string columns, as many as the widest
        /// record has; shorter records leave their last cells null. With headerRow the first record
        /// names the columns; a blank or repeated name, or a column past the header, is
        /// named "Column" and its position from 1.
        /// </summary>
        public DataTable CreateDataTable(bool headerRow)
        {
            DataTable table = new DataTable();
            List<object> header = headerRow ? ReadRow() : null;
            List<List<object>> rows = new List<List<object>>();
            int width = header != null ? header.Count : 0;
            for (List<object> row = ReadRow(); row != null; row = ReadRow())
            {
                rows.Add(row);
                width = Math.Max(width, row.Count);
            }

            for (int i = 0; i < width; i++)
            {
                string name = header != null && i < header.Count ? header[i].ToString() : string.Empty;
                if (name.Length == 0 || table.Columns.Contains(name))
                    name = "Column" + (i + 1);
                table.Columns.Add(name, typeof(string));
            }

            foreach (List<object> row in rows)
                table.Rows.Add(row.ToArray());
            return table;
        }

        public void Dispose()
        {
            reader.Dispose();
        }
    }
}
