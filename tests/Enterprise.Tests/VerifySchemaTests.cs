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
        private static void Execute(SQLiteConnection con, string sql, params object[] values)
        {
            using (var command = new SQLiteCommand(sql, con))
            {
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                command.ExecuteNonQuery();
            }
        }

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
                const string column = "INSERT INTO MasterData (TableName, ColumnName, ColumnOrdinal, ColumnSize, DataType, AllowDBNull, IsIdentity, IsLong, SQLDataType, SQLiteDatatype, Verified) VALUES ('Item', @p0, @p1, @p2, @p3, @p4, 0, 0, @p5, @p5, 0)";
                Execute(repo, column, "Id", 0, 8, "System.Int64", false, "bigint");
                Execute(repo, column, "Name", 1, 50, "System.String", true, "nvarchar");
                Execute(repo, column, "Price", 2, 8, "System.Double", true, "float");
                Execute(repo, "INSERT INTO MasterIndex (TableName, IndexName, ColumnName, ColumnOrdinal, IsPrimaryKey, IsUnique, Verified) VALUES ('Item', 'IX_Name', 'Name', 1, 0, 0, 0)");
                Execute(repo, "INSERT INTO MasterView (ViewName, ViewCommandText, Verified) VALUES ('ItemNames', 'SELECT Name FROM Item', 0)");

                Common.Verify(target, repo, true);

                Assert.Equal("Tablet", Scalar(target, "SELECT Name FROM ItemNames"));
                Assert.Equal(DBNull.Value, Scalar(target, "SELECT Price FROM Item WHERE Id = 7"));
                Assert.Equal("CREATE INDEX Item_IX_Name ON Item (Name)", Scalar(target, "SELECT sql FROM sqlite_master WHERE name = 'Item_IX_Name'"));
                Assert.Equal(3L, Scalar(repo, "SELECT COUNT(*) FROM MasterData WHERE Verified = 1"));
                Assert.Equal(1L, Scalar(repo, "SELECT COUNT(*) FROM MasterIndex WHERE Verified = 1"));
                Assert.Equal(1L, Scalar(repo, "SELECT COUNT(*) FROM MasterView WHERE Verified = 1"));
            }
        }

        [Fact]
        public void ConnectionsThatNoInfraHandlesAreRefused()
        {
            using (var sqlite = new SQLiteConnection("Data Source=:memory:"))
            {
                Assert.Equal("Invalid Source Database Connection!", Assert.Throws<Exception>(() => Common.Prepare(new OdbcConnection(), sqlite)).Message);
                Assert.Equal("Invalid Repository Database Connection!", Assert.Throws<Exception>(() => Common.Prepare(sqlite, new OdbcConnection())).Message);
                Assert.Equal("Invalid Target Database Connection!", Assert.Throws<Exception>(() => Common.Verify(new OdbcConnection(), sqlite)).Message);
                Assert.Equal("Invalid Repository Database Connection!", Assert.Throws<Exception>(() => Common.Verify(sqlite, new OdbcConnection())).Message);
            }
        }
    }
}
