using OnlineBase;

namespace OnlineBase
{
    public enum EDatacenter
    {
        Unknown = 0,
        NotSet = Unknown,
        US_North = 1,
        US_South = 2,
        US_West = 3,
        US_East = 4,
        US = US_East, USEast = US_East,
        Asia_East = 5,
        Asia_SouthEast = 6,
        Europe_North = 7,
        Europe_West = 8,
        EU = Europe_West, EuropeWest = Europe_West,
        Australia_Sydney = 9,
        Australia_Melbourne = 10,
        LocalDisk = 100,
        // Local disk storage: the default DatacenterLocation and the HDStorageIO case.
        Local = LocalDisk, LocalHD = LocalDisk, DEV = LocalDisk,
        // Tested by the 009 jobs marked "WS2 1.5 only"; no existing datacenter matches it.
        S3 = 101,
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
