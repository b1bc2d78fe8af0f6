/*
 * Keeps a target database's schema in line with master rows held in a repository database. Prepare
 * reads a source database's columns, indexes and views into the repository's master tables. Verify
 * compares a target against those rows and hands what does not match to IInfra methods such as
 * PrepareNMoveTable and PrepareIndexes. Each master row carries a Verified flag, and the *2Verify
 * helpers list the names whose rows are still false; Verify repeats the column pass and the index
 * pass, reloading the target's schema in between, until that list is empty, then writes the flags
 * back. All filtering goes through each DataTable's single DefaultView, so the helpers reset and
 * reuse one shared view per table, and a view handed out stays live until the next helper call on
 * that table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.IO;
using System.Web.Hosting;
using log4net;

namespace VerifySchema
{
    /// <summary>
    /// Holds only static members and no fields, so every call works on the DataTables passed in and
    /// on their DefaultViews.
    /// </summary>
    public class Common
    {
        /// <summary>
        /// Copies the source database's column, index and view schema into the repository's master
        /// tables. Empty copies of the repository's tables are filled from the source, so the rows
        /// arrive in the repository's own column layout.
        /// </summary>
        public static void Prepare(DbConnection conSource, DbConnection conRepo)
        {
            IInfra sourceInfra = null;
            IInfra repoInfra = null;

            // The provider-specific IInfra is chosen by the connection's runtime type. Any other
            // DbConnection type leaves it null, and the check below throws before any schema is
            // read.
            if (conSource is SqlConnection)
                sourceInfra = new SqlInfra(conSource);
            else if (conSource is SQLiteConnection)
                sourceInfra = new SqliteInfra(conSource);
            else if (conSource is OleDbConnection)
                sourceInfra = new AccessInfra(conSource);

            if (conRepo is SqlConnection)
                repoInfra = new SqlInfra(conRepo);
            else if (conRepo is SQLiteConnection)
                repoInfra = new SqliteInfra(conRepo);
            else if (conRepo is OleDbConnection)
                repoInfra = new AccessInfra(conRepo);

            // The source is checked first, so when both connections are unsupported the message
            // names the source.
            if (sourceInfra == null)
                throw new Exception("Invalid Source Database Connection!");

            if (repoInfra == null)
                throw new Exception("Invalid Repository Database Connection!");

            //Get the schemas of the source, into empty copies of the master tables, so that a
            //source that cannot be read leaves the repository as it was
            DataTable tempColumn = sourceInfra.FillColumnSchemaTable(repoInfra.GetMasterColumns().Clone());
            DataTable tempIndexes = sourceInfra.FillIndexSchemaTable(repoInfra.GetMasterIndexes().Clone());
            DataTable tempViews = sourceInfra.FillViewSchemaTable(repoInfra.GetMasterViews().Clone());

            //Update local schema
            repoInfra.BlankColumnSchemaTable();
            // All three temp tables were filled above before any blanking. If a step here throws,
            // the master tables handled after it keep their old rows.
            repoInfra.UpdateMasterColumns(tempColumn);
            repoInfra.BlankIndexSchemaTable();
            repoInfra.UpdateMasterIndexes(tempIndexes);
            repoInfra.BlankViewSchemaTable();
            repoInfra.UpdateMasterViews(tempViews);
        }

        /// <summary>
        /// Under ASP.NET hosting, HostingEnvironment resolves the virtual path. Otherwise the path
        /// is rebuilt under the application's base directory: "~/log4net.config" becomes
        /// "log4net.config", then BaseDirectory\log4net.config.
        /// </summary>
        private static string MapPath(string path)
        {
            if (HostingEnvironment.IsHosted) return HostingEnvironment.MapPath(path);
            else
            {
                string root = System.AppDomain.CurrentDomain.BaseDirectory;

                // Trimming leading slashes keeps Path.Combine from treating the rest as a rooted
                // path and dropping the base directory.
                path = path.Replace("~/", "").TrimStart('/')
                                    .Replace('/', '\\');

                return Path.Combine(root, path);
            }

        }
        /// <summary>
        /// Expects the repository's master tables to be filled already, for example by Prepare. It
        /// runs columns, then indexes, then views, and saves the Verified flags only at the end. An
        /// exception partway leaves the repository flags unsaved, while changes already made to the
        /// target stay.
        /// </summary>
        public static void Verify(DbConnection conTarget, DbConnection conRepo, bool forceVerify = false)
        {
            // log4net is configured only when log4net.config exists at the mapped path.
            // ConfigureAndWatch also reloads the settings when that file changes.
            FileInfo configFile = new FileInfo(MapPath("~/log4net.config"));
            if (configFile.Exists)
                log4net.Config.XmlConfigurator.ConfigureAndWatch(configFile);

            IInfra targetInfra = null;
            IInfra repoInfra = null;
            // Each flag stays true until its pass reports no unverified master rows.
            bool doContinue = true;
            bool doContinueMasterIndex = true;
            bool doContinueMasterViews = true;


            if (conTarget is SqlConnection)
                targetInfra = new SqlInfra(conTarget);
            else if (conTarget is SQLiteConnection)
                targetInfra = new SqliteInfra(conTarget);
            else if (conTarget is OleDbConnection)
                targetInfra = new AccessInfra(conTarget);

            if (conRepo is SqlConnection)
                repoInfra = new SqlInfra(conRepo);
            else if (conRepo is SQLiteConnection)
                repoInfra = new SqliteInfra(conRepo);
            else if (conRepo is OleDbConnection)
                repoInfra = new AccessInfra(conRepo);

            if (targetInfra == null)
                throw new Exception("Invalid Target Database Connection!");

            if (repoInfra == null)
                throw new Exception("Invalid Repository Database Connection!");

            DataTable dtMasterColumns = repoInfra.GetMasterColumns();
            DataTable dtMasterIndexes = repoInfra.GetMasterIndexes();
            DataTable dtMasterViews = repoInfra.GetMasterViews();

            // The flags are cleared only in memory so that every master row is checked again. The
            // cleared state reaches the repository only through the updates at the end.
            if (forceVerify)
            {
                foreach (DataRow dr in dtMasterColumns.Rows)
                {
                    dr["Verified"] = false;
                }

                foreach (DataRow dr in dtMasterIndexes.Rows)
                {
                    dr["Verified"] = false;
                }

                foreach (DataRow dr in dtMasterViews.Rows)
                {
                    dr["Verified"] = false;
                }
            }


            // This is the target schema before any change. The loops below reload columns and
            // indexes after a pass that may have altered the target.
            DataTable dtDBColumns = targetInfra.GetDatabaseColumns();
            DataTable dtDBIndexes = targetInfra.GetDatabaseIndexes();
            DataTable dtDBViews = targetInfra.GetDatabaseViews();

            //Analyze, Compare and Verify Columns
            while (doContinue)
            {
                // The loop ends only once VerifyColumns finds no master column row left with
                // Verified false. Until then, the target's columns and indexes are reloaded
                // because the pass may have moved tables and removed indexes.
                if (VerifyColumns(targetInfra, dtMasterColumns, dtDBColumns, dtMasterIndexes, dtDBIndexes))
                    doContinue = false;
                
                //Rebuild because table might have been moves
                if (doContinue)
                {
                    dtDBColumns = targetInfra.GetDatabaseColumns();
                    dtDBIndexes = targetInfra.GetDatabaseIndexes();
                }

            }

            //Reset
            dtDBColumns = targetInfra.GetDatabaseColumns();
            // The last column pass ran without a reload after it, so both lists are read again
            // here before the index pass.
            dtDBIndexes = targetInfra.GetDatabaseIndexes();

            while (doContinueMasterIndex)
            {
                // PrepareIndexes sees the column layout left by the column passes, but only the
                // index list is reloaded between index passes.
                if (VerifyIndexes(targetInfra, dtMasterIndexes, dtDBIndexes, dtDBColumns))
                    doContinueMasterIndex = false;

                //Rebuild because table might have been moves
                if (doContinueMasterIndex)
                {
                    dtDBIndexes = targetInfra.GetDatabaseIndexes();
                }
            }


            while (doContinueMasterViews)
            {
                // VerifyViews returns true, so this loop makes a single call; any retries happen
                // inside VerifyViews. dtDBViews is still the list read before any change.
                if (VerifyViews(targetInfra, dtMasterViews, dtDBViews))
                    doContinueMasterViews = false;
            }

            //Update master verified status
            repoInfra.UpdateMasterColumns(dtMasterColumns);
            repoInfra.UpdateMasterIndexes(dtMasterIndexes);
            repoInfra.UpdateMasterViews(dtMasterViews);

        }

        /// <summary>
        /// Works in two phases. First, each unverified table's master columns are matched by name
        /// against the target and flagged through infra.VerifyColumn. Then every table still
        /// unverified has its target indexes removed and is passed to PrepareNMoveTable. A master
        /// column with no same-named target column keeps its flag, so its table goes to the second
        /// phase. Returns true only when no master row has Verified false.
        /// </summary>
        public static bool VerifyColumns(IInfra infra, DataTable masterColumns, DataTable databaseColumns, DataTable masterIndexes, DataTable databaseIndexes)
        {
            ILog log = log4net.LogManager.GetLogger(typeof(Common));

            List<string> tables = Tables2Verify(masterColumns);

            foreach (string tableName in tables)
            {
                DataView dvMasterColumn = FilterTable(masterColumns, tableName);
                DataView dvDatabaseColumn = FilterTable(databaseColumns, tableName);
               
                // Find needs the view sorted on the search key. FilterTable sets this sort only
                // when a TableName column exists, so it is set here regardless.
                dvDatabaseColumn.Sort = "ColumnName";

                for (int i = 0; i < dvMasterColumn.Count; i++)
                {
                    // Find returns the row's position in the filtered, sorted view, or -1. For
                    // example, master column "Price" with no "Price" on the target gives -1, and
                    // that master row keeps its flag.
                    int foundIndex = dvDatabaseColumn.Find(dvMasterColumn[i]["ColumnName"]);

                    if (foundIndex>=0)
                        dvMasterColumn[i]["Verified"] = infra.VerifyColumn(dvMasterColumn, i, dvDatabaseColumn, foundIndex);
                }

            }

            //Rebuild the list because some tables may have been moved
            tables = Tables2Verify(masterColumns);

            foreach (string tableName in tables)
            {
                DataView dvDatabaseIndexes = FilterTable(databaseIndexes, tableName);
                
                // The table's target indexes are removed before PrepareNMoveTable runs; Verify
                // reloads the index list afterwards.
                infra.RemoveIndexes(dvDatabaseIndexes);
                
                DataView dvMasterColumn = FilterTable(masterColumns, tableName);
                DataView dvDatabaseColumn = FilterTable(databaseColumns, tableName);

                //Sort by ordinal, really important
                dvMasterColumn.Sort = "ColumnOrdinal,ColumnName";

                // FilterTable on masterIndexes changes only that table's view, so dvMasterColumn
                // keeps its ordinal sort while it is passed in.
                infra.PrepareNMoveTable(dvMasterColumn, dvDatabaseColumn, FilterTable(masterIndexes, tableName));
            }

            tables = Tables2Verify(masterColumns);

            return (tables.Count == 0);
        }

        /// <summary>
        /// A primary-key master row is marked verified when the target has any index row for the
        /// same table, whatever that index's name or columns. For example, an Orders row with
        /// IsPrimaryKey true is marked if the target lists any index on Orders. A null IsPrimaryKey
        /// counts as false, and rows that fail the test keep their flag.
        /// </summary>
        private static void MarkPrimaryIndexes(DataTable masterIndexes, DataTable databaseIndexes)
        {
            for (int i = 0; i < masterIndexes.Rows.Count; i++)
            {
                bool isPrimaryKey = masterIndexes.Rows[i]["IsPrimaryKey"] != DBNull.Value ? Convert.ToBoolean(masterIndexes.Rows[i]["IsPrimaryKey"]) : false;

                // DataTable.Select searches the whole table, so a filter left on
                // databaseIndexes.DefaultView does not narrow it. Quotes in the name are doubled
                // for the filter expression.
                if (isPrimaryKey && databaseIndexes.Select(string.Format("TableName='{0}'", masterIndexes.Rows[i]["TableName"].ToString().Replace("'", "''"))).Length > 0)
                    masterIndexes.Rows[i]["Verified"] = true;
            }
        }

        /// <summary>
        /// After primary keys are marked, each unverified index is passed to infra.VerifyIndex by
        /// name. Tables still unverified then have all their target indexes removed, and their
        /// master rows go to PrepareIndexes along with the target's columns. Returns true only when
        /// no master index row has Verified false.
        /// </summary>
        public static bool VerifyIndexes(IInfra infra, DataTable masterIndexes, DataTable databaseIndexes, DataTable databaseColumns)
        {
            ILog log = log4net.LogManager.GetLogger(typeof(Common));
            MarkPrimaryIndexes(masterIndexes, databaseIndexes);

            List<string> tables = Tables2Verify(masterIndexes);

            foreach (string tableName in tables)
            {

                //Only verify the existence of indexes
                List<string> Indexes = Indexes2Verify(FilterTable(masterIndexes, tableName).ToTable());

                foreach (string indexName in Indexes)
                {
                    // When VerifyIndex runs, masterIndexes.DefaultView is still filtered to this
                    // table and sorted by ColumnName.
                    infra.VerifyIndex(masterIndexes, databaseIndexes, tableName, indexName);
                }
            }
            tables = Tables2Verify(masterIndexes);

            foreach (string tableName in tables)
            {
                DataView dvDatabaseIndexes = FilterTable(databaseIndexes, tableName);

                infra.RemoveIndexes(dvDatabaseIndexes);

                DataView dvMasterIndex = FilterTable(masterIndexes, tableName);
                DataView dvDatabaseColumns = FilterTable(databaseColumns, tableName);

                // Sorting by IndexName, then ColumnOrdinal, keeps each index's column rows
                // together and in ordinal order for PrepareIndexes.
                dvMasterIndex.Sort = "IndexName,ColumnOrdinal,ColumnName";

                infra.PrepareIndexes(dvMasterIndex, dvDatabaseColumns);
            }

            tables = Tables2Verify(masterIndexes);
            return (tables.Count == 0);
        }

        /// <summary>
        /// Follows the VerifyIndexes pattern for full-text rows keyed by table and column. Each
        /// unverified column goes to VerifyFullTextIndex. Tables still unverified then have their
        /// full-text indexes removed in one call and are passed to PrepareFullTextIndexes along
        /// with the target's primary-key indexes. When that returns true, every master row of the
        /// table is marked verified. Returns true only when no row stays false.
        /// </summary>
        public static bool VerifyFullTextIndexes(IInfra infra, DataTable masterFullTextIndexes, DataTable databaseFullTextIndexes)
        {
            DataTable primaryKeyIndexes = infra.GetDatabasePrimaryKeyIndexes();
            DataView primaryKeyIndexView = primaryKeyIndexes.DefaultView;

            // The TableName sort is applied only when the primary-key list has at least one row.
            if (primaryKeyIndexView.Count > 0)
                primaryKeyIndexView.Sort = "TableName";

            List<string> tables = Tables2Verify(masterFullTextIndexes);

            foreach (string tableName in tables)
            {

                //Only verify the existence of indexes
                List<string> Columns = FullTextIndexes2Verify(FilterTable(masterFullTextIndexes, tableName).ToTable());

                foreach (string columnName in Columns)
                {
                    infra.VerifyFullTextIndex(masterFullTextIndexes, databaseFullTextIndexes, tableName, columnName);
                }
            }
            tables = Tables2Verify(masterFullTextIndexes);

            // The whole list of still-unverified tables is passed in one call, before any table is
            // prepared.
            infra.RemoveFullTextIndexes(tables);

            foreach (string tableName in tables)
            {
                DataView dvMasterFullTextIndex = FilterTable(masterFullTextIndexes, tableName);

                if (infra.PrepareFullTextIndexes(dvMasterFullTextIndex, primaryKeyIndexView,tableName))
                {
                    // Verified is neither the TableName filter nor the ColumnName sort key, so
                    // index i keeps pointing at the same row while the flags are set.
                    for (int i = 0; i < dvMasterFullTextIndex.Count; i++)
                    {
                        dvMasterFullTextIndex[i]["Verified"] = true;
                    }
                }
            }

            tables = Tables2Verify(masterFullTextIndexes);
            return (tables.Count == 0);
        }

        /// <summary>
        /// Each master view is marked verified before PrepareView runs, and unmarked again if it
        /// fails. The exists flag tells PrepareView whether the target already has a view of that
        /// name.
        /// </summary>
        public static bool VerifyViews(IInfra infra, DataTable masterViews, DataTable databaseViews)
        {
            List<string> Views = Views2Verify(masterViews);
            bool exists = false;
            bool retry = false;

            foreach (string viewName in Views)
            {
                // FilterView sets no sort, so the target view is sorted on ViewName below before
                // Find is used.
                DataView dvMasterViews = FilterView(masterViews, viewName);
                DataView dvDatabaseViews = FilterView(databaseViews, viewName);

                dvDatabaseViews.Sort = "ViewName";

                for (int i = 0; i < dvMasterViews.Count; i++)
                {
                    string name = Utils.ToString(dvMasterViews[i]["ViewName"]);
                    string cmdText = Utils.ToString(dvMasterViews[i]["ViewCommandText"]);

                    try
                    {
                        if (dvDatabaseViews.Find(dvMasterViews[i]["ViewName"]) >= 0)
                        {
                            exists = true;
                            dvMasterViews[i]["Verified"] = true;

                            infra.PrepareView(exists, dvMasterViews, dvDatabaseViews, name, cmdText);
                        }
                        else
                        {
                            exists = false;
                            dvMasterViews[i]["Verified"] = true;

                            infra.PrepareView(exists, dvMasterViews, dvDatabaseViews, name, cmdText);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A view that fails stays unverified. Only an exception with this HRESULT
                        // triggers another pass over the views left; any other exception is
                        // ignored and the loop moves on.
                        dvMasterViews[i]["Verified"] = false;
                        if (System.Runtime.InteropServices.Marshal.GetHRForException(ex) == -2146232060)
                            retry = true;
                    }

                }

            }

            // The views left are tried again, once the others exist, while each pass verifies more.
            if (retry && Views2Verify(masterViews).Count < Views.Count)
                VerifyViews(infra, masterViews, databaseViews);

            // For example, with views A, B and C, if A fails with that HRESULT while B and C pass,
            // one view is left; since 1 < 3, a second pass tries A alone. A pass that verifies
            // nothing ends the recursion. The recursive result is not used, and true is returned
            // in every case.
            return true;
        }

        /// <summary>
        /// Lists each distinct TableName that has at least one row whose Verified equals false. For
        /// example, rows (Orders,false), (Orders,false) and (Customers,true) give ["Orders"]. The
        /// filter is cleared first so the whole table counts, and the view is left unfiltered and
        /// sorted by Verified until a FilterTable call replaces that. A row with a null Verified
        /// does not match the false key and is not listed.
        /// </summary>
        public static List<string> Tables2Verify(DataTable dt)
        {
            List<string> tables = new List<string>();

            dt.DefaultView.RowFilter = null;
            dt.DefaultView.Sort = "Verified";

            foreach (DataRowView row in dt.DefaultView.FindRows(false))
            {
                if (!tables.Contains(row["TableName"].ToString()))
                {
                    tables.Add(row["TableName"].ToString());
                }
            }

            return tables;
        }

        /// <summary>
        /// Uses the same scan as Tables2Verify, collecting the distinct IndexName values of rows
        /// whose Verified is false.
        /// </summary>
        public static List<string> Indexes2Verify(DataTable dt)
        {
            List<string> indexes = new List<string>();

            dt.DefaultView.RowFilter = null;
            dt.DefaultView.Sort = "Verified";

            foreach (DataRowView row in dt.DefaultView.FindRows(false))
            {
                if (!indexes.Contains(row["IndexName"].ToString()))
                {
                    indexes.Add(row["IndexName"].ToString());
                }
            }

            return indexes;
        }

        /// <summary>
        /// Collects the distinct ColumnName values of rows whose Verified is false;
        /// VerifyFullTextIndexes passes each one to VerifyFullTextIndex as the column to check.
        /// </summary>
        public static List<string> FullTextIndexes2Verify(DataTable dt)
        {
            List<string> indexes = new List<string>();

            dt.DefaultView.RowFilter = null;
            dt.DefaultView.Sort = "Verified";

            foreach (DataRowView row in dt.DefaultView.FindRows(false))
            {
                if (!indexes.Contains(row["ColumnName"].ToString()))
                {
                    indexes.Add(row["ColumnName"].ToString());
                }
            }

            return indexes;
        }

        /// <summary>
        /// Uses the same scan by ViewName. VerifyViews calls it before and after a pass and
        /// compares the two counts.
        /// </summary>
        public static List<string> Views2Verify(DataTable dt)
        {
            List<string> views = new List<string>();

            dt.DefaultView.RowFilter = null;
            dt.DefaultView.Sort = "Verified";

            foreach (DataRowView row in dt.DefaultView.FindRows(false))
            {
                if (!views.Contains(row["ViewName"].ToString()))
                {
                    views.Add(row["ViewName"].ToString());
                }
            }

            return views;
        }

        /// <summary>
        /// Returns the table's own DefaultView, not a new view, filtered to one table and sorted by
        /// ColumnName, so a later helper call on the same DataTable changes a view already handed
        /// out. Quotes are doubled: a name like Cust'Data becomes TableName='Cust''Data'. Without a
        /// TableName column, the view keeps whatever filter and sort it already had.
        /// </summary>
        public static DataView FilterTable(DataTable dt, string tableName)
        {
            if (dt.Columns.Contains("TableName"))
            {
                dt.DefaultView.RowFilter = null;
                dt.DefaultView.RowFilter = string.Format("TableName='{0}'", tableName.Replace("'","''"));
                dt.DefaultView.Sort = "ColumnName";
            }

            return dt.DefaultView;
        }

        /// <summary>
        /// Narrows the shared DefaultView to one index of one table and orders its rows by
        /// ColumnOrdinal. The view is unchanged when either column is missing.
        /// </summary>
        public static DataView FilterIndex(DataTable dt, string tableName, string indexName)
        {
            if (dt.Columns.Contains("TableName") && dt.Columns.Contains("IndexName"))
            {
                dt.DefaultView.RowFilter = null;
                dt.DefaultView.RowFilter = string.Format("TableName='{0}' AND IndexName='{1}'" ,tableName.Replace("'","''") , indexName.Replace("'","''") );
                dt.DefaultView.Sort = "ColumnOrdinal";
            }

            return dt.DefaultView;
        }

        /// <summary>
        /// Filters on ViewName only and keeps the view's current sort, so callers must set a sort
        /// before they use Find.
        /// </summary>
        public static DataView FilterView(DataTable dt, string viewName)
        {
            if (dt.Columns.Contains("ViewName"))
            {
                dt.DefaultView.RowFilter = null;
                dt.DefaultView.RowFilter = string.Format("ViewName='{0}'", viewName.Replace("'", "''"));
            }

            return dt.DefaultView;
        }

        /// <summary>
        /// Narrows the shared view to one table and column, leaving the sort as it was.
        /// </summary>
        public static DataView FilterFullText(DataTable dt, string tableName,string columnName)
        {
            if (dt.Columns.Contains("TableName") && dt.Columns.Contains("ColumnName"))
            {
                dt.DefaultView.RowFilter = null;
                dt.DefaultView.RowFilter = string.Format("TableName='{0}' AND ColumnName='{1}'", tableName.Replace("'", "''"), columnName.Replace("'", "''"));
            }

            return dt.DefaultView;
        }

        /// <summary>
        /// Matches the lower-cased SQL Server type name: "NVARCHAR" gives "Text" and "bigint" gives
        /// "Long". A name with no case, such as "money", comes back lower-cased rather than as
        /// given. Value must not be null, because ToLower is called on it.
        /// </summary>
        public static string ConvertSqltoAccessDatatype(string Value)
        {
            Value = Value.ToLower();

            switch (Value)
            {

                case "varchar":
                    Value = "Text";
                    break;

                case "nvarchar":
                    Value = "Text";
                    break;

                case "char":
                    Value = "Text";
                    break;

                case "int":
                    Value = "Integer";
                    break;

                case "smallint":
                    Value = "Number";
                    break;

                case "bit":
                    Value = "bit";
                    break;

                case "datetime":
                    Value = "Datetime";
                    break;

                case "bigint":
                    Value = "Long";
                    break;

                case "float":
                    Value = "Double";
                    break;

                case "nchar":
                    Value = "Text";
                    break;

                case "ntext":
                    Value = "memo";
                    break;

                case "real":
                    Value = "Double";
                    break;

                case "decimal":
                    Value = "Decimal";
                    break;

                case "timestamp":
                    Value = "byte";
                    break;

                case "uniqueidentifier":
                    Value = "Text";
                    break;

                case "varbinary":
                    Value = "OLEObject";
                    break;

                case "byte[]":
                    Value = "byte";
                    break;

                default:
                    break;

            }
            return Value;
        }

        /// <summary>
        /// Maps .NET type names, not SQL type names. Int16 and Int32 map to bigint, and Single to
        /// real. An unmapped name comes back lower-cased.
        /// </summary>
        public static string ConvertAccessDatatypetoSql(string Value)
        {


            // For example, "System.Int32" is lowered to "system.int32" and becomes "bigint", while
            // "System.Decimal" has no case and is returned as "system.decimal".
            Value = Value.ToLower();

            switch (Value)
            {

                case "system.string":
                    Value = "nvarchar";
                    break;

                case "system.int16":
                    Value = "bigint";
                    break;

                case "system.single":
                    Value = "real";
                    break;

                case "system.int32":
                    Value = "bigint";
                    break;

                case "system.boolean":
                    Value = "bit";
                    break;

                case "system.datetime":
                    Value = "Datetime";
                    break;

                case "system.double":
                    Value = "float";
                    break;

                case "system.byte[]":
                    Value = "varbinary";
                    break;

                default:
                    break;


            }
            return Value;
        }

        /// <summary>
        /// Turns the non-Unicode char, varchar and text into nchar, nvarchar and ntext. Every other
        /// name is returned lower-cased, so "INT" becomes "int".
        /// </summary>
        public static string ConvertSqltoSqlCeDatatype(string Value)
        {
            Value = Value.ToLower();

            switch (Value)
            {

                case "varchar":
                    Value = "nvarchar";
                    break;

                case "char":
                    Value = "nchar";
                    break;

                case "text":
                    Value = "ntext";
                    break;

                default:
                    break;

            }
            return Value;
        }


        /// <summary>
        /// Opens the connection, then creates the four repository tables if they are missing. A
        /// null or empty connectionString falls back to Schema.db under |DataDirectory|. A failure
        /// to open is not caught and reaches the caller.
        /// </summary>
        public static SQLiteConnection GetSQLiteCon(string connectionString = null)
        {

            if (string.IsNullOrEmpty(connectionString))
                connectionString = "Data Source=|DataDirectory|Schema.db;Version=3;";

            SQLiteConnection Con = new SQLiteConnection(connectionString);
            Con.Open();
            

            // Each CREATE runs in its own try with an empty catch, so one failing statement
            // neither stops the others nor reaches the caller.
            try
            {
                // Declares TableName, ColumnName, ColumnOrdinal and Verified, the fields the
                // column passes above read from master rows. SQLite does not enforce the declared
                // (255) lengths.
                string strSQL = "CREATE TABLE IF NOT EXISTS MasterData (Id integer primary key AUTOINCREMENT,[TableName] [nvarchar](255) NULL,[ColumnName] [nvarchar](255) NULL,[ColumnOrdinal] [int] NULL,"
                    + "\t[ColumnSize] [int] NULL, [NumericPrecision] [int] NULL,"
                    + "\t[NumericScale] [int] NULL,"
                    + "\t[IsUnique] [bit] NULL,"
                    + "\t[IsKey] [bit] NULL,"
                    + "\t[DataType] [nvarchar](255) NULL, [AllowDBNull] [bit] NULL,  [ProviderType] [int] NULL,"
                    + "\t[IsAliased] [bit] NULL,"
                    + "\t[IsExpression] [bit] NULL,"
                    + "\t[IsIdentity] [bit] NULL,"
                    + "\t[IsAutoIncrement] [bit] NULL,"
                    + "\t[IsRowVersion] [bit] NULL,  [IsHidden] [bit] NULL,"
                    + "\t[IsLong] [bit] NULL,"
                    + "\t[IsReadOnly] [bit] NULL,"
                    + "\t[ProviderSpecificDataType] [nvarchar](255) NULL,"
                    + "\t[SQLDataType] [nvarchar](255) NULL, "
                    + "    [SqlCeDataType] [nvarchar](255) NULL,"
                    + "\t[AccessDataType] [nvarchar](255) NULL,"
                    + "\t[SQLiteDatatype] [nvarchar](255) NULL,"
                    + "\t[UnicodeCompression] [bit] NULL,"
                    + "\t[Verified] [bit] NULL) ";

                using (SQLiteCommand sqlCmd = new SQLiteCommand(strSQL, Con))
                    sqlCmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {

            }
            try
            {
                // IndexName together with ColumnOrdinal allows one row per column of an index,
                // matching the IndexName and ColumnOrdinal sort used in VerifyIndexes.
                string strSQL = "CREATE TABLE IF NOT EXISTS MasterIndex (Id integer primary key AUTOINCREMENT,[TableName] [nvarchar](255) NULL,"
                    + "\t[IndexName] [nvarchar](255) NULL,"
                    + "\t[ColumnName] [nvarchar](255) NULL,"
                    + "\t[SortOrder] [int] NULL,  [ColumnOrdinal] [int] NULL,"
                    + "\t[IsPrimaryKey] [bit] NULL,"
                    + "\t[IsUnique] [bit] NULL,"
                    + "\t[Verified] [bit] NULL) ";

                using (SQLiteCommand sqlCmd = new SQLiteCommand(strSQL, Con))
                    sqlCmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {

            }
            try
            {
                // ViewCommandText holds the text that VerifyViews passes to PrepareView as
                // cmdText.
                string strSQL = "CREATE TABLE IF NOT EXISTS MasterView (Id integer primary key AUTOINCREMENT,[ViewName] [nvarchar](255) NULL, "
                    + "[ViewCommandText] [nvarchar](255) NULL, "
                    + "[Verified] [bit] NULL) ";

                using (SQLiteCommand sqlCmd = new SQLiteCommand(strSQL, Con))
                    sqlCmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {

            }
            try
            {
                // Holds only TableName, ColumnName and Verified, the three fields
                // VerifyFullTextIndexes reads through the helpers.
                string strSQL = "CREATE TABLE IF NOT EXISTS FullTextIndexes (Id integer primary key AUTOINCREMENT,[TableName] [nvarchar](255) NULL, [ColumnName] [nvarchar](255) NULL, [Verified] [bit] NULL) ";

                using (SQLiteCommand sqlCmd = new SQLiteCommand(strSQL, Con))
                    sqlCmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {

            }



            // The connection is returned closed; it keeps its connection string, so callers must
            // open it again before use.
            Con.Close();



            return Con;
        }
    }

}
