using System.Data;

namespace Prompt.Import
{
    /// <summary>
    /// One supplier's invoice file layout. ImportInvoice.Import creates the reader by class name and
    /// writes the table that Read returns.
    /// </summary>
    public interface IImportFormat
    {
        DataTable Read(string inFile, string partyCode, string partyName);
    }
}
