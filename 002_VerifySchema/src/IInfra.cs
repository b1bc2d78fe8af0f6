/*
 * Declares the schema-verification contract, with DataTables as the only exchange format. Columns,
 * indexes, views and full-text indexes are each read from a master source and from the database,
 * compared through the Verify members, and acted on through the Remove, Prepare and Add members.
 * Each schema kind also has a Blank/Fill pair that builds a schema table, and an Update member
 * that takes a table back.
 */
using System.Collections.Generic;
using System.Data;

namespace VerifySchema
{
    public interface IInfra
    {
        /// <summary>
        /// Each view has its own row index, so a master row can be matched to a database row at a
        /// different position.
        /// </summary>
        bool VerifyColumn(DataView dvMaster, int row, DataView dvDatabase, int databaseRow);
        /// <summary>
        /// The index checks work on whole tables filtered by table and index name, and return
        /// nothing.
        /// </summary>
        void VerifyIndex(DataTable masterIndexes, DataTable databaseIndexes, string table, string index);
        void VerifyFullTextIndex(DataTable master, DataTable database, string table, string index);
        
        DataTable GetMasterColumns();
        DataTable GetMasterIndexes();
        DataTable GetMasterViews();
        DataTable GetFullTextIndexes();
        void UpdateMasterColumns(DataTable dt );
        void UpdateMasterIndexes(DataTable dt);
        void UpdateMasterViews(DataTable dt);
        void UpdateFullTextIndexes(DataTable dt);

        DataTable BlankColumnSchemaTable();
        DataTable FillColumnSchemaTable(DataTable masterColumns);

        DataTable BlankIndexSchemaTable();
        DataTable FillIndexSchemaTable(DataTable masterIndexes);

        DataTable BlankViewSchemaTable();
        DataTable FillViewSchemaTable(DataTable masterColumns);

        DataTable BlankFullTextIndexesTable();
        DataTable FillFullTextIndexesTable(DataTable fullTextIndexes);

        DataTable GetDatabaseColumns();
        DataTable GetDatabaseIndexes();
        DataTable GetDatabaseViews();
        DataTable GetDatabaseFullTextTableName();
        DataTable GetDatabaseFullTextIndexes();
        DataTable GetDatabasePrimaryKeyIndexes();
        void RemoveFullTextIndexes(List<string> ListTables);
        void RemoveIndexes(DataView dv);
        void PrepareIndexes(DataView dv, DataView tables);
        void PrepareView(bool IsExist, DataView dv, DataView tables, string viewname, string viewcommandText);
        void PrepareNMoveTable(DataView dvMaster, DataView dvDatabase, DataView masterIndexes);
        /// <summary>
        /// This is the only Prepare member with a result; its bool is the caller's only signal
        /// back.
        /// </summary>
        bool PrepareFullTextIndexes(DataView dvMaster, DataView dvPrimaryKeyIndexes, string TableName);
        void AddFullTextIndexes(DataTable dtFullTextTables, DataView dvFullTextIndexes, DataView dvPrimaryKeyIndexes);
    }
}
