/*
 * Tests the schema repository workflow on SQLite database files. Each test builds a target or
 * source database and a repository of MasterData, MasterIndex and MasterView rows. It then runs
 * Common.Prepare and/or Common.Verify and checks sqlite_master, the table contents and the
 * repository's Verified flags. Execute binds its values by position as @p0, @p1 and so on, so
 * every SQL text here numbers its placeholders that way.
 */
using System;
using System.Data.Odbc;
using System.Data.SQLite;
using System.IO;
using VerifySchema;
using Xunit;

namespace Enterprise.Tests
{
    public class VerifySchemaTests
    {
        private const string MasterColumn = "INSERT INTO MasterData (TableName, ColumnName, ColumnOrdinal, ColumnSize, DataType, AllowDBNull, IsIdentity, IsLong, SQLDataType, SQLiteDatatype, Verified) VALUES ('Item', @p0, @p1, @p2, @p3, @p4, 0, 0, @p5, @p5, 0)";

        private static void Execute(SQLiteConnection con, string sql, params object[] values)
        {
            using (var command = new SQLiteCommand(sql, con))
            {
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns the raw provider value, so COUNT results come back as long (hence 3L) and NULL
        /// columns as DBNull.Value.
        /// </summary>
        private static object Scalar(SQLiteConnection con, string sql)
        {
            using (var command = new SQLiteCommand(sql, con))
                return command.ExecuteScalar();
        }

        [Fact]
        public void VerifyAddsMissingColumnIndexAndViewAndSavesVerifiedFlags()
        {
            string folder = ImportFormatTests.Folder();
            using (var target = new SQLiteConnection("Data Source=" + Path.Combine(folder, "target.db")))
            using (var repo = Common.GetSQLiteCon("Data Source=" + Path.Combine(folder, "repo.db")))
            {
                target.Open();
                Execute(target, "CREATE TABLE Item (Id integer NOT NULL, Name nvarchar(50) COLLATE NOCASE NULL)");
                Execute(target, "INSERT INTO Item (Id, Name) VALUES (@p0, @p1)", 7, "Tablet");
                repo.Open();
                // Id and Name match the target table, but Price does not exist there, so Verify
                // has to add it.
                Execute(repo, MasterColumn, "Id", 0, 8, "System.Int64", false, "bigint");
                Execute(repo, MasterColumn, "Name", 1, 50, "System.String", true, "nvarchar");
                Execute(repo, MasterColumn, "Price", 2, 8, "System.Double", true, "float");
                // IX_Name is a plain index, while UX_Id has IsUnique = 1. The asserts below expect
                // both to be created with the table name as a prefix, such as Item_IX_Name.
                Execute(repo, "INSERT INTO MasterIndex (TableName, IndexName, ColumnName, ColumnOrdinal, IsPrimaryKey, IsUnique, Verified) VALUES ('Item', 'IX_Name', 'Name', 1, 0, 0, 0)");
                Execute(repo, "INSERT INTO MasterIndex (TableName, IndexName, ColumnName, ColumnOrdinal, IsPrimaryKey, IsUnique, Verified) VALUES ('Item', 'UX_Id', 'Id', 1, 0, 1, 0)");
                Execute(repo, "INSERT INTO MasterView (ViewName, ViewCommandText, Verified) VALUES ('ItemNames', 'SELECT Name FROM Item', 0)");
                // The misspelled SELEC cannot form a valid view, so only one of the two views can
                // end up verified.
                Execute(repo, "INSERT INTO MasterView (ViewName, ViewCommandText, Verified) VALUES ('Broken', 'SELEC Name FROM Item', 0)");

                Common.Verify(target, repo, true);

                // The row inserted before Verify is still there and can be read through the new
                // view.
                Assert.Equal("Tablet", Scalar(target, "SELECT Name FROM ItemNames"));
                // The existing row has no value for the added Price column, so it reads as NULL.
                Assert.Equal(DBNull.Value, Scalar(target, "SELECT Price FROM Item WHERE Id = 7"));
                Assert.Equal("CREATE INDEX Item_IX_Name ON Item (Name)", Scalar(target, "SELECT sql FROM sqlite_master WHERE name = 'Item_IX_Name'"));
                Assert.Equal("CREATE UNIQUE INDEX Item_UX_Id ON Item (Id)", Scalar(target, "SELECT sql FROM sqlite_master WHERE name = 'Item_UX_Id'"));
                // All three columns are flagged, including Price, which Verify added.
                Assert.Equal(3L, Scalar(repo, "SELECT COUNT(*) FROM MasterData WHERE Verified = 1"));
                Assert.Equal(2L, Scalar(repo, "SELECT COUNT(*) FROM MasterIndex WHERE Verified = 1"));
                Assert.Equal(1L, Scalar(repo, "SELECT COUNT(*) FROM MasterView WHERE Verified = 1"));
            }
        }

        [Fact]
        public void PrepareCopiesASQLiteSchemaThatVerifyBuildsInAnEmptyTarget()
        {
            string folder = ImportFormatTests.Folder();
            using (var source = new SQLiteConnection("Data Source=" + Path.Combine(folder, "source.db")))
            using (var target = new SQLiteConnection("Data Source=" + Path.Combine(folder, "target.db")))
            using (var repo = Common.GetSQLiteCon("Data Source=" + Path.Combine(folder, "repo.db")))
            {
                source.Open();
                // The unique index and the bracketed view name both have to pass through Prepare
                // into the repository.
                Execute(source, "CREATE TABLE Item (Id integer NOT NULL, Name nvarchar(50) NULL)");
                Execute(source, "CREATE UNIQUE INDEX IX_Name ON Item (Name)");
                Execute(source, "CREATE VIEW [ItemNames] AS SELECT Name FROM Item");
                repo.Open();
                target.Open();

                Common.Prepare(source, repo);
                // The target starts empty, so everything in it must come from the rows Prepare
                // wrote.
                Common.Verify(target, repo);

                Assert.Equal(2L, Scalar(target, "SELECT COUNT(*) FROM pragma_table_info('Item')"));
                // The source index IX_Name is rebuilt in the target as Item_IX_Name and stays
                // unique.
                Assert.Equal("CREATE UNIQUE INDEX Item_IX_Name ON Item (Name)", Scalar(target, "SELECT sql FROM sqlite_master WHERE name = 'Item_IX_Name'"));
                Assert.Equal(0L, Scalar(target, "SELECT COUNT(*) FROM ItemNames"));
            }
        }

        [Fact]
        public void AFailedRebuildKeepsTheTableAndAnIndexThatCannotBeBuiltIsMarked()
        {
            string folder = ImportFormatTests.Folder();
            using (var target = new SQLiteConnection("Data Source=" + Path.Combine(folder, "target.db")))
            using (var repo = Common.GetSQLiteCon("Data Source=" + Path.Combine(folder, "repo.db")))
            {
                target.Open();
                Execute(target, "CREATE TABLE Item (Id integer NOT NULL, Name nvarchar(50) COLLATE NOCASE NULL)");
                // Both rows share the Name 'Tablet', so a unique index on Name cannot be built.
                Execute(target, "INSERT INTO Item (Id, Name) VALUES (1, 'Tablet'), (2, 'Tablet')");
                // An index with the expected name already exists, but on Id rather than Name.
                Execute(target, "CREATE INDEX Item_UX_Name ON Item (Id)");
                repo.Open();
                Execute(repo, MasterColumn, "Id", 0, 8, "System.Int64", false, "bigint");
                Execute(repo, MasterColumn, "Name", 1, 50, "System.String", true, "nvarchar");
                Execute(repo, "INSERT INTO MasterIndex (TableName, IndexName, ColumnName, ColumnOrdinal, IsPrimaryKey, IsUnique, Verified) VALUES ('Item', 'UX_Name', 'Name', 1, 0, 1, 0)");

                Common.Verify(target, repo, true);

                // An index that fails to build is marked with NULL, not 0 or 1.
                Assert.Equal(DBNull.Value, Scalar(repo, "SELECT Verified FROM MasterIndex"));
                // The mismatched index is gone and the unique one was never created, so no index
                // remains.
                Assert.Equal(0L, Scalar(target, "SELECT COUNT(*) FROM sqlite_master WHERE type = 'index'"));

                // Adds a NOT NULL column that the two existing rows have no value for; Verify is
                // expected to throw.
                Execute(repo, MasterColumn, "Stock", 2, 8, "System.Int64", false, "bigint");
                Assert.ThrowsAny<Exception>(() => Common.Verify(target, repo, true));

                // After the failure both rows and exactly one table remain, so no partial copy is
                // left behind.
                Assert.Equal(2L, Scalar(target, "SELECT COUNT(*) FROM Item"));
                Assert.Equal(1L, Scalar(target, "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table'"));
            }
        }

        [Fact]
        public void ConnectionsThatNoInfraHandlesAreRefused()
        {
            using (var sqlite = new SQLiteConnection("Data Source=:memory:"))
            {
                // None of these OdbcConnection objects is ever opened. The message names which
                // argument was refused: Prepare takes (source, repository) and Verify takes
                // (target, repository).
                Assert.Equal("Invalid Source Database Connection!", Assert.Throws<Exception>(() => Common.Prepare(new OdbcConnection(), sqlite)).Message);
                Assert.Equal("Invalid Repository Database Connection!", Assert.Throws<Exception>(() => Common.Prepare(sqlite, new OdbcConnection())).Message);
                Assert.Equal("Invalid Target Database Connection!", Assert.Throws<Exception>(() => Common.Verify(new OdbcConnection(), sqlite)).Message);
                Assert.Equal("Invalid Repository Database Connection!", Assert.Throws<Exception>(() => Common.Verify(sqlite, new OdbcConnection())).Message);
            }
        }
    }
}
