/*
 * Row model for a ban that refers to a user by User_Id.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace LicenseBase.Db.Model

{
    public class UserBan
    {
        public Guid Id { get; set; }
        public Guid User_Id { get; set; }
    }
}
