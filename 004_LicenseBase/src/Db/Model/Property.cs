using LicenseBase.Db.Model;
using OnlineBase.Model;
using System;
using System.Linq;
using System.ComponentModel.DataAnnotations;
using OnlineBase.Models;

namespace LicenseBase.Db.Model
{
    /// <summary>
    /// A typed setting row: Type names the setting, Value holds it as text.
    /// </summary>
    public class Property<T> : IModelBase
    {
        public Guid Id { get; set; }
        public T Type { get; set; }
        public string Value { get; set; }
    }

    public class ApplicationProperty : Property<MultiPropertyType>
    {
        public int ApplicationId { get; set; }

        /// <summary>
        /// The application's value for the type, read from the hourly ApplicationProperties cache;
        /// null when the application has none.
        /// </summary>
        public static Property<MultiPropertyType> GetProperty(int applicationId, MultiPropertyType type)
        {
            return ApplicationProperties.Current.GetProperties(applicationId).FirstOrDefault(p => p.Type == type);
        }
    }

    public class UserSetting : Property<SettingsType>
    {
        public Guid UserId { get; set; }

        public UserSetting()
        {
        }
    }

    public class CustomerSetting : Property<SettingsType>
    {
        public Guid CustomerId { get; set; }

        public CustomerSetting()
        {
        }
    }

    public class LicenseProperty : Property<MultiPropertyType>
    {
        public Guid License_Id { get; set; }

        /// <summary>
        /// Gets the value for a spesific property - if the property does not exist on the license we try te find the property in the application
        /// </summary>
        /// <param name="license"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public static Property<MultiPropertyType> GetProperty(License license, MultiPropertyType type)
        {
            // A property set on the license takes precedence over the application default.
            var lp = LicenseContext.Current.GetPropertyByNameAndLicenseId(license.Id, type);
            if( lp != null )
            {
                return lp;
            }

            // Falls back to the application's value and may return null if neither level defines
            // the type.
            var ret = ApplicationProperty.GetProperty(license.ApplicationId, type);
            return ret;
        }
    }

    public class UserLicenseProperty : Property<MultiPropertyType>
    {
        public Guid UserLicense_Id { get; set; }
    }

    public class UserLicense : SelfTestDBModel
    {
        [Key]
        public Guid Id { get; set; }

        [Required]
        public virtual Guid User_Id { get; set; }
        public virtual Guid License_Id { get; set; }

        public UserLicense()
        {
            Id = Guid.NewGuid();
        }

        public Property<MultiPropertyType> GetProperty(MultiPropertyType type)
        {
            // This always returns null, so the typed getters below always return their defaults.
            return null;
        }

        public int GetPropertyInt(MultiPropertyType type, int defValue = 0)
        {
            var prop = GetProperty(type);
            if( prop != null )
            {
                // int.Parse throws if the stored value is not an integer, and the default is not
                // used in that case.
                return int.Parse(prop.Value);
            }

            return defValue;
        }

        public string GetPropertyString(MultiPropertyType type, string defValue = null)
        {
            var prop = GetProperty(type);
            if (prop != null)
            {
                return prop.Value;
            }

            return defValue;
        }
    }
}
