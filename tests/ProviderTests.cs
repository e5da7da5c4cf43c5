/*
 * Runs one set of checks against each data provider. Before each test the constructor opens the
 * subclass's connection and rebuilds the test table with rows 1 and 2. Tests then work through
 * that connection, and Rows reads the table back through a second connection to compare what the
 * server holds. Each subclass supplies the provider, a connection string from an environment
 * variable, a string aimed at another port, and the parameter marker. The SQL subclass adds checks
 * of schema reading, new ids and use before Open.
 */
using System;
using System.Data;
using System.Net;
using System.Net.Sockets;
using Westwind.BusinessObjects;
using Xunit;

namespace Westwind.BusinessObjects.Tests
{
    /// <summary>
    /// What every provider does, run by one subclass a provider against its own server.
    /// </summary>
    public abstract class ProviderTests : IDisposable
    {
        protected const string Table = "wwtest_items";
        protected readonly wwData Data;

        protected abstract wwData CreateData();
        protected abstract string ConnectionString { get; }
        /// <summary>The same server's connection string on another port.</summary>
        protected abstract string ConnectionStringOnPort(int port);
        /// <summary>The marker of the parameter named @id in SQL text.</summary>
        protected abstract string IdMarker { get; }

        protected ProviderTests()
        {
            this.Data = this.CreateData();
            this.Data.ConnectionString = this.ConnectionString;
            Assert.True(this.Data.Open(), this.Data.ErrorMessage);
            // Dropping and recreating the table gives each test the same two rows; xUnit builds a
            // new instance for every test, so changes never carry from one test to the next.
            this.Run("drop table if exists " + Table);
            this.Run("create table " + Table + " (id int primary key, name varchar(40), amount float)");
            this.Run("insert into " + Table + " values (1, 'one', 1.5)");
            this.Run("insert into " + Table + " values (2, 'two', 2.5)");
        }

        public void Dispose() => this.Data.Connection?.Close();

        protected void Run(string sql) => this.Data.CreateCommand(sql).ExecuteNonQuery();

        protected string Rows()
        {
            // A separate connection shows what the server holds, not what Data's connection or
            // DataSet holds; after Changed is saved it gives "1:uno 3:three".
            wwData check = this.CreateData();
            check.ConnectionString = this.ConnectionString;
            Assert.True(check.Open(), check.ErrorMessage);
            DataSet ds = check.Execute("select id, name from " + Table + " order by id", "rows");
            check.Connection.Close();
            Assert.NotNull(ds);
            string result = "";
            foreach (DataRow row in ds.Tables["rows"].Rows)
                result += row["id"] + ":" + row["name"] + " ";
            return result.Trim();
        }

        [Fact]
        public void Open_ConnectsToTheServer()
        {
            Assert.Equal(ConnectionState.Open, this.Data.Connection.State);
            Assert.Equal("", this.Data.ErrorMessage);
        }

        [Fact]
        public void Open_WhereNothingListens_ReturnsFalseWithError()
        {
            // Binding to port 0 gets a free port from the system; stopping the listener leaves
            // that port with nothing listening, so Open must fail there.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            wwData data = this.CreateData();
            data.ConnectionString = this.ConnectionStringOnPort(port);
            Assert.False(data.Open());
            Assert.NotEqual("", data.ErrorMessage);
        }

        [Fact]
        public void Execute_FillsTheDataSet_AndABadQueryReturnsNull()
        {
            string sql = "select * from " + Table + " order by id";
            Assert.NotNull(this.Data.Execute(sql, "items"));
            DataSet ds = this.Data.Execute(sql, "items");

            // the second run replaces the rows of the first
            Assert.Equal(2, ds.Tables["items"].Rows.Count);
            Assert.Equal("two", ds.Tables["items"].Rows[1]["name"]);
            Assert.Equal(2.5, Convert.ToDouble(ds.Tables["items"].Rows[1]["amount"]));

            // A failing query is expected to return null, set ErrorMessage and leave the named
            // table empty rather than keep the earlier rows.
            Assert.Null(this.Data.Execute("select * from no_such_table", "items"));
            Assert.NotEqual("", this.Data.ErrorMessage);
            Assert.Empty(this.Data.DataSet.Tables["items"].Rows);

            // A later successful query is expected to clear ErrorMessage again.
            Assert.NotNull(this.Data.Execute(sql, "items"));
            Assert.Equal("", this.Data.ErrorMessage);
        }

        [Fact]
        public void Execute_CommandWithParameter()
        {
            // The marker differs by provider ("?" for ODBC, "@id" for SqlClient), but the
            // parameter is always created under the name "@id".
            IDbCommand cmd = this.Data.CreateCommand("select name from " + Table + " where id = " + this.IdMarker);
            IDbDataParameter parm = this.Data.CreateParameter("@id");
            parm.Value = 2;
            cmd.Parameters.Add(parm);

            DataSet ds = this.Data.Execute(cmd, "items");

            Assert.Single(ds.Tables["items"].Rows);
            Assert.Equal("two", ds.Tables["items"].Rows[0]["name"]);
        }

