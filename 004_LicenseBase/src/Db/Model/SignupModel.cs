/*
 * Plain signup models: a category, a signup entry and the user who signed up.
 */
using DapperExtensions.Mapper;
using OnlineBase.Model;
using System;

namespace LicenseBase.Db.Model
{
    /// <summary>
    /// Its int Id matches SignupEntry.CategoryId.
    /// </summary>
    public class SignupCategory
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public class SignupEntry
    {
        public Guid Id { get; set; }
        /// <summary>
        /// Refers to SignupUser.Id, so one user can have several entries.
        /// </summary>
        public Guid SignupUserId { get; set; }
        public string IPAddress { get; set; }
        public string Language { get; set; }
        public bool Verified { get; set; }
        public string SignupPage { get; set; }
        public DateTime SignupDate { get; set; }
        public int CategoryId { get; set; }
        /// <summary>
        /// Stored for each entry, not for each user.
        /// </summary>
        public bool Unsubscribed { get; set; }
    }

    /// <summary>
    /// Holds only the email; entries point to it through SignupUserId.
    /// </summary>
    public class SignupUser
    {
        public Guid Id { get; set; }
        public string Email { get; set; }
    }
}
