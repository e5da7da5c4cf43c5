using System;
using System.Data;
using System.Data.Odbc;
using System.Xml;

namespace Westwind.BusinessObjects
{
    /// <summary>
    /// ODBC Data object specific subclass of the base wwData class.
    /// </summary>
    public class wwDataOdbc : wwData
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

            // The builder requires an OdbcDataAdapter. The select is assigned before the Get calls
            // because generation reads the adapter's current select command.
            OdbcCommandBuilder builder = new OdbcCommandBuilder((OdbcDataAdapter)Adapter);
            
            Adapter.SelectCommand = SelectCommand;
            Adapter.DeleteCommand = builder.GetDeleteCommand();                
            Adapter.UpdateCommand = builder.GetUpdateCommand();
            Adapter.InsertCommand = builder.GetInsertCommand();

            return true;
        }

         /// <summary>
        /// Returns a new ODBC connection based on the
        /// connection string.
        /// </summary>
        /// <returns></returns>
        public override IDbConnection CreateConnection()
        {
            return new OdbcConnection(this.cConnectionString);
        }

        /// <summary>
        /// Creates and returns a Command Object.
        /// </summary>
        /// <param name="cmdText">The text to initialize the command to.</param>
        /// <returns></returns>
        public override IDbCommand CreateCommand(string cmdText)
        {
            // Without a current connection, each command gets its own new, unopened OdbcConnection
            // built from ConnectionString. A null cmdText is passed straight through, unlike the
            // SQL Server variant.
            if (this.Connection != null)
                return new OdbcCommand(cmdText, (OdbcConnection)this.Connection, (OdbcTransaction)this.Transaction );
            else
                return new OdbcCommand(cmdText, new OdbcConnection(ConnectionString), (OdbcTransaction)this.Transaction );
		
        }

        
        /// <summary>
        /// Create a new Parameter object ext
        /// </summary>
        /// <param name="ParameterName"></param>
        /// <returns></returns>
        public override IDbDataParameter CreateParameter(string ParameterName)
        {
            OdbcParameter Param = new OdbcParameter();
            Param.ParameterName = ParameterName;
            return Param;
        }

        public override IDbDataAdapter CreateDataAdapter(IDbCommand command) 
        {
            return new OdbcDataAdapter(command as OdbcCommand);
        }

        public override IDbDataAdapter CreateDataAdapter(string command)
        {
            return CreateDataAdapter(CreateCommand(command));            
        }

        public override IDbDataAdapter CreateDataAdapter()
        {
            return new OdbcDataAdapter();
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
        /// Executes a SQL command based on a command object and returns
        /// a dataset of the results.
        /// </summary>
        /// <param name="SqlCommand">An ADO.NET OdbcCommand Object</param>
        /// <param name="tableName">The table name used for navigation purposes. "Table" or the first table used in an SQL query can typically be used</param>
        /// <returns></returns>        
        public override DataSet Execute(IDbCommand SqlCommand, string tableName) 
        {
            // *** Clear out an existing set that might have residual errors
            this.SetError();

            // The "as" cast in CreateDataAdapter yields an adapter without a select command when
            // the command is not an OdbcCommand.
            OdbcDataAdapter Adapter = (OdbcDataAdapter)this.CreateDataAdapter(SqlCommand);   
            
            // *** Just keep for debugging
            this.LastSql = SqlCommand.CommandText;

            if (DataSet == null)
                DataSet = new DataSet();
            // Clearing first makes Fill replace earlier rows under this name instead of appending
            // to them.
            if (DataSet.Tables.Contains(tableName))
                DataSet.Tables[tableName].Clear();

            try 
            {                                            
                Adapter.Fill(DataSet,tableName); 
            } 
            catch(Exception e)
            {
                // Partial rows from a failed fill are removed. Null signals that the error was
                // recorded by SetError.
                if (DataSet.Tables.Contains(tableName))
                    DataSet.Tables[tableName].Clear();
                 
                this.SetError(e.Message);
                return null;
            }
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
                // "where 0=1" returns no rows, so only the column schema is loaded. tableName is
                // concatenated into the SQL text.
                OdbcDataAdapter Adapter = (OdbcDataAdapter)this.CreateDataAdapter("select * from " + tableName + " where 0=1");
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
            // The first table's name is used for both DataSet and database table. A DataSet with
            // no tables throws here.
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

            // Commands are generated only once. A retained DataAdapter keeps the commands from its
            // first save.
            if (this.DataAdapter == null)
                this.LoadDataAdapterCommands(this.CreateCommand("SELECT * FROM " + DatabaseTablename),ref this.DataAdapter);

            // *** Pass on transaction if used
            DataAdapter.InsertCommand.Transaction=this.Transaction;
            // Reassigned each save so the commands follow the transaction current at this call, or
            // null outside one.
            DataAdapter.UpdateCommand.Transaction=this.Transaction;
            DataAdapter.DeleteCommand.Transaction=this.Transaction;

            try 
            {
                // A Tablename missing from ds fails inside the try and yields -1. Otherwise the
                // result is the count of rows changed.
                RetVal = ((OdbcDataAdapter)this.DataAdapter).Update(ds,ds.Tables[Tablename].ToString());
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

            // A null UpdateCommand marks an adapter whose commands still need generating. The ref
            // lets the caller reuse the result.
            if (DataAdapter == null)
                DataAdapter = this.CreateDataAdapter("SELECT * FROM " + DatabaseTablename);

            // *** Create and assign the various commands
            if (DataAdapter.UpdateCommand == null)
                this.LoadDataAdapterCommands(DataAdapter.SelectCommand,ref DataAdapter);

  
            // *** Pass on transaction if used
            DataAdapter.InsertCommand.Transaction=this.Transaction;
            // Only the transaction is reassigned here. Each command keeps the connection it was
            // generated with.
            DataAdapter.UpdateCommand.Transaction=this.Transaction;
            DataAdapter.DeleteCommand.Transaction=this.Transaction;
            
            try 
            {
                RetVal = ((OdbcDataAdapter)DataAdapter).Update(ds,ds.Tables[Tablename].ToString());
            }
            catch(Exception e)
            {
                this.SetError(e.Message);
                return -1;
            }
            
            return RetVal;
        }
    }   
}