        [Fact]
        public void GetEmptyDataSet_GivesTheColumnsAndNoRows()
        {
            DataTable table = this.Data.GetEmptyDataSet(Table).Tables[Table];

            Assert.Equal(new[] { "id", "name", "amount" }, new[] { table.Columns[0].ColumnName, table.Columns[1].ColumnName, table.Columns[2].ColumnName });
            Assert.Empty(table.Rows);
        }

        /// <summary>Inserts 3, updates 1 and deletes 2 in the DataSet table named Table.</summary>
        private DataSet Changed()
        {
            DataSet ds = this.Data.Execute("select * from " + Table, Table);
            DataTable table = ds.Tables[Table];
            // The added row is skipped by its Added state, so it stays an insert; row 1 becomes an
            // update and row 2 a delete, giving three changes.
            table.Rows.Add(3, "three", 3.5);
            foreach (DataRow row in table.Rows)
            {
                if (row.RowState == DataRowState.Added)
                    continue;
                if ((int)row["id"] == 1)
                    row["name"] = "uno";
                else
                    row.Delete();
            }
            return ds;
        }

        [Theory]
        [InlineData(1)]
        [InlineData(3)]
        [InlineData(4)]
        public void SaveDataSet_InsertsUpdatesAndDeletes(int overload)
        {
            DataSet ds = this.Changed();
            IDbDataAdapter adapter = null;
            // The overload number is its argument count: 1 takes only the DataSet, 3 adds the
            // table names, and 4 also takes the adapter by ref.
            int count = overload == 1 ? this.Data.SaveDataSet(ds)
                      : overload == 3 ? this.Data.SaveDataSet(ds, Table, Table)
                      : this.Data.SaveDataSet(ds, Table, Table, ref adapter);

            // 3 is one insert, one update and one delete.
            Assert.True(count == 3, this.Data.ErrorMessage);
            Assert.Equal("1:uno 3:three", this.Rows());
        }

        [Fact]
        public void SaveDataSet_OfADuplicateKey_ReturnsMinusOneWithError()
        {
            DataSet ds = this.Data.Execute("select * from " + Table, Table);
            // Row 1 is already on the server, so saving this insert breaks the primary key and the
            // save is expected to give -1.
            ds.Tables[Table].Rows.Add(1, "again", 0.5);

            Assert.Equal(-1, this.Data.SaveDataSet(ds));
            Assert.NotEqual("", this.Data.ErrorMessage);
        }

        [Fact]
        public void SaveDataSet_InARolledBackTransaction_LeavesNoChange()
        {
            // The transaction is set before Changed, so both the read and the save run inside it;
            // after the rollback the other connection should see the original rows.
            this.Data.Transaction = this.Data.Connection.BeginTransaction();
            DataSet ds = this.Changed();

            Assert.True(this.Data.SaveDataSet(ds) == 3, this.Data.ErrorMessage);
            this.Data.Transaction.Rollback();
            this.Data.Transaction = null;

            Assert.Equal("1:one 2:two", this.Rows());
        }
    }

    public class OdbcTests : ProviderTests
    {
        protected override wwData CreateData() => new wwDataOdbc();
        protected override string ConnectionString => Environment.GetEnvironmentVariable("WWDATA_ODBC");
        protected override string ConnectionStringOnPort(int port) =>
            "Driver={PostgreSQL Unicode};Server=127.0.0.1;Port=" + port + ";Database=x;Uid=x;Pwd=x";
        protected override string IdMarker => "?";
    }

    public class SqlTests : ProviderTests
    {
        protected override wwData CreateData() => new wwDataSql();
        protected override string ConnectionString => Environment.GetEnvironmentVariable("WWDATA_SQL");
        protected override string ConnectionStringOnPort(int port) =>
            "Server=127.0.0.1," + port + ";User ID=x;Password=x;Encrypt=false;Connect Timeout=2";
        protected override string IdMarker => "@id";

        [Fact]
        public void Execute_WithSchema_GivesThePrimaryKey()
        {
            // With ExecuteWithSchema set, the filled table is expected to carry the key, so
            // PrimaryKey holds only id.
            this.Data.ExecuteWithSchema = true;
            DataTable table = this.Data.Execute("select * from " + Table, "items").Tables["items"];

            Assert.Equal("id", Assert.Single(table.PrimaryKey).ColumnName);
        }

        [Fact]
        public void CreateNewId_CountsUpForATableAndKey()
        {
            // The first id must be positive and the next call for the same table and key exactly
            // one more.
            int first = this.Data.CreateNewId(Table, "id");

            Assert.True(first > 0, this.Data.ErrorMessage);
            Assert.Equal(first + 1, this.Data.CreateNewId(Table, "id"));
        }

        [Fact]
        public void CreateNewId_BeforeOpen_ReturnsMinusOneWithError()
        {
            // Open is never called here, so CreateNewId has no connection to use and is expected
            // to give -1 with an error.
            wwData data = this.CreateData();
            data.ConnectionString = this.ConnectionString;

            Assert.Equal(-1, data.CreateNewId(Table, "id"));
            Assert.NotEqual("", data.ErrorMessage);
        }
    }
}
