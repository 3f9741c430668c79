/*
 * Registers nine converters with a converter factory, five of them defined in this library, so
 * later conversions can find a converter by type.
 */
using LicenseBase.Db.Action;
using LicenseBase.JSON;
using LicenseBase.JSON.Converter;
using OnlineBase.JSON;
using OnlineBase.Converter;
using StorageBase.JSON;
using StorageBase.JSON.Converter;

namespace StorageBase
{
    public static class JsonConverterSetup
    {
        /// <summary>
        /// Must run before these types are converted. FolderConverter looks up child-file
        /// conversion on JsonConverterFactory.Instance, so that instance needs these registrations.
        /// </summary>
        public static void RegisterConverters(JsonConverterFactory factory)
        {
            factory.RegisterConverter(new FileConverter());
            factory.RegisterConverter(new FolderConverter());
            factory.RegisterConverter(new GroupConverter());
            factory.RegisterConverter(new AccessDescriptorConverter());
            factory.RegisterConverter(new TaskConverter());
            factory.RegisterConverter(new CustomerConverter());
            factory.RegisterConverter(new LicenseConverter());
            factory.RegisterConverter(new AppPropertyConverter());
            factory.RegisterConverter(new PaymentConverter());
        }
    }
}
