/*
 * Maps an external login entry to its JSON form, copying only the email and provider. The JSON
 * object is built with a null constructor argument.
 */
using LicenseBase.Db.Model;
using OnlineBase.Converter;
using OnlineBase.JSON;

namespace LicenseBase.JSON.Converter
{
	public class ExternalLoginEntryConverter : JsonConverter<ExternalLoginEntry>
	{
		public override IJSONBase ConvertToJson(ExternalLoginEntry entry)
		{
			var result = new JSONExternalLoginEntry(null)
			{
				Email = entry.Email,
				Provider = entry.Provider
			};
			return result;
		}
	}
}
