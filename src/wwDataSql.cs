using System;
using System.Data;
using System.Data.SqlClient;
using System.Xml;

namespace Westwind.BusinessObjects
{
    /// <summary>
    /// Microsoft SQL Server specific implementation.
    /// </summary>
    public class wwDataSql : wwData
    {        
        /// <summary>
        /// Creates base commands for an Data Adapter.
        /// </summary>
        /// <param name="SelectCommand">A select command that is used as a basis for constructing the remaining commands.</param>
        /// <param name="Adapter">Adapter to return the information to</param>
        public override bool LoadDataAdapterCommands(IDbCommand SelectCommand, ref IDbDataAdapter Adapter)
        {
            // A null adapter is built from the select command. A passed-in adapter is reused and
            // all four of its commands are replaced.
            if (Adapter == null)
                Adapter = this.CreateDataAdapter(SelectCommand);

            // The builder reads the adapter's select command when each Get call runs, so the
            // select must be assigned before the Get calls. The cast requires a SqlDataAdapter.
            SqlCommandBuilder builder = new SqlCommandBuilder((SqlDataAdapter)Adapter);
            Adapter.SelectCommand = SelectCommand;
            // Generation needs key columns in the select's result; without a primary key or unique
            // column the update and delete Get calls throw.
            Adapter.DeleteCommand = builder.GetDeleteCommand();                
            Adapter.UpdateCommand = builder.GetUpdateCommand();
            Adapter.InsertCommand = builder.GetInsertCommand();

            return true;
        }


        /// <summary>
        /// Returns a new SQL Server connection based on the
        /// connection string.
        /// </summary>
        /// <returns></returns>
        public override IDbConnection CreateConnection()
        {
            return new SqlConnection(this.cConnectionString);
        }

        /// <summary>
        /// Creates and returns a Command Object.
        /// </summary>
        /// <param name="cmdText">The text to initialize the command to. Leave null to get object without init.</param>
        /// <returns></returns>
        public override IDbCommand CreateCommand(string cmdText)
        {
            if (cmdText == null)
            {
                // With no text, the command is still bound to the current connection and
                // transaction, either of which may be null.
                SqlCommand oCommand = new SqlCommand();
                oCommand.Connection = (SqlConnection)this.Connection;
                oCommand.Transaction = (SqlTransaction)this.Transaction;

                return oCommand;
            }
            // Without a current connection, each command gets a fresh, unopened SqlConnection that
            // is not stored on this object, so closing it is up to the command's user.
            if (Connection != null)
                return new SqlCommand(cmdText,(SqlConnection) Connection, (SqlTransaction) Transaction );
            else
                return new SqlCommand(cmdText,(SqlConnection) this.CreateConnection(), (SqlTransaction) Transaction );		
        }

         /// <summary>
        /// Create a new Parameter object ext
        /// </summary>
        /// <param name="ParameterName"></param>
        /// <returns></returns>
        public override IDbDataParameter CreateParameter(string ParameterName)
        {
            System.Data.SqlClient.SqlParameter Param = new SqlParameter();
            Param.ParameterName = ParameterName;
            return Param;
        }

        public override IDbDataAdapter CreateDataAdapter(IDbCommand command) 
        {
            return new SqlDataAdapter(command as SqlCommand);
        }

        public override IDbDataAdapter CreateDataAdapter(string command)
        {
            return CreateDataAdapter(CreateCommand(command));            
        }

        public override IDbDataAdapter CreateDataAdapter()
        {
            return new SqlDataAdapter();
        }

        /// <summary>
        /// Not implemented for this provider. Always returns true.
        /// </summary>
        /// <param name="procName">Stored procedure name</param>
        /// <returns>Always true</returns>
        public override bool ExecStoredProcedure(string procName)
        {           
            return true;
        }

       
        /// <summary>
        /// Not supported by this provider. Always returns null.
        /// </summary>
        /// <param name="command">SQL Command to execute</param>
        /// <returns></returns>
        public override XmlReader ExecXmlReader(string command) 
        {           
            return null;
        }        

        /// <summary>
        /// Executes a SQL command based on a SqlCommand object and returns
        /// a dataset of the results. If no connection exists one is generated
        /// This connection is not closed.
        /// </summary>
        /// <param name="SqlCommand">An ADO.NET SqlCommand Object</param>
        /// <param name="tableName">The table name used for navigation purposes. "Table" or the first table used in an SQL query can typically be used</param>
        /// <returns></returns>        
        public override DataSet Execute(IDbCommand SqlCommand, string tableName)
        {
            // *** Clear out an existing set that might have residual errors
            this.SetError();                           
                       
            // The adapter wraps the given command as its select command. The "as" cast yields null
            // for a command that is not a SqlCommand.
            SqlDataAdapter adapter = (SqlDataAdapter)this.CreateDataAdapter(SqlCommand);   

            // *** Update Schema so we always get a primary key and foreign key back
            if (this.ExecuteWithSchema)
            adapter.MissingSchemaAction = MissingSchemaAction.AddWithKey;

            // *** Just keep for debuggin
            this.LastSql = SqlCommand.CommandText;


            if (DataSet == null)
                DataSet = new DataSet();
            // Clearing first makes Fill replace earlier rows under this table name instead of
            // appending to them.
            if (DataSet.Tables.Contains(tableName))
                DataSet.Tables[tableName].Clear();
               
            try 
            {  
                adapter.Fill(DataSet,tableName);                       
            } 
            catch(Exception e)
            {
                // A failed fill may leave partial rows, so the table is emptied. Null tells the
                // caller to read the error set by SetError.
                if (DataSet.Tables.Contains(tableName))
                    DataSet.Tables[tableName].Clear();
                 
                this.SetError(e.Message);
                return null;
            }
            // The shared DataSet is returned, including any tables filled earlier under other
            // names.
            return this.DataSet;
        }
        
