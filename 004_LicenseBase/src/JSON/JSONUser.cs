using System;
using System.Collections.Generic;
using OnlineBase;
using OnlineBase.JSON;

namespace LicenseBase.JSON
{
    /// <summary>
    /// A user as the client sees it (UserConverter). LastLoginMilis is -1 when the user never
    /// logged in.
    /// </summary>
    public class JSONUser : IJSONBase
    {
        public Guid UserId { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public bool Admin { get; set; }
        public EDatacenter Datacenter { get; set; }
        public DateTime? LastLogin { get; set; }
        public long LastLoginMilis { get; set; }
        public bool Active { get; set; }
        public Guid Customerid { get; set; }
        public DateTime CreateDate { get; set; }
        public DateTime? DisableDate { get; set; }
    }

    /// <summary>
    /// A user with customer name, external logins and licence/access flags (UserConverterExtended);
    /// also what the admin pages post to create or update a user.
    /// </summary>
    public class JSONUserExtended : JSONUser
    {
        public string Customername { get; set; }
        public bool HasALTALIXAccess { get; set; }
        public bool HasMVOAccess { get; set; }
        public bool HasALTALIXLicense { get; set; }
        public bool HasMVOLicense { get; set; }
        public List<JSONExternalLoginEntry> ExternalLoginEntrys { get; set; }
    }

    public class JSONUserWithAccess : JSONUser
    {
        public bool HasMVOLicense { get; set; }
        public bool HasALTALIXLicense { get; set; }
        public bool IsMe { get; set; }
    }

    public class JSONSimpleUser : IJSONBase
    {
        public Guid UserId { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
    }

    public class JSONBulkResponse : IJSONBase
    {
        public Guid? UserId { get; set; }
        public string Email { get; set; }
        public string Error { get; set; }
    }
}
