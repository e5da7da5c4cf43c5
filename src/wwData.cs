using System;
using System.Data;
using System.Xml;

namespace Westwind.BusinessObjects
{
    /// <summary>
    /// Abstract base class of the data objects. Holds the connection, transaction,
    /// DataSet and error state; each provider subclass creates its own ADO.NET objects.
    /// </summary>
    public abstract class wwData
    {
        /// <summary>
        /// The connection string used to create the connection.
        /// </summary>
        public string ConnectionString
        {
            get { return this.cConnectionString; }
            set { this.cConnectionString = value; }
        }
        protected string cConnectionString = "";

        /// <summary>
        /// The connection used by the data object. Created by Open() when not set.
        /// </summary>
        public IDbConnection Connection { get; set; }

        /// <summary>
        /// The current transaction, if any. Set it with Connection.BeginTransaction()
        /// after Open(); commands created afterwards run in it.
        /// </summary>
        public IDbTransaction Transaction { get; set; }

        /// <summary>
        /// The DataSet that Execute and GetEmptyDataSet fill.
        /// </summary>
        public DataSet DataSet { get; set; }

        /// <summary>
        /// The Data Adapter kept by SaveDataSet between saves.
        /// </summary>
        public IDbDataAdapter DataAdapter;

        /// <summary>
        /// The last SQL statement executed.
        /// </summary>
        public string LastSql { get; set; } = "";

        /// <summary>
        /// When true Execute also retrieves the schema, including the primary key.
        /// </summary>
        public bool ExecuteWithSchema { get; set; }

        /// <summary>
        /// The message of the last error. Empty when there is none.
        /// </summary>
        public string ErrorMessage
        {
            get { return this.cErrorMsg; }
        }
        protected string cErrorMsg = "";

        /// <summary>
        /// Clears the last error.
        /// </summary>
        public void SetError()
        {
            this.SetError("");
        }

        /// <summary>
        /// Records an error message.
        /// </summary>
        /// <param name="Message">The error message</param>
        public void SetError(string Message)
        {
            this.cErrorMsg = Message ?? "";
        }

        /// <summary>
        /// Creates the connection when there is none and opens it when it isn't open.
        /// </summary>
        /// <returns>true on success, false with the error set otherwise</returns>
        public bool Open()
        {
            try
            {
                if (this.Connection == null)
                    this.Connection = this.CreateConnection();

                if (this.Connection.State != ConnectionState.Open)
                    this.Connection.Open();
            }
            catch (Exception e)
            {
                this.SetError(e.Message);
                return false;
            }
            return true;
        }

        public abstract IDbConnection CreateConnection();
        public abstract IDbCommand CreateCommand(string cmdText);
        public abstract IDbDataParameter CreateParameter(string ParameterName);
        public abstract IDbDataAdapter CreateDataAdapter(IDbCommand command);
        public abstract IDbDataAdapter CreateDataAdapter(string command);
        public abstract IDbDataAdapter CreateDataAdapter();
        public abstract bool LoadDataAdapterCommands(IDbCommand SelectCommand, ref IDbDataAdapter Adapter);
        public abstract bool ExecStoredProcedure(string procName);
        public abstract XmlReader ExecXmlReader(string command);
        public abstract DataSet Execute(IDbCommand SqlCommand, string tableName);
        public abstract DataSet Execute(string sqlCommand, string tableName);
        public abstract DataSet GetEmptyDataSet(string tableName);
        public abstract int SaveDataSet(DataSet ds);
        public abstract int SaveDataSet(DataSet ds, string Tablename, string DatabaseTablename);
        public abstract int SaveDataSet(DataSet ds, string Tablename, string DatabaseTablename, ref IDbDataAdapter DataAdapter);

        /// <summary>
        /// Creates a new unique ID. Not supported by this provider.
        /// </summary>
        /// <returns>-1 on failure, new id otherwise.</returns>
        public virtual int CreateNewId(string Tablename, string PkField)
        {
            this.SetError("CreateNewId is not supported by this provider.");
            return -1;
        }
    }
}
