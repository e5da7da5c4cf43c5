using System;
using System.Data;

namespace Westwind.BusinessObjects
{
	#region Delegates
		/// <summary>
		/// This status message is intended for updating information 
		/// about the status of the wwData object. Add a delegate to 
		/// point at an external event to capture any status messages from
		/// wwData.
		/// 
		/// Event is required for non-Win Forms operations and Web objects.
		/// </summary>
		/// <param name="Message">String message to be passed to the object</param>
		public delegate void delStatusMessage(string Message);
	#endregion

	#region Enums

		/// <summary>
		/// Specifies the behavior of the Save() and FindRow() methods. Primary
		/// key unique Oid can be  used to lookup records and update the DataSet
	    /// or used with the Data Adapter.
		/// </summary>
		public enum DataRowUpdateModes
		{
			/// <summary>
			/// Members use default ordinals 0, 1, 2. Inserting or reordering shifts the numeric
			/// value of every later member.
			/// </summary>
			DataAdapter,
			OptimizedByPk,
			OptimizedByPkAndTimeStamp
		}

		/// <summary>
		/// Specifies the format of the Primary Key field
		/// for optimized lookups. Not required with DataAdapter
		/// lookups.
		/// </summary>
		public enum PkFieldTypes
		{
			/// <summary>
			/// Ordinals start at 0. New key formats belong at the end so existing values keep their
			/// numbers.
			/// </summary>
			intType,
			stringType,
			guidType
		}	

		/// <summary>
		/// The parameter specifier string that is expected in the 
		/// SQL query statement
		/// </summary>
		public enum SqlParameterStyles
		{   
			AtSign,
			QuestionMarkOnly,
			None
		}

		/// <summary>
		/// The type of database server ADO.NET is connecting to.
		/// This value is used in subclassing to create the proper Data
		/// objects for the various ADO.NET providers.
		/// </summary>
		public enum ServerTypes
		{   
			/// <summary>
			/// Values are default ordinals from 0. Adding a server type anywhere but the end
			/// renumbers the ones after it.
			/// </summary>
			SqlServer,
			OleDb,
			OleDbVfp,
			Odbc,
			MySql,
			Oracle,
            VistaDb
		}
	
	#endregion
}
