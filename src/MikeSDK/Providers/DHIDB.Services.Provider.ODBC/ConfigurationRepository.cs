/*
 * Reads an import configuration from a PFS file and exposes its settings and per-table field
 * mappings. ReadConfigFile must run before the properties hold values. It takes the first section
 * of the file as the global section and reads that section's keywords into the string fields. It
 * then turns each subsection into a TableImportRule, with one FieldImportRule per Field keyword.
 * ODBCDataRepository reads these properties to build its SQL.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LANNOLOR.DHIfl;
using LANNOLOR.PFS;
using System.Text.RegularExpressions;

namespace LANNOLOR.Services.Provider.ODBC
{
	public class ConfigurationRepository
	{
		#region Members
		private string _configFileName;
		private string _connectionString;
		private string _templateFile;
		private string _tablePostfix;
		private string _fieldSeparatorL;
		private string _fieldSeparatorR;
		private string _tableSeparatorL;
		private string _tableSeparatorR;
		/// <summary>
		/// Filled only by ReadConfigFile, which appends, so a second call adds another copy of
		/// every rule.
		/// </summary>
		private List<TableImportRule> _tableRules;
		#endregion Members

		#region Properties

		public List<TableImportRule> TableRules
		{
			get
			{
				return _tableRules;
			}
		}

		public string ConnectionString
		{
			get
			{
				return _connectionString;
			}
		}

		public string TablePostfix
		{
			get
			{
				return _tablePostfix;
			}
		}

		public string FieldSeparatorL
		{
			get
			{
				return _fieldSeparatorL;
			}
		}

		public string FieldSeparatorR
		{
			get
			{
				return _fieldSeparatorR;
			}
		}

		public string TableSeparatorL
		{
			get
			{
				return _tableSeparatorL;
			}
		}

		public string TableSeparatorR
		{
			get
			{
				return _tableSeparatorR;
			}
		}

		public string TemplateFile
		{
			get
			{
				// try to set complete filename
                if (!new Regex(@"^(([a-zA-Z]:\\)|(\\{2}\w+)\$?)((([^/\\\?\*])(\\?))*)$").IsMatch(_templateFile))
                {
                    string fileName = Path.Combine(LANNOLORConfigFiles.GetInstallationRoot() +
						 @"MIKE Zero\Templates\MIKE URBAN\", _templateFile);
					// The full path is cached only when the file exists, so a missing template
					// keeps the bare name and the lookup repeats on the next read.
					if (!String.IsNullOrEmpty(fileName) && File.Exists(fileName))
						_templateFile = fileName;
				}
				return _templateFile;
			}
		}
		#endregion Properties

		#region Constructor
		public ConfigurationRepository(string configFileName)
		{
			// The file is not opened here; a wrong path only shows up when ReadConfigFile returns
			// false.
			if (configFileName == null)
				throw new ArgumentNullException("Invalid file name");

			_configFileName = configFileName;
			_tableRules = new List<TableImportRule>();
		}
		#endregion Constructor

		public bool ReadConfigFile()
		{
			IntPtr pfs = IntPtr.Zero;

			try
			{
				// Any failure from here on, including a missing keyword or section, lands in the
				// catch and makes the method return false; settings read before the failure stay
				// set.
				pfs = PFSDllWrapper.pfsLoadFile(_configFileName, true);
				var root = PFSDllWrapper.pfsGetRoot(pfs);
				// Section 1 of the root is the global block, and its own subsections are the
				// tables counted on the next line.
				var global = PFSDllWrapper.pfsSectionByNum(root, 1);
				var numTables = PFSDllWrapper.pfsGetNoSections(global);
				var kw = PFSDllWrapper.pfsKeywordByNameNum(global, "ConnectionString", 1);
				_connectionString = PFSDllWrapper.pfsGetString(PFSDllWrapper.pfsParamByNum(kw, 1));

                kw = PFSDllWrapper.pfsKeywordByNameNum(global, "Template", 1);
                _templateFile = PFSDllWrapper.pfsGetString(PFSDllWrapper.pfsParamByNum(kw, 1));

				kw = PFSDllWrapper.pfsKeywordByNameNum(global, "TablePostfix", 1);
				_tablePostfix = PFSDllWrapper.pfsGetString(PFSDllWrapper.pfsParamByNum(kw, 1));

				kw = PFSDllWrapper.pfsKeywordByNameNum(global, "FieldSeparatorL", 1);
				_fieldSeparatorL = PFSDllWrapper.pfsGetString(PFSDllWrapper.pfsParamByNum(kw, 1));

				kw = PFSDllWrapper.pfsKeywordByNameNum(global, "FieldSeparatorR", 1);
				_fieldSeparatorR = PFSDllWrapper.pfsGetString(PFSDllWrapper.pfsParamByNum(kw, 1));

				kw = PFSDllWrapper.pfsKeywordByNameNum(global, "TableSeparatorL", 1);
				_tableSeparatorL = PFSDllWrapper.pfsGetString(PFSDllWrapper.pfsParamByNum(kw, 1));

				kw = PFSDllWrapper.pfsKeywordByNameNum(global, "TableSeparatorR", 1);
				_tableSeparatorR = PFSDllWrapper.pfsGetString(PFSDllWrapper.pfsParamByNum(kw, 1));

				// Table rules
				for (int i = 1; i <= numTables; i++)
				{
					var table = PFSDllWrapper.pfsSectionByNum(global, i);

					// Name
					kw = PFSDllWrapper.pfsKeywordByNameNum(table, "Name", 1);
					var tableName = PFSDllWrapper.pfsGetString(PFSDllWrapper.pfsParamByNum(kw, 1));

					TableImportRule tableRule = new TableImportRule(tableName);
					_tableRules.Add(tableRule);

					// Fields
					var fieldSection = PFSDllWrapper.pfsSectionByNum(table, 1);
					// A table without a field subsection gets an empty rule list, which
					// ODBCDataRepository reads as select all columns.
					if (fieldSection != IntPtr.Zero)
					{
						var numFields = PFSDllWrapper.pfsGetNoKeywords(fieldSection);
						for (int j = 1; j <= numFields; j++)
						{
							kw = PFSDllWrapper.pfsKeywordByNameNum(fieldSection, "Field", j);
							var numParams = PFSDllWrapper.pfsGetNoParams(kw);
							// The second parameter is optional: Field = 'A', 'B' maps source
							// column A to B, while Field = 'A' keeps the name A on both sides.
							string targetFieldName, sourceFieldName = PFSDllWrapper.pfsGetString(PFSDllWrapper.pfsParamByNum(kw, 1));
							if (numParams > 1)
								targetFieldName = PFSDllWrapper.pfsGetString(PFSDllWrapper.pfsParamByNum(kw, 2));
							else
								targetFieldName = sourceFieldName;

							tableRule.AddFieldRule(sourceFieldName, targetFieldName);
						}
					}
				}
			}
			catch
			{
				if (pfs != IntPtr.Zero)
					PFSDllWrapper.pfsClose(ref pfs);

				return false;
			}
			return true;
		}
	}
}
