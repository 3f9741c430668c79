namespace OnlineBase.JSON
{
	/// <summary>
	/// Marks a class that is sent to clients as JSON or XML; callers use no members.
	/// </summary>
	public interface IJSONBase
	{
	}
}