        public override DataSet Execute(string sqlCommand, string tableName) 
        {
            return this.Execute(this.CreateCommand(sqlCommand) ,tableName);
        }

        
		public override DataSet GetEmptyDataSet(string tableName) 
		{			
			this.SetError();

            if (this.DataSet == null)
                this.DataSet = new DataSet();

            try 
            {  
                // "where 0=1" matches no rows, so Fill only creates the table's columns. tableName
                // goes into the SQL text as given.
                SqlDataAdapter Adapter = (SqlDataAdapter)this.CreateDataAdapter("select * from " + tableName + " where 0=1");
                Adapter.Fill(DataSet,tableName);
            } 
            catch(Exception e)
            {                
                this.SetError(e.Message);
                return null;
            }
            return this.DataSet;
		}

        public override int SaveDataSet(DataSet ds)
        {
            // The first table's name serves as both the DataSet table and the database table. A
            // DataSet with no tables throws here.
            return this.SaveDataSet(ds,ds.Tables[0].TableName,ds.Tables[0].TableName);
        }


        /// <summary>
        /// Saves the data set of the current Data object to the database. Currently assumes
        /// that the default command object has been created using LoadDataAdapterCommands().
        /// </summary>
        /// <returns>Number of records updated. -1 indicates an error ocurred.</returns>
		public override int SaveDataSet(DataSet ds, string Tablename, string DatabaseTablename) 
		{			
            int RetVal=-1;

            this.SetError();

            if (this.Open() == false)
                return -1;

            // Commands are generated only when no adapter exists yet. An adapter kept from an
            // earlier save keeps its commands.
            if (this.DataAdapter == null)
                this.LoadDataAdapterCommands(this.CreateCommand("SELECT * FROM " + DatabaseTablename),ref  this.DataAdapter);

            // *** Pass on transaction if used
            DataAdapter.InsertCommand.Transaction=this.Transaction;
            // Reassigned on every save so the commands use the transaction current at this call,
            // or none.
            DataAdapter.UpdateCommand.Transaction=this.Transaction;
            DataAdapter.DeleteCommand.Transaction=this.Transaction;

            try 
            { 
                // Update returns the number of rows changed. A Tablename missing from ds makes the
                // lookup fail inside the try, so the method returns -1.
                RetVal = ((SqlDataAdapter)this.DataAdapter).Update(ds,ds.Tables[Tablename].ToString());
            }
            catch(Exception e)
            {
                this.SetError(e.Message);
                return -1;
            }         
            return RetVal;
        }

        public override int SaveDataSet(DataSet ds, string Tablename, string DatabaseTablename, ref IDbDataAdapter DataAdapter) 
        {
            int RetVal = -1;

            this.SetError();


            if (this.Open() == false)
                return -1;

            // The ref adapter lets the caller keep the built adapter across saves. A null
            // UpdateCommand is the sign that commands still need generating.
            if (DataAdapter == null)
                DataAdapter = this.CreateDataAdapter("SELECT * FROM " + DatabaseTablename);

            // *** Create and assign the various commands
            if (DataAdapter.UpdateCommand == null)
                this.LoadDataAdapterCommands(DataAdapter.SelectCommand,ref DataAdapter);


            // Generated commands may hold the connection the select was built with, so all three
            // are rebound to the current connection before saving.
            DataAdapter.InsertCommand.Connection = this.Connection;
            DataAdapter.UpdateCommand.Connection = this.Connection;
            DataAdapter.DeleteCommand.Connection = this.Connection;
            DataAdapter.InsertCommand.Transaction = this.Transaction;
            DataAdapter.UpdateCommand.Transaction = this.Transaction;
            DataAdapter.DeleteCommand.Transaction = this.Transaction;
           
            try 
            {                
                RetVal = ((SqlDataAdapter)DataAdapter).Update(ds,ds.Tables[Tablename].ToString());
            }
            catch(Exception e)
            {
                this.SetError(e.Message);
                return -1;
            }
            
            return RetVal;
        }


        /// <summary>
        /// Creates a new unique ID based on the SQL Server ww_NewIDSafe stored proc.
        /// Class uses a stored proc instead of the IDENTITY field so it can be used
        /// across several tables with a single entity.
        /// </summary>
        /// <param name="Tablename">The name of the table in the primary key</param>
        /// <param name="PkField">The name of the primary key field</param>
        /// <returns>-1 on failure, new id otherwise.</returns>		
        public override int CreateNewId(string Tablename, string PkField) 
        {
            SqlCommand cmd = (SqlCommand) this.CreateCommand("ww_NewIDSafe");
            
            cmd.CommandType = CommandType.StoredProcedure;
            
            // Names and types must match the ww_NewIDSafe parameters. Char values are sent as
            // given, without trimming.
            SqlParameter parm = cmd.Parameters.Add("@cName",SqlDbType.Char);
            parm.Value = Tablename;

            parm = cmd.Parameters.Add("@cPkField",SqlDbType.Char);
            parm.Value = PkField;

            // This output parameter receives the new id. Its initial 0 is only a starting value.
            parm = cmd.Parameters.Add("@nRetval",SqlDbType.Int);
            parm.Value = 0;
            parm.Direction = ParameterDirection.Output;
            
            try 
            {
                // Any negative count returned is treated as failure, and the method returns -1
                // without reading the output.
                if (cmd.ExecuteNonQuery() < 0)
                    return -1;
            
            }
            catch (Exception e) 
            {
                this.SetError(e.Message);
                return -1;
            }
            
            // The output value is unboxed directly to int.
            return (int) cmd.Parameters["@nRetval"].Value;
        }       
    }
}
