namespace StorageBase.Db
{
    /// <summary>
    /// Something kept in a storage: a container name and the name of the blob inside it, to which
    /// StorageAction appends the revision.
    /// </summary>
    public interface IStorablePart
    {
        string GetStorageName();
        string GetNameInStorage();
    }
}
