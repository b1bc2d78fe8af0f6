/*
 * Exposes schema verification and preparation to COM clients through a dual interface registered
 * under a fixed ProgId. Each call builds a SqlConnection from the first string and a SQLite
 * connection from the second, then hands both to Common. Verify turns any failure into a false
 * result after logging it, while Prepare logs the failure and rethrows it. Constructing the object
 * loads log4net settings from a config file beside the assembly, if one exists.
 */
using log4net;
using log4net.Config;
using System;
using System.Data.Common;
using System.Data.SqlClient;
using System.IO;
using System.Runtime.InteropServices;
using VerifySchema;

namespace VerifyStructure
{
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IDb
    {
        [DispId(0)]
        bool Verify(string conString, string sqliteString);

        [DispId(1)]
        bool Prepare(string conString, string sqliteString);
    }

    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComSourceInterfaces(typeof (IDb))]
    [ProgId("Db.Schema")]
    [ComVisible(true)]
    public class Db : IDb, IDisposable
    {
        private readonly ILog log = LogManager.GetLogger(typeof (Db));
        private bool disposed;

        public Db()
        {
            // The path comes from the assembly's own location rather than the process base
            // directory, so a host process loading this DLL still finds the config shipped with
            // it.
            var configFile = new FileInfo(Path.Combine(Path.GetDirectoryName(GetType().Assembly.Location), "log4net.config"));
            if (configFile.Exists)
            {
                XmlConfigurator.ConfigureAndWatch(configFile);
            }
        }

        public bool Verify(string conString, string sqliteString)
        {
            var con = new SqlConnection(conString);
            try
            {
                // Errors from building either connection or from the check itself are caught
                // below, so a COM caller sees only false and the details go to the log.
                Common.Verify(con, Common.GetSQLiteCon(sqliteString), true);
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Exception Verify Schema: {0}", ex);
                return false;
            }
            return true;
        }

        public bool Prepare(string conString, string sqliteString)
        {
            var con = new SqlConnection(conString);
            try
            {
                Common.Prepare(con, Common.GetSQLiteCon(sqliteString));
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Exception Preparing Schema: {0}", ex);
                Console.WriteLine("Exception Preparing Schema: {0}", ex);
                // Unlike Verify, the exception propagates after logging, so the true below is
                // returned only when preparation completed without an error.
                throw;
            }
            return true;
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
            }
            disposed = true;
        }
    }
}
