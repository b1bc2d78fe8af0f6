/*
 * Declares the COM-visible contract for turning a supplier's invoice file into an output file,
 * with the format chosen either by an ImportFormat member or by a format name string, along with
 * the list of known formats.
 */
using System.Runtime.InteropServices;

namespace Prompt
{
    /// <summary>
    /// Dual binding lets COM clients call either through the vtable or late-bound through
    /// IDispatch.
    /// </summary>
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IInvoiceImport
    {
        bool Import(ImportFormat Format, string inFile, string outFile, string partyCode, string partyName);

        bool ImportByFormat(string Format, string inFile, string outFile, string partyCode, string partyName);
    }

    /// <summary>
    /// Each member's name is the name of its reader class in Prompt.Import.
    /// </summary>
    public enum ImportFormat
    {
        /// <summary>
        /// Members take values from 0 in declaration order, so inserting or reordering one changes
        /// the numbers that COM callers pass.
        /// </summary>
        PharmaExcel, Awacs, CSquare, Mankind, Sun, Medica, Mohan, PDC, Samarth, Samarth2, Abbott, IPCA, Ranbaxy,
        Sanofi, Lupin, Marg, MargGST, MargGST2, SWILGST, SamarthGST, MedicaGST, GofrugalGST, PDCGST, CSquareGST,
        CSquareBangalore, KlusterGST, AwacsGST, SanofiGST, PharmaExcelGST, IPCAGST, MankindGST, SunGST, FDCGST,
        AbbottGST, WockhardtGST, AjantaGST, AlembicGST, OverseasGST, HimalayaGST, ComsoftGST, SkywayGST,
        EasysolBangalore, EasysolAhmedabad, Matrix, Painkiller, CoronaGST, TechnomaxGST, VisualGST, BluecrossGST,
        MicroGST, LupinGST, EasyacGST, IndocoGST, AlkemGST, AristoGST, ApexGST, DrReddyGST, WallaceGST, CiplaGST,
        ErisGST, MacleodsGST
    }
}
