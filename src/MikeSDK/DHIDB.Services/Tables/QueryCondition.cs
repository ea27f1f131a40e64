namespace LANNOLOR.Services.Tables
{
	/// <summary>
	/// A condition of a table query filter
	/// </summary>
	public class QueryCondition
	{
	}
}
