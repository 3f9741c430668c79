/*
 * Empty class with no members in the OnlineBase namespace.
 */
namespace OnlineBase
{
    public class JsonProperties
    {
    }
}
