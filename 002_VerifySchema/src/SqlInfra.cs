/*
 * Captures a SQL Server database's schema into master tables and brings a target database back in
 * line with it. Blank* methods empty MasterData, MasterIndex, MasterView or FullTextIndexes and
 * return that table re-read. Fill* methods append one row per live column, index column, view or
 * full-text column with Verified false, and Update* methods write a changed DataTable back to its
 * master table. GetDatabase* methods read the same details from the live catalog, mostly under the
 * master column names; VerifyIndex and VerifyFullTextIndex set Verified on matching master rows,
 * VerifyColumn compares one column pair, and the Prepare*, Remove* and Add* methods run DDL that
 * drops, recreates and moves tables, indexes, views and full-text indexes. All of them share the
 * one connection given to the constructor and the isConOpen field, and a method that opens the
 * connection closes it again only if it was closed on entry.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using log4net;
using System.Data.SQLite;
using System.Text.RegularExpressions;
using System.Linq;
namespace VerifySchema
{
    /// <summary>
    /// Implements IInfra over the one connection passed in at construction; no member disposes or
    /// replaces that connection.
    /// </summary>
    class SqlInfra : IInfra
    {
        /// <summary>
        /// Every method that reaches the database casts this to SqlConnection, and most of them
        /// skip their database work when the cast gives null.
        /// </summary>
        private DbConnection con;
        /// <summary>
        /// Holds whether con was already open when the current method began, so a connection the
        /// caller opened is left open. Nested calls overwrite it: PrepareIndexes calls
        /// GetDatabaseIndexes and RemoveIndexes, and PrepareNMoveTable calls PrepareIndexes, so
        /// PrepareNMoveTable keeps its own local copy instead.
        /// </summary>
        private bool isConOpen = false;
        /// <summary>
        /// Only stores the connection; it is not opened here, and its state is left to the caller
        /// and to each method.
        /// </summary>
        public SqlInfra(DbConnection con)
        {
            this.con = con;
        }
        /// <summary>
        /// Decides whether one master column row matches one live column row. Type names are
        /// compared case-insensitively after any 'qualifier.sys.' prefix is stripped from the live
        /// name, and non-long strings must also agree on size. Example: master nvarchar, IsLong
        /// false, size 50 against live 'Shop.sys.nvarchar' with size 50 becomes 'nvarchar' 50 and
        /// matches, while a live size of 100 fails. Long strings and all non-string types match on
        /// the type name alone, so int against int passes whatever ColumnSize holds.
        /// </summary>
        public bool VerifyColumn(DataView dvMaster, int row, DataView dvDatabase,int databaseRow)
        {
            // Matches a leading qualifier ending in '.sys.' with at least one character before it,
            // such as the 'Shop.sys.' in 'Shop.sys.geography'.
            Regex rxSys = new Regex(@"^.+[\.]sys[\.]", RegexOptions.Compiled | RegexOptions.IgnoreCase);

            string masterSqlDataType = dvMaster[row]["SqlDataType"].ToString();
            // A null IsLong counts as not long, so the column is checked as a sized string.
            bool masterIsLong = dvMaster[row]["IsLong"] != DBNull.Value ? Convert.ToBoolean(dvMaster[row]["IsLong"]) : false;
            string masterDataType = dvMaster[row]["DataType"].ToString();

            string databaseSqlDataType = dvDatabase[databaseRow]["DataType"].ToString();

            if(rxSys.IsMatch(databaseSqlDataType))
            {
                databaseSqlDataType = rxSys.Replace(databaseSqlDataType, string.Empty);
            }

            // A null master ColumnSize makes Convert.ToInt32 throw, so master rows need a size. A
            // null live size becomes 0, which means a live string without CHARACTER_MAXIMUM_LENGTH
            // only matches a master size of 0.
            int masterColumnSize = Convert.ToInt32(dvMaster[row]["ColumnSize"]);
            int databaseColumnSize = dvDatabase[databaseRow]["ColumnSize"] != DBNull.Value ? Convert.ToInt32(dvDatabase[databaseRow]["ColumnSize"]) : 0;


            // A sized string needs the same type and the same length: nvarchar 50 against nvarchar
            // 50 returns true here, and nvarchar 50 against nvarchar 60 falls through to false.
            if (masterDataType == "System.String" && !masterIsLong && string.Equals(masterSqlDataType, databaseSqlDataType, StringComparison.InvariantCultureIgnoreCase) && masterColumnSize == databaseColumnSize)
            {
                return true;
            }
            // Long strings skip the size check, so only the type name is compared.
            if (masterDataType == "System.String" && masterIsLong)
            {
                if (string.Equals(masterSqlDataType, databaseSqlDataType, StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }
            }
            // Every other .NET type matches on the type name alone; precision, scale and
            // nullability are not compared here.
            if (masterDataType != "System.String" && string.Equals(masterSqlDataType, databaseSqlDataType, StringComparison.InvariantCultureIgnoreCase))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Marks each master row of one index Verified when the live index of the same table and
        /// name has the same column at the same ordinal. Both tables are narrowed by
        /// Common.FilterIndex with the same table and index arguments. Primary-key flags are read
        /// and logged but do not change the outcome, and master rows with no live match keep
        /// whatever Verified value they had.
        /// </summary>
        public void VerifyIndex(DataTable masterIndexes, DataTable databaseIndexes, string table, string index)
        {
            ILog log = LogManager.GetLogger(typeof(SqlInfra));
            DataView masterDataView = Common.FilterIndex(masterIndexes, table, index);
            DataView databaseDataView = Common.FilterIndex(databaseIndexes, table, index);

            // DataView.Find searches on the sort key, so this sort has to be set before every Find
            // below; with duplicate column names Find returns just one of the matching rows.
            databaseDataView.Sort = "ColumnName";

            log.Error("In VerifyIndex");

            for (int row = 0; row < masterDataView.Count; row++)
            {
                int databaseRow;
                if ((databaseRow = databaseDataView.Find(masterDataView[row]["ColumnName"])) >= 0)
                {
                    // Null ordinals read as 0 on both sides, so a master null and a live null
                    // count as equal.
                    int masterColumnOrdinal = masterDataView[row]["ColumnOrdinal"] != DBNull.Value ? Convert.ToInt32(masterDataView[row]["ColumnOrdinal"]) : 0;
                    bool masterPrimaryKey = masterDataView[row]["IsPrimaryKey"] != DBNull.Value ? Convert.ToBoolean(masterDataView[row]["IsPrimaryKey"]) : false;
                    int databaseColumnOrdinal = databaseDataView[databaseRow]["ColumnOrdinal"] != DBNull.Value ? Convert.ToInt32(databaseDataView[databaseRow]["ColumnOrdinal"]) : 0;
                    bool databasePrimaryKey = databaseDataView[databaseRow]["IsPrimaryKey"] != DBNull.Value ? Convert.ToBoolean(databaseDataView[databaseRow]["IsPrimaryKey"]) : false;

                    log.ErrorFormat("ColumnName: '{0}', masterColumnOrdinal: '{1}', masterPrimaryKey: '{2}', databaseColumnOrdinal: '{3}', databasePrimaryKey: '{4}'.", 
                    masterDataView[row]["ColumnName"],
                    masterColumnOrdinal, 
                    masterPrimaryKey, 
                    databaseColumnOrdinal, 
                    databasePrimaryKey);

                    if (table.Equals("Products", StringComparison.InvariantCultureIgnoreCase))
                    {
                        log.ErrorFormat("ColumnName: '{0}', masterColumnOrdinal: '{1}', masterPrimaryKey: '{2}', databaseColumnOrdinal: '{3}', databasePrimaryKey: '{4}'.",
                        masterDataView[row]["ColumnName"],
                        masterColumnOrdinal, 
                        masterPrimaryKey, 
                        databaseColumnOrdinal, 
                        databasePrimaryKey);
                    }


                    // Only the ordinal decides: a column that moved from position 1 to position 2
                    // in the index stays unverified, whereas a changed IsPrimaryKey flag does not
                    // block verification.
                    if (masterColumnOrdinal == databaseColumnOrdinal)
                    {
                        masterDataView[row]["Verified"] = true;
                    }
                }
            }
        }
        /// <summary>
        /// Marks a master full-text column Verified when a live row with the same column name
        /// survives the same table and index filter; there is no ordinal to compare, so presence
        /// alone decides.
        /// </summary>
        public void VerifyFullTextIndex(DataTable master, DataTable database, string table, string index)
        {
            DataView masterDataView = Common.FilterIndex(master, table, index);
            DataView databaseDataView = Common.FilterIndex(database, table, index);
            databaseDataView.Sort = "ColumnName";

            for (int row = 0; row < masterDataView.Count; row++)
            {
                if (databaseDataView.Find(masterDataView[row]["ColumnName"]) >= 0)
                {
                    masterDataView[row]["Verified"] = true;
                }
            }
        }
        /// <summary>
        /// Reads all of MasterData into a table named MasterTables. DataAdapter.Fill opens a closed
        /// connection and closes it again itself, so this method does not open it. A connection
        /// that is not a SqlConnection gives an empty table with no columns.
        /// </summary>
        public DataTable GetMasterColumns()
        {
            DataTable table = new DataTable("MasterTables");
            SqlConnection sqlConnection=(this.con as SqlConnection);
            isConOpen = (con.State == ConnectionState.Open);
            if (sqlConnection != null)
            {
                SqlDataAdapter tableAdapter = new SqlDataAdapter("SELECT * FROM MasterData", sqlConnection);
                tableAdapter.Fill(table);
            }
            return table;
        }
        /// <summary>
        /// Same pattern as GetMasterColumns, reading MasterIndex.
        /// </summary>
        public DataTable GetMasterIndexes()
        {
            DataTable table = new DataTable("MasterIndexes");
            SqlConnection sqlConnection = (this.con as SqlConnection);
            isConOpen = (con.State == ConnectionState.Open);
            if (sqlConnection != null)
            {
                SqlDataAdapter tableAdapter = new SqlDataAdapter("SELECT * FROM MasterIndex", sqlConnection);
                tableAdapter.Fill(table);
            }
            return table;
        }
        /// <summary>
        /// Same pattern as GetMasterColumns, reading MasterView.
        /// </summary>
        public DataTable GetMasterViews()
        {
            DataTable table = new DataTable("MasterViews");
            SqlConnection sqlConnection = (this.con as SqlConnection);
            isConOpen = (con.State == ConnectionState.Open);
            if (sqlConnection != null)
            {
                SqlDataAdapter tableAdapter = new SqlDataAdapter("SELECT * FROM MasterView", sqlConnection);
                tableAdapter.Fill(table);
            }
            return table;
        }
        /// <summary>
        /// Same pattern as GetMasterColumns, reading the FullTextIndexes table.
        /// </summary>
        public DataTable GetFullTextIndexes()
        {
            DataTable table = new DataTable("FullTextIndexes");
            SqlConnection sqlConnection = (this.con as SqlConnection);
            isConOpen = (con.State == ConnectionState.Open);
            if (sqlConnection != null)
            {
                SqlDataAdapter tableAdapter = new SqlDataAdapter("SELECT * FROM FullTextIndexes", sqlConnection);
                tableAdapter.Fill(table);
            }
            return table;
        }
        /// <summary>
        /// Writes the rows added, changed or deleted in dt back to MasterData, choosing a command
        /// for each row by its RowState. SqlCommandBuilder derives the three commands from the
        /// SELECT * text and needs a primary key or unique column on MasterData for UPDATE and
        /// DELETE; without one the Get*Command calls throw. Update accepts the changes it writes,
        /// so a second call with the same table writes nothing.
        /// </summary>
        public void UpdateMasterColumns(DataTable dt)
        {
            SqlConnection sqlConnection = (this.con as SqlConnection);
            isConOpen = (con.State == ConnectionState.Open);
            if (sqlConnection != null)
            {
                SqlDataAdapter dA = new SqlDataAdapter("SELECT * FROM MasterData", sqlConnection);
                SqlCommandBuilder cmd = new SqlCommandBuilder(dA);
                dA.InsertCommand = cmd.GetInsertCommand();
                dA.UpdateCommand = cmd.GetUpdateCommand();
                dA.DeleteCommand = cmd.GetDeleteCommand();
                dA.Update(dt);
            }
        }
        /// <summary>
        /// Same as UpdateMasterColumns, writing to MasterIndex.
        /// </summary>
        public void UpdateMasterIndexes(DataTable dt)
        {
            SqlConnection sqlConnection = (this.con as SqlConnection);
            isConOpen = (con.State == ConnectionState.Open);
            if (sqlConnection != null)
            {
                SqlDataAdapter dA = new SqlDataAdapter("SELECT * FROM MasterIndex", sqlConnection);
                SqlCommandBuilder cmd = new SqlCommandBuilder(dA);
                dA.InsertCommand = cmd.GetInsertCommand();
                dA.UpdateCommand = cmd.GetUpdateCommand();
                dA.DeleteCommand = cmd.GetDeleteCommand();
                dA.Update(dt);
            }
        }
        /// <summary>
        /// Same as UpdateMasterColumns, writing to MasterView.
        /// </summary>
        public void UpdateMasterViews(DataTable dt)
        {

            SqlConnection sqlConnection = (this.con as SqlConnection);
            isConOpen = (con.State == ConnectionState.Open);
            if (sqlConnection != null)
            {
                SqlDataAdapter dA = new SqlDataAdapter("SELECT * FROM MasterView", sqlConnection);
                SqlCommandBuilder cmd = new SqlCommandBuilder(dA);
                dA.InsertCommand = cmd.GetInsertCommand();
                dA.UpdateCommand = cmd.GetUpdateCommand();
                dA.DeleteCommand = cmd.GetDeleteCommand();
                dA.Update(dt);
            }
        }
        /// <summary>
        /// Same as UpdateMasterColumns, writing to the FullTextIndexes table.
        /// </summary>
        public void UpdateFullTextIndexes(DataTable dt)
        {
            SqlConnection sqlConnection = (this.con as SqlConnection);
            isConOpen = (con.State == ConnectionState.Open);
            if (sqlConnection != null)
            {
                SqlDataAdapter dA = new SqlDataAdapter("SELECT * FROM FullTextIndexes", sqlConnection);
                SqlCommandBuilder cmd = new SqlCommandBuilder(dA);
                dA.InsertCommand = cmd.GetInsertCommand();
                dA.UpdateCommand = cmd.GetUpdateCommand();
                dA.DeleteCommand = cmd.GetDeleteCommand();
                dA.Update(dt);
            }
        }
        /// <summary>
        /// Deletes every row of MasterData on the server, runs the ALTER on its Id column, and
        /// returns the now empty table re-read, whose columns are those FillColumnSchemaTable sets
        /// on each new row.
        /// </summary>
        public DataTable BlankColumnSchemaTable()
        {
            isConOpen = (con.State == ConnectionState.Open);

            SqlConnection sqlConnection = (this.con as SqlConnection);

            if (sqlConnection != null)
            {
                // ExecuteNonQuery needs an open connection, unlike an adapter's Fill, so it is
                // opened here and closed below only when it was closed on entry.
                if (!isConOpen)
                {
                    sqlConnection.Open();
                }
                SqlCommand command = new SqlCommand("DELETE FROM MasterData", sqlConnection);
                command.ExecuteNonQuery();
                command = new SqlCommand("ALTER TABLE MasterData ALTER COLUMN Id COUNTER(1,1)", sqlConnection);
                command.ExecuteNonQuery();

                if (!isConOpen)
                {
                    sqlConnection.Close();
                }
            }
            return GetMasterColumns();
        }
        /// <summary>
        /// Appends to masterColumns one row for every column of every user table in the database.
        /// The table list comes from sys.tables; each table is then queried with SELECT * under
        /// CommandBehavior.KeyInfo so that GetSchemaTable reports its column metadata, and each
        /// schema row is copied field by field with Verified false. Rows are only added to the
        /// DataTable here; nothing reaches MasterData until the table is written back through
        /// UpdateMasterColumns.
        /// </summary>
        public DataTable FillColumnSchemaTable(DataTable masterColumns)
        {
            DataTable table = new DataTable();
            isConOpen = (con.State == ConnectionState.Open);
            SqlConnection sqlConnection = (this.con as SqlConnection);


            if (sqlConnection != null)
            {
                if (!isConOpen)
                {
                    sqlConnection.Open();
                }
                // type 'U' selects user tables only.
                SqlDataAdapter tableAdapter = new SqlDataAdapter("SELECT * FROM sys.tables WHERE [type]='U'", sqlConnection);
                tableAdapter.Fill(table);
                if (!isConOpen)
                {
                    sqlConnection.Close();
                }
            }

            foreach (DataRow row in table.Rows)
            {
                DataTable dtSchema = new DataTable();
                
                // When the connection was closed on entry it is opened and closed again for each
                // table, because ExecuteReader needs it open.
                if (!isConOpen)
                {
                    sqlConnection.Open();
                }
                // The table name goes inside brackets with each ']' doubled, so a table named a]b
                // is queried as [a]]b].
                SqlCommand cmd = new SqlCommand("SELECT * FROM [" + row["Name"].ToString().Replace("]", "]]") + "]", sqlConnection);

                // KeyInfo has the reader fetch key and base-column information, so IsKey and
                // IsUnique in the schema table are filled in.
                using (SqlDataReader dr = cmd.ExecuteReader(CommandBehavior.KeyInfo))
                {
                    dtSchema = dr.GetSchemaTable();
                    foreach (DataRow schemaRow in dtSchema.Rows)
                    {
                        // string.Format turns a null or DBNull DataTypeName into an empty string
                        // instead of throwing.
                        string dataTypeName = string.Format("{0}",schemaRow["DataTypeName"]);
                        // Some types come back qualified with the database name, and the qualifier
                        // is removed so SqlDataType holds the bare name. Example: in database
                        // Shop, 'Shop.sys.geography' becomes 'geography'.
                        if(dataTypeName.StartsWith(sqlConnection.Database + ".sys."))
                        {
                            dataTypeName = dataTypeName.Replace(sqlConnection.Database + ".sys.",string.Empty);
                        }

                        DataRow dataRow = masterColumns.NewRow();
                        dataRow["TableName"] = row["Name"];
                        dataRow["ColumnName"] = schemaRow["ColumnName"];
                        dataRow["ColumnOrdinal"] = schemaRow["ColumnOrdinal"];
                        dataRow["ColumnSize"] = schemaRow["ColumnSize"];
                        dataRow["NumericPrecision"] = schemaRow["NumericPrecision"];
                        dataRow["NumericScale"] = schemaRow["NumericScale"];
                        dataRow["IsUnique"] = schemaRow["IsUnique"];
                        dataRow["IsKey"] = schemaRow["IsKey"];
                        dataRow["AllowDBNull"] = schemaRow["AllowDBNull"];
                        dataRow["ProviderType"] = schemaRow["ProviderType"];
                        dataRow["IsIdentity"] = schemaRow["IsIdentity"];
                        dataRow["IsAutoIncrement"] = schemaRow["IsAutoIncrement"];
                        dataRow["IsReadOnly"] = schemaRow["IsReadOnly"];
                        dataRow["IsHidden"] = schemaRow["IsHidden"];
                        dataRow["IsLong"] = schemaRow["IsLong"];
                        dataRow["IsRowVersion"] = schemaRow["IsRowVersion"];
                        dataRow["ProviderSpecificDataType"] = schemaRow["ProviderSpecificDataType"];
                        dataRow["DataType"] = schemaRow["DataType"];
                        dataRow["SqlDataType"] = dataTypeName;
                        // SqlCeDataType and AccessDataType are derived by Common helpers from the
                        // stripped name, while SQLiteDataType receives the raw DataTypeName with
                        // any qualifier still in it.
                        dataRow["SqlCeDataType"] = Common.ConvertSqltoSqlCeDatatype(dataTypeName);
                        dataRow["AccessDataType"] = Common.ConvertSqltoAccessDatatype(dataTypeName);
                        dataRow["SQLiteDataType"] = schemaRow["DataTypeName"];

                        // Only nvarchar, ntext and nchar set UnicodeCompression; for every other
                        // type this code leaves that field unset.
                        if (schemaRow["DataTypeName"].ToString().ToLower() == "nvarchar"
                            || schemaRow["DataTypeName"].ToString().ToLower() == "ntext"
                            || schemaRow["DataTypeName"].ToString().ToLower() == "nchar")
                        {
                            dataRow["UnicodeCompression"] = true;
                        }

                        dataRow["Verified"] = false;

                        masterColumns.Rows.Add(dataRow);
                    }
                    // Cancelling before the reader is disposed spares the close from reading
                    // through the table's rows, none of which were read because only the schema
                    // was wanted.
                    cmd.Cancel();
                }
                if (!isConOpen)
                {
                    sqlConnection.Close();
                }
            }
            return masterColumns;
        }
        /// <summary>
        /// Same as BlankColumnSchemaTable for MasterIndex, with each command disposed by its using
        /// block.
        /// </summary>
        public DataTable BlankIndexSchemaTable()
        {
            isConOpen = (con.State == ConnectionState.Open);

            SqlConnection sqlConnection = (this.con as SqlConnection);

            if (sqlConnection != null)
            {
                if (!isConOpen)
                {
                    sqlConnection.Open();
                }

                using (SqlCommand command = new SqlCommand("DELETE FROM MasterIndex", sqlConnection))
                {
                    command.ExecuteNonQuery();
                }
                using (SqlCommand command = new SqlCommand("ALTER TABLE MasterIndex ALTER COLUMN Id COUNTER(1,1)", sqlConnection))
                {
                    command.ExecuteNonQuery();
                }
                if (!isConOpen)
                {
                    sqlConnection.Close();
                }
            }
            return GetMasterIndexes();
        }
        /// <summary>
        /// Appends to masterIndexes one row per indexed column of every user table, read in a
        /// single catalog query, each with Verified false. The adapter's Fill opens and closes a
        /// closed connection itself, which is why this method never opens it.
        /// </summary>
        public DataTable FillIndexSchemaTable(DataTable masterIndexes)
        {
            DataTable table = new DataTable();
            isConOpen = (con.State == ConnectionState.Open);
            SqlConnection sqlConnection = (this.con as SqlConnection);
            if (sqlConnection != null)
            {
                // The inner join to sys.all_columns removes rows left empty by the two outer
                // joins, so a table without index columns adds nothing. ColumnOrdinal is
                // index_column_id, the column's position within the index rather than within the
                // table, and SortOrder is the is_descending_key bit, 1 for descending.
                using (SqlCommand cmd = new SqlCommand(@"SELECT t.name as TableName,i.name as IndexName,ic.index_column_id as ColumnOrdinal,
  i.is_primary_key as IsPrimaryKey,i.is_unique as [IsUnique],c.name as ColumnName,
  ic.is_descending_key as SortOrder
  from sys.tables t left join sys.indexes i on t.object_id=i.object_id
  left join sys.index_columns ic on i.object_id=ic.object_id
  and i.index_id=ic.index_id
  inner join sys.all_columns c on ic.column_id=c.column_id
  and i.object_id=c.object_id where t.type='U'  ", sqlConnection))
                {

                    SqlDataAdapter adp = new SqlDataAdapter(cmd);
                    adp.Fill(table);
                }
            }
            foreach (DataRow row in table.Rows)
            {
                DataRow dataRow = masterIndexes.NewRow();
                dataRow["TableName"] = row["TableName"];
                dataRow["IndexName"] = row["IndexName"];
                dataRow["ColumnName"] = row["ColumnName"];
                dataRow["ColumnOrdinal"] = row["ColumnOrdinal"];
                dataRow["SortOrder"] = row["SortOrder"];
                dataRow["IsPrimaryKey"] = row["IsPrimaryKey"];
                dataRow["IsUnique"] = row["IsUnique"];
                dataRow["Verified"] = false;

                masterIndexes.Rows.Add(dataRow);
            }

            return masterIndexes;
        }
        /// <summary>
        /// Same as BlankColumnSchemaTable for MasterView.
        /// </summary>
        public DataTable BlankViewSchemaTable()
        {
            isConOpen = (con.State == ConnectionState.Open);

            SqlConnection sqlConnection = (this.con as SqlConnection);

            if (sqlConnection != null)
            {
                if (!isConOpen)
                {
                    sqlConnection.Open();
                }
                SqlCommand command = new SqlCommand("DELETE FROM MasterView", sqlConnection);
                command.ExecuteNonQuery();
                command = new SqlCommand("ALTER TABLE MasterView ALTER COLUMN Id COUNTER(1,1)", sqlConnection);
                command.ExecuteNonQuery();

                if (!isConOpen)
                {
                    sqlConnection.Close();
                }
            }
            return GetMasterViews();
        }
        /// <summary>
        /// Appends one row per view in INFORMATION_SCHEMA.VIEWS, with its text put through exactly
        /// the steps GetDatabaseViews applies to live views: line breaks become spaces, every
        /// 'dbo.' becomes a space, then the CREATE VIEW header is cut. Example: 'CREATE VIEW dbo.V
        /// AS\r\nSELECT a FROM dbo.T' becomes 'CREATE VIEW  V AS  SELECT a FROM  T' and is stored
        /// as 'SELECT a FROM  T', with two spaces left before T.
        /// </summary>
        public DataTable FillViewSchemaTable(DataTable masterviews)
        {
            // Matches 'CREATE VIEW', a name made of letters, digits, dots, underscores and
            // brackets, and 'AS', with the whitespace around them, ignoring case. A name that
            // contains spaces or other characters is not matched, and then the header stays in the
            // stored text.
            Regex rxViewName = new Regex(@"CREATE\s+VIEW\s+[A-Za-z0-9._\[\]]+\s+AS\s+", RegexOptions.Compiled | RegexOptions.IgnoreCase);


            DataTable table = new DataTable();
            isConOpen = (con.State == ConnectionState.Open);
            SqlConnection sqlConnection = (this.con as SqlConnection);
            if (sqlConnection != null)
            {
                if (!isConOpen)
                {
                    sqlConnection.Open();
                }
                SqlDataAdapter tableAdapter = new SqlDataAdapter("SELECT * FROM INFORMATION_SCHEMA.VIEWS", sqlConnection);
                tableAdapter.Fill(table);
                if (!isConOpen)
                {
                    sqlConnection.Close();
                }
            }

            foreach (DataRow row in table.Rows)
            {
                DataRow dataRow = masterviews.NewRow();
                dataRow["ViewName"] = row["TABLE_NAME"];
                // VIEW_DEFINITION is null for encrypted views and is cut at 4000 characters for
                // longer definitions.
                string commandText = Utils.ToString(row["VIEW_DEFINITION"]);
                commandText = commandText.Replace("\r", " ");
                commandText = commandText.Replace("\n", " ");
                // Every 'dbo.' in the text is replaced, not only the one in the header, so a
                // reference such as dbo.T anywhere in the body is stored as ' T'.
                commandText = commandText.Replace("dbo.", " ");
                dataRow["ViewCommandText"] = rxViewName.Replace(commandText, string.Empty);
                dataRow["Verified"] = false;

                masterviews.Rows.Add(dataRow);
            }

            return masterviews;
        }
        /// <summary>
        /// Same as BlankColumnSchemaTable for the FullTextIndexes table.
        /// </summary>
        public DataTable BlankFullTextIndexesTable()
        {
            isConOpen = (con.State == ConnectionState.Open);

            SqlConnection sqlConnection = (this.con as SqlConnection);

            if (sqlConnection != null)
            {
                if (!isConOpen)
                {
                    sqlConnection.Open();
                }
                SqlCommand command = new SqlCommand("DELETE FROM FullTextIndexes", sqlConnection);
                command.ExecuteNonQuery();
                command = new SqlCommand("ALTER TABLE FullTextIndexes ALTER COLUMN Id COUNTER(1,1)", sqlConnection);
                command.ExecuteNonQuery();

                if (!isConOpen)
                {
                    sqlConnection.Close();
                }
            }
            return GetFullTextIndexes();
        }
        /// <summary>
        /// Appends one row per distinct table and column covered by a full-text index, with
        /// Verified false. Every join is an inner join, so a full-text index contributes rows only
        /// when its catalog, filegroup and key index all resolve. The adapter opens and closes the
        /// connection itself.
        /// </summary>
        public DataTable FillFullTextIndexesTable(DataTable fullTextIndexes)
        {
            DataTable table = new DataTable();
            isConOpen = (con.State == ConnectionState.Open);
            SqlConnection sqlConnection = (this.con as SqlConnection);

            if (sqlConnection != null)
            {
                using (SqlCommand cmd = new SqlCommand(@"SELECT distinct 
    t.name AS TableName, 
    cl.name AS ColumnName
FROM 
    sys.tables t 
INNER JOIN 
    sys.fulltext_indexes fi 
ON 
    t.[object_id] = fi.[object_id] 
INNER JOIN 
    sys.fulltext_index_columns ic
ON 
    ic.[object_id] = t.[object_id]
INNER JOIN
   sys.columns cl 
ON 
    ic.column_id = cl.column_id 
    AND ic.[object_id] = cl.[object_id]
INNER JOIN 
    sys.fulltext_catalogs c 
ON 
    fi.fulltext_catalog_id = c.fulltext_catalog_id
INNER JOIN 
    sys.filegroups f
ON
   fi.data_space_id = f.data_space_id
INNER JOIN 
    sys.indexes i
ON 
    fi.unique_index_id = i.index_id 
    AND fi.[object_id] = i.[object_id];", sqlConnection))
                {

                    SqlDataAdapter adp = new SqlDataAdapter(cmd);
                    adp.Fill(table);
                }
            }
            foreach (DataRow row in table.Rows)
            {
                DataRow dataRow = fullTextIndexes.NewRow();
                dataRow["TableName"] = row["TableName"];
                dataRow["ColumnName"] = row["ColumnName"];
                dataRow["Verified"] = false;

                fullTextIndexes.Rows.Add(dataRow);
            }

            return fullTextIndexes;
        }

        /// <summary>
        /// Returns the live columns from SqlConnection.GetSchema("Columns") with the columns
        /// renamed to the master names, so VerifyColumn and PrepareNMoveTable can read master and
        /// live rows with the same keys. DataType holds the type name, such as 'nvarchar', and
        /// ColumnSize holds CHARACTER_MAXIMUM_LENGTH, which is null for non-character types.
        /// </summary>
        public DataTable GetDatabaseColumns()
        {
            SqlConnection sqlConnection = (this.con as SqlConnection);

            DataTable schema = new DataTable("DatabaseTables");
            isConOpen = (con.State == ConnectionState.Open);

            if (!isConOpen)
            {
                sqlConnection.Open();
            }

            if (sqlConnection != null)
            {
                // The empty table created above is discarded here, and the result is the table
                // GetSchema returns.
                schema = sqlConnection.GetSchema("Columns");
                schema.Columns["TABLE_NAME"].ColumnName = "TableName";
                schema.Columns["COLUMN_NAME"].ColumnName = "ColumnName";
                schema.Columns["ORDINAL_POSITION"].ColumnName = "ColumnOrdinal";
                schema.Columns["DATA_TYPE"].ColumnName = "DataType";
                schema.Columns["CHARACTER_MAXIMUM_LENGTH"].ColumnName = "ColumnSize";
            }

            if (!isConOpen)
            {
                sqlConnection.Close();
            }

            return schema;
        }
        /// <summary>
        /// Returns one row per indexed column from GetSchema("IndexColumns"), renamed to the master
        /// column names, plus an added IsPrimaryKey flag. ColumnOrdinal is the column's position
        /// within the index, as in FillIndexSchemaTable, which is what VerifyIndex compares.
        /// </summary>
        public DataTable GetDatabaseIndexes()
        {
            DataTable schema = new DataTable("DatabaseIndexes");
            SqlConnection sqlConnection = (this.con as SqlConnection);

            isConOpen = (con.State == ConnectionState.Open);

            if (sqlConnection != null)
            {
                if (!isConOpen)
                {
                    sqlConnection.Open();
                }
                schema = sqlConnection.GetSchema("IndexColumns");

                schema.Columns.Add("IsPrimaryKey", typeof(bool));
                schema.Columns["TABLE_NAME"].ColumnName = "TableName";
                schema.Columns["INDEX_NAME"].ColumnName = "IndexName";
                schema.Columns["COLUMN_NAME"].ColumnName = "ColumnName";
                schema.Columns["ORDINAL_POSITION"].ColumnName = "ColumnOrdinal";

                // KeyType holds the column's type, not the kind of key, so the primary keys are
                // read by name from sys.key_constraints.
                List<string> primaryKeys = new List<string>();
                // The constraint names come from the whole database, so an index whose name equals
                // a primary-key constraint on any table is flagged true as well.
                using (SqlCommand cmd = new SqlCommand("SELECT name FROM sys.key_constraints WHERE type = 'PK'", sqlConnection))
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                        primaryKeys.Add(reader.GetString(0));
                }
                foreach (DataRow row in schema.Rows)
                {
                    // Convert.ToString turns a null IndexName into an empty string, which matches
                    // no constraint name, so such rows get false.
                    row["IsPrimaryKey"] = primaryKeys.Contains(Convert.ToString(row["IndexName"]));
                }

                if (!isConOpen)
                {
                    sqlConnection.Close();
                }

            }
            return schema;
        }
        /// <summary>
        /// Reads the live views, renames TABLE_NAME and VIEW_DEFINITION to ViewName and
        /// ViewCommandText, and normalises each definition with the same steps FillViewSchemaTable
        /// uses, so the live and master texts can be compared directly.
        /// </summary>
        public DataTable GetDatabaseViews()
        {
            Regex rxViewName = new Regex(@"CREATE\s+VIEW\s+[A-Za-z0-9._\[\]]+\s+AS\s+", RegexOptions.Compiled | RegexOptions.IgnoreCase);
            DataTable schema = new DataTable("DatabaseViews");
            SqlConnection sqlConnection = (this.con as SqlConnection);
            isConOpen = (con.State == ConnectionState.Open);
            if (sqlConnection != null)
            {
                if (!isConOpen)
                {
                    sqlConnection.Open();
                }
                SqlDataAdapter tableAdapter = new SqlDataAdapter("SELECT * FROM INFORMATION_SCHEMA.VIEWS", sqlConnection);
                tableAdapter.Fill(schema);
                schema.Columns["TABLE_NAME"].ColumnName = "ViewName";
                schema.Columns["VIEW_DEFINITION"].ColumnName = "ViewCommandText";
                foreach (DataRow row in schema.Rows)
                {
                    string commandText = Utils.ToString(row["ViewCommandText"]);
                    commandText = commandText.Replace("\r", " ");
                    commandText = commandText.Replace("\n", " ");
                    commandText = commandText.Replace("dbo.", " ");
                    row["ViewCommandText"] = rxViewName.Replace(commandText, string.Empty);
                }
                if (!isConOpen)
                {
                    sqlConnection.Close();
                }
            }
            return schema;
        }
        /// <summary>
        /// Returns one row per distinct pair of table and full-text catalog, in columns table_name
        /// and catalog_name, the two names that AddFullTextIndexes reads from each row.
        /// </summary>
        public DataTable GetDatabaseFullTextTableName()
        {
            DataTable schema = new DataTable();
            isConOpen = (con.State == ConnectionState.Open);
            SqlConnection sqlConnection = (this.con as SqlConnection);

            if (sqlConnection != null)
            {
                if (!isConOpen)
                {
                    sqlConnection.Open();
                }

                using (SqlCommand cmd = new SqlCommand(@"SELECT  Distinct
    t.name AS table_name, 
    c.name AS catalog_name
FROM 
    sys.tables t 
INNER JOIN 
    sys.fulltext_indexes fi 
ON 
    t.[object_id] = fi.[object_id] 
INNER JOIN 
    sys.fulltext_index_columns ic
ON 
    ic.[object_id] = t.[object_id]
INNER JOIN
   sys.columns cl 
ON 
    ic.column_id = cl.column_id 
    AND ic.[object_id] = cl.[object_id]
INNER JOIN 
    sys.fulltext_catalogs c 
ON 
    fi.fulltext_catalog_id = c.fulltext_catalog_id
INNER JOIN 
    sys.filegroups f
ON
   fi.data_space_id = f.data_space_id
INNER JOIN 
    sys.indexes i
ON 
    fi.unique_index_id = i.index_id 
    AND fi.[object_id] = i.[object_id];", sqlConnection))
                {
                    SqlDataAdapter adp = new SqlDataAdapter(cmd);
                    adp.Fill(schema);
                }

                if (!isConOpen)
                {
                    sqlConnection.Close();
                }
            }
            return schema;
        }
        /// <summary>
        /// Runs the same query as FillFullTextIndexesTable and returns the live TableName and
        /// ColumnName pairs without a Verified column. A DataView over this result must be sorted
        /// by TableName before AddFullTextIndexes can call FindRows on it.
        /// </summary>
        public DataTable GetDatabaseFullTextIndexes()
        {
            DataTable schema = new DataTable();
            isConOpen = (con.State == ConnectionState.Open);
            SqlConnection sqlConnection = (this.con as SqlConnection);

            if (sqlConnection != null)
            {
                if (!isConOpen)
                {
                    sqlConnection.Open();
                }

                using (SqlCommand cmd = new SqlCommand(@"SELECT distinct 
    t.name AS TableName, 
    cl.name AS ColumnName
FROM 
    sys.tables t 
INNER JOIN 
    sys.fulltext_indexes fi 
ON 
    t.[object_id] = fi.[object_id] 
INNER JOIN 
    sys.fulltext_index_columns ic
ON 
    ic.[object_id] = t.[object_id]
INNER JOIN
   sys.columns cl 
ON 
    ic.column_id = cl.column_id 
    AND ic.[object_id] = cl.[object_id]
INNER JOIN 
    sys.fulltext_catalogs c 
ON 
    fi.fulltext_catalog_id = c.fulltext_catalog_id
INNER JOIN 
    sys.filegroups f
ON
   fi.data_space_id = f.data_space_id
INNER JOIN 
    sys.indexes i
ON 
    fi.unique_index_id = i.index_id 
    AND fi.[object_id] = i.[object_id];", sqlConnection))
                {
                    SqlDataAdapter adp = new SqlDataAdapter(cmd);
                    adp.Fill(schema);
                }

                if (!isConOpen)
                {
                    sqlConnection.Close();
                }
            }
            return schema;
        }
        /// <summary>
        /// Lists every column of every primary-key index, with table, index name, index id and the
        /// column's position in the key. A composite key gives several rows for one table, so a
        /// Find by TableName returns one of them, and all of them carry the same IndexName.
        /// </summary>
        public DataTable GetDatabasePrimaryKeyIndexes()
        {
            DataTable schema = new DataTable();
            isConOpen = (con.State == ConnectionState.Open);
            SqlConnection sqlConnection = (this.con as SqlConnection);

            if (sqlConnection != null)
            {
                if (!isConOpen)
                {
                    sqlConnection.Open();
                }

                using (SqlCommand cmd = new SqlCommand(@"SELECT 
     TableName = t.name,
     IndexName = ind.name,
     IndexId = ind.index_id,
     ColumnId = ic.index_column_id,
     ColumnName = col.name
FROM
      sys.indexes ind 
INNER JOIN
      sys.index_columns ic ON  ind.object_id = ic.object_id and ind.index_id = ic.index_id 
INNER JOIN
      sys.columns col ON ic.object_id = col.object_id and ic.column_id = col.column_id 
INNER JOIN
      sys.tables t ON ind.object_id = t.object_id 
WHERE
	 ind.is_primary_key = 1 ", sqlConnection))
                {
                    SqlDataAdapter adp = new SqlDataAdapter(cmd);
                    adp.Fill(schema);
                }

                if (!isConOpen)
                {
                    sqlConnection.Close();
                }
            }
            return schema;
        }
        /// <summary>
        /// For each table name, counts its full-text index columns with the same joins as the other
        /// full-text queries and drops the table's full-text index only when the count is above
        /// zero, so names without such an index are skipped without an error. The connection stays
        /// open across the whole list.
        /// </summary>
        public void RemoveFullTextIndexes(List<string> ListTables)
        {
            isConOpen = (con.State == ConnectionState.Open);
            SqlConnection sqlConnection = (this.con as SqlConnection);
            if (sqlConnection != null)
            {
                if (!isConOpen)
                {
                    sqlConnection.Open();
                }
                bool hasFullTextIndex;
                foreach (string s in ListTables)
                {
                    hasFullTextIndex = false;
                    using (SqlCommand command = new SqlCommand(@"SELECT Count(cl.name)
FROM 
    sys.tables t 
INNER JOIN 
    sys.fulltext_indexes fi 
ON 
    t.[object_id] = fi.[object_id] 
INNER JOIN 
    sys.fulltext_index_columns ic
ON 
    ic.[object_id] = t.[object_id]
INNER JOIN
   sys.columns cl 
ON 
    ic.column_id = cl.column_id 
    AND ic.[object_id] = cl.[object_id]
INNER JOIN 
    sys.fulltext_catalogs c 
ON 
    fi.fulltext_catalog_id = c.fulltext_catalog_id
INNER JOIN 
    sys.filegroups f
ON
   fi.data_space_id = f.data_space_id
INNER JOIN 
    sys.indexes i
ON 
    fi.unique_index_id = i.index_id 
    AND fi.[object_id] = i.[object_id]
WHERE
    t.name = @tableName;", sqlConnection))
                    {
                        // A null entry is sent as DBNull, which never equals t.name, so the count
                        // is 0 and nothing is dropped for it.
                        command.Parameters.AddWithValue("@tableName", (object)s ?? DBNull.Value);
                        hasFullTextIndex = (Utils.ToLong(command.ExecuteScalar()) > 0);
                    }
                    if (hasFullTextIndex)
                    {
                        // DROP FULLTEXT INDEX names only the table, because a table has at most
                        // one full-text index; the name is bracketed with each ']' doubled.
                        using (SqlCommand dropCommand = new SqlCommand(string.Format("DROP FULLTEXT INDEX ON [{0}]", s.Replace("]", "]]")), sqlConnection))
                        {
                            dropCommand.ExecuteNonQuery();
                        }
                    }
                }
                if (!isConOpen)
                {
                    sqlConnection.Close();
                }
            }
        }
        /// <summary>
        /// Drops each distinct index listed in dvIndexes, after first dropping every foreign key on
        /// other tables that references the index's table, because SQL Server will not drop a
        /// primary key or unique index while a foreign key depends on it. Primary keys are dropped
        /// as constraints; if that throws, the index is tried with DROP INDEX, and a second failure
        /// is only logged. The foreign keys dropped here are not recreated by this method.
        /// </summary>
        public void RemoveIndexes(DataView dvIndexes)
        {
            List<string> indexes = new List<string>();
            ILog log = LogManager.GetLogger(typeof(SqlInfra));
            // Distinct on these three columns keeps one row per index: rows (T, IX, false) for the
            // columns A, B and C collapse into a single (T, IX, false).
            DataView tables = dvIndexes.ToTable(true,"TableName","IndexName","IsPrimaryKey").DefaultView;

            isConOpen = (con.State == ConnectionState.Open);
            SqlConnection sqlConnection = (this.con as SqlConnection);
            if (sqlConnection != null)
            {
                if (!isConOpen)
                {
                    sqlConnection.Open();
                }

                for (int row = 0; row < tables.Count; row++)
                {
                    // The key has the form 'table-index', for example 'Orders-PK_Orders'. Distinct
                    // rows can still repeat a pair whose IsPrimaryKey differs, such as (T, IX,
                    // true) and (T, IX, null), and once the first has been dropped the key stops
                    // the second from being processed.
                    if (!indexes.Contains(string.Format("{0}-{1}",tables[row]["TableName"],tables[row]["IndexName"])))
                    {
                        string table = tables[row]["TableName"].ToString();
                        bool primaryKey = tables[row]["IsPrimaryKey"] != DBNull.Value ? Convert.ToBoolean(tables[row]["IsPrimaryKey"]) : false;


                        // Returns every foreign-key constraint that references the table, together
                        // with the name of the table that holds it, because the constraint has to
                        // be dropped through that table.
                        string sqlForeignTables = @"select distinct po.name as TableName,fo.name as ForeignKey from (sys.objects fo
inner join sys.objects po on fo.parent_object_id=po.object_id)
where fo.object_id in
(   select fk.constraint_object_id from sys.foreign_key_columns as fk
    where fk.referenced_object_id =
    	(select object_id from sys.tables where name = @tableName)
)";
                        DataTable tblForeignTables = new DataTable("ForeignTables");

                        using (SqlDataAdapter adpForeignTables = new SqlDataAdapter(sqlForeignTables, sqlConnection))
                        {
                            adpForeignTables.SelectCommand.Parameters.AddWithValue("@tableName", table);
                            adpForeignTables.Fill(tblForeignTables);
                        }

                        foreach (DataRow foreignKeyRow in tblForeignTables.Rows)
                        {
                            log.ErrorFormat("In Loop Table: '{0}', Key: '{1}'", foreignKeyRow["TableName"], foreignKeyRow["ForeignKey"]);

                            using (SqlCommand dropForeignKeyCommand = new SqlCommand(string.Format("ALTER TABLE [{0}] DROP [{1}]", foreignKeyRow["TableName"], foreignKeyRow["ForeignKey"]), sqlConnection))
                            {
                                dropForeignKeyCommand.ExecuteNonQuery();
                            }

                        }
                        if (primaryKey)
                        {
                            try
                            {
                                log.ErrorFormat("In if (primaryKey): '{0}', IndexName: '{1}'", tables[row]["TableName"], tables[row]["IndexName"]);

                                using (SqlCommand cmd = new SqlCommand(string.Format("ALTER TABLE [{0}] DROP CONSTRAINT [{1}]", tables[row]["TableName"], tables[row]["IndexName"]), sqlConnection))
                                {
                                    cmd.ExecuteNonQuery();
                                }
                                indexes.Add(string.Format("{0}-{1}", tables[row]["TableName"], tables[row]["IndexName"]));
                            }
                            catch
                            {
                                // A primary key whose constraint drop threw is tried as a plain
                                // index; if that throws as well, the pair is logged but not
                                // recorded, and the loop moves on to the next row.
                                try
                                {
                                    log.ErrorFormat("In if (primaryKey) catch: '{0}', IndexName: '{1}'", tables[row]["TableName"], tables[row]["IndexName"]);


                                    using (SqlCommand cmd = new SqlCommand(string.Format("DROP INDEX [{0}].[{1}]", tables[row]["TableName"], tables[row]["IndexName"]), sqlConnection))
                                    {
                                        cmd.ExecuteNonQuery();
                                    }
                                    indexes.Add(string.Format("{0}-{1}", tables[row]["TableName"], tables[row]["IndexName"]));
                                }
                                catch
                                {

                                    log.ErrorFormat("In if (primaryKey) catch,catch: '{0}', IndexName: '{1}'", tables[row]["TableName"], tables[row]["IndexName"]);

                                }

                            }
                        }
                        else
                        {
                            log.ErrorFormat("In else: '{0}', IndexName: '{1}'", tables[row]["TableName"], tables[row]["IndexName"]);

                            // A non-primary index is dropped directly, and an exception here is
                            // not caught, so it propagates to the caller.
                            using (SqlCommand cmd = new SqlCommand(string.Format("DROP INDEX [{0}].[{1}]", tables[row]["TableName"], tables[row]["IndexName"]), sqlConnection))
                            {
                                cmd.ExecuteNonQuery();
                            }
                            indexes.Add(string.Format("{0}-{1}", tables[row]["TableName"], tables[row]["IndexName"]));
                        }
                    }
                }
                if (!isConOpen)
                {
                    sqlConnection.Close();
                }
            }
        }
        /// <summary>
        /// Creates every index in dv that has rows with Verified 0, all on the table named in dv's
        /// first row. Each index gets at most two attempts. Error 1913 drops the live index of that
        /// name before the retry; any other error fills nulls in the index's columns with 0 or ''
        /// before the retry. An index that fails both attempts has Verified set to DBNull on all
        /// its rows. The tables view is used only to look up column types.
        /// </summary>
        public void PrepareIndexes(DataView dv, DataView tables)
        {
            ILog log = LogManager.GetLogger(typeof(SqlInfra));
            log.Error("In PrepareIndexes");

            isConOpen = (con.State == ConnectionState.Open);
            SqlConnection sqlConnection = (this.con as SqlConnection);
            if (sqlConnection != null)
            {
                // The test counts the underlying table's rows, not the view's; the table name then
                // comes from the view's first row alone and is used for every index.
                if (dv.Table.Rows.Count > 0)
                {
                    string tableName = dv[0]["TableName"] != DBNull.Value ? Convert.ToString(dv[0]["TableName"]) : string.Empty;
                    DataTable dtTables = dv.ToTable();

                    // The Verified=0 filter selects the unverified rows, and Distinct yields each
                    // index name once, so an index with any unverified row is created with all of
                    // its columns.
                    string[] indexes = dtTables.Select(@"Verified=0").AsEnumerable().Select(r => r.Field<string>("IndexName")).Distinct().ToArray();


                    if (!isConOpen)
                    {
                        sqlConnection.Open();
                    }
                    foreach (string index in indexes)
                    {
                        int i = 0;

                        bool primaryKey = false;
                        bool unique = false;

                        string columnName = string.Empty;
                        // Columns are joined in the view's row order, which PrepareNMoveTable sets
                        // to IndexName, ColumnOrdinal, ColumnName. Example: C1 at ordinal 2 and C2
                        // at ordinal 1 give '[C2],[C1]'. The primary-key and unique flags come
                        // from the last matching row.
                        for (int row = 0; row < dv.Count; row++)
                        {
                            if (index.ToString() == dv[row]["IndexName"].ToString())
                            {


                                primaryKey = dv[row]["IsPrimaryKey"] != DBNull.Value ? Convert.ToBoolean(dv[row]["IsPrimaryKey"]) : false;
                                unique = dv[row]["IsUnique"] != DBNull.Value ? Convert.ToBoolean(dv[row]["IsUnique"]) : false;

                                if (columnName.Length > 0)
                                {
                                    columnName += ",";
                                }
                                columnName += string.Format("[{0}]", dv[row]["ColumnName"]);
                            }
                        }
                        while (i <= 1)
                        {
                            try
                            {

                                string localTableName = tableName;

                                // Every 'temp_' is removed from the name used for the constraint
                                // only, and the command still targets tableName. Example:
                                // temp_Orders gives a constraint named PK_Orders plus a suffix,
                                // created on [temp_Orders].
                                if (localTableName.StartsWith("temp"))
                                {
                                    localTableName = localTableName.Replace("temp_", "");
                                }

                                if (primaryKey)
                                {
                                    // Substring(20) keeps the last 12 of the GUID's 32 hex digits,
                                    // giving names such as PK_Orders3f2a9c0d1e4b that differ on
                                    // every call.
                                    string indexName = string.Format("PK_{0}{1}", localTableName, Guid.NewGuid().ToString("N").Substring(20));
                                    using (SqlCommand cmd = new SqlCommand(string.Format("ALTER TABLE [{0}] ADD CONSTRAINT [{1}] PRIMARY KEY ({2})", tableName, indexName, columnName, unique ? "UNIQUE" : ""), sqlConnection))
                                    {
                                        cmd.ExecuteNonQuery();
                                    }
                                }
                                else
                                {
                                    // UNIQUE is written only when the flag is set, giving for
                                    // example CREATE UNIQUE INDEX [IX_Name] ON [temp_Orders]
                                    // ([Name]).
                                    using (SqlCommand cmd = new SqlCommand(string.Format("CREATE {3}INDEX [{1}] ON [{0}] ({2})", tableName, index, columnName, unique ? "UNIQUE " : ""), sqlConnection))
                                    {
                                        cmd.ExecuteNonQuery();
                                    }
                                }

                            }
                            catch (SqlException sqlEx) when (sqlEx.Number == 1913)
                            {
                                // Error 1913 says the table already has an index of that name. The
                                // live index of the same name is looked up and dropped, along with
                                // any foreign keys referencing its table, so that the retry can
                                // create it.
                                if (sqlEx.ErrorCode == -2146232060)
                                {
                                    // GetDatabaseIndexes and RemoveIndexes each reassign the
                                    // isConOpen field, which this method reads again before
                                    // closing the connection.
                                    DataTable tbl = GetDatabaseIndexes();
                                    if(tbl.Columns.Contains("IndexName"))
                                    {
                                        DataView dvDatabaseIndex = Common.FilterIndex(tbl, tableName, index);
                                        log.Error("catch (SqlException sqlEx)");
                                        log.Error("catch (SqlException sqlEx)");
                                        log.Error("catch (SqlException sqlEx)");            
                                        RemoveIndexes(dvDatabaseIndex);             
                                    }

                                }
                                // Either way the attempt is counted, so a clash that the drop does
                                // not clear fails again on the second try.
                                i++;

                                continue;
                            }
                            catch
                            {
                                // Any other failure leads to null-filling before the retry: each
                                // column of the index is looked up by name in tables, and its
                                // nulls are set to 0 for bigint, int, float and real or to '' for
                                // varchar, nvarchar, text and ntext; columns of other types are
                                // left alone.
                                for (int row = 0; row < dv.Count; row++)
                                {
                                    if (index.ToString() == dv[row]["IndexName"].ToString())
                                    {
                                        // The type is found by ColumnName only, preferring
                                        // SqlDataType and falling back to DataType when tables has
                                        // no SqlDataType column. If no row matches, results[0]
                                        // throws out of the catch and out of the method.
                                        var results = tables.ToTable().AsEnumerable().Where(r => r.Field<string>("ColumnName") == dv[row]["ColumnName"].ToString()).ToList();
                                        string columnDataType = results[0][tables.Table.Columns.Contains("SqlDataType") ? "SqlDataType" : "DataType"].ToString().ToLowerInvariant();

                                        switch (columnDataType)
                                        {
                                            case "bigint":
                                            case "int":
                                            case "float":
                                            case "real":
                                                {
                                                    using (SqlCommand cmdnull = new SqlCommand(string.Format("UPDATE [{0}] SET [{1}]=0 WHERE [{1}] IS NULL", tableName, dv[row]["ColumnName"]), sqlConnection))
                                                    {
                                                        cmdnull.ExecuteNonQuery();
                                                    }
                                                }
                                                break;
                                            case "varchar":
                                            case "nvarchar":
                                            case "text":
                                            case "ntext":
                                                {
                                                    using (SqlCommand cmdnull = new SqlCommand(string.Format("UPDATE [{0}] SET [{1}]='' WHERE [{1}] IS NULL", tableName, dv[row]["ColumnName"]), sqlConnection))
                                                    {
                                                        cmdnull.ExecuteNonQuery();
                                                    }
                                                }
                                                break;
                                        }
                                    }
                                }
                                i++;

                                continue;
                            }
                            // Reached only after a successful create, which ends the attempts with
                            // i still at 0 or 1.
                            break;
                        }
                        // Two failed attempts leave i at 2, and the index's rows get Verified
                        // DBNull, which the Verified=0 filter does not select.
                        if (i > 1)
                        {

                            for (int row = 0; row < dv.Count; row++)
                            {
                                if (index.ToString() == dv[row]["IndexName"].ToString())
                                {
                                    dv[row]["Verified"] = DBNull.Value;
                                }
                            }

                        }
                    }
                }
                if (!isConOpen)
                {
                    sqlConnection.Close();
                }
            }
        }
        /// <summary>
        /// Runs ALTER VIEW when IsExist is true and CREATE VIEW otherwise, with viewname and
        /// viewcommandText placed into the statement unchanged. The text is expected without its
        /// 'CREATE VIEW name AS' header, which is the form FillViewSchemaTable and GetDatabaseViews
        /// store.
        /// </summary>
        public void PrepareView(bool IsExist, DataView dv, DataView tables, String viewname, String viewcommandText)
        {

            isConOpen = (con.State == ConnectionState.Open);
            SqlConnection sqlConnection = (this.con as SqlConnection);
            if (!isConOpen)
            {
                sqlConnection.Open();
            }
            if (IsExist)
            {
                using (SqlCommand command = new SqlCommand(string.Format("ALTER VIEW {0} AS {1}", viewname, viewcommandText), sqlConnection))
                {
                    command.ExecuteNonQuery();
                }
            }
            else
            {
                using (SqlCommand command = new SqlCommand(string.Format("CREATE VIEW {0} AS {1} ", viewname, viewcommandText), sqlConnection))
                {
                    command.ExecuteNonQuery();
                }
            }
            if (!isConOpen)
            {
                sqlConnection.Close();
            }
        }
        /// <summary>
        /// Rebuilds one table to its master definition. It creates temp_&lt;name&gt; from
        /// dvMaster's columns, creates that table's indexes, copies over the columns found in both
        /// the master and the live list when the table exists, drops the old table, and renames the
        /// new one into place. dvMaster holds the master column rows of one table in the desired
        /// order, dvDatabase the live columns, and masterIndexes the master index rows. Master
        /// columns missing from the live list get no data from the copy.
        /// </summary>
        public void PrepareNMoveTable(DataView dvMaster, DataView dvDatabase, DataView masterIndexes)
        {
            string createColumns = string.Empty;
            string insertColumns = string.Empty;
            string dropTable = string.Empty;
            string renameTable = string.Empty;
            bool tableExist = false;
            bool primaryKeyOrIdentity = false;

            // The ColumnName sort serves the lookups in this loop; the view is re-sorted by
            // TableName afterwards for the existence check.
            dvDatabase.Sort = "ColumnName";

            for (int row = 0; row < dvMaster.Count; row++)
            {
                if (dvDatabase.Find(dvMaster[row]["ColumnName"]) >= 0)
                {

                    // insertColumns lists the shared columns, for example '[Id],[Name]', and is
                    // used on both sides of the INSERT ... SELECT.
                    if (insertColumns.Length > 0)
                    {
                        insertColumns += ",";
                    }
                    insertColumns += string.Format("[{0}]", dvMaster[row]["ColumnName"]);

                }

                bool identity = dvMaster[row]["IsIdentity"] != DBNull.Value ? Convert.ToBoolean(dvMaster[row]["IsIdentity"]) : false;
                bool allowDBNull = dvMaster[row]["AllowDBNull"] != DBNull.Value ? Convert.ToBoolean(dvMaster[row]["AllowDBNull"]) : false;
                string sqlDataType = dvMaster[row]["SqlDataType"].ToString();
                bool masterIsLong = dvMaster[row]["IsLong"] != DBNull.Value ? Convert.ToBoolean(dvMaster[row]["IsLong"]) : false;
                string masterDataType = dvMaster[row]["DataType"].ToString();
                // A null master ColumnSize makes Convert.ToInt32 throw, for columns of every type.
                int masterColumnSize = Convert.ToInt32(dvMaster[row]["ColumnSize"]);

                // Any identity column makes the copy run under SET IDENTITY_INSERT, so the
                // existing identity values are kept.
                if (identity)
                {
                    primaryKeyOrIdentity = true;
                }

                if (createColumns.Length > 0)
                {
                    createColumns += ",";
                }

                // Each definition is the name and type, then a length, MAX, or precision and scale
                // as the type requires, then IDENTITY and nullability. Examples: a non-long string
                // of size 50 gives '[Name] nvarchar (50) NOT NULL'; a long nvarchar gives
                // 'nvarchar(MAX)'; ntext stays 'ntext'; a decimal with precision 10 and scale 2
                // gives 'decimal (10,2)'.
                createColumns += string.Format("[{0}] {1}", dvMaster[row]["ColumnName"], sqlDataType);
                if (masterDataType == "System.String" && !masterIsLong)
                {
                    createColumns += string.Format(" ({0})", masterColumnSize);
                }
                else
                {
                    if (masterDataType == "System.String" || masterDataType == "System.Byte[]")
                    {
                        // text and ntext take no length, and other long string and binary types
                        // take (MAX), as in varbinary(MAX).
                        if (masterIsLong && !sqlDataType.Equals("ntext", StringComparison.InvariantCultureIgnoreCase) && !sqlDataType.Equals("text", StringComparison.InvariantCultureIgnoreCase))
                        {
                            createColumns += string.Format("(MAX)");
                        }
                        // A short binary column keeps its length, such as varbinary (16).
                        else if (!masterIsLong && (sqlDataType.Equals("varbinary", StringComparison.InvariantCultureIgnoreCase) || sqlDataType.Equals("binary", StringComparison.InvariantCultureIgnoreCase)))
                        {
                            createColumns += string.Format(" ({0})", masterColumnSize);
                        }
                    }
                    // decimal and numeric keep their precision and scale, such as decimal (10,2).
                    else if ((sqlDataType.Equals("decimal", StringComparison.InvariantCultureIgnoreCase) || sqlDataType.Equals("numeric", StringComparison.InvariantCultureIgnoreCase)) && dvMaster[row]["NumericPrecision"] != DBNull.Value)
                    {
                        createColumns += string.Format(" ({0},{1})", dvMaster[row]["NumericPrecision"], dvMaster[row]["NumericScale"]);
                    }
                }

                // IDENTITY always starts at 1 with a step of 1; the master's seed and increment
                // are not carried over, although IDENTITY_INSERT keeps the copied values.
                if (identity)
                {
                    createColumns += string.Format(" IDENTITY(1,1)");
                }

                // A null AllowDBNull reads as false, so that column becomes NOT NULL.
                if (allowDBNull)
                {
                    createColumns += string.Format(" NULL");
                }
                else
                {
                    createColumns += string.Format(" NOT NULL");
                }





            }

            tableExist = false;

            dvDatabase.Sort = "TableName";

            // dvMaster[0] supplies the table name, so dvMaster needs at least one row, and all of
            // its rows are treated as belonging to that table. The table counts as existing when
            // any live row carries its name.
            if (dvDatabase.Find(dvMaster[0]["TableName"]) >= 0)
            {
                tableExist = true;
            }

            // Example: master table Orders with Id int identity and Name nvarchar 50 nullable
            // gives CREATE TABLE [temp_Orders] ([Id] int IDENTITY(1,1) NOT NULL,[Name] nvarchar
            // (50) NULL).
            createColumns = string.Format("CREATE TABLE [temp_{0}] ({1})", dvMaster[0]["TableName"], createColumns);


            if (primaryKeyOrIdentity)
            {
                // For Orders with an identity column the batch is SET IDENTITY_INSERT
                // [temp_Orders] ON, then INSERT INTO [temp_Orders] ([Id],[Name]) SELECT
                // [Id],[Name] FROM [Orders], then SET IDENTITY_INSERT [temp_Orders] OFF, sent as
                // one command.
                insertColumns = string.Format("SET IDENTITY_INSERT [temp_{0}] ON\r\nINSERT INTO [temp_{0}] ({1})\r\nSELECT {1} FROM [{0}]\r\nSET IDENTITY_INSERT [temp_{0}] OFF",
                         dvMaster[0]["TableName"], insertColumns);
            }
            else
            {
                insertColumns = string.Format("INSERT INTO [temp_{0}] ({1})\r\nSELECT {1} FROM [{0}]",
                         dvMaster[0]["TableName"], insertColumns);
            }



            dropTable = string.Format("DROP TABLE [{0}]", dvMaster[0]["TableName"]);
            // sp_rename gives temp_Orders the name Orders; when the table did not exist, this is
            // the only step after the indexes are created.
            renameTable = string.Format("exec sp_rename [temp_{0}], [{0}]", dvMaster[0]["TableName"]);

            // A local, because PrepareIndexes below overwrites the field.
            bool isConOpen = (con.State == ConnectionState.Open);
            SqlConnection sqlConnection = (this.con as SqlConnection);

            if (sqlConnection != null)
            {
                if (!isConOpen)
                {
                    sqlConnection.Open();
                }


                using (SqlCommand command = new SqlCommand(createColumns, sqlConnection))
                {
                    command.ExecuteNonQuery();
                }

                // The master column rows and index rows are copied and relabelled temp_<name>, so
                // PrepareIndexes creates the indexes on the new table rather than on the old one,
                // and finds column types in dt.
                DataTable dt = dvMaster.ToTable();
                for (int row = 0; row < dt.Rows.Count; row++)
                {
                    dt.Rows[row]["TableName"] = string.Format("temp_{0}", dvMaster[0]["TableName"]);
                }

                DataTable dtIndexes = Common.FilterTable(masterIndexes.ToTable(), string.Format("{0}", dvMaster[0]["TableName"])).ToTable();

                for (int row = 0; row < dtIndexes.Rows.Count; row++)
                {
                    dtIndexes.Rows[row]["TableName"] = string.Format("temp_{0}", dvMaster[0]["TableName"]);
                }

                DataView dvi = dtIndexes.AsDataView();
                dvi.Sort = "IndexName,ColumnOrdinal,ColumnName";
                // The indexes are created while temp_<name> is still empty, before any data is
                // copied into it.
                PrepareIndexes(dvi, dt.AsDataView());
                if (tableExist)
                {
                    using (SqlCommand command = new SqlCommand(insertColumns, sqlConnection))
                    {
                        // A CommandTimeout of 1000 seconds lets a large copy run far beyond the
                        // default of 30 seconds.
                        command.CommandTimeout = 1000;
                        command.ExecuteNonQuery();
                    }
                    // The old table is dropped only after the copy has finished; a failed copy
                    // throws before this point, leaving the old table in place and temp_<name>
                    // beside it.
                    using (SqlCommand command = new SqlCommand(dropTable, sqlConnection))
                    {
                        command.ExecuteNonQuery();
                    }
                }

                using (SqlCommand command = new SqlCommand(renameTable, sqlConnection))
                {
                    command.ExecuteNonQuery();
                }
                if (!isConOpen)
                {
                    sqlConnection.Close();
                }
            }
        }
        /// <summary>
        /// Recreates a full-text index for each row of dtFullTextTables, which has table_name and
        /// catalog_name as in GetDatabaseFullTextTableName. Each index is keyed on the table's
        /// primary-key index and covers every column dvFullTextIndexes lists for that table. Tables
        /// without a primary-key row are skipped.
        /// </summary>
        public void AddFullTextIndexes(DataTable dtFullTextTables, DataView dvFullTextIndexes, DataView dvPrimaryKeyIndexes)
        {
            isConOpen = (con.State == ConnectionState.Open);
            SqlConnection sqlConnection = (this.con as SqlConnection);
            if (sqlConnection != null)
            {
                if (!isConOpen)
                {
                    sqlConnection.Open();
                }

                for (int row = 0; row < dtFullTextTables.Rows.Count; row++)
                {
                    // Each table gets its own try, so a failed CREATE does not stop the others;
                    // the exception is neither logged nor rethrown.
                    try
                    {
                        int rowFound = -1;
                        string table_name = dtFullTextTables.Rows[row]["table_name"].ToString();
                        // Find with a single key value requires dvPrimaryKeyIndexes to be sorted
                        // on the table name alone.
                        rowFound = dvPrimaryKeyIndexes.Find(new object[] { table_name });

                        if (rowFound >= 0)
                        {
                            string catalog_name = dtFullTextTables.Rows[row]["catalog_name"].ToString();
                            object indexName = dvPrimaryKeyIndexes[rowFound].Row["IndexName"];
                            string column_names = string.Empty;
                            int countRow = 0;
                            // Example: rows Title and Body for table Docs give 'Title , Body', and
                            // then CREATE FULLTEXT INDEX ON Docs (Title , Body) KEY INDEX PK_Docs
                            // ON DocsCatalog.
                            DataRowView[] drview = dvFullTextIndexes.FindRows(new object[] { table_name });

                            foreach (DataRowView drw in drview)
                            {
                                countRow++;
                                // Count() is the number of matching rows, so only the last column
                                // is written without a trailing separator.
                                if (drview.Count() == countRow)
                                {
                                    column_names += drw["ColumnName"];
                                }
                                else
                                {
                                    column_names += drw["ColumnName"] + " , ";
                                }
                            }
                            using (SqlCommand command = new SqlCommand(string.Format(@"CREATE FULLTEXT INDEX ON {0} (
                                    {1}
                                )
                                KEY INDEX {2}
                                   ON {3}; ", table_name, column_names, indexName, catalog_name), sqlConnection))
                            {
                                command.ExecuteNonQuery();
                            }
                        }

                    }
                    catch
                    {
                    }
                }

                if (!isConOpen)
                {
                    sqlConnection.Close();
                }
            }
        }
        /// <summary>
        /// Creates a full-text index on TableName over every column in dvMaster, keyed on the
        /// table's primary-key index and placed in the default full-text catalog. It returns false
        /// only when the connection is not a SqlConnection or a step throws; when the table has no
        /// primary-key row it still returns true without creating anything.
        /// </summary>
        public bool PrepareFullTextIndexes(DataView dvMaster, DataView dvPrimaryKeyIndexes, string TableName)
        {
            bool rtnvalue = false;
            isConOpen = (con.State == ConnectionState.Open);
            SqlConnection sqlConnection = (this.con as SqlConnection);

            if (sqlConnection == null)
            {
                return rtnvalue;
            }

            try
            {
                if (!isConOpen)
                {
                    sqlConnection.Open();
                }

                string columns_column_name = string.Empty;
                string catalog_name = string.Empty;

                int countRow = 0;
                // A separator follows every column except the one where countRow reaches
                // dvMaster.Count, so the columns Title and Body give 'Title , Body'.
                for (int row = 0; row < dvMaster.Count; row++)
                {
                    countRow++;
                    if (row == countRow || countRow == dvMaster.Count)
                    {
                        columns_column_name += dvMaster[row]["ColumnName"];
                    }
                    else
                    {
                        columns_column_name += dvMaster[row]["ColumnName"] + " , ";
                    }
                }

                int rowFound = -1;
                rowFound = dvPrimaryKeyIndexes.Find(new object[] { TableName });
                if (rowFound >= 0)
                {
                    // The index goes into the catalog flagged is_default, whatever catalog the
                    // table's index used before.
                    using (SqlCommand command = new SqlCommand(@"SELECT NAME FROM SYS.FULLTEXT_CATALOGS WHERE IS_DEFAULT=1", sqlConnection))
                    {
                        catalog_name = Utils.ToString(command.ExecuteScalar());
                    }
                    object indexName = dvPrimaryKeyIndexes[rowFound].Row["IndexName"];
                    using (SqlCommand command = new SqlCommand(string.Format(@"CREATE FULLTEXT INDEX ON {0} (
                                    {1}
                                )
                                KEY INDEX {2}
                                   ON {3}; ", TableName, columns_column_name, indexName, catalog_name), sqlConnection))
                    {
                        command.ExecuteNonQuery();
                    }
                }
                rtnvalue = true;

            }
            catch
            {
            }

            // The catch swallows every exception, so this close runs whether or not the try
            // failed.
            if (!isConOpen)
            {
                sqlConnection.Close();
            }

            return rtnvalue;
        }

    }
}
