namespace StorageBase.Db.Model
{
    /// <summary>
    /// Kind of a file part. The code names each kind in more than one way; those names are the
    /// same value (flattened parts are created as Text and read back as xml).
    /// </summary>
    public enum PartType
    {
        Binary = 0,
        Bin = Binary,
        bin = Binary,
        Text = 1,
        Xml = Text,
        xml = Text,
        XML = Text
    }
}
