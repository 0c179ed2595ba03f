using System;
using System.Data;

//--- Example: Example <file.db> "<one SQL statement>"
//--- a query goes to DatabaseAdapter.getTable and its rows are printed; any other statement goes to DatabaseAdapter.exec
if (args.Length != 2)
{
	Console.Error.WriteLine("usage: dotnet run --project example -- <file.db> \"<sql>\"");
	return 1;
}

DatabaseAdapter.DatabaseAdapter adapter = new DatabaseAdapter.DatabaseAdapter();
if (!args[1].TrimStart().StartsWith("select", StringComparison.OrdinalIgnoreCase))
{
	adapter.exec(args[0], args[1]);
	return 0;
}

DataTable table = adapter.getTable(args[0], args[1]);
string[] names = new string[table.Columns.Count];
for (int c = 0; c < names.Length; c++)
	names[c] = table.Columns[c].ColumnName;
Console.WriteLine(string.Join("\t", names));
foreach (DataRow row in table.Rows)
	Console.WriteLine(string.Join("\t", row.ItemArray));
return 0;
