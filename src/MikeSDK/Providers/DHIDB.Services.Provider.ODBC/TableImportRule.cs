/*
 * Groups the field mappings of one imported table under its name. ConfigurationRepository adds
 * rules in file order, and ODBCDataRepository relies on that order to match SELECT columns.
 */
using System.Collections.Generic;

namespace LANNOLOR.Services.Provider.ODBC
{
	public class TableImportRule
	{
		private string _tableName;
		private List<FieldImportRule> _fieldRules;

		public List<FieldImportRule> FieldRules
		{
			get { return _fieldRules; }
		}

		public string TableName
		{
			get { return _tableName; }
		}

		public TableImportRule(string tableName)
		{
			_tableName = tableName;
			_fieldRules = new List<FieldImportRule>();
		}

		public void AddFieldRule(string sourceFieldName, string targetFieldName)
		{
			_fieldRules.Add(new FieldImportRule(sourceFieldName, targetFieldName));
		}
	}
}
