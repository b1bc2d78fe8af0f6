/*
 * Command-line entry point that takes a switch and a connection string, then runs schema
 * preparation (-p) or verification (-v) through Common. The SQLite side is requested with a null
 * argument. Arguments are logged with any password masked. Failures are logged and turned into
 * exit code 1 rather than escaping Main. With fewer than two arguments or an unknown switch,
 * nothing runs and the exit code stays 0.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using log4net;
using log4net.Config;
using VerifySchema;

namespace VerifyStructure
{
    internal class Program
    {
        private static readonly ILog log = LogManager.GetLogger(typeof (Program));

        private static void Main(string[] args)
        {
            var configFile = new FileInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log4net.config"));
            if (configFile.Exists)
            {
                XmlConfigurator.ConfigureAndWatch(configFile);
            }

            foreach (var arg in args)
            {
                // Arguments are logged at error level, so they appear even when the configured
                // threshold hides lower levels.
                log.ErrorFormat("Arg: {0}", MaskPassword(arg));
            }
            if (args.Length > 1)
            {
                // The switch is compared ignoring case, so "-P" also works. Any arguments after
                // the second are ignored.
                if (String.Equals(args[0], "-p", StringComparison.InvariantCultureIgnoreCase)) Prepare(args[1]);
                if (String.Equals(args[0], "-v", StringComparison.InvariantCultureIgnoreCase)) Verify(args[1]);
            }
        }

        private static string MaskPassword(string value)
        {
            try
            {
                // A value that is not a valid connection string, such as "-p", makes the builder
                // throw, and the raw value is returned unchanged.
                var builder = new SqlConnectionStringBuilder(value.Trim('"'));
                // Only a non-empty password is replaced. The result is rebuilt from the parsed
                // keys, so its layout can differ from the input.
                if (!String.IsNullOrEmpty(builder.Password)) builder.Password = "*****";
                return builder.ConnectionString;
            }
            catch (Exception)
            {
                return value;
            }
        }

        private static void Prepare(string conString)
        {
            // Removes every leading and trailing quote character, so "\"Server=a\"" becomes
            // Server=a.
            conString = conString.TrimStart('"').TrimEnd('"');
            log.ErrorFormat("Preparing for: '{0}'", MaskPassword(conString));
            var con = new SqlConnection(conString);
            try
            {
                Common.Prepare(con, Common.GetSQLiteCon(null));
            }
            catch (Exception ex)
            {
                // The error is logged, and the process exits with code 1.
                log.ErrorFormat("Exception Prepare Schema: {0}", ex);
                Environment.ExitCode = 1;
            }
        }

        private static void Verify(string conString)
        {
            conString = conString.TrimStart('"').TrimEnd('"');
            log.ErrorFormat("Verifing for: '{0}'", MaskPassword(conString));
            var con = new SqlConnection(conString);
            try
            {
                Common.Verify(con, Common.GetSQLiteCon(null), true);
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Exception Verify Schema: {0}", ex);
                // Setting ExitCode lets Main return normally while the process still reports
                // failure to its caller.
                Environment.ExitCode = 1;
            }
        }
    }
}
