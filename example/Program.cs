// The way to use the library: runs one SQL statement through a provider and prints the rows.
//   example <sql|odbc> "<connection string>" "<SQL statement>" [table]
using System;
using System.Data;
using Westwind.BusinessObjects;

wwData data = args[0] == "sql" ? new wwDataSql() : new wwDataOdbc();
data.ConnectionString = args[1];
string table = args.Length > 3 ? args[3] : "Result";

DataSet ds = data.Open() ? data.Execute(args[2], table) : null;
if (ds == null)
{
    Console.WriteLine(data.ErrorMessage);
    return 1;
}
if (ds.Tables.Contains(table))
    foreach (DataRow row in ds.Tables[table].Rows)
        Console.WriteLine(string.Join(" | ", row.ItemArray));
return 0;
