/*
 * Registers the document and part converters; DocumentConverter converts parts through
 * JsonConverterFactory.Instance, so that instance needs both.
 */
using OnlineBase.Converter;
using OnlineBase.JSON;
using OnlineBase.Model;
using StorageBase.Db.Model;
using WorkServer.JSON.Converter;


namespace WorkServer
{
	public static class JsonConverterSetup
	{
		public static void RegisterConverters(JsonConverterFactory factory)
		{
			factory.RegisterConverter(new DocumentConverter());
			factory.RegisterConverter(new DocumentPartConverter());
		}
	}
}
