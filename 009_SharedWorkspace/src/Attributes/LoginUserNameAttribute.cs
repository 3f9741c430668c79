/*
 * Validates a login name: when ADConfig.GetThis() returns an object any value passes, otherwise
 * the value must pass the standard email-address check.
 */
using LicenseBase.Security;
using System.ComponentModel.DataAnnotations;

namespace SharedWorkspace.Attributes
{
    public class LoginUserNameAttribute : DataTypeAttribute
    {
        public LoginUserNameAttribute()
            : base(DataType.EmailAddress)
        {
        }

        public override bool IsValid(object value)
        {
            if (ADConfig.GetThis() != null)
            {
                return true;
            }

            return new EmailAddressAttribute().IsValid(value);
        }

    }
}
