/*
 * Keeps an Access database's schema in step with a stored master copy, over an OLE DB connection.
 * The Blank methods empty the MasterData, MasterIndex and MasterView tables, the Fill methods
 * append rows read from the live schema, and the Update methods write a changed table back through
 * a data adapter. The GetDatabase methods read the current schema and rename the provider's
 * columns to the master names, so VerifyColumn and VerifyIndex can compare both sides with the
 * same keys. PrepareNMoveTable, PrepareIndexes, RemoveIndexes and PrepareView then rebuild tables,
 * indexes and views that do not match. Each method that opens the connection first records whether
 * it was already open, and closes it afterwards only when it opened it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Linq;

namespace VerifySchema
{
    /// <summary>
    /// Holds one caller-supplied connection for its whole lifetime; no method here disposes it, so
    /// the caller owns it and its open state.
    /// </summary>
    internal class AccessInfra : IInfra
    {
        /// <summary>
        /// Typed as DbConnection, but every method that talks to the database casts it to
        /// OleDbConnection and, in most cases, skips its work when the cast gives null.
        /// </summary>
        private DbConnection con;
        /// <summary>
        /// Shared scratch flag: each method overwrites it with the connection state on entry and
        /// reads it before closing, so a nested call such as GetDatabaseIndexes or RemoveIndexes
        /// inside PrepareIndexes replaces the caller's value.
        /// </summary>
        private bool isConOpen;

        public AccessInfra(DbConnection con)
        {
            this.con = con;
        }

        /// <summary>
        /// Compares one master column row with one database column row and returns true on a match.
        /// The master SqlDataType must equal the database DataType, ignoring case. For strings that
        /// are not long, ColumnSize must also agree: nvarchar 50 against nvarchar 50 matches, but
        /// against nvarchar 40 it fails. Long strings and all non-string types match on the type
        /// name alone.
        /// </summary>
        public bool VerifyColumn(DataView dvMaster, int row, DataView dvDatabase, int databaseRow)
        {
            string MasterColumnDataType = dvMaster[row]["SqlDataType"].ToString();
            // A null IsLong counts as false, so that string is checked for size as well as type.
            bool MasterColumnIsLong = dvMaster[row]["IsLong"] != DBNull.Value ? Convert.ToBoolean(dvMaster[row]["IsLong"]) : false;
            string masterdatatype = dvMaster[row]["DataType"].ToString();
            string accessdatatype = dvDatabase[databaseRow]["DataType"].ToString();
            int mastersize = Convert.ToInt32(dvMaster[row]["ColumnSize"]);
            // A null database size becomes 0, which the size check matches only when the master
            // size is also 0.
            int accesssize = dvDatabase[databaseRow]["ColumnSize"] != DBNull.Value ? Convert.ToInt32(dvDatabase[databaseRow]["ColumnSize"]) : 0;
            if (masterdatatype == "System.String" && !MasterColumnIsLong
                && MasterColumnDataType.Equals(accessdatatype, StringComparison.InvariantCultureIgnoreCase) && mastersize == accesssize)
            {
                return true;
            }
            // With IsLong set, the size is not compared, because the first check already required
            // IsLong to be false.
            if (masterdatatype == "System.String")
            {
                if (MasterColumnIsLong && MasterColumnDataType.Equals(accessdatatype, StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }
            }
            // Non-string master columns pass on the type name alone; their sizes are ignored.
            if (masterdatatype != "System.String" && MasterColumnDataType.Equals(accessdatatype, StringComparison.InvariantCultureIgnoreCase))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Narrows both index tables to one table and index through Common.FilterIndex, then looks
        /// up each master column by name among the database rows. A master row is marked Verified
        /// only when its column exists there at the same ordinal. Verified is only ever set to true
        /// here, so unmatched rows keep the value they already had.
        /// </summary>
        public void VerifyIndex(DataTable masterIndexes, DataTable databaseIndexes, string table, string index)
        {
            DataView MasterView = Common.FilterIndex(masterIndexes, table, index);
            DataView DatabaseView = Common.FilterIndex(databaseIndexes, table, index);
            // DataView.Find searches the sort key, so the view is sorted by ColumnName before the
            // loop; if a name appears twice, Find returns one of the matching positions.
            DatabaseView.Sort = "ColumnName";
            for (int masterIndex = 0; masterIndex < MasterView.Count; masterIndex++)
            {
                int databaseIndex = DatabaseView.Find(MasterView[masterIndex]["ColumnName"]);
                if (databaseIndex >= 0)
                {
                    // Null ordinals on either side count as 0, so two missing ordinals compare as
                    // equal.
                    int masteriOrdinal = MasterView[masterIndex]["ColumnOrdinal"] != DBNull.Value ? Convert.ToInt32(MasterView[masterIndex]["ColumnOrdinal"]) : 0;
                    bool masterisPrimaryKey = MasterView[masterIndex]["IsPrimaryKey"] != DBNull.Value ? Convert.ToBoolean(MasterView[masterIndex]["IsPrimaryKey"]) : false;
                    int databaseOrdinal = DatabaseView[databaseIndex]["ColumnOrdinal"] != DBNull.Value ? Convert.ToInt32(DatabaseView[databaseIndex]["ColumnOrdinal"]) : 0;
                    bool databaseisPrimaryKey = DatabaseView[databaseIndex]["IsPrimaryKey"] != DBNull.Value ? Convert.ToBoolean(DatabaseView[databaseIndex]["IsPrimaryKey"]) : false;
                    if (masteriOrdinal == databaseOrdinal)
                    {
                        MasterView[masterIndex]["Verified"] = true;
                    }
                }
            }
        }

        #region Schema Table
        /// <summary>
        /// Reads all of MasterData into a new table. DataAdapter.Fill opens a closed connection
        /// itself and closes it again, so no explicit open is needed here. With a non-OleDb
        /// connection the table comes back empty and has no columns.
        /// </summary>
        public DataTable GetMasterColumns()
        {
            DataTable masterTable = new DataTable("MasterTables");
            OleDbConnection connection = this.con as OleDbConnection;
            isConOpen = con.State == ConnectionState.Open;
            if (connection != null)
            {
                OleDbDataAdapter adapter = new OleDbDataAdapter("SELECT * FROM MasterData", connection);
                adapter.Fill(masterTable);
            }
            return masterTable;
        }
        /// <summary>
        /// Same read as GetMasterColumns, from MasterIndex.
        /// </summary>
        public DataTable GetMasterIndexes()
        {
            DataTable masterTable = new DataTable("MasterIndexes");
            OleDbConnection connection = this.con as OleDbConnection;
            isConOpen = con.State == ConnectionState.Open;
            if (connection != null)
            {
                OleDbDataAdapter adapter = new OleDbDataAdapter("SELECT * FROM MasterIndex", connection);
                adapter.Fill(masterTable);
            }
            return masterTable;
        }
        /// <summary>
        /// Same read as GetMasterColumns, from MasterView.
        /// </summary>
        public DataTable GetMasterViews()
        {
            DataTable masterTable = new DataTable("MasterViews");
            OleDbConnection connection = this.con as OleDbConnection;
            isConOpen = con.State == ConnectionState.Open;
            if (connection != null)
            {
                OleDbDataAdapter adapter = new OleDbDataAdapter("SELECT * FROM MasterView", connection);
                adapter.Fill(masterTable);
            }
            return masterTable;
        }
        /// <summary>
        /// Writes the added, changed and deleted rows of dt back to MasterData. OleDbCommandBuilder
        /// derives the INSERT, UPDATE and DELETE statements from the SELECT, and it can build the
        /// update and delete statements only when MasterData has a primary key or unique column.
        /// </summary>
        public void UpdateMasterColumns(DataTable dt)
        {
            OleDbConnection connection = this.con as OleDbConnection;
            isConOpen = con.State == ConnectionState.Open;
            if (connection != null)
            {
                OleDbDataAdapter adapter = new OleDbDataAdapter("SELECT * FROM MasterData", connection);
                OleDbCommandBuilder builder = new OleDbCommandBuilder(adapter);
                adapter.InsertCommand = builder.GetInsertCommand();
                adapter.UpdateCommand = builder.GetUpdateCommand();
                adapter.DeleteCommand = builder.GetDeleteCommand();
                adapter.Update(dt);
            }
        }
        /// <summary>
        /// Same write-back as UpdateMasterColumns, against MasterIndex.
        /// </summary>
        public void UpdateMasterIndexes(DataTable dt)
        {
            OleDbConnection connection = this.con as OleDbConnection;
            isConOpen = con.State == ConnectionState.Open;
            if (connection != null)
            {
                OleDbDataAdapter adapter = new OleDbDataAdapter("SELECT * FROM MasterIndex", connection);
                OleDbCommandBuilder builder = new OleDbCommandBuilder(adapter);
                adapter.InsertCommand = builder.GetInsertCommand();
                adapter.UpdateCommand = builder.GetUpdateCommand();
                adapter.DeleteCommand = builder.GetDeleteCommand();
                adapter.Update(dt);
            }
        }
        /// <summary>
        /// Same write-back as UpdateMasterColumns, against MasterView.
        /// </summary>
        public void UpdateMasterViews(DataTable dt)
        {
            OleDbConnection connection = this.con as OleDbConnection;
            isConOpen = con.State == ConnectionState.Open;
            if (connection != null)
            {
                OleDbDataAdapter adapter = new OleDbDataAdapter("SELECT * FROM MasterView", connection);
                OleDbCommandBuilder builder = new OleDbCommandBuilder(adapter);
                adapter.InsertCommand = builder.GetInsertCommand();
                adapter.UpdateCommand = builder.GetUpdateCommand();
                adapter.DeleteCommand = builder.GetDeleteCommand();
                adapter.Update(dt);
            }
        }
        /// <summary>
        /// Deletes all MasterData rows and restarts its Id autonumber, then returns the empty table
        /// with its column layout, ready to be passed to FillColumnSchemaTable.
        /// </summary>
        public DataTable BlankColumnSchemaTable()
        {
            isConOpen = con.State == ConnectionState.Open;
            OleDbConnection connection = this.con as OleDbConnection;
            if (connection != null)
            {
                if (!isConOpen) connection.Open();
                OleDbCommand cmd = new OleDbCommand("DELETE FROM MasterData", connection);
                cmd.ExecuteNonQuery();
                // COUNTER(1,1) redefines Id as an autonumber with seed 1 and step 1, so the rows
                // added next are numbered again from 1.
                cmd = new OleDbCommand("ALTER TABLE MasterData ALTER COLUMN Id COUNTER(1,1)", connection);
                cmd.ExecuteNonQuery();
                if (!isConOpen) connection.Close();
            }
            return GetMasterColumns();
        }
        /// <summary>
        /// Appends one master row per column of each user table to masterColumns and returns that
        /// same table. Table names come from the OLE DB "tables" schema. A reader opened with
        /// KeyInfo supplies each table's column schema, which is copied field by field along with
        /// several derived values. With a non-OleDb connection, masterColumns is returned
        /// unchanged.
        /// </summary>
        public DataTable FillColumnSchemaTable(DataTable masterColumns)
        {
            DataTable dt = new DataTable();
            isConOpen = con.State == ConnectionState.Open;
            OleDbConnection connection = this.con as OleDbConnection;
            if (connection != null)
            {
                if (!isConOpen) connection.Open();
                dt = connection.GetSchema("tables");
                // Only rows whose TABLE_TYPE is exactly TABLE are kept. The query is lazy, but it
                // runs over the DataTable that GetSchema has already returned, so it still works
                // after the connection is closed below.
                var tables = from schemaRow in dt.AsEnumerable()
                             where schemaRow.Field<string>("TABLE_TYPE") == "TABLE"
                             select new { TABLE_NAME = schemaRow["TABLE_NAME"], TABLE_TYPE = schemaRow["TABLE_TYPE"] };
                if (!isConOpen) connection.Close();
                foreach (var table in tables)
                {
                    DataTable dts = new DataTable();
                    // When the caller handed over a closed connection, it is opened and closed
                    // again around each table.
                    if (!isConOpen) connection.Open();
                    // The table name is wrapped in brackets so that names with spaces or reserved
                    // words still form a valid SELECT.
                    string q = "SELECT * FROM [" + table.TABLE_NAME + "] ";
                    OleDbCommand cmdnew = new OleDbCommand(q, connection);
                    // With KeyInfo, the schema table carries IsKey and IsUnique, which are copied
                    // below and feed the IsIdentity rule.
                    OleDbDataReader drnew = cmdnew.ExecuteReader(CommandBehavior.KeyInfo);
                    try
                    {
                        dts = drnew.GetSchemaTable();
                        foreach (DataRow row in dts.Rows)
                        {
                            DataRow r = masterColumns.NewRow();
                            r["TableName"] = Utils.ToString(table.TABLE_NAME);
                            r["ColumnName"] = row["ColumnName"];
                            r["ColumnOrdinal"] = row["ColumnOrdinal"];
                            r["ColumnSize"] = row["ColumnSize"];
                            r["NumericPrecision"] = row["NumericPrecision"];
                            r["NumericScale"] = row["NumericScale"];
                            r["IsUnique"] = row["IsUnique"];
                            r["IsKey"] = row["IsKey"];
                            r["IsAutoIncrement"] = row["IsAutoIncrement"];
                            r["AllowDBNull"] = row["AllowDBNull"];
                            r["ProviderType"] = row["ProviderType"];
                            // IsIdentity is true only for a column that is both a key and
                            // auto-increment; an autonumber column outside the key gets false.
                            if (Utils.ToBoolean(row["IsKey"]) && Utils.ToBoolean(row["IsAutoIncrement"]))
                                r["IsIdentity"] = true;
                            else
                                r["IsIdentity"] = false;
                            r["IsReadOnly"] = row["IsReadOnly"];
                            // IsHidden is written as false for every column instead of being
                            // copied from the reader.
                            r["IsHidden"] = false;
                            r["IsLong"] = row["IsLong"];
                            r["IsRowVersion"] = row["IsRowVersion"];

                            r["ProviderSpecificDataType"] = string.Empty;
                            r["DataType"] = row["DataType"];
                            // SqlDataType is mapped from the lower-cased .NET type name, for
                            // example "system.string". AccessDataType is then mapped back from
                            // that SQL name, and SQLiteDataType reuses the SQL name unchanged.
                            r["SqlDataType"] = Common.ConvertAccessDatatypetoSql(Convert.ToString(row["DataType"]).ToLower());
                            r["AccessDataType"] = Common.ConvertSqltoAccessDatatype(Convert.ToString(r["SqlDataType"]));
                            r["SQLiteDataType"] = r["SqlDataType"];

                            // UnicodeCompression is set only for nvarchar, ntext and nchar; for
                            // other types it is left at the column default.
                            if (r["SqlDataType"].ToString().ToLower() == "nvarchar" || r["SqlDataType"].ToString().ToLower() == "ntext" || r["SqlDataType"].ToString().ToLower() == "nchar")
                            {
                                r["UnicodeCompression"] = true;
                            }
                            r["Verified"] = false;

                            masterColumns.Rows.Add(r);
                        }
                    }
                    finally
                    {
                        // The reader is disposed even when copying throws, so the next table's
                        // command can run on the same connection.
                        if (drnew != null) drnew.Dispose();
                    }
                    if (!isConOpen) connection.Close();
                }
            }
            return masterColumns;
        }
        /// <summary>
        /// Same reset as BlankColumnSchemaTable, for MasterIndex; here each command is disposed
        /// through using.
        /// </summary>
        public DataTable BlankIndexSchemaTable()
        {
            isConOpen = con.State == ConnectionState.Open;
            OleDbConnection connection = this.con as OleDbConnection;
            if (connection != null)
            {
                if (!isConOpen) connection.Open();
                using (OleDbCommand cmd = new OleDbCommand("DELETE FROM MasterIndex", connection))
                {
                    cmd.ExecuteNonQuery();
                }
                using (OleDbCommand cmd = new OleDbCommand("ALTER TABLE MasterIndex ALTER COLUMN Id COUNTER(1,1)",
                    connection))
                {
                    cmd.ExecuteNonQuery();
                }

                if (!isConOpen) connection.Close();
            }

            return GetMasterIndexes();
        }
        /// <summary>
        /// Copies the OLE DB Indexes schema into masterIndexes, one row per index column, renaming
        /// provider fields to the master names and marking each row unverified. With a non-OleDb
        /// connection the loop runs over an empty table, and masterIndexes is returned unchanged.
        /// </summary>
        public DataTable FillIndexSchemaTable(DataTable masterIndexes)
        {
            DataTable masterTable = new DataTable();
            isConOpen = con.State == ConnectionState.Open;
            OleDbConnection connection = this.con as OleDbConnection;
            if (connection != null)
            {
                if (!isConOpen) connection.Open();
                masterTable = connection.GetSchema("Indexes");

                if (!isConOpen) connection.Close();
            }

            foreach (DataRow row in masterTable.Rows)
            {
                // Rows of the MSysAccessStorage and MSysAccessXML tables are skipped by name; rows
                // for any other table are kept.
                if (row["TABLE_NAME"].ToString() != "MSysAccessStorage" && row["TABLE_NAME"].ToString() != "MSysAccessXML")
                {
                    DataRow dr = masterIndexes.NewRow();
                    dr["TableName"] = row["TABLE_NAME"];
                    dr["IndexName"] = row["INDEX_NAME"];
                    dr["ColumnName"] = row["COLUMN_NAME"];
                    dr["ColumnOrdinal"] = row["ORDINAL_POSITION"];
                    dr["SortOrder"] = row["SORT_BOOKMARKS"];
                    dr["IsPrimaryKey"] = row["PRIMARY_KEY"];
                    dr["IsUnique"] = row["UNIQUE"];
                    dr["Verified"] = false;

                    masterIndexes.Rows.Add(dr);
                }
            }
            return masterIndexes;
        }
        /// <summary>
        /// Same reset as BlankColumnSchemaTable, for MasterView.
        /// </summary>
        public DataTable BlankViewSchemaTable()
        {
            isConOpen = con.State == ConnectionState.Open;
            OleDbConnection connection = this.con as OleDbConnection;
            if (connection != null)
            {
                if (!isConOpen) connection.Open();
                using (OleDbCommand cmd = new OleDbCommand("DELETE FROM MasterView", connection))
                {
                    cmd.ExecuteNonQuery();
                }
                using (OleDbCommand cmd = new OleDbCommand("ALTER TABLE MasterView ALTER COLUMN Id COUNTER(1,1)",
                    connection))
                {
                    cmd.ExecuteNonQuery();
                }

                if (!isConOpen) connection.Close();
            }

            return GetMasterViews();
        }
        /// <summary>
        /// Adds one unverified master row per view, taking the view's name and its SQL definition
        /// from the "views" schema.
        /// </summary>
        public DataTable FillViewSchemaTable(DataTable masterviews)
        {
            DataTable masterTable = new DataTable();
            isConOpen = con.State == ConnectionState.Open;
            OleDbConnection connection = this.con as OleDbConnection;
            if (connection != null)
            {
                if (!isConOpen) connection.Open();
                masterTable = connection.GetSchema("views");

                if (!isConOpen) connection.Close();

                foreach (DataRow row in masterTable.Rows)
                {
                    DataRow dr = masterviews.NewRow();
                    dr["ViewName"] = row["TABLE_NAME"];
                    dr["ViewCommandText"] = row["VIEW_DEFINITION"];
                    dr["Verified"] = false;

                    masterviews.Rows.Add(dr);
                }
            }
            return masterviews;
        }

        /// <summary>
        /// Returns the live Columns schema with five provider columns renamed to the master names
        /// (TableName, ColumnName, ColumnOrdinal, DataType, ColumnSize), so VerifyColumn can read
        /// the same keys from both views. Other provider columns keep their own names.
        /// </summary>
        public DataTable GetDatabaseColumns()
        {
            OleDbConnection connection = this.con as OleDbConnection;
            DataTable databaseTable = new DataTable("DatabaseTables");
            isConOpen = con.State == ConnectionState.Open;
            if (!isConOpen) connection.Open();
            if (connection != null)
            {
                databaseTable = connection.GetSchema("Columns");
                databaseTable.Columns["TABLE_NAME"].ColumnName = "TableName";
                databaseTable.Columns["COLUMN_NAME"].ColumnName = "ColumnName";
                databaseTable.Columns["ORDINAL_POSITION"].ColumnName = "ColumnOrdinal";
                databaseTable.Columns["DATA_TYPE"].ColumnName = "DataType";
                databaseTable.Columns["CHARACTER_MAXIMUM_LENGTH"].ColumnName = "ColumnSize";
            }
            if (!isConOpen) connection.Close();
            return databaseTable;
        }
        /// <summary>
        /// Returns the live Indexes schema with columns renamed to the names that
        /// Common.FilterIndex and VerifyIndex read. PrepareIndexes also calls this to find an index
        /// whose name clashes.
        /// </summary>
        public DataTable GetDatabaseIndexes()
        {
            DataTable databaseTable = new DataTable("DatabaseIndexes");
            OleDbConnection connection = this.con as OleDbConnection;
            isConOpen = con.State == ConnectionState.Open;
            if (connection != null)
            {
                if (!isConOpen) connection.Open();
                databaseTable = connection.GetSchema("Indexes");
                databaseTable.Columns["TABLE_NAME"].ColumnName = "TableName";
                databaseTable.Columns["INDEX_NAME"].ColumnName = "IndexName";
                databaseTable.Columns["COLUMN_NAME"].ColumnName = "ColumnName";
                databaseTable.Columns["ORDINAL_POSITION"].ColumnName = "ColumnOrdinal";
                databaseTable.Columns["PRIMARY_KEY"].ColumnName = "IsPrimaryKey";
                if (!isConOpen) connection.Close();
            }
            return databaseTable;
        }
        /// <summary>
        /// Returns the live views schema with the name and definition renamed to ViewName and
        /// ViewCommandText, matching the master view rows.
        /// </summary>
        public DataTable GetDatabaseViews()
        {
            DataTable databaseTable = new DataTable("DatabaseViews");
            OleDbConnection connection = this.con as OleDbConnection;
            isConOpen = con.State == ConnectionState.Open;
            if (connection != null)
            {
                if (!isConOpen) connection.Open();
                databaseTable = connection.GetSchema("views");
                databaseTable.Columns["TABLE_NAME"].ColumnName = "ViewName";
                databaseTable.Columns["VIEW_DEFINITION"].ColumnName = "ViewCommandText";
                if (!isConOpen) connection.Close();
            }
            return databaseTable;
        }
        /// <summary>
        /// Returns an empty table with only these two string columns, so callers get the expected
        /// layout with no rows.
        /// </summary>
        public DataTable GetDatabaseFullTextTableName()
        {
            return new DataTable { Columns = { "table_name", "catalog_name" } };
        }
        /// <summary>
        /// Empty table with the full-text index column layout and no rows.
        /// </summary>
        public DataTable GetDatabaseFullTextIndexes()
        {
            return new DataTable { Columns = { "table_name", "catalog_name", "file_group_name", "PK_index_name", "column_name" } };
        }
        /// <summary>
        /// Empty table with the primary-key index column layout and no rows.
        /// </summary>
        public DataTable GetDatabasePrimaryKeyIndexes()
        {
            return new DataTable { Columns = { "TableName", "IndexName", "IndexId", "ColumnId", "ColumnName" } };
        }
        #endregion
        #region Remove Indexes

        /// <summary>
        /// Does nothing for this provider.
        /// </summary>
        public void RemoveFullTextIndexes(List<string> ListTables)
        {
        }
        /// <summary>
        /// Drops each index named in dvIndexes. Primary keys are first dropped as a constraint; if
        /// that fails, they are dropped as an index, and a second failure is ignored. Other indexes
        /// use DROP INDEX, and any error propagates to the caller.
        /// </summary>
        public void RemoveIndexes(DataView dvIndexes)
        {
            // The view holds one row per index column, so ToTable(true, ...) reduces it to
            // distinct (TableName, IndexName, IsPrimaryKey) rows. For example, IX_A over columns X
            // and Y gives two rows but only one drop; if those rows disagreed on IsPrimaryKey,
            // both would remain.
            DataView temp = dvIndexes.ToTable(true, new[] { "TableName", "IndexName", "IsPrimaryKey" }).DefaultView;
            isConOpen = con.State == ConnectionState.Open;
            OleDbConnection connection = this.con as OleDbConnection;
            if (connection != null)
            {
                if (!isConOpen) connection.Open();
                for (int row = 0; row < temp.Count; row++)
                {
                    string tablename = temp[row]["TableName"].ToString();
                    bool isPrimaryKey = temp[row]["IsPrimaryKey"] != DBNull.Value ? Convert.ToBoolean(temp[row]["IsPrimaryKey"]) : false;
                    if (isPrimaryKey)
                    {
                        try
                        {

                            // ALTER TABLE ... DROP CONSTRAINT is tried first for a key; the catch
                            // below falls back to DROP INDEX.
                            using (OleDbCommand cmdRevIndex = new OleDbCommand(string.Format("ALTER TABLE [{0}] DROP CONSTRAINT [{1}]", temp[row]["TableName"], temp[row]["IndexName"]), connection))
                            {
                                cmdRevIndex.ExecuteNonQuery();
                            }
                        }
                        catch
                        {
                            try
                            {
                                using (OleDbCommand cmdRevIndex = new OleDbCommand(string.Format("DROP INDEX [{1}] ON [{0}]", temp[row]["TableName"], temp[row]["IndexName"]), connection))
                                {
                                    cmdRevIndex.ExecuteNonQuery();
                                }
                            }
                            catch { }
                        }
                    }
                    else
                    {
                        using (OleDbCommand cmdRevIndex = new OleDbCommand(string.Format("DROP INDEX [{1}] ON [{0}]", temp[row]["TableName"], temp[row]["IndexName"]), connection))
                        {
                            cmdRevIndex.ExecuteNonQuery();
                        }
                    }
                }
                if (!isConOpen) connection.Close();
            }
        }
        /// <summary>
        /// Creates each index of one table that has an unverified row in dv, using the column types
        /// in tables when a create fails. Each index gets at most two attempts. Between them, a
        /// name clash is resolved by dropping the existing index, and any other error by filling
        /// NULLs in the index's columns. Indexes that fail twice have their rows in dv marked with
        /// a null Verified.
        /// </summary>
        public void PrepareIndexes(DataView dv, DataView tables)
        {
            isConOpen = con.State == ConnectionState.Open;
            OleDbConnection connection = this.con as OleDbConnection;
            if (connection != null)
            {
                //preparing required column values
                if (dv.Table.Rows.Count <= 0) return;
                // The table name is read from the first row only, so dv must hold the indexes of a
                // single table.
                string tablename = dv[0]["TableName"] != DBNull.Value ? Convert.ToString(dv[0]["TableName"]) : string.Empty;
                //creating index
                var rows = dv.ToTable();
                // "Verified=0" selects rows whose Verified is false; rows with a null Verified are
                // not selected. An index is rebuilt if any of its rows is selected, and Distinct
                // leaves one entry per index name.
                var temp = rows.Select("Verified=0")
                    .Select(r => r.Field<string>("IndexName")).Distinct().ToArray();
                if (!isConOpen) connection.Open();
                foreach (string indexname in temp)
                {
                    int count = 0;
                    bool isPrimaryKey = false;
                    bool IsUnique = false;
                    string indexcolumns = string.Empty;
                    // The column list follows dv's order and includes every row of the index,
                    // verified or not. With rows (IX,1,A) and (IX,2,B) it becomes "[A],[B]".
                    // isPrimaryKey and IsUnique take the values of the last matching row.
                    for (int columnIndex = 0; columnIndex < dv.Count; columnIndex++)
                    {
                        if (indexname.ToString() == dv[columnIndex]["IndexName"].ToString())
                        {
                            isPrimaryKey = dv[columnIndex]["IsPrimaryKey"] != DBNull.Value ? Convert.ToBoolean(dv[columnIndex]["IsPrimaryKey"]) : false;
                            IsUnique = dv[columnIndex]["IsUnique"] != DBNull.Value ? Convert.ToBoolean(dv[columnIndex]["IsUnique"]) : false;
                            if (indexcolumns.Length > 0) indexcolumns += ",";
                            indexcolumns += string.Format("[{0}]", dv[columnIndex]["ColumnName"]);
                        }
                    }
                    // count starts at 0, each failure adds 1 and continues, and success breaks
                    // out. The first failure allows one retry, and after a second failure count is
                    // 2 and the loop ends.
                    while (count <= 1)
                    {
                        try
                        {
                            string temptablename = tablename;
                            // The temp_ prefix is removed for the key name only; the constraint is
                            // still added to the temp_ table itself.
                            if (temptablename.StartsWith("temp"))
                            {
                                temptablename = temptablename.Replace("temp_", "");
                            }
                            if (isPrimaryKey)
                            {
                                // A GUID in "N" format is 32 hex digits, and Substring(20) keeps
                                // the last 12. A key on temp_Orders is therefore named PK_Orders
                                // followed by 12 hex characters, which makes a clash with an
                                // existing constraint name unlikely.
                                string pkName = "PK_" + temptablename + Guid.NewGuid().ToString("N").Substring(20);
                                using (OleDbCommand cmd = new OleDbCommand(string.Format("ALTER TABLE [{0}] ADD CONSTRAINT [{1}] PRIMARY KEY ({2})", tablename, pkName, indexcolumns, IsUnique ? "UNIQUE" : ""), connection))
                                {
                                    cmd.ExecuteNonQuery();
                                }
                            }
                            else
                            {
                                // A non-key index keeps its master name and is created over the
                                // joined column list.
                                using (OleDbCommand cmd = new OleDbCommand(string.Format("CREATE INDEX [{1}] ON [{0}] ({2})", tablename, indexname, indexcolumns), connection))
                                {
                                    cmd.ExecuteNonQuery();
                                }
                            }
                        }
                        catch (OleDbException ex) when (ex.Errors.Count > 0 && ex.Errors[0].SQLState == "3375")
                        {
                            // Jet error 3375: the table already has an index of that name.
                            // The index is looked up by name in the current database and its
                            // existing copy is dropped before the retry.
                            DataTable tempdt = GetDatabaseIndexes();
                            // The clashing index is dropped through RemoveIndexes only when the
                            // renamed IndexName column exists. Both that call and
                            // GetDatabaseIndexes overwrite isConOpen.
                            if (tempdt.Columns.Contains("IndexName"))
                            {
                                DataView tempdv = Common.FilterIndex(tempdt, tablename, indexname);
                                RemoveIndexes(tempdv);
                            }
                            // The drop uses up one attempt, so the create runs once more.
                            count++;
                            continue;
                        }
                        catch
                        {
                            // For any other failure, NULLs in each column of this index are
                            // replaced before the retry, so that a key or index over those columns
                            // can be created.
                            for (int row = 0; row < dv.Count; row++)
                            {
                                if (indexname.ToString() == dv[row]["IndexName"].ToString())
                                {
                                    // The column's type is looked up by name in tables, preferring
                                    // SqlDataType when that column exists. The column must be
                                    // present, because results[0] is read without a check.
                                    var rv = tables.ToTable().AsEnumerable().Where(r => r.Field<string>("ColumnName") == dv[row]["ColumnName"].ToString());
                                    var results = rv.ToList();
                                    string type = results[0][tables.Table.Columns.Contains("SqlDataType") ? "SqlDataType" : "DataType"].ToString().ToLowerInvariant();
                                    // Numeric columns get 0 and text columns get an empty string;
                                    // other types, such as datetime or bit, are left as they are
                                    // before the retry.
                                    switch (type)
                                    {
                                        case "bigint":
                                        case "int":
                                        case "float":
                                        case "real":
                                            using (OleDbCommand cmd = new OleDbCommand(string.Format("UPDATE [{0}] SET [{1}]=0 WHERE [{1}] IS NULL", tablename, dv[row]["ColumnName"]), connection))
                                            {
                                                cmd.ExecuteNonQuery();
                                            }
                                            break;
                                        case "varchar":
                                        case "nvarchar":
                                        case "text":
                                        case "ntext":
                                            using (OleDbCommand cmd = new OleDbCommand(string.Format("UPDATE [{0}] SET [{1}]='' WHERE [{1}] IS NULL", tablename, dv[row]["ColumnName"]), connection))
                                            {
                                                cmd.ExecuteNonQuery();
                                            }
                                            break;
                                    }
                                }
                            }
                            count++;
                            continue;
                        }
                        break;
                    }
                    // After two failed attempts, each row of this index gets a null Verified,
                    // which a later "Verified=0" selection does not pick up.
                    if (count > 1)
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
                if (!isConOpen) connection.Close();
            }
        }
        #endregion
        #region Prepare Views
        /// <summary>
        /// Creates one view from its stored SQL, first dropping the existing view when IsExist is
        /// true. viewname is inserted into the SQL without brackets, so it must be a valid bare
        /// identifier. viewcommandText is used as the whole body of the view.
        /// </summary>
        public void PrepareView(bool IsExist, DataView dv, DataView tables, string viewname, string viewcommandText)
        {
            isConOpen = con.State == ConnectionState.Open;
            OleDbConnection connection = this.con as OleDbConnection;
            if (!isConOpen) connection.Open();
            if (IsExist)
            {
                using (OleDbCommand rcmd = new OleDbCommand(string.Format("DROP VIEW {0} ", viewname), connection))
                {
                    rcmd.ExecuteNonQuery();
                }
                using (OleDbCommand rcmd = new OleDbCommand(string.Format("CREATE VIEW {0} AS {1} ", viewname, viewcommandText), connection))
                {
                    rcmd.ExecuteNonQuery();
                }
            }
            else
            {
                using (OleDbCommand rcmd = new OleDbCommand(string.Format("CREATE VIEW {0} AS {1} ", viewname, viewcommandText), connection))
                {
                    rcmd.ExecuteNonQuery();
                }
            }
            if (!isConOpen) connection.Close();
        }
        #endregion
        #region Create Temp Table
        /// <summary>
        /// Rebuilds one table to the master layout. It creates temp_&lt;name&gt; from the master
        /// column rows and builds that table's indexes. If the table exists, the shared columns are
        /// copied across and the old table is dropped. Finally it recreates the original name from
        /// the temp table with SELECT INTO and drops the temp table. dvMaster must be non-empty and
        /// hold a single table's columns, because its first row supplies the table name.
        /// </summary>
        public void PrepareNMoveTable(DataView dvMaster, DataView dvDatabase, DataView masterIndexes)
        {
            string createColumnsCommand = string.Empty;
            string copyQuery = string.Empty;
            string dropQuery = string.Empty;
            string copyToOriginalTableQuery = string.Empty;
            string dropTempTableQuery = string.Empty;
            int size;
            bool existInDatabase = false;
            bool hasautonumber = false;
            // Sorted by ColumnName so Find can test each master column; the view is sorted again
            // by TableName below for the table check.
            dvDatabase.Sort = "ColumnName";
            bool isInvoices = string.Format("{0}", dvMaster[0]["TableName"]).Equals("Invoices", StringComparison.InvariantCultureIgnoreCase);
            for (int row = 0; row < dvMaster.Count; row++)
            {
                // Only master columns that Find locates by name in dvDatabase go into the copy
                // list; other columns start empty, or numbered when they are autonumbers, in the
                // rebuilt table.
                if (dvDatabase.Find(dvMaster[row]["ColumnName"]) >= 0)
                {
                    if (copyQuery.Length > 0) copyQuery += ",";
                    copyQuery += string.Format("[{0}]", dvMaster[row]["ColumnName"]);
                }
                bool IsAutoIncrement = dvMaster[row]["IsAutoIncrement"] != DBNull.Value ? Convert.ToBoolean(dvMaster[row]["IsAutoIncrement"]) : false;
                bool IsIdentity = dvMaster[row]["IsIdentity"] != DBNull.Value ? Convert.ToBoolean(dvMaster[row]["IsIdentity"]) : false;
                bool AllowDBNull = dvMaster[row]["AllowDBNull"] != DBNull.Value ? Convert.ToBoolean(dvMaster[row]["AllowDBNull"]) : false;
                string datatype = dvMaster[row]["AccessDataType"].ToString();
                bool IsLong = dvMaster[row]["IsLong"] != DBNull.Value ? Convert.ToBoolean(dvMaster[row]["IsLong"]) : false;
                string masterdatatype = dvMaster[row]["DataType"].ToString();
                // String columns longer than 255 become Memo, while byte arrays keep their mapped
                // type. For example, ColumnSize 4000 on a string gives Memo, and since Memo is
                // excluded below, no length is written.
                if (Convert.ToInt32(dvMaster[row]["ColumnSize"]) > 255 && masterdatatype != "System.Byte[]")
                {
                    datatype = "Memo";
                    size = 255;
                }
                else
                {
                    size = Convert.ToInt32(dvMaster[row]["ColumnSize"]);
                }
                if (IsIdentity)
                {
                    hasautonumber = true;
                }
                if (createColumnsCommand.Length > 0) createColumnsCommand += ",";

                // Identity columns get no type name; AUTOINCREMENT, added below, serves as the
                // type, so a key Id becomes "[Id]  AUTOINCREMENT NOT NULL".
                if (IsIdentity)
                {
                    createColumnsCommand += string.Format("[{0}] ", dvMaster[row]["ColumnName"]);
                }
                else
                {
                    createColumnsCommand += string.Format("[{0}] {1}", dvMaster[row]["ColumnName"], datatype);
                }

                // A length is written only for short strings: a 50-character string becomes
                // "[Name] <AccessDataType> (50)", followed by NULL or NOT NULL.
                if (masterdatatype == "System.String" && !IsLong && datatype != "Memo")
                {
                    createColumnsCommand += string.Format(" ({0})", size);
                }

                if (IsIdentity)
                {
                    createColumnsCommand += " AUTOINCREMENT";
                }
                if (AllowDBNull)
                {
                    createColumnsCommand += " NULL";
                }
                else createColumnsCommand += " NOT NULL";
            }
            existInDatabase = false;
            // Find on TableName tells whether the table exists in the database at all; if it does
            // not, there are no rows to copy and no old table to drop.
            dvDatabase.Sort = "TableName";
            if (dvDatabase.Find(dvMaster[0]["TableName"]) >= 0)
            {
                existInDatabase = true;
            }

            // For table Orders this gives "CREATE TABLE [temp_Orders] (...)" with the column list
            // built above.
            createColumnsCommand = string.Format("CREATE TABLE [{0}] ({1})", "temp_" + dvMaster[0]["TableName"], createColumnsCommand);
            if (hasautonumber)
            {
                // For Orders with shared columns Id and Name this gives "INSERT INTO [temp_Orders]
                // ([Id],[Name])" followed by "SELECT [Id],[Name] FROM [Orders]".
                copyQuery = string.Format("INSERT INTO [{0}] ({1})\r\nSELECT {1} FROM [{2}]", "temp_" + dvMaster[0]["TableName"], copyQuery, dvMaster[0]["TableName"]);
            }
            else
            {
                copyQuery = string.Format("INSERT INTO [{0}] ({1})\r\nSELECT {1} FROM [{2}]", "temp_" + dvMaster[0]["TableName"], copyQuery, dvMaster[0]["TableName"]);
            }
            dropQuery = string.Format("DROP TABLE [{0}]", dvMaster[0]["TableName"]);
            // SELECT INTO creates the original name from scratch, so it can run only after the old
            // table has been dropped.
            copyToOriginalTableQuery = string.Format("SELECT * INTO [{0}] FROM [{1}]", dvMaster[0]["TableName"], "temp_" + dvMaster[0]["TableName"]);
            dropTempTableQuery = string.Format("DROP TABLE [{0}]", "temp_" + dvMaster[0]["TableName"]);

            // A local, because PrepareIndexes below overwrites the field.
            bool isConOpen = con.State == ConnectionState.Open;
            OleDbConnection connection = this.con as OleDbConnection;
            if (connection != null)
            {

                if (!isConOpen) connection.Open();
                using (OleDbCommand cmdForTempTable = new OleDbCommand(createColumnsCommand, connection))
                {
                    cmdForTempTable.ExecuteNonQuery();
                }
                // Copies of the master column and index rows are renamed to temp_<name>, so
                // PrepareIndexes builds the indexes on the temp table. ToTable makes new tables,
                // so the caller's views are not changed.
                var mastercol = dvMaster.ToTable();
                for (int row = 0; row < mastercol.Rows.Count; row++)
                {
                    mastercol.Rows[row]["TableName"] = string.Format("temp_{0}", dvMaster[0]["TableName"]);
                }
                var mastindex = Common.FilterTable(masterIndexes.ToTable(), string.Format("{0}", dvMaster[0]["TableName"])).ToTable();
                for (int row = 0; row < mastindex.Rows.Count; row++)
                {
                    mastindex.Rows[row]["TableName"] = string.Format("temp_{0}", dvMaster[0]["TableName"]);
                }
                var tempmasterIndex = mastindex.AsDataView();
                // This sort hands PrepareIndexes each index's columns grouped by index and in
                // ordinal order.
                tempmasterIndex.Sort = "IndexName,ColumnOrdinal,ColumnName";
                // The indexes are created while the temp table is still empty, before any rows are
                // copied into it.
                PrepareIndexes(tempmasterIndex, mastercol.AsDataView());
                if (existInDatabase)
                {
                    using (OleDbCommand cmdInsertRow = new OleDbCommand(copyQuery, connection))
                    {
                        // CommandTimeout is in seconds, so this allows the copy of a large table
                        // up to 1000 seconds.
                        cmdInsertRow.CommandTimeout = 1000;
                        cmdInsertRow.ExecuteNonQuery();
                    }
                    using (OleDbCommand cmdForDropTable = new OleDbCommand(dropQuery, connection))
                    {
                        cmdForDropTable.ExecuteNonQuery();
                    }
                }
                // Runs whether or not the old table existed, recreating the original name from the
                // temp table.
                using (OleDbCommand cmdForCopyToOriginal = new OleDbCommand(copyToOriginalTableQuery, connection))
                {
                    cmdForCopyToOriginal.ExecuteNonQuery();
                }
                // Dropping the temp table is the last step, after its rows are in the recreated
                // table.
                using (OleDbCommand cmdForDropTemp = new OleDbCommand(dropTempTableQuery, connection))
                {
                    cmdForDropTemp.ExecuteNonQuery();
                }
                if (!isConOpen) connection.Close();
            }
        }
        #endregion

        #region FullText Indexes
        /// <summary>
        /// Does nothing for this provider.
        /// </summary>
        public void AddFullTextIndexes(DataTable dtFullTextTables, DataView dvFullTextIndexes, DataView dvPrimaryKeyIndexes)
        {
        }
        /// <summary>
        /// Returns null rather than a table, so callers must check for null before using the
        /// result.
        /// </summary>
        public DataTable GetFullTextIndexes()
        {
            return null;
        }
        /// <summary>
        /// Does nothing for this provider.
        /// </summary>
        public void UpdateFullTextIndexes(DataTable dt)
        {
        }
        /// <summary>
        /// Throws NotImplementedException, as do the three members below, so callers must not reach
        /// them with this provider.
        /// </summary>
        public DataTable BlankFullTextIndexesTable()
        {
            throw new NotImplementedException();
        }
        public DataTable FillFullTextIndexesTable(DataTable fullTextIndexes)
        {
            throw new NotImplementedException();
        }
        public void VerifyFullTextIndex(DataTable master, DataTable database, string table, string index)
        {
            throw new NotImplementedException();
        }
        public bool PrepareFullTextIndexes(DataView dvMaster, DataView dvPrimaryKeyIndexes, string TableName)
        {
            throw new NotImplementedException();
        }
        #endregion
    }
}
