using System.Collections.Generic;

namespace LANNOLOR.Services.Tables
{
	public class Table
	{
		private string _id;
		private List<Column> _columns;
		private List<List<object>> _data;

		public string Id
		{
			get { return _id; }
		}

		public List<Column> Columns
		{
			get { return _columns; }
		}

		/// <summary>
		/// One list a row, its values in column order
		/// </summary>
		public List<List<object>> Data
		{
			get { return _data; }
		}

		/// <summary>
		/// Columns and rows start empty; callers fill them through the lists the properties hand
		/// out.
		/// </summary>
		public Table(string id)
		{
			_id = id;
			_columns = new List<Column>();
			_data = new List<List<object>>();
		}
	}
}
