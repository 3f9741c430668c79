/*
 * Declares an empty Settings class with no members.
 */
namespace WebSiteBase
{
    public class Settings
    {
    }
}
