/*
 * UserSettingsResult pairs a settings type with its string value; UserSettingType describes one
 * settings type by id, name, fetch action and default value.
 */
using OnlineBase.Model;
using OnlineBase.Models;
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace LicenseBase.Db.Model
{
    public class UserSettingsResult
    {
        public SettingsType Type { get; set; }
        public string Value { get; set; }
    }

    public class UserSettingType
    {
        public SettingsType Id { get; set; }
        public string Name { get; set; }
        public MultiPropertyAction FetchType { get; set; }
        public string DefaultValue { get; set; }
    }
}
