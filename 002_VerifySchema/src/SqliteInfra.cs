using System.Text.RegularExpressions;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System;
using System.Collections.Generic;
using System.Linq;
namespace VerifySchema
{
    /// <summary>
    /// The private Create* helpers make sure a bookkeeping table exists before the Get*, Update*
    /// and Blank* methods read, write or drop it.
    /// </summary>
    class SqliteInfra : IInfra
    {
        /// <summary>
        /// The connection shared by all methods. Most methods cast it to SQLiteConnection and skip
        /// their work when the cast yields null, so another DbConnection type leaves them returning
        /// empty or unchanged tables.
        /// </summary>
        DbConnection con;
        /// <summary>
        /// Whether the connection was open when the current method started. Each method overwrites
        /// it at its start, and methods that call a Create* helper read it again after the call,
        /// because the helper overwrites it too. The value decides whether the method closes the
        /// connection on the way out.
        /// </summary>
        bool isConOpen;
        /// <summary>
        /// Opens a closed connection, so later methods normally find it open and leave it open.
        /// They open and close it themselves only if it has been closed in between.
        /// </summary>
        public SqliteInfra(DbConnection con)
        {
            this.con = con;
            if (System.Data.ConnectionState.Closed == con.State)
            {
                con.Open();
            }
        }
        /// <summary>
        /// Creates MasterData if it is missing, opening the connection for the call when it was
        /// closed. CREATE TABLE IF NOT EXISTS makes repeated calls harmless. Any error is
        /// swallowed, and the result is true on every path.
        /// </summary>
        bool CreateMasterData()
        {
            SQLiteConnection sqliteConnection = con as SQLiteConnection;
            isConOpen = con.State == ConnectionState.Open;
            if (sqliteConnection != null)
            {
                if (!isConOpen)
                {
                    sqliteConnection.Open();
                }
                try
                {
                    // The columns mirror the reader schema-table fields that FillColumnSchemaTable
                    // copies, plus several type-name columns and the Verified flag. The
                    // AUTOINCREMENT Id is the key that SQLiteCommandBuilder needs to build update
                    // and delete commands in UpdateMasterColumns.
                    string sqlCommand = @"CREATE TABLE IF NOT EXISTS MasterData (Id integer primary key AUTOINCREMENT,[TableName] [nvarchar](255) NULL,[ColumnName] [nvarchar](255) NULL,[ColumnOrdinal] [int] NULL,	[ColumnSize] [int] NULL, [NumericPrecision] [int] NULL,	[NumericScale] [int] NULL,	[IsUnique] [bit] NULL,	[IsKey] [bit] NULL,	[DataType] [nvarchar](255) NULL, [AllowDBNull] [bit] NULL,  [ProviderType] [int] NULL,	[IsAliased] [bit] NULL,	[IsExpression] [bit] NULL,	[IsIdentity] [bit] NULL,	[IsAutoIncrement] [bit] NULL,	[IsRowVersion] [bit] NULL,  [IsHidden] [bit] NULL,	[IsLong] [bit] NULL,	[IsReadOnly] [bit] NULL,	[ProviderSpecificDataType] [nvarchar](255) NULL,	[SQLDataType] [nvarchar](255) NULL,     [SqlCeDataType] [nvarchar](255) NULL,	[AccessDataType] [nvarchar](255) NULL,	[SQLiteDatatype] [nvarchar](255) NULL,	[UnicodeCompression] [bit] NULL,	[Verified] [bit] NULL) ";
                    SQLiteCommand command = new SQLiteCommand(sqlCommand, sqliteConnection);
                    command.ExecuteNonQuery();
                }
                catch (Exception) { }
                if (!isConOpen)
                {
                    sqliteConnection.Close();
                }
            }
            return true;
        }
        /// <summary>
        /// Same pattern as CreateMasterData, for the MasterIndex table that FillIndexSchemaTable
        /// fills with one row per indexed column.
        /// </summary>
        bool CreateMasterIndex()
        {
            SQLiteConnection sqliteConnection = con as SQLiteConnection;
            isConOpen = con.State == ConnectionState.Open;
            if (sqliteConnection != null)
            {
                if (!isConOpen)
                {
                    sqliteConnection.Open();
                }
                try
                {
                    string sqlCommand = @"CREATE TABLE IF NOT EXISTS MasterIndex (Id integer primary key AUTOINCREMENT,[TableName] [nvarchar](255) NULL,	[IndexName] [nvarchar](255) NULL,	[ColumnName] [nvarchar](255) NULL,	[SortOrder] [int] NULL,  [ColumnOrdinal] [int] NULL,	[IsPrimaryKey] [bit] NULL,	[IsUnique] [bit] NULL,	[Verified] [bit] NULL) ";
                    SQLiteCommand command = new SQLiteCommand(sqlCommand, sqliteConnection);
                    command.ExecuteNonQuery();
                }
                catch (Exception) { }
                if (!isConOpen)
                {
                    sqliteConnection.Close();
                }
            }
            return true;
        }
        /// <summary>
        /// Same pattern, for MasterView, which holds one row per view with the body of its
        /// definition.
        /// </summary>
        bool CreateMasterView()
        {
            SQLiteConnection sqliteConnection = con as SQLiteConnection;
            isConOpen = con.State == ConnectionState.Open;
            if (sqliteConnection != null)
            {
                if (!isConOpen)
                {
                    sqliteConnection.Open();
                }
                try
                {
                    string sqlCommand = @"CREATE TABLE IF NOT EXISTS MasterView (Id integer primary key AUTOINCREMENT,[ViewName] [nvarchar](255) NULL, [ViewCommandText] [nvarchar](255) NULL, [Verified] [bit] NULL) ";
                    SQLiteCommand command = new SQLiteCommand(sqlCommand, sqliteConnection);
                    command.ExecuteNonQuery();
                }
                catch (Exception) { }
                if (!isConOpen)
                {
                    sqliteConnection.Close();
                }
            }
            return true;
        }
        /// <summary>
        /// Same pattern, for the FullTextIndexes table read and written by GetFullTextIndexes,
        /// UpdateFullTextIndexes and BlankFullTextIndexesTable.
        /// </summary>
        bool CreateFullTextIndexes()
        {
            SQLiteConnection sqliteConnection = con as SQLiteConnection;
            isConOpen = con.State == ConnectionState.Open;
            if (sqliteConnection != null)
            {
                if (!isConOpen)
                {
                    sqliteConnection.Open();
                }
                try
                {
                    string sqlCommand = @"CREATE TABLE IF NOT EXISTS FullTextIndexes (Id integer primary key AUTOINCREMENT,[TableName] [nvarchar](255) NULL, [ColumnName] [nvarchar](255) NULL, [Verified] [bit] NULL) ";
                    SQLiteCommand command = new SQLiteCommand(sqlCommand, sqliteConnection);
                    command.ExecuteNonQuery();
                }
                catch (Exception) { }
                if (!isConOpen)
                {
                    sqliteConnection.Close();
                }
            }
            return true;
        }
        /// <summary>
        /// Decides whether one master column row matches one live column row that has DataType and
        /// ColumnSize columns, the names GetDatabaseColumns produces. The master SQLite type is
        /// normalised first and then compared with the live type, ignoring case. Non-long strings
        /// must also match in size. Example: master System.String, IsLong false, ColumnSize 50
        /// against live nvarchar of size 50 gives true; against size 100 it gives false; with
        /// IsLong true the size is ignored.
        /// </summary>
        public bool VerifyColumn(DataView dvMaster, int row, DataView dvDatabase, int databaseRow)
        {
            /* verify with database type */
            string dataType = dvMaster[row]["SQLiteDataType"].ToString().Trim();
            // A missing IsLong or IsIdentity counts as false.
            bool isLong = dvMaster[row]["IsLong"] != DBNull.Value ? Convert.ToBoolean(dvMaster[row]["IsLong"]) : false;
            bool isIdentity = dvMaster[row]["IsIdentity"] != DBNull.Value ? Convert.ToBoolean(dvMaster[row]["IsIdentity"]) : false;
            string masterDataType = dvMaster[row]["DataType"].ToString().Trim();
            string databaseDataType = dvDatabase[databaseRow]["DataType"].ToString().Trim();
            int colsize = Convert.ToInt32(dvMaster[row]["ColumnSize"]);
            // A live row with no ColumnSize counts as 0. Only the non-long string comparison,
            // which checks size, depends on it.
            int databaseColumnSize = dvDatabase[databaseRow]["ColumnSize"] != DBNull.Value ? Convert.ToInt32(dvDatabase[databaseRow]["ColumnSize"]) : 0;
            // int becomes integer only for identity columns, while bigint always does. This
            // matches the integer type PrepareNMoveTable declares for them; a plain int stays int.
            if (dataType == "int")
            {
                if (isIdentity)
                {
                    dataType = "integer";
                }
            }
            if (dataType == "bigint")
            {
                dataType = "integer";
            }
            // Every master string column is compared as nvarchar, the type PrepareNMoveTable gives
            // string columns, whatever SQLite type name the master row holds.
            if (masterDataType == "System.String")
            {
                dataType = "nvarchar";
            }
            // For a non-long string a size mismatch falls through to the final false, because the
            // later non-string check excludes strings.
            if (masterDataType == "System.String" && !isLong && string.Equals(dataType, databaseDataType, StringComparison.InvariantCultureIgnoreCase) && colsize == databaseColumnSize)
            {
                return true;
            }
            else
            {
                if (masterDataType == "System.String")
                {
                    // Long strings are declared without a size, so only the type name is compared.
                    if (isLong && string.Equals(dataType, databaseDataType, StringComparison.InvariantCultureIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            // Non-string columns compare the type name only; size, nullability and key flags are
            // not checked here.
            if (masterDataType != "System.String" && string.Equals(dataType, databaseDataType, StringComparison.InvariantCultureIgnoreCase))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Marks each master row of one index as Verified when the live index holds the same column
        /// at the same position. The live index is looked up as {table}_{index}, the name
        /// PrepareIndexes gives the indexes it creates. Unmatched rows are left as they were.
        /// </summary>
        public void VerifyIndex(DataTable masterIndexes, DataTable databaseIndexes, string table, string index)
        {
            DataView dvMaster = Common.FilterIndex(masterIndexes, table, index);
            DataView dvDatabase = Common.FilterIndex(databaseIndexes, table, string.Format("{0}_{1}", table, index));
            // Sorting by ColumnName is what lets Find search by column name below. Find returns -1
            // when no row matches.
            dvDatabase.Sort = "ColumnName";
            for (int row = 0; row < dvMaster.Count; row++)
            {
                int dbRow;
                // A missing master ordinal counts as 0.
                int colOrd = dvMaster[row]["ColumnOrdinal"] != DBNull.Value ? Convert.ToInt32(dvMaster[row]["ColumnOrdinal"]) : 0;
                bool pk = dvMaster[row]["IsPrimaryKey"] != DBNull.Value ? Convert.ToBoolean(dvMaster[row]["IsPrimaryKey"]) : false;
                // Primary-key rows are accepted without a lookup. PrepareIndexes creates no
                // separate index for them, and PrepareNMoveTable puts the key in the table
                // definition.
                if (!pk)
                {
                    if ((dbRow = dvDatabase.Find(dvMaster[row]["ColumnName"])) >= 0)
                    {
                        // The live ordinal is raised by one before comparing, while master
                        // ordinals from FillIndexSchemaTable are seqno+1. Example: a live ordinal
                        // of 0 becomes 1 and matches a master ordinal of 1.
                        int databaseColumnOrdinal = dvDatabase[dbRow]["ColumnOrdinal"] != DBNull.Value ? Convert.ToInt32(dvDatabase[dbRow]["ColumnOrdinal"]) + 1 : 0;
                        bool databasePrimaryKey = dvDatabase[dbRow]["IsPrimaryKey"] != DBNull.Value ? Convert.ToBoolean(dvDatabase[dbRow]["IsPrimaryKey"]) : false;
                        if (colOrd == databaseColumnOrdinal)
                        {
                            dvMaster[row]["Verified"] = true;
                        }
                    }
                }
                else
                {
                    dvMaster[row]["Verified"] = true;
                }
            }
        }
        /// <summary>
        /// Ensures MasterData exists and reads all its rows into a table named MasterTables. No
        /// explicit open is needed, because DbDataAdapter.Fill opens a closed connection and closes
        /// it again afterwards.
        /// </summary>
        public System.Data.DataTable GetMasterColumns()
        {
            CreateMasterData();
            DataTable dt = new DataTable("MasterTables");
            SQLiteConnection sqliteConnection = con as SQLiteConnection;
            isConOpen = con.State == ConnectionState.Open;
            if (sqliteConnection != null)
            {
                SQLiteDataAdapter da;
                da = new SQLiteDataAdapter("SELECT * FROM MasterData", sqliteConnection);
                da.Fill(dt);
            }
            return dt;
        }
        /// <summary>
        /// Same as GetMasterColumns, for MasterIndex, into a table named MasterIndexes.
        /// </summary>
        public DataTable GetMasterIndexes()
        {
            CreateMasterIndex();
            DataTable dt = new DataTable("MasterIndexes");
            SQLiteConnection sqliteConnection = con as SQLiteConnection;
            isConOpen = con.State == ConnectionState.Open;
            if (sqliteConnection != null)
            {
                SQLiteDataAdapter da;
                da = new SQLiteDataAdapter("SELECT * FROM MasterIndex", sqliteConnection);
                da.Fill(dt);
            }
            return dt;
        }
        /// <summary>
        /// Same as GetMasterColumns, for MasterView, into a table named MasterViews.
        /// </summary>
        public DataTable GetMasterViews()
        {
            CreateMasterView();
            DataTable dt = new DataTable("MasterViews");
            SQLiteConnection sqliteConnection = con as SQLiteConnection;
            isConOpen = con.State == ConnectionState.Open;
            if (sqliteConnection != null)
            {
                SQLiteDataAdapter da;
                da = new SQLiteDataAdapter("SELECT * FROM MasterView", sqliteConnection);
                da.Fill(dt);
            }
            return dt;
        }
        /// <summary>
        /// Writes the added, changed and deleted rows of dt to MasterData in one transaction. If
        /// anything fails, the whole batch is rolled back and the error is thrown again.
        /// BeginTransaction requires an open connection.
        /// </summary>
        public void UpdateMasterColumns(DataTable dt)
        {
            CreateMasterData();
            SQLiteConnection sqliteConnection = con as SQLiteConnection;
            isConOpen = con.State == ConnectionState.Open;
            if (sqliteConnection != null)
            {
                using (var tx = sqliteConnection.BeginTransaction())
                {
                    try
                    {
                        SQLiteDataAdapter da = new SQLiteDataAdapter("SELECT * FROM MasterData", sqliteConnection);
                        // The command builder uses the SELECT's columns and the Id primary key to
                        // build parameterised INSERT, UPDATE and DELETE commands. The key column
                        // is what makes the UPDATE and DELETE buildable.
                        SQLiteCommandBuilder cb = new SQLiteCommandBuilder(da);
                        da.InsertCommand = cb.GetInsertCommand();
                        da.UpdateCommand = cb.GetUpdateCommand();
                        da.DeleteCommand = cb.GetDeleteCommand();
                        // Update runs one command per added, modified or deleted row, picked by
                        // RowState, and then accepts the changes, so the rows of dt become
                        // Unchanged.
                        da.Update(dt);
                        tx.Commit();
                    }
                    catch
                    {
                        tx.Rollback();
                        throw;
                    }
                }
            }
        }
        /// <summary>
        /// Same transaction pattern as UpdateMasterColumns, writing the pending rows of dt to
        /// MasterIndex and rolling back and rethrowing on any error.
        /// </summary>
        public void UpdateMasterIndexes(DataTable dt)
        {
            CreateMasterIndex();
            SQLiteConnection sqliteConnection = con as SQLiteConnection;
            isConOpen = con.State == ConnectionState.Open;
            if (sqliteConnection != null)
            {
                using (var tx = sqliteConnection.BeginTransaction())
                {
                    try
                    {
                        SQLiteDataAdapter da = new SQLiteDataAdapter("SELECT * FROM MasterIndex", sqliteConnection);
                        SQLiteCommandBuilder cb = new SQLiteCommandBuilder(da);
                        da.InsertCommand = cb.GetInsertCommand();
                        da.UpdateCommand = cb.GetUpdateCommand();
                        da.DeleteCommand = cb.GetDeleteCommand();
                        da.Update(dt);
                        tx.Commit();
                    }
                    catch
                    {
                        tx.Rollback();
                        throw;
                    }
                }
            }
        }
        /// <summary>
        /// Same transaction pattern as UpdateMasterColumns, for MasterView.
        /// </summary>
        public void UpdateMasterViews(DataTable dt)
        {
            CreateMasterView();
            SQLiteConnection sqliteConnection = con as SQLiteConnection;
            isConOpen = con.State == ConnectionState.Open;
            if (sqliteConnection != null)
            {
                using (var tx = sqliteConnection.BeginTransaction())
                {
                    try
                    {
                        SQLiteDataAdapter da = new SQLiteDataAdapter("SELECT * FROM MasterView", sqliteConnection);
                        SQLiteCommandBuilder cb = new SQLiteCommandBuilder(da);
                        da.InsertCommand = cb.GetInsertCommand();
                        da.UpdateCommand = cb.GetUpdateCommand();
                        da.DeleteCommand = cb.GetDeleteCommand();
                        da.Update(dt);
                        tx.Commit();
                    }
                    catch
                    {
                        tx.Rollback();
                        throw;
                    }
                }
            }
        }
        /// <summary>
        /// Empties the column snapshot by dropping MasterData and returns a fresh, empty table with
        /// its schema. CreateMasterData runs first so that the DROP has a table to drop.
        /// GetMasterColumns at the end recreates the table and supplies the column layout that
        /// FillColumnSchemaTable writes into.
        /// </summary>
        public DataTable BlankColumnSchemaTable()
        {
            CreateMasterData();
            SQLiteConnection sqliteConnection = con as SQLiteConnection;
            isConOpen = con.State == ConnectionState.Open;
            if (sqliteConnection != null)
            {
                if (!isConOpen)
                {
                    sqliteConnection.Open();
                }
                SQLiteCommand command = new SQLiteCommand("DROP TABLE MasterData", sqliteConnection);
                command.ExecuteNonQuery();
                // Deletes the SQLITE_SEQUENCE rows, where SQLite keeps AUTOINCREMENT counters,
                // whose NAME equals the given literal. That table exists here because
                // CreateMasterData has created an AUTOINCREMENT table.
                command = new SQLiteCommand("DELETE FROM SQLITE_SEQUENCE WHERE NAME = 'MASTERDATA'", sqliteConnection);
                command.ExecuteNonQuery();
                if (!isConOpen)
                {
                    sqliteConnection.Close();
                }
            }
            return GetMasterColumns();
        }
        /// <summary>
        /// Appends one row per column of every user table to masterColumns, with Verified set to
        /// false, and returns the same table instance. Tables come from sqlite_master, and columns
        /// come from the schema table of a SELECT * reader on each table. Existing rows are kept,
        /// so calling it on a non-empty table adds duplicates.
        /// </summary>
        public DataTable FillColumnSchemaTable(DataTable masterColumns)
        {
            DataTable databaseTables = new DataTable();
            isConOpen = con.State == ConnectionState.Open;
            SQLiteConnection sqliteConnection = con as SQLiteConnection;
            if (sqliteConnection != null)
            {
                if (!isConOpen)
                {
                    sqliteConnection.Open();
                }
                // NOT LIKE 'sqlite_%' keeps SQLite's internal tables such as sqlite_sequence out
                // of the snapshot. MasterData and the other bookkeeping tables are ordinary
                // tables, so they are listed too.
                SQLiteDataAdapter da = new SQLiteDataAdapter("SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%'", sqliteConnection);
                da.Fill(databaseTables);
                if (!isConOpen)
                {
                    sqliteConnection.Close();
                }
                foreach (DataRow tableRow in databaseTables.Rows)
                {
                    DataTable databaseColumns = new DataTable();
                    // The connection is reopened for each table only if it was found closed; in
                    // that case it was closed again after the table list was read.
                    if (!isConOpen)
                    {
                        sqliteConnection.Open();
                    }
                    SQLiteCommand SQLiteCommand = new SQLiteCommand("SELECT * FROM " + tableRow["Name"], sqliteConnection);
                    // CommandBehavior.KeyInfo makes the reader's schema table carry key
                    // information such as IsKey and IsUnique, which are copied below. Only the
                    // schema is read, not any rows.
                    using (SQLiteDataReader reader = SQLiteCommand.ExecuteReader(CommandBehavior.KeyInfo))
                    {
                        databaseColumns = reader.GetSchemaTable();
                        foreach (DataRow dbColumnRow in databaseColumns.Rows)
                        {
                            DataRow masterRow = masterColumns.NewRow();
                            // tableRow["Name"] finds the lower-case name column because DataTable
                            // column lookup falls back to a case-insensitive match. The same holds
                            // for SqlDataType below against the SQLDataType column.
                            masterRow["TableName"] = tableRow["Name"];
                            masterRow["ColumnName"] = dbColumnRow["ColumnName"];
                            masterRow["ColumnOrdinal"] = dbColumnRow["ColumnOrdinal"];
                            masterRow["ColumnSize"] = dbColumnRow["ColumnSize"];
                            masterRow["NumericPrecision"] = dbColumnRow["NumericPrecision"];
                            masterRow["NumericScale"] = dbColumnRow["NumericScale"];
                            masterRow["IsUnique"] = dbColumnRow["IsUnique"];
                            masterRow["IsKey"] = dbColumnRow["IsKey"];
                            masterRow["AllowDBNull"] = dbColumnRow["AllowDBNull"];
                            masterRow["ProviderType"] = dbColumnRow["ProviderType"];
                            // SQLite's schema table has no IsIdentity; AUTOINCREMENT is its identity.
                            masterRow["IsIdentity"] = dbColumnRow["IsAutoIncrement"];
                            masterRow["IsAutoIncrement"] = dbColumnRow["IsAutoIncrement"];
                            masterRow["IsReadOnly"] = dbColumnRow["IsReadOnly"];
                            masterRow["IsHidden"] = dbColumnRow["IsHidden"];
                            masterRow["IsLong"] = dbColumnRow["IsLong"];
                            masterRow["IsRowVersion"] = dbColumnRow["IsRowVersion"];
                            masterRow["ProviderSpecificDataType"] = dbColumnRow["ProviderSpecificDataType"];
                            // The declared type name is stored as both the SQL and the SQLite
                            // type, and Common.ConvertSqltoAccessDatatype derives the Access type
                            // from it.
                            masterRow["SqlDataType"] = dbColumnRow["DataTypeName"];
                            masterRow["AccessDataType"] = Common.ConvertSqltoAccessDatatype(Convert.ToString(dbColumnRow["DataTypeName"]));
                            masterRow["SQLiteDataType"] = dbColumnRow["DataTypeName"];
                            // UnicodeCompression is set only for nvarchar, ntext and nchar,
                            // compared in lower case. Other types leave it DBNull rather than
                            // false.
                            if (dbColumnRow["DataTypeName"].ToString().ToLower() == "nvarchar" || dbColumnRow["DataTypeName"].ToString().ToLower() == "ntext" || dbColumnRow["DataTypeName"].ToString().ToLower() == "nchar")
                            {
                                masterRow["UnicodeCompression"] = true;
                            }
                            masterRow["Verified"] = false;
                            masterColumns.Rows.Add(masterRow);
                        }
                    }
                    if (!isConOpen)
                    {
                        sqliteConnection.Close();
                    }
                }
            }
            return masterColumns;
        }
        /// <summary>
        /// Same drop-and-recreate pattern as BlankColumnSchemaTable, for MasterIndex. It ends with
        /// an empty table from GetMasterIndexes, ready for FillIndexSchemaTable, and the DELETE
        /// clears the AUTOINCREMENT counter stored under the name MasterIndex.
        /// </summary>
        public DataTable BlankIndexSchemaTable()
        {
            CreateMasterIndex();
            isConOpen = con.State == ConnectionState.Open;
            SQLiteConnection sqliteConnection = con as SQLiteConnection;
            if (sqliteConnection != null)
            {
                if (!isConOpen)
                {
                    sqliteConnection.Open();
                }
                using (SQLiteCommand command = new SQLiteCommand("DROP TABLE MasterIndex", sqliteConnection))
                {
                    command.ExecuteNonQuery();
                }
                using (SQLiteCommand command = new SQLiteCommand("DELETE FROM SQLITE_SEQUENCE WHERE NAME = 'MasterIndex'", sqliteConnection))
                {
                    command.ExecuteNonQuery();
                }
                if (!isConOpen)
                {
                    sqliteConnection.Close();
                }
            }
            return GetMasterIndexes();
        }
        /// <summary>
        /// Same drop-and-recreate pattern, for FullTextIndexes, returning the empty table from
        /// GetFullTextIndexes.
        /// </summary>
        public DataTable BlankFullTextIndexesTable()
        {
            CreateFullTextIndexes();
            isConOpen = con.State == ConnectionState.Open;
            SQLiteConnection sqliteConnection = con as SQLiteConnection;
            if (sqliteConnection != null)
            {
                if (!isConOpen)
                {
                    sqliteConnection.Open();
                }
                using (SQLiteCommand command = new SQLiteCommand("DROP TABLE FullTextIndexes", sqliteConnection))
                {
                    command.ExecuteNonQuery();
                }
                using (SQLiteCommand command = new SQLiteCommand("DELETE FROM SQLITE_SEQUENCE WHERE NAME = 'FullTextIndexes'", sqliteConnection))
                {
                    command.ExecuteNonQuery();
                }
                if (!isConOpen)
                {
                    sqliteConnection.Close();
                }
            }
            return GetFullTextIndexes();
        }
        /// <summary>
        /// Appends one row per key column of every index on every table to masterIndexes, with
        /// Verified set to false, and returns the same table. No explicit open is done, because
        /// Fill handles a closed connection itself.
        /// </summary>
        public DataTable FillIndexSchemaTable(DataTable masterIndexes)
        {
            DataTable databaseIndexSchema = new DataTable();
            isConOpen = con.State == ConnectionState.Open;
            SQLiteConnection sqliteConnection = con as SQLiteConnection;
            if (sqliteConnection != null)
            {
                using (SQLiteCommand command = new SQLiteCommand("SELECT t.name as TableName,i.name as IndexName,ic.seqno+1 as ColumnOrdinal,\r\n  i.origin='pk' as IsPrimaryKey,i.[unique] as [IsUnique],ic.name as ColumnName,\r\n  ic.[desc] as SortOrder\r\n  from sqlite_master t join pragma_index_list(t.name) i\r\n  join pragma_index_xinfo(i.name) ic on ic.key=1\r\n  where t.type='table'", sqliteConnection))
                {
                    var da = new SQLiteDataAdapter(command);
                    da.Fill(databaseIndexSchema);
                }
            }
            DataRow databaseRow;
            foreach (DataRow dr in databaseIndexSchema.Rows)
            {
                databaseRow = masterIndexes.NewRow();
                databaseRow["TableName"] = dr["TableName"];
                databaseRow["IndexName"] = dr["IndexName"];
                databaseRow["ColumnName"] = dr["ColumnName"];
                databaseRow["ColumnOrdinal"] = dr["ColumnOrdinal"];
                databaseRow["SortOrder"] = dr["SortOrder"];
                databaseRow["IsPrimaryKey"] = dr["IsPrimaryKey"];
                databaseRow["IsUnique"] = dr["IsUnique"];
                databaseRow["Verified"] = false;
                masterIndexes.Rows.Add(databaseRow);
            }
            return masterIndexes;
        }
        /// <summary>
        /// Same drop-and-recreate pattern, for MasterView, returning the empty table from
        /// GetMasterViews for FillViewSchemaTable.
        /// </summary>
        public DataTable BlankViewSchemaTable()
        {
            CreateMasterView();
            isConOpen = con.State == ConnectionState.Open;
            SQLiteConnection sqliteConnection = con as SQLiteConnection;
            if (sqliteConnection != null)
            {
                if (!isConOpen)
                {
                    sqliteConnection.Open();
                }
                using (SQLiteCommand command = new SQLiteCommand("DROP TABLE MasterView", sqliteConnection))
                {
                    command.ExecuteNonQuery();
                }
                using (SQLiteCommand command = new SQLiteCommand("DELETE FROM SQLITE_SEQUENCE WHERE NAME = 'MasterView'", sqliteConnection))
                {
                    command.ExecuteNonQuery();
                }
                if (!isConOpen)
                {
                    sqliteConnection.Close();
                }
            }
            return GetMasterViews();
        }
        /// <summary>
        /// Appends one row per view in sqlite_master to masterviews, storing the view name and the
        /// body of its CREATE VIEW statement, with Verified set to false. PrepareView later
        /// rebuilds a view as CREATE VIEW name AS body.
        /// </summary>
        public DataTable FillViewSchemaTable(DataTable masterviews)
        {
            // Matches the CREATE VIEW name AS prefix in any case and with any run of whitespace.
            // The name may contain letters, digits, dots, underscores and brackets; a name in
            // double quotes or with spaces does not match, and then the whole statement is kept.
            Regex regEx = new Regex(@"CREATE\s+VIEW\s+[A-Za-z0-9._\[\]]+\s+AS\s+", RegexOptions.Compiled | RegexOptions.IgnoreCase);
            DataTable databaseViews = new DataTable();
            isConOpen = con.State == ConnectionState.Open;
            SQLiteConnection sqliteConnection = con as SQLiteConnection;
            if (sqliteConnection != null)
            {
                if (!isConOpen)
                {
                    sqliteConnection.Open();
                }
                // For a view row in sqlite_master, tbl_name holds the view's own name, so the
                // Table_Name alias is the view name.
                SQLiteDataAdapter da = new SQLiteDataAdapter("SELECT Name as ViewName,Tbl_Name as Table_Name,sql as ViewCommandText from sqlite_master WHERE type='view'", sqliteConnection);
                da.Fill(databaseViews);
                if (!isConOpen)
                {
                    sqliteConnection.Close();
                }
                DataRow databaseRow;
                foreach (DataRow dr in databaseViews.Rows)
                {
                    databaseRow = masterviews.NewRow();
                    // dr["TABLE_NAME"] resolves to the Table_Name alias through the
                    // case-insensitive column lookup.
                    databaseRow["ViewName"] = dr["TABLE_NAME"];
                    string script = Utils.ToString(dr["ViewCommandText"]);
                    // Line breaks become spaces so that the prefix regex sees one line, and 'dbo.'
                    // becomes a space. Example: CREATE VIEW v AS, a line break, then SELECT * FROM
                    // dbo.Users ends up as SELECT * FROM  Users, with two spaces.
                    script = script.Replace("\r", " ");
                    script = script.Replace("\n", " ");
                    script = script.Replace("dbo.", " ");
                    regEx.Replace(script, string.Empty);
                    databaseRow["ViewCommandText"] = regEx.Replace(script, string.Empty);
                    databaseRow["Verified"] = false;
                    masterviews.Rows.Add(databaseRow);
                }
            }
            return masterviews;
        }
        public DataTable FillFullTextIndexesTable(DataTable fullTextIndexes)
        {
            throw new NotSupportedException();
        }
        /// <summary>
        /// Returns the live column list from the provider's Columns schema collection, with five
        /// columns renamed to the master names that VerifyColumn and PrepareNMoveTable read:
        /// TableName, ColumnName, ColumnOrdinal, DataType and ColumnSize. All other schema columns
        /// keep their provider names.
        /// </summary>
        public DataTable GetDatabaseColumns()
        {
            SQLiteConnection sqliteConnection = con as SQLiteConnection;
            DataTable databaseColumns = new DataTable("DatabaseTables");
            isConOpen = con.State == ConnectionState.Open;
            if (!isConOpen)
            {
                sqliteConnection.Open();
            }
            if (sqliteConnection != null)
            {
                databaseColumns = sqliteConnection.GetSchema("Columns");
                databaseColumns.Columns["TABLE_NAME"].ColumnName = "TableName";
                databaseColumns.Columns["COLUMN_NAME"].ColumnName = "ColumnName";
                databaseColumns.Columns["ORDINAL_POSITION"].ColumnName = "ColumnOrdinal";
                databaseColumns.Columns["DATA_TYPE"].ColumnName = "DataType";
                databaseColumns.Columns["CHARACTER_MAXIMUM_LENGTH"].ColumnName = "ColumnSize";
            }
            if (!isConOpen)
            {
                sqliteConnection.Close();
            }
            return databaseColumns;
        }
        /// <summary>
        /// Returns the live index columns from the IndexColumns schema collection, renamed to the
        /// master names that VerifyIndex reads. The added IsPrimaryKey column stays DBNull in every
        /// row, which readers treat as false.
        /// </summary>
        public DataTable GetDatabaseIndexes()
        {
            DataTable databaseIndexes = new DataTable("DatabaseIndexes");
            SQLiteConnection sqliteConnection = con as SQLiteConnection;
            isConOpen = con.State == ConnectionState.Open;
            if (sqliteConnection != null)
            {
                if (!isConOpen)
                {
                    sqliteConnection.Open();
                }
                databaseIndexes = sqliteConnection.GetSchema("IndexColumns");
                databaseIndexes.Columns.Add("IsPrimaryKey", typeof(bool));
                databaseIndexes.Columns["TABLE_NAME"].ColumnName = "TableName";
                databaseIndexes.Columns["INDEX_NAME"].ColumnName = "IndexName";
                databaseIndexes.Columns["COLUMN_NAME"].ColumnName = "ColumnName";
                databaseIndexes.Columns["ORDINAL_POSITION"].ColumnName = "ColumnOrdinal";
                if (!isConOpen)
                {
                    sqliteConnection.Close();
                }
            }
            return databaseIndexes;
        }
        /// <summary>
        /// Reads views from sqlite_master in the same shape FillViewSchemaTable uses. Any error is
        /// swallowed, and the caller gets whatever Fill loaded, possibly no rows.
        /// </summary>
        public DataTable GetDatabaseViews()
        {
            DataTable databaseViews = new DataTable("DatabaseViews");
            SQLiteConnection sqliteConnection = con as SQLiteConnection;
            isConOpen = con.State == ConnectionState.Open;
            if (sqliteConnection != null)
            {
                if (!isConOpen)
                {
                    sqliteConnection.Open();
                }
                try
                {
                    SQLiteDataAdapter da = new SQLiteDataAdapter("SELECT Name as ViewName,Tbl_Name as Table_Name,sql as ViewCommandText from sqlite_master WHERE type='view'", sqliteConnection);
                    da.Fill(databaseViews);
                }
                catch { }
                if (!isConOpen)
                {
                    sqliteConnection.Close();
                }
            }
            return databaseViews;
        }
        /// <summary>
        /// Full-text features have no SQLite implementation here. These three methods return empty
        /// tables without columns, and RemoveFullTextIndexes and AddFullTextIndexes do nothing.
        /// </summary>
        public DataTable GetDatabaseFullTextTableName()
        {
            return new DataTable();
        }
        public DataTable GetDatabaseFullTextIndexes()
        {
            return new DataTable();
        }
        public DataTable GetDatabasePrimaryKeyIndexes()
        {
            return new DataTable();
        }
        public void RemoveFullTextIndexes(List<string> ListTables)
        {
        }
        /// <summary>
        /// Drops every index named in dv whose name does not contain PK_. Each DROP has its own
        /// swallowed error, so one failure does not stop the rest. A multi-column index appears
        /// once per column, so its later DROPs fail quietly after the first succeeds, as do
        /// attempts on indexes SQLite made for PRIMARY KEY or UNIQUE constraints.
        /// </summary>
        public void RemoveIndexes(DataView dv)
        {
            isConOpen = con.State == ConnectionState.Open;
            SQLiteConnection sqliteConnection = con as SQLiteConnection;
            if (sqliteConnection != null)
            {
                if (!isConOpen)
                {
                    sqliteConnection.Open();
                }
                for (int row = 0; row < dv.Count; row++)
                {
                    // Contains is case-sensitive, so names with pk_ in lower case are dropped.
                    // String.Format turns DBNull into an empty string.
                    if (!String.Format("{0}", dv[row]["IndexName"]).Contains("PK_"))
                    {
                        try
                        {
                            using (SQLiteCommand command = new SQLiteCommand(string.Format("DROP INDEX [{0}]", dv[row]["IndexName"]), sqliteConnection))
                            {
                                command.ExecuteNonQuery();
                            }
                        }
                        catch { }
                    }
                }
                if (!isConOpen)
                {
                    sqliteConnection.Close();
                }
            }
        }
        /// <summary>
        /// Creates each distinct index listed in dv on the table named by the first row of dv,
        /// naming it {table}_{index} as VerifyIndex expects; for example, index IX_Date of table
        /// Orders becomes Orders_IX_Date. Primary-key indexes get no CREATE, because
        /// PrepareNMoveTable declares the key in the table. tables must provide ColumnName and
        /// DataType for the null-filling retry.
        /// </summary>
        public void PrepareIndexes(DataView dv, DataView tables)
        {
            isConOpen = con.State == ConnectionState.Open;
            SQLiteConnection sqliteConnection = con as SQLiteConnection;
            if (sqliteConnection != null)
            {
                string tablename = dv[0]["TableName"] != DBNull.Value ? Convert.ToString(dv[0]["TableName"]) : string.Empty;
                DataTable dtIndex = dv.ToTable();
                // Distinct keeps one entry per index, although dv holds one row per indexed
                // column.
                string[] arr = (from r in dtIndex.AsEnumerable() select r.Field<string>("IndexName")).Distinct().ToArray();
                if (!isConOpen)
                {
                    sqliteConnection.Open();
                }
                foreach (string indexname in arr)
                {
                    string newIndexname = string.Format("{0}_{1}", tablename, indexname);
                    int ind = 0;
                    bool isPk = false;
                    bool isUnique = false;
                    string colnames = string.Empty;
                    // Columns are joined in the row order of dv, which sets the column order of
                    // the index. isPk and isUnique keep the values from the last matching row.
                    for (int row = 0; row < dv.Count; row++)
                    {
                        if (indexname.ToString() == dv[row]["IndexName"].ToString())
                        {
                            isPk = dv[row]["IsPrimaryKey"] != DBNull.Value ? Convert.ToBoolean(dv[row]["IsPrimaryKey"]) : false;
                            isUnique = dv[row]["IsUnique"] != DBNull.Value ? Convert.ToBoolean(dv[row]["IsUnique"]) : false;
                            if (colnames.Length > 0)
                            {
                                colnames += ",";
                            }
                            colnames += string.Format("{0}", dv[row]["ColumnName"]);
                        }
                    }
                    // At most two attempts are made. After the first failure, nulls in the index
                    // columns are filled in and the CREATE is retried. If the second attempt also
                    // fails, the index's rows are marked Verified = DBNull, as SqlInfra does.
                    while (ind <= 1)
                    {
                        try
                        {
                            // For a primary key nothing runs and the loop breaks at once, so its
                            // rows keep their Verified value.
                            if (!isPk)
                            {
                                // Example: unique index IX_Code of table Items over Code and Site
                                // gives CREATE UNIQUE INDEX Items_IX_Code ON Items (Code,Site).
                                using (SQLiteCommand command = new SQLiteCommand(string.Format("CREATE {3}INDEX {1} ON {0} ({2})", tablename, newIndexname, colnames, isUnique ? "UNIQUE " : ""), sqliteConnection))
                                {
                                    command.ExecuteNonQuery();
                                }
                            }
                            break;
                        }
                        catch
                        {
                            for (int row = 0; row < dv.Count; row++)
                            {
                                if (indexname.ToString() == dv[row]["IndexName"].ToString())
                                {
                                    // Each index column's type is found in tables by ColumnName
                                    // alone, using the first match, and read from its DataType
                                    // column. bigint, int, float and real columns get 0 for their
                                    // NULLs and varchar, nvarchar, text and ntext columns get an
                                    // empty string; any other type is left as it is.
                                    var lstrow = tables.ToTable().AsEnumerable().Where(r => r.Field<string>("ColumnName") == dv[row]["ColumnName"].ToString()).ToList();
                                    string strDbDataType = lstrow[0]["DataType"].ToString().ToLowerInvariant();
                                    switch (strDbDataType)
                                    {
                                        case "bigint": //Int64
                                        case "int": //Int32
                                        case "float": //Double
                                        case "real": //Single
                                            using (SQLiteCommand command = new SQLiteCommand(string.Format("UPDATE {0} SET {1}=0 WHERE {1} IS NULL", tablename, dv[row]["ColumnName"]), sqliteConnection))
                                            {
                                                command.ExecuteNonQuery();
                                            }
                                            break;
                                        case "varchar": //System.String
                                        case "nvarchar": //System.String
                                        case "text": //System.String
                                        case "ntext": //System.String
                                            using (SQLiteCommand command = new SQLiteCommand(string.Format("UPDATE {0} SET {1}='' WHERE {1} IS NULL", tablename, dv[row]["ColumnName"]), sqliteConnection))
                                            {
                                                command.ExecuteNonQuery();
                                            }
                                            break;
                                    }
                                }
                            }
                            // ind counts failures only: after one failure it is 1 and the CREATE
                            // runs once more, and a second failure makes it 2, which ends the
                            // loop.
                            ind++;
                        }
                    }
                    if (ind > 1)
                    {
                        for (int row = 0; row < dv.Count; row++)
                        {
                            if (indexname.ToString() == dv[row]["IndexName"].ToString())
                            {
                                dv[row]["Verified"] = DBNull.Value;
                            }
                        }
                    }
                }
                if (!isConOpen)
                {
                    sqliteConnection.Close();
                }
            }
        }
        /// <summary>
        /// Drops the view first when IsExist is true, then creates it from viewcommandText, which
        /// must be only the SELECT body as FillViewSchemaTable stores it. A failing DROP or CREATE
        /// throws out of the method.
        /// </summary>
        public void PrepareView(bool IsExist, DataView dv, DataView tables, string viewname, string viewcommandText)
        {
            isConOpen = con.State == ConnectionState.Open;
            SQLiteConnection sqliteConnection = con as SQLiteConnection;
            if (!isConOpen)
            {
                sqliteConnection.Open();
            }
            if (IsExist == true)
            {
                using (SQLiteCommand command = new SQLiteCommand(string.Format("DROP VIEW {0}", viewname), sqliteConnection))
                {
                    command.ExecuteNonQuery();
                }
            }
            using (SQLiteCommand command = new SQLiteCommand(string.Format("CREATE VIEW {0} AS {1} ", viewname, viewcommandText), sqliteConnection))
            {
                command.ExecuteNonQuery();
            }
            if (!isConOpen)
            {
                sqliteConnection.Close();
            }
        }
        /// <summary>
        /// Rebuilds one table to its master definition. dvMaster holds the master column rows of
        /// the table, dvDatabase the live column rows, and dvIndexes its index rows, from which the
        /// primary key is taken. An existing table is renamed to a dated copy, recreated with the
        /// master columns, refilled from the copy through the columns both share, and the copy is
        /// then dropped; a missing table is only created.
        /// </summary>
        public void PrepareNMoveTable(DataView dvMaster, System.Data.DataView dvDatabase, DataView dvIndexes)
        {
            string columNames = string.Empty;
            string selectStat = string.Empty;
            string dropTemp = string.Empty;
            string renameNew = string.Empty;
            bool isTableExist = false;
            string pkconstraintName = null;
            string pkcolnames = string.Empty;
            // Collects the primary-key columns in view order. The constraint name comes from the
            // last primary-key row.
            foreach (DataRow indRow in dvIndexes.ToTable().Rows)
            {
                bool isPk = indRow["IsPrimaryKey"] != DBNull.Value ? Convert.ToBoolean(indRow["IsPrimaryKey"]) : false;
                if (isPk)
                {
                    pkconstraintName = indRow["IndexName"].ToString();
                    if (pkcolnames.Length > 0)
                    {
                        pkcolnames += ",";
                    }
                    pkcolnames += indRow["ColumnName"].ToString();
                }
            }
            // Sorting by ColumnName lets Find test whether a master column exists live, and only
            // such columns go into the copy list. New columns therefore start as NULL when rows
            // are copied, and a new NOT NULL column then makes the INSERT fail.
            dvDatabase.Sort = "ColumnName";
            for (int row = 0; row < dvMaster.Count; row++)
            {
                if (dvDatabase.Find(dvMaster[row]["ColumnName"]) >= 0)
                {
                    if (selectStat.Length > 0)
                    {
                        selectStat += ",";
                    }
                    selectStat += string.Format("{0}", dvMaster[row]["ColumnName"]);
                }
                bool isAutoIncrement = dvMaster[row]["IsAutoIncrement"] != DBNull.Value ? Convert.ToBoolean(dvMaster[row]["IsAutoIncrement"]) : false;
                bool isIdentity = dvMaster[row]["IsIdentity"] != DBNull.Value ? Convert.ToBoolean(dvMaster[row]["IsIdentity"]) : false;
                bool isNullable = dvMaster[row]["AllowDBNull"] != DBNull.Value ? Convert.ToBoolean(dvMaster[row]["AllowDBNull"]) : false;
                string datatype = dvMaster[row]["SqlDataType"].ToString();
                bool IsLong = dvMaster[row]["IsLong"] != DBNull.Value ? Convert.ToBoolean(dvMaster[row]["IsLong"]) : false;
                string masterDataType = dvMaster[row]["DataType"].ToString();
                int size = Convert.ToInt32(dvMaster[row]["ColumnSize"]);
                // bigint and every identity column are declared integer. In SQLite, a
                // single-column INTEGER PRIMARY KEY is an alias of the rowid and gets its values
                // assigned automatically.
                if (datatype == "bigint")
                {
                    datatype = "integer";
                }
                if (isIdentity)
                {
                    datatype = "integer";
                }
                if (masterDataType == "System.String")
                {
                    datatype = "nvarchar";
                }
                if (columNames.Length > 0)
                {
                    columNames += ",";
                }
                // Example: master column Name, System.String, not long, size 50, AllowDBNull false
                // gives [Name] nvarchar(50) COLLATE NOCASE NOT NULL. A long string drops the size,
                // and other types get no collation. COLLATE NOCASE makes comparisons on the column
                // ignore ASCII case.
                if (masterDataType == "System.String" && IsLong == false)
                {
                    columNames += string.Format("[{0}] {1}", dvMaster[row]["ColumnName"], datatype);
                    columNames += string.Format("({0})", size);
                    columNames += " COLLATE NOCASE";
                }
                else if (masterDataType == "System.String" && IsLong != false)
                {
                    columNames += string.Format("[{0}] {1}", dvMaster[row]["ColumnName"], datatype);
                    columNames += " COLLATE NOCASE";
                }
                else
                {
                    columNames += string.Format("[{0}] {1}", dvMaster[row]["ColumnName"], datatype);
                }
                // A missing AllowDBNull counts as false, so such columns become NOT NULL.
                if (isNullable)
                {
                    columNames += " NULL";
                }
                else
                {
                    columNames += " NOT NULL";
                }
            }
            isTableExist = false;
            // Sorting again by TableName lets Find check whether the table exists live, using the
            // table name of the first master row.
            dvDatabase.Sort = "TableName";
            if (dvDatabase.Find(dvMaster[0]["TableName"]) >= 0)
            {
                isTableExist = true;
            }
            bool isServiceItems = string.Format("{0}", dvMaster[0]["TableName"]).Equals("ServiceItems", StringComparison.InvariantCultureIgnoreCase);
            DateTime today = DateTime.Now.Date;
            // Without primary-key rows, the table gets no PRIMARY KEY clause.
            if (string.IsNullOrEmpty(pkconstraintName) || string.IsNullOrEmpty(pkcolnames))
            {
                columNames = string.Format("CREATE TABLE {0} ({1})", dvMaster[0]["TableName"], columNames);
            }
            else
            {
                columNames = string.Format("CREATE TABLE {0} ({1}, PRIMARY KEY ({3}))", dvMaster[0]["TableName"], columNames, string.Format("{0}_{1}", dvMaster[0]["TableName"], pkconstraintName), pkcolnames);
            }
            // The copy, drop and rename statements all use the table name plus today's date
            // formatted as ddMMyyyy, such as Orders_ddMMyyyy, so within one call all three refer
            // to the same dated copy.
            selectStat = string.Format("INSERT INTO {0} ({1})\r\nSELECT {1} FROM {0}_{2:ddMMyyyy}", dvMaster[0]["TableName"], selectStat, today);
            dropTemp = string.Format("DROP TABLE {0}_{1:ddMMyyyy}", dvMaster[0]["TableName"], today);
            renameNew = string.Format("ALTER TABLE {0} RENAME TO {0}_{1:ddMMyyyy}", dvMaster[0]["TableName"], today);
            isConOpen = con.State == ConnectionState.Open;
            SQLiteConnection sqliteConnection = con as SQLiteConnection;
            if (sqliteConnection != null)
            {
                if (!isConOpen)
                {
                    sqliteConnection.Open();
                }
                // The steps run in one transaction, so a failed copy leaves the old table as it was.
                using (SQLiteTransaction transaction = sqliteConnection.BeginTransaction())
                {
                    // Order matters: the rename must free the original name before CREATE TABLE
                    // reuses it, and the copy must read from the renamed table before that table
                    // is dropped.
                    if (isTableExist)
                    {
                        using (SQLiteCommand command = new SQLiteCommand(renameNew, sqliteConnection))
                        {
                            command.ExecuteNonQuery();
                        }
                    }
                    using (SQLiteCommand command = new SQLiteCommand(columNames, sqliteConnection))
                    {
                        command.ExecuteNonQuery();
                    }
                    if (isTableExist)
                    {
                        using (SQLiteCommand command = new SQLiteCommand(selectStat, sqliteConnection))
                        {
                            command.ExecuteNonQuery();
                        }
                        using (SQLiteCommand command = new SQLiteCommand(dropTemp, sqliteConnection))
                        {
                            command.ExecuteNonQuery();
                        }
                    }
                    // If any step throws, Commit is skipped, and disposing the uncommitted
                    // transaction rolls the steps back.
                    transaction.Commit();
                }
                if (!isConOpen)
                {
                    sqliteConnection.Close();
                }
            }
        }
        public void AddFullTextIndexes(DataTable dtFullTextTables, DataView dvFullTextIndexes, DataView dvPrimaryKeyIndexes)
        {
        }
        /// <summary>
        /// Same as GetMasterColumns, for the FullTextIndexes table.
        /// </summary>
        public DataTable GetFullTextIndexes()
        {
            CreateFullTextIndexes();
            DataTable dt = new DataTable("FullTextIndexes");
            SQLiteConnection sqliteConnection = con as SQLiteConnection;
            isConOpen = con.State == ConnectionState.Open;
            if (sqliteConnection != null)
            {
                SQLiteDataAdapter da;
                da = new SQLiteDataAdapter("SELECT * FROM FullTextIndexes", sqliteConnection);
                da.Fill(dt);
            }
            return dt;
        }
        /// <summary>
        /// Same transaction pattern as UpdateMasterColumns, for FullTextIndexes.
        /// </summary>
        public void UpdateFullTextIndexes(DataTable dt)
        {
            CreateFullTextIndexes();
            SQLiteConnection sqliteConnection = con as SQLiteConnection;
            isConOpen = con.State == ConnectionState.Open;
            if (sqliteConnection != null)
            {
                using (var tx = sqliteConnection.BeginTransaction())
                {
                    try
                    {
                        SQLiteDataAdapter da = new SQLiteDataAdapter("SELECT * FROM FullTextIndexes", sqliteConnection);
                        SQLiteCommandBuilder cb = new SQLiteCommandBuilder(da);
                        da.InsertCommand = cb.GetInsertCommand();
                        da.UpdateCommand = cb.GetUpdateCommand();
                        da.DeleteCommand = cb.GetDeleteCommand();
                        da.Update(dt);
                        tx.Commit();
                    }
                    catch
                    {
                        tx.Rollback();
                        throw;
                    }
                }
            }
        }
        /// <summary>
        /// Full-text verification and preparation are not available for SQLite; both methods throw
        /// NotSupportedException.
        /// </summary>
        public void VerifyFullTextIndex(DataTable master, DataTable database, string table, string index)
        {
            throw new NotSupportedException();
        }
        public bool PrepareFullTextIndexes(DataView dvMaster, DataView dvPrimaryKeyIndexes, string TableName)
        {
            throw new NotSupportedException();
        }
    }
}
