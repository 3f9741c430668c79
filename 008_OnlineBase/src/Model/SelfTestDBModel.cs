namespace OnlineBase.Model
{
	/// <summary>
	/// Marks a database model whose properties the self test compares with its table's columns.
	/// </summary>
	public interface SelfTestDBModel
	{
	}
}
