/*
 * Drives the ODBC provider end to end against SQLite files, reached through the SQLite3 ODBC
 * driver, in a fresh temporary folder. Each test writes a PFS configuration with WriteConfig and
 * reads it through ConfigurationRepository. Where data is needed, MakeNetwork fills a network
 * file, and the test then uses ODBCDataRepository to read, write or update tables. Expected
 * contents are compared as the two-dimensional arrays that GetData returns, built by Rows. xUnit
 * makes a new instance for each test, so every test gets its own folder, which Dispose removes.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.IO;
using System.Linq;
using LANNOLOR.Services.Tables;
using Xunit;

namespace LANNOLOR.Services.Provider.ODBC.Tests
{
	public class ODBCProviderTests : IDisposable
	{
		/// <summary>
		/// MakeNetwork swaps %FILE% for the database path, but the configuration is expected to
		/// keep the placeholder unchanged.
		/// </summary>
		private const string SQLiteDriver = "Driver=SQLite3;Database=%FILE%";
		/// <summary>
		/// Node has two field rules: MUID keeps its name and Diameter becomes Dia, so GroundLevel
		/// is left out on import. Link has no Fields section and is imported with all its columns.
		/// The PFS reader drops the // text as a comment.
		/// </summary>
		private const string Tables = @"
   [Table]
      Name = 'Node'
      [Fields]
         Field = 'MUID'  // kept as it is
         Field = 'Diameter', 'Dia'
      EndSect
   EndSect
   [Table]
      Name = 'Link'
   EndSect";
		/// <summary>
		/// Both tables with no field rules, used to read a written file back with every column it
		/// holds.
		/// </summary>
		private const string AllColumns = "[Table]\n Name = 'Node'\nEndSect\n[Table]\n Name = 'Link'\nEndSect";
		private readonly string _folder;

		/// <summary>
		/// A GUID-named folder under the temp path keeps each test's files apart.
		/// </summary>
		public ODBCProviderTests()
		{
			_folder = Path.Combine(Path.GetTempPath(), "odbc-tests-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(_folder);
		}

		public void Dispose()
		{
			Directory.Delete(_folder, true);
		}

		private string WriteConfig(string connectionString, string tables)
		{
			var fileName = Path.Combine(_folder, "config.pfs");
			// The closing // ODBCImport is a comment, and TablePostfix is written as two quotes,
			// which reads back as an empty string.
			File.WriteAllText(fileName, "[ODBCImport]\n   ConnectionString = '" + connectionString + "'\n" +
				"   Template = 'network.db'\n   TablePostfix = ''\n   FieldSeparatorL = '['\n   FieldSeparatorR = ']'\n" +
				"   TableSeparatorL = '['\n   TableSeparatorR = ']'\n" + tables + "\nEndSect  // ODBCImport\n");
			return fileName;
		}

		private ConfigurationRepository ReadConfig(string connectionString = SQLiteDriver, string tables = Tables)
		{
			var config = new ConfigurationRepository(WriteConfig(connectionString, tables));
			Assert.True(config.ReadConfigFile());
			return config;
		}

		/// <summary>
		/// Node gets rows N1 and N2 with three columns, and Link gets row L1; the import and write
		/// tests check these values.
		/// </summary>
		private string MakeNetwork()
		{
			var fileName = Path.Combine(_folder, "network.db");
			using (var conn = new OdbcConnection(SQLiteDriver.Replace("%FILE%", fileName)))
			{
				conn.Open();
				var command = conn.CreateCommand();
				command.CommandText = "CREATE TABLE Node (MUID TEXT, GroundLevel FLOAT, Diameter FLOAT)";
				command.ExecuteNonQuery();
				command.CommandText = "INSERT INTO Node VALUES ('N1', 10.5, 1.2), ('N2', 9.5, 0.8)";
				command.ExecuteNonQuery();
				command.CommandText = "CREATE TABLE Link (MUID TEXT, Length FLOAT)";
				command.ExecuteNonQuery();
				command.CommandText = "INSERT INTO Link VALUES ('L1', 120.5)";
				command.ExecuteNonQuery();
			}
			return fileName;
		}

		/// <summary>
		/// The width comes from the first row, so two rows of two values give object[2,2]. At least
		/// one row is needed, because rows[0] is read.
		/// </summary>
		private static object[,] Rows(params object[][] rows)
		{
			var data = new object[rows.Length, rows[0].Length];
			for (int i = 0; i < rows.Length; i++)
				for (int j = 0; j < rows[i].Length; j++)
					data[i, j] = rows[i][j];
			return data;
		}

		[Fact]
		public void ReadConfigFileFillsSettingsAndTableRules()
		{
			var config = ReadConfig();

			Assert.Equal(SQLiteDriver, config.ConnectionString);
			Assert.Equal("", config.TablePostfix);
			Assert.Equal(new[] { "[", "]", "[", "]" },
				new[] { config.FieldSeparatorL, config.FieldSeparatorR, config.TableSeparatorL, config.TableSeparatorR });
			Assert.Equal(new[] { "Node", "Link" }, config.TableRules.Select(t => t.TableName));
			Assert.Equal(new[] { "MUID>MUID", "Diameter>Dia" },
				config.TableRules[0].FieldRules.Select(f => f.SourceFieldName + ">" + f.TargetFieldName));
			Assert.Empty(config.TableRules[1].FieldRules);
		}

		[Fact]
		public void ReadConfigFileFailsOnMissingFileOrKeyword()
		{
			// A missing file and a file without the TableSeparatorR keyword must both give false
			// rather than an exception.
			Assert.False(new ConfigurationRepository(Path.Combine(_folder, "none.pfs")).ReadConfigFile());

			var fileName = WriteConfig(SQLiteDriver, Tables);
			File.WriteAllLines(fileName, File.ReadAllLines(fileName).Where(l => !l.Contains("TableSeparatorR")));
			Assert.False(new ConfigurationRepository(fileName).ReadConfigFile());
		}

		[Fact]
		public void TemplateFileResolvesUnderInstallationRootWhenFound()
		{
			var templates = Path.Combine(_folder, @"MIKE Zero\Templates\MIKE URBAN\");
			Directory.CreateDirectory(templates);
			// The installation root comes from this process-wide variable, so it is cleared in
			// finally to keep other tests on the default root.
			Environment.SetEnvironmentVariable("LANNOLOR_INSTALLATION_ROOT", _folder);
			try
			{
				// While the template file is absent under the root, TemplateFile keeps the bare
				// name; once the file exists, it becomes the full path.
				Assert.Equal("network.db", ReadConfig().TemplateFile);

				File.WriteAllText(Path.Combine(templates, "network.db"), "");
				Assert.Equal(Path.Combine(templates, "network.db"), ReadConfig().TemplateFile);
			}
			finally
			{
				Environment.SetEnvironmentVariable("LANNOLOR_INSTALLATION_ROOT", null);
			}
		}

		[Fact]
		public void ReadODBCFileImportsChosenFieldsRenamedAndAllOfOtherTables()
		{
			var repository = new ODBCDataRepository(MakeNetwork());

			Assert.True(repository.ReadODBCFile(ReadConfig()));

			var node = repository.GetTable("Node");
			Assert.Equal(new[] { "MUID", "Dia" }, node.Columns.Select(c => c.Name));
			// Row N2 holds only MUID and the renamed Diameter value, 0.8.
			Assert.Equal(new object[] { "N2", 0.8 }, node.Data[1]);
			Assert.Equal(new[] { "MUID", "Length" }, repository.GetTable("Link").Columns.Select(c => c.Name));
			Assert.Equal(Rows(new object[] { "L1", 120.5 }), repository.GetData("Link"));
		}

		[Fact]
		public void ReadODBCFileWithUnknownDSNSaysDriverIsInvalid()
		{
			var repository = new ODBCDataRepository(Path.Combine(_folder, "network.db"));

			// Assert.Throws matches the exact type, so the provider must throw a plain Exception
			// here.
			var e = Assert.Throws<Exception>(() => repository.ReadODBCFile(ReadConfig("DSN=NoSuchSource")));
			Assert.StartsWith("ODBC driver is invalid", e.Message);
		}

		[Fact]
		public void WriteODBCFileCreatesTablesWithTheirRows()
		{
			var config = ReadConfig();
			var repository = new ODBCDataRepository(MakeNetwork());
			repository.ReadODBCFile(config);
			var target = Path.Combine(_folder, "target.db");

			Assert.True(repository.WriteODBCFile(config, target));

			var copy = new ODBCDataRepository(target);
			// Reading the target with AllColumns gives only the MUID and Dia values for Node,
			// because only the imported columns were written.
			copy.ReadODBCFile(ReadConfig(SQLiteDriver, AllColumns));
			Assert.Equal(Rows(new object[] { "N1", 1.2 }, new object[] { "N2", 0.8 }), copy.GetData("Node"));
			Assert.Equal(repository.GetData("Link"), copy.GetData("Link"));
		}

		[Fact]
		public void WriteODBCFileIntoMissingFolderFails()
		{
			var config = ReadConfig();
			var repository = new ODBCDataRepository(MakeNetwork());
			repository.ReadODBCFile(config);

			// A target inside a folder that does not exist gives false rather than an exception.
			Assert.False(repository.WriteODBCFile(config, Path.Combine(_folder, "none", "target.db")));
		}

		[Fact]
		public void TableRepositoryAddsGetsAndRemovesTables()
		{
			// unused.db is never created, since adding, getting and removing tables needs no file,
			// and GetData on an unknown id gives null.
			var repository = new ODBCDataRepository(Path.Combine(_folder, "unused.db"));
			var table = new Table("Weir");
			table.Columns.Add(new Column("MUID", typeof(string)));
			table.Columns.Add(new Column("Level", typeof(double)));
			table.Data.Add(new List<object> { "W1", 2.5 });

			repository.Add(table);

			Assert.Equal(Rows(new object[] { "W1", 2.5 }), repository.GetData("Weir"));
			Assert.Null(repository.GetData("Pump"));
			var copy = Assert.Single(repository.GetAll());
			Assert.Equal("Weir", copy.Id);
			Assert.Equal(new[] { typeof(string), typeof(double) }, copy.Columns.Select(c => c.DataType));
			Assert.Equal(table.Data, copy.Data);

			repository.Remove("Weir");
			Assert.Empty(repository.GetAll());
		}

		[Fact]
		public void UpdateRewritesTheTableInTheSourceFile()
		{
			var fileName = MakeNetwork();
			var repository = new ODBCDataRepository(fileName);
			repository.ReadODBCFile(ReadConfig());
			// The edits go through ODBCDataset's DataTable, and Update then writes Link back into
			// the source file, which a fresh repository rereads.
			repository.ODBCDataset.Tables["Link"].Rows[0]["Length"] = 99.0;
			repository.ODBCDataset.Tables["Link"].Rows.Add("L2", 10.0);

			repository.Update(repository.GetTable("Link"));

			var copy = new ODBCDataRepository(fileName);
			copy.ReadODBCFile(ReadConfig());
			Assert.Equal(Rows(new object[] { "L1", 99.0 }, new object[] { "L2", 10.0 }), copy.GetData("Link"));
			Assert.ThrowsAny<Exception>(() => repository.Update(new Table("Pump")));
		}

		[Fact]
		public void NamesWithSpacesAreWrittenReadAndUpdatedWithTheirSeparators()
		{
			// The rule maps 'Crest Level' to 'Level', and the [ ] separators must carry names with
			// spaces through writing, reading and updating.
			var config = ReadConfig(SQLiteDriver, "[Table]\n Name = 'Weir Data'\n [Fields]\n  Field = 'Crest Level', 'Level'\n EndSect\nEndSect");
			var weir = new Table("Weir Data");
			weir.Columns.Add(new Column("Crest Level", typeof(double)));
			weir.Data.Add(new List<object> { 2.5 });
			var source = new ODBCDataRepository(Path.Combine(_folder, "unused.db"));
			source.Add(weir);
			var target = Path.Combine(_folder, "target.db");
			Assert.True(source.WriteODBCFile(config, target));

			var copy = new ODBCDataRepository(target);
			Assert.True(copy.ReadODBCFile(config));
			Assert.Equal(Rows(new object[] { 2.5 }), copy.GetData("Weir Data"));

			// Updating copy with weir, a table it did not read, must still set the value in
			// target.db to 3.5.
			weir.Data[0][0] = 3.5;
			copy.Update(weir);
			var updated = new ODBCDataRepository(target);
			updated.ReadODBCFile(config);
			Assert.Equal(Rows(new object[] { 3.5 }), updated.GetData("Weir Data"));
		}
	}
}
