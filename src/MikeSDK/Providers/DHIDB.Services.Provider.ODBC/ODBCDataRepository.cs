/*
 * Moves tables between an ODBC data source and an in-memory DataSet, using the separators, postfix
 * and field mappings of a ConfigurationRepository. ReadODBCFile fills the DataSet with one SELECT
 * per table rule and keeps the configuration. WriteODBCFile writes every DataTable to a new data
 * source with CREATE TABLE and row-by-row INSERT. Update rewrites one table in the source that was
 * read. The BaseTableRepository overrides convert between DataTable and Table, and Update changes
 * both the DataSet and the data source.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using LANNOLOR.Services.Tables;

namespace LANNOLOR.Services.Provider.ODBC
{
	/// <summary>
	/// ODBC file data handler
	/// </summary>
	public class ODBCDataRepository: BaseTableRepository
	{
		#region Members
		private DataSet _odbcDataset;
		private readonly string _odbcFileName;
		/// <summary>
		/// Set by ReadODBCFile and read by Update, so Update needs a prior successful ReadODBCFile
		/// call.
		/// </summary>
		private ConfigurationRepository _config;
		#endregion Members

		#region Constructor
		public ODBCDataRepository(string fileName)
		{
			_odbcFileName = fileName;
			_odbcDataset = new DataSet("ODBCImport");
			_config = null;
		}
		#endregion Constructor

		#region Properties
		public DataSet ODBCDataset
		{
			get
			{
				return _odbcDataset;
			}
			set
			{
				_odbcDataset = value;
			}
		}
		#endregion Properties

		public bool ReadODBCFile(ConfigurationRepository config)
		{
			try
			{
				// load configuration settings
				_config = config;
				var connStr = config.ConnectionString;
				// The %FILE% marker in the connection string is replaced with the file given to
				// the constructor, so one configuration serves any file.
				connStr = connStr.Replace("%FILE%", _odbcFileName);

				using (OdbcConnection conn = new OdbcConnection(connStr))
				{
					conn.Open();
					foreach (var tableRule in config.TableRules)
					{
						var dt = _odbcDataset.Tables.Add(tableRule.TableName);
						// field list
						string flist = "";
						foreach (FieldImportRule fieldRule in tableRule.FieldRules)
							flist += config.FieldSeparatorL + fieldRule.SourceFieldName + config.FieldSeparatorR + ",";
						// Each name is wrapped in the field separators: with "[" and "]" and
						// fields A and B this yields "[A],[B]", and no field rules gives "*".
						flist = flist == "" ? "*" : flist.TrimEnd(",".ToCharArray());

						// execute query
						var command=conn.CreateCommand();
						command.Connection = conn;
						// With table separators "[" and "]" and postfix "$", table T becomes FROM
						// [T$]; the postfix is part of the queried name but not of the DataTable
						// name.
						command.CommandText = string.Format("SELECT {0} FROM {1}{2}{3}{4}", flist, config.TableSeparatorL, tableRule.TableName, config.TablePostfix, config.TableSeparatorR);
						var reader = command.ExecuteReader();
						if (reader == null)
							return false;

						var schema = reader.GetSchemaTable();
						if (schema == null)
							return false;

						// add columns
						for (int i = 0; i < reader.FieldCount; i++)
						{
							var fschema = schema.Rows[i];
							Type t = fschema["DataType"] as Type;
							// A column whose schema row gives no .NET type falls back to string.
							if (t == null)
								t = typeof(string);

							if (flist == "*")
								dt.Columns.Add(reader.GetName(i), t);
							else
							{
							    // Field rules are matched to reader columns by index, so the order
							    // of the SELECT list decides which rule names which column.
							    dt.Columns.Add(tableRule.FieldRules[i].SourceFieldName, t); 
							}
						}

						// add rows
						while (reader.Read())
						{
							var row = dt.Rows.Add();
							for (int i = 0; i < reader.FieldCount; i++)
							{
								row[dt.Columns[i].ColumnName] = reader.GetValue(i);
							}
						}
						reader.Close();

                        // rename fieldnames
					    foreach (FieldImportRule fieldRule in tableRule.FieldRules)
					    {
					        if (fieldRule.SourceFieldName != fieldRule.TargetFieldName)
					        {
					            for (int i = 0; i < dt.Columns.Count; i++)
					            {
					                if (dt.Columns[i].ColumnName == fieldRule.SourceFieldName)
					                    dt.Columns[i].ColumnName = fieldRule.TargetFieldName;
					            }
					        }
					    }
					} // tables loop
				}
			}
			catch (Exception e)
			{
				// IM002 is the ODBC state for a data source name that is not found with no default
				// driver given; it is rethrown with a driver hint, and every other error is
				// rethrown unchanged.
				if (e.Message.Contains("IM002"))
				{
					throw new Exception("ODBC driver is invalid. You should install 64-bit ODBC driver.");
				}

				throw;
			}

			return true;
		}

		/// <summary>
		/// Maps a .NET column type to the SQL type used in CREATE TABLE: all integer sizes and bool
		/// become INT, double and float FLOAT, DateTime DATETIME, and anything else, such as
		/// decimal, TEXT.
		/// </summary>
		private string GetDbTypeText(Type type)
		{
			if (type == typeof(string))
				return "TEXT";
			if (type == typeof(Int16))
				return "INT";
			else if (type == typeof(Int32))
				return "INT";
			else if (type == typeof(Int64))
				return "INT";
			else if (type == typeof(DateTime))
				return "DATETIME";
			else if (type == typeof(double))
				return "FLOAT";
			else if (type == typeof(float))
				return "FLOAT";
			else if (type == typeof(bool))
				return "INT";

			return "TEXT";
		}

		public bool WriteODBCFile(ConfigurationRepository config, string pathName)
		{
			try
			{
				// load configuration settings
				var connStr = config.ConnectionString;
				// Here %FILE% becomes pathName, so output can go to a different file than the one
				// read.
				connStr = connStr.Replace("%FILE%", pathName);

				using (OdbcConnection conn = new OdbcConnection(connStr))
				{
					conn.Open();

					OdbcTransaction transaction = null;
					try
					{
						// A driver that cannot open a transaction throws here; the error is
						// swallowed and every command then runs without one.
						transaction = conn.BeginTransaction();
					}
					catch
					{
					}

					foreach (DataTable dataTable in _odbcDataset.Tables)
					{
						// create table
						string flist = "";
						string qlist = "";
						using (var command = conn.CreateCommand())
						{
							// With bracket separators, int column A and string column B in table T
							// give CREATE TABLE [T] ([A] INT,[B] TEXT); the table postfix is not
							// added when writing.
							command.CommandText = "CREATE TABLE " + config.TableSeparatorL + dataTable.TableName + config.TableSeparatorR + " (";
							foreach (DataColumn column in dataTable.Columns)
							{
								flist += config.FieldSeparatorL + column.ColumnName + config.FieldSeparatorR + ",";
								qlist += "?,";
								command.CommandText += config.FieldSeparatorL + column.ColumnName + config.FieldSeparatorR + " " + GetDbTypeText(column.DataType) + ",";
							}

							command.CommandText = command.CommandText.TrimEnd(",".ToCharArray());
							flist = flist.TrimEnd(",".ToCharArray());
							qlist = qlist.TrimEnd(",".ToCharArray());
							command.CommandText += ")";

							if (transaction != null)
								command.Transaction = transaction;

							command.ExecuteNonQuery();
						}

						// insert data
						var insertQuery = "INSERT INTO " + config.TableSeparatorL + dataTable.TableName + config.TableSeparatorR + "(" + flist + ") VALUES(" + qlist + ")";
						foreach (DataRow dataRecord in dataTable.Rows)
						{
							using (var command = conn.CreateCommand())
							{
								command.CommandText = insertQuery;
								for (int i = 0; i < dataRecord.ItemArray.Length; i++)
								{
									// ODBC binds ? markers by position, so parameters are added in
									// column order to line up with flist; their names play no part
									// in binding.
									command.Parameters.Add(new OdbcParameter(dataTable.Columns[i].ColumnName, dataRecord[i]));
								}

								if (transaction != null)
									command.Transaction = transaction;

								command.ExecuteNonQuery();
							}
						}
					}

					if (transaction != null)
						transaction.Commit();
					conn.Close();
				}
			}
			catch
			{
				// Any failure in opening, creating or inserting makes the method return false
				// rather than throw.
				return false;
			}

			return true;
		}

		#region BaseTableRepository overrides

		public override void Add(Table entity)
		{
			// Setting a TableName already present in the DataSet throws, so an existing table must
			// be removed first, as Update does.
			var dataTable = _odbcDataset.Tables.Add();
			dataTable.TableName = entity.Id;

			foreach (var column in entity.Columns)
			{
				dataTable.Columns.Add(new DataColumn(column.Name, column.DataType));
			}

			foreach (var dataRecord in entity.Data)
			{
				var row=dataTable.Rows.Add();
				for (int i = 0; i < dataRecord.Count; i++)
				{
					// Values are copied by position, so each record must list its values in column
					// order.
					row[i] = dataRecord[i];
				}
			}
		}

		public override object[,] GetData(string id, IEnumerable<QueryCondition> filter = null)
		{
			// An unknown id gives null rather than an empty array.
			if (!_odbcDataset.Tables.Contains(id))
				return null;

			// The result is indexed [row, column]: a table with 3 rows and 2 columns gives a 3 by
			// 2 array.
			object[,] data = new object[_odbcDataset.Tables[id].Rows.Count, _odbcDataset.Tables[id].Columns.Count];
			for (int i = 0; i < _odbcDataset.Tables[id].Rows.Count; i++)
			{
				for (int j = 0; j < _odbcDataset.Tables[id].Columns.Count; j++)
					data[i, j] = _odbcDataset.Tables[id].Rows[i][j];
			}
			return data;
		}

		public override void Remove(string id)
		{
			if (_odbcDataset.Tables.Contains(id))
			  _odbcDataset.Tables.Remove(id);
		}

		public override void Update(Table entity)
		{
			try
			{
				// load configuration settings
				var connStr = _config.ConnectionString;
				connStr = connStr.Replace("%FILE%", _odbcFileName);

				using (OdbcConnection conn = new OdbcConnection(connStr))
				{
					conn.Open();

					OdbcTransaction transaction = null;
					try
					{
						transaction = conn.BeginTransaction();
					}
					catch
					{
					}

					// Remove then Add replaces the in-memory copy with the entity, so the DataSet
					// and the rewritten table hold the same data.
					Remove(entity.Id);
					Add(entity);
					DataTable dataTable = _odbcDataset.Tables[entity.Id];

					string flist = "";
					string qlist = "";

					// drop table
					using (var command = conn.CreateCommand())
					{
						// The source table is dropped and recreated from the entity's columns, so
						// its old column types are replaced by those from GetDbTypeText.
						command.CommandText = "DROP TABLE " + _config.TableSeparatorL + dataTable.TableName + _config.TableSeparatorR;
						if (transaction != null)
							command.Transaction = transaction;

						command.ExecuteNonQuery();
					}

					// create table
					using (var command = conn.CreateCommand())
					{
						command.CommandText = "CREATE TABLE " + _config.TableSeparatorL + dataTable.TableName + _config.TableSeparatorR + " (";
						foreach (DataColumn column in dataTable.Columns)
						{
							flist += _config.FieldSeparatorL + column.ColumnName + _config.FieldSeparatorR + ",";
							qlist += "?,";
							command.CommandText += _config.FieldSeparatorL + column.ColumnName + _config.FieldSeparatorR + " " + GetDbTypeText(column.DataType) + ",";
						}

						command.CommandText = command.CommandText.TrimEnd(",".ToCharArray());
						flist = flist.TrimEnd(",".ToCharArray());
						qlist = qlist.TrimEnd(",".ToCharArray());
						command.CommandText += ")";

						if (transaction != null)
							command.Transaction = transaction;

						command.ExecuteNonQuery();
					}

					// insert data
					var insertQuery = "INSERT INTO " + _config.TableSeparatorL + dataTable.TableName + _config.TableSeparatorR + "(" + flist + ") VALUES(" + qlist + ")";
					foreach (DataRow dataRecord in dataTable.Rows)
					{
						using (var command = conn.CreateCommand())
						{
							command.CommandText = insertQuery;
							for (int i = 0; i < dataRecord.ItemArray.Length; i++)
							{
								command.Parameters.Add(new OdbcParameter(dataTable.Columns[i].ColumnName, dataRecord[i]));
							}

							if (transaction != null)
								command.Transaction = transaction;

							command.ExecuteNonQuery();
						}
					}

					if (transaction != null)
						transaction.Commit();
					conn.Close();
				}
			}
			catch
			{
				// Unlike WriteODBCFile, errors here reach the caller.
				throw;
			}
		}

		/// <summary>
		/// Copies a DataTable into a Table with one list of values per row; the id must name a
		/// table in the DataSet.
		/// </summary>
		public Table GetTable(string id)
		{
			var table = new Table(id);
			var dataTable = _odbcDataset.Tables[id];
			foreach (DataColumn column in dataTable.Columns)
			{
				table.Columns.Add(new Column(column.ColumnName, column.DataType));
			}
			foreach (DataRow dataRecord in dataTable.Rows)
			{
				var dataEntity = new List<object>();
				for (int i = 0; i < dataTable.Columns.Count; i++)
				{
					dataEntity.Add(dataRecord[i]);
				}
				table.Data.Add(dataEntity);
			}
			return table;
		}

		public override IEnumerable<Table> GetAll()
		{
			var tables = new List<Table>();
			foreach (DataTable t in _odbcDataset.Tables)
			{
				tables.Add(GetTable(t.TableName));
			}

			return tables;
		}

		#endregion
	}
}
