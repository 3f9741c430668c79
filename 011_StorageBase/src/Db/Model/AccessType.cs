namespace StorageBase.Db.Model
{
    /// <summary>
    /// Access levels in rising order, so the highest of several grants wins a comparison. The code
    /// names each level in more than one way; those names are the same value.
    /// </summary>
    public enum AccessType
    {
        None = 0,
        NoAccess = None,
        NA = None,
        Read = 1,
        View = Read,
        Write = 2,
        Update = Write,
        Full = Write
    }
}
