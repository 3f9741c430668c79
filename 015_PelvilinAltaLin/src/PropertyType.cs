/*
 * Four options: internal, external, both or none.
 */
namespace Pelvilin.AltaLin
{
    public enum PropertyType
    {
        Internal = 0,
        External = 1,
        Both = 2,
        None = 3
    }
}
