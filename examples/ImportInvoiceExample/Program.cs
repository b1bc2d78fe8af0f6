using System;
using Prompt;

// Turns one supplier's invoice file into the pipe-delimited invoice file:
//   mono ImportInvoiceExample.exe "<format name>" <in file> <out file> <party code> "<party name>"
class Program
{
    static void Main(string[] args)
    {
        bool imported = new ImportInvoice().ImportByFormat(args[0], args[1], args[2], args[3], args[4]);
        Console.WriteLine("ImportByFormat returned {0}", imported);
    }
}
