namespace OnlineBase.Model
{
	/// <summary>
	/// Marks a database model that the JSON converter factory can convert; callers use no members.
	/// </summary>
	public interface IModelBase
	{
	}
}
