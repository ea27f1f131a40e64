using System;
using System.Linq;
using LANNOLOR.Services.Provider.ODBC;

namespace LANNOLOR.Services.Provider.ODBC.Example
{
	/// <summary>
	/// Imports the tables of an ODBC file by a config, prints them and exports them to a new file
	/// usage: ODBCExample config.pfs source-file target-file
	/// </summary>
	public static class Program
	{
		/// <summary>
		/// Returns 0 only when the target file was written, and 1 on wrong arguments, an unreadable
		/// config or a failed write.
		/// </summary>
		public static int Main(string[] args)
		{
			if (args.Length != 3)
			{
				Console.Error.WriteLine("usage: ODBCExample <config.pfs> <source file> <target file>");
				return 1;
			}

			// ReadConfigFile gives false for a missing file or a missing keyword.
			var config = new ConfigurationRepository(args[0]);
			if (!config.ReadConfigFile())
			{
				Console.Error.WriteLine("Cannot read the configuration file " + args[0]);
				return 1;
			}

			var repository = new ODBCDataRepository(args[1]);
			repository.ReadODBCFile(config);
			foreach (var table in repository.GetAll())
			{
				Console.WriteLine(table.Id);
				// The header line of column names, tab separated, in the same order as each row's
				// values below.
				Console.WriteLine("  " + string.Join("\t", table.Columns.Select(c => c.Name)));
				foreach (var row in table.Data)
					Console.WriteLine("  " + string.Join("\t", row));
			}

			bool written = repository.WriteODBCFile(config, args[2]);
			Console.WriteLine(written ? "Written to " + args[2] : "Cannot write " + args[2]);
			return written ? 0 : 1;
		}
	}
}
