/*
 * Holds a column's name and value type, both set once by the constructor and read-only afterwards.
 */
using System;

namespace LANNOLOR.Services.Tables
{
	public class Column
	{
		private string _name;
		private Type _dataType;

		public string Name
		{
			get { return _name; }
		}

		public Type DataType
		{
			get { return _dataType; }
		}

		public Column(string name, Type dataType)
		{
			_name = name;
			_dataType = dataType;
		}
	}
}
