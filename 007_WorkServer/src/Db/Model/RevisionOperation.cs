/*
 * Records one revision of a document by a user at a given time, with its operations held as a
 * single string.
 */
using System;

namespace WorkServer.Db.Model
{
    public class RevisionOperation
    {
        public int Id { get; set; }
        public Guid Document_Id { get; set; }
        public int Revision { get; set; }
        public Guid UserId { get; set; }
        public DateTime RevTime { get; set; }
        public string Operations { get; set; }
    }
}
