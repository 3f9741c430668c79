/*
 * Maps an Application database model to its JSON form by copying the handle, id and name, and
 * nothing else.
 */
using LicenseBase.Db.Model;
using OnlineBase.Converter;
using OnlineBase.JSON;

namespace LicenseBase.JSON.Converter
{
	public class ApplicationConverter : JsonConverter<Application>
	{
		public override IJSONBase ConvertToJson(Application application)
		{
			var result = new JSONApplication()
			{
				Handle = application.Handle,
				Id = application.Id,
				Name = application.Name
			};
			return result;
		}
	}
}
