using OnlineBase;

namespace OnlineBase
{
    public enum EDatacenter
    {
        Unknown = 0,
        US_North = 1,
        US_South = 2,
        US_West = 3,
        US_East = 4,
        Asia_East = 5,
        Asia_SouthEast = 6,
        Europe_North = 7,
        Europe_West = 8,
        Australia_Sydney = 9,
        Australia_Melbourne = 10,
        LocalDisk = 100,
    }

    /// <summary>
    /// Numbers match the same regions in EDatacenter, so casting between the two enums keeps each
    /// region's meaning.
    /// </summary>
    public enum ESupportedDatacenter
    {
        Unknown = 0,
        US_East = 4,
        Europe_West = 8
    }
}
