/*
 * Runs the VerifyStructure console program under mono and checks its standard output and exit
 * code. It also calls its Db class directly. Every case uses a connection string that cannot
 * connect, so the failure paths are tested: password masking in logs, the -v and -p switches,
 * argument count handling, and Db reporting or throwing errors.
 */
using System;
using System.Diagnostics;
using System.IO;
using VerifyStructure;
using Xunit;

namespace Enterprise.Tests
{
    public class VerifyStructureTests
    {
        // Nothing listens on port 1 of this machine, so the connection is refused at once.
        private const string Unreachable = "Server=127.0.0.1,1;Database=Stock;User Id=sa;Password=Secret42;Connect Timeout=3";

        private static string Run(string arguments, out int exitCode)
        {
            // VerifyStructure.exe is started from the test's base directory, so it must sit beside
            // the test assembly. Only standard output is captured.
            var start = new ProcessStartInfo("mono", "VerifyStructure.exe " + arguments)
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            using (var process = Process.Start(start))
            {
                // Output is read to the end before WaitForExit; waiting first can deadlock once
                // the child fills the pipe buffer.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                exitCode = process.ExitCode;
                return output;
            }
        }

        [Fact]
        public void VerifySwitchLogsMaskedPasswordAndTheErrorAndExitsOne()
        {
            int exitCode;
            string output = Run("-v \"" + Unreachable + "\"", out exitCode);

            Assert.Equal(1, exitCode);
            // The logged string uses rewritten keywords (Data Source, Initial Catalog, User ID),
            // and the password is replaced by five asterisks.
            Assert.Contains("Verifing for: 'Data Source=127.0.0.1,1;Initial Catalog=Stock;User ID=sa;Password=*****;", output);
            Assert.Contains("Exception Verify Schema: System.Data.SqlClient.SqlException", output);
            Assert.DoesNotContain("Secret42", output);

            // -p follows the Prepare path, so the log prefix changes to Prepare Schema.
            output = Run("-p \"" + Unreachable + "\"", out exitCode);
            Assert.Equal(1, exitCode);
            Assert.Contains("Exception Prepare Schema: System.Data.SqlClient.SqlException", output);
        }

        [Fact]
        public void TooFewArgumentsOrAnUnknownSwitchRunNothing()
        {
            int exitCode;
            // A switch with no connection string is only echoed, and the program exits 0.
            string single = Run("-v", out exitCode);
            Assert.Equal(0, exitCode);
            Assert.Contains("Arg: -v", single);
            Assert.DoesNotContain("Verifing", single);

            // An unknown switch is echoed and nothing runs, so no exception is logged even though
            // the server cannot be reached.
            string unknown = Run("-x \"" + Unreachable + "\"", out exitCode);
            Assert.Contains("Arg: -x", unknown);
            Assert.DoesNotContain("Exception", unknown);
        }

        [Fact]
        public void DbVerifyGivesFalseAndPrepareThrowsWhenTheServerIsUnreachable()
        {
            // A new file name for each run keeps runs from sharing a repository.
            string repository = "Data Source=" + Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".db");
            using (var db = new Db())
            using (var repo = VerifySchema.Common.GetSQLiteCon(repository))
            {
                repo.Open();
                using (var command = new System.Data.SQLite.SQLiteCommand("INSERT INTO MasterData (TableName, ColumnName) VALUES ('Item', 'Id')", repo))
                    command.ExecuteNonQuery();

                // Verify reports the failure as false, while Prepare lets the exception through.
                Assert.False(db.Verify(Unreachable, repository));
                Assert.ThrowsAny<Exception>(() => db.Prepare(Unreachable, repository));

                // The single seeded row is still the only one, so the failed Prepare neither
                // cleared nor added repository rows.
                using (var command = new System.Data.SQLite.SQLiteCommand("SELECT COUNT(*) FROM MasterData", repo))
                    Assert.Equal(1L, command.ExecuteScalar());
            }
        }
    }
}
