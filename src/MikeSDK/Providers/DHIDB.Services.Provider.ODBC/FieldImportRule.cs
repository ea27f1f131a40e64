/*
 * Holds one column mapping: a source name read from the data source and the target name the column
 * gets after import.
 */
namespace LANNOLOR.Services.Provider.ODBC
{
	public class FieldImportRule
	{
		private string _sourceFieldName;
		private string _targetFieldName;

		public string SourceFieldName
		{
			get { return _sourceFieldName; }
		}

		public string TargetFieldName
		{
			get { return _targetFieldName; }
		}

		public FieldImportRule(string sourceFieldName, string targetFieldName)
		{
			_sourceFieldName = sourceFieldName;
			_targetFieldName = targetFieldName;
		}
	}
}
