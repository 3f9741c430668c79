/*
 * Implementers add their fields to the given JsonProperties object through GetProperties.
 */
namespace OnlineBase
{
    public interface iJsonSerializable
    {
        void GetProperties(JsonProperties props);
    }
}
