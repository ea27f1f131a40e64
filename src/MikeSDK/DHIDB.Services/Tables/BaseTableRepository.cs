using System.Collections.Generic;

namespace LANNOLOR.Services.Tables
{
	/// <summary>
	/// Base of the table repositories that providers serve
	/// </summary>
	public abstract class BaseTableRepository
	{
		public abstract void Add(Table entity);

		/// <summary>
		/// The rows of the table with this id. The filter may be left out.
		/// </summary>
		public abstract object[,] GetData(string id, IEnumerable<QueryCondition> filter = null);

		public abstract void Remove(string id);

		public abstract void Update(Table entity);

		public abstract IEnumerable<Table> GetAll();
	}
}
