namespace OnlineBase.Security
{
	/// <summary>
	/// Marks a model whose access is checked; the security exceptions name its type.
	/// </summary>
	public interface ISecurityEnabled
	{
	}
}
