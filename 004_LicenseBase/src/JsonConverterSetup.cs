/*
 * Registers ten converters with the factory passed in, covering customers, users, applications,
 * licenses, user properties and external logins. Users get several variants (simple, extended,
 * with access), each registered as its own instance.
 */
using LicenseBase.JSON.Converter;
using OnlineBase.Converter;

namespace LicenseBase
{
    public static class JsonConverterSetup
    {
        public static void RegisterConverters(JsonConverterFactory factory)
        {
            factory.RegisterConverter(new CustomerConverter());
            factory.RegisterConverter(new UserConverter());
            factory.RegisterConverter(new UserConverterExtended());
            factory.RegisterConverter(new ApplicationConverter());
            factory.RegisterConverter(new UserLicensePropertyConverter());
            factory.RegisterConverter(new ExternalLoginEntryConverter());
            factory.RegisterConverter(new UserConverterWithAccess());
            factory.RegisterConverter(new UserPropertyConverter());
            factory.RegisterConverter(new UserConverterSimple());
            factory.RegisterConverter(new LicenseConverter());
        }
    }
}
