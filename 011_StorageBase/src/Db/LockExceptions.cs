using System;

namespace StorageBase.Db
{
    /// <summary>
    /// The object is locked by another owner.
    /// </summary>
    public class AlreadyLockedkExeption : Exception
    {
        public Guid Id { get; private set; }
        public Guid Owner { get; private set; }

        public AlreadyLockedkExeption(Guid id, Guid owner) : base("Object " + id + " is locked; requested by " + owner)
        {
            Id = id;
            Owner = owner;
        }
    }

    /// <summary>
    /// The lock could not be taken.
    /// </summary>
    public class LockExeption : Exception
    {
        public LockExeption() : base("Could not get lock") { }
    }

    /// <summary>
    /// The lock had expired and was taken by another owner before it was released.
    /// </summary>
    public class UnlockExeption : Exception
    {
        public UnlockExeption() : base("Lock was taken by another owner") { }
    }
}
