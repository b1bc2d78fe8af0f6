using System;
using System.Data.SQLite;
using VerifySchema;

// Brings a SQLite target file in line with a SQLite repository file:
//   mono VerifySchemaExample.exe <target.db> <repository.db>
class Program
{
    static void Main(string[] args)
    {
        using (var target = new SQLiteConnection("Data Source=" + args[0]))
        using (var repository = Common.GetSQLiteCon("Data Source=" + args[1]))
        {
            Common.Verify(target, repository, true);
        }
        Console.WriteLine("Verified {0} against {1}", args[0], args[1]);
    }
}
