/*
 * Extension methods that parse a CSV string in memory, returning either one row as a list of
 * values or a whole DataTable, and dispose the reader before returning.
 */
using System.Collections.Generic;
using System.Data;

namespace Prompt.Library.DataReader
{
    public static class CSVReaderExtension
    {
        public static List<object> ReadCSVLine(this string input)
        {
            using (var reader = new CSVReader(input))
            {
                return reader.ReadRow();
            }
        }
        /// <summary>
        /// headerRow is passed through unchanged to decide whether the first line supplies column
        /// names.
        /// </summary>
        public static DataTable ReadCSVTable(this string input, bool headerRow)
        {
            using (var reader = new CSVReader(input))
            {
                return reader.CreateDataTable(headerRow);
            }
        }
    }
}
