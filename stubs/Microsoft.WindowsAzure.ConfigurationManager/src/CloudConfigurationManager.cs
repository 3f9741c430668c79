// A stand-in for the Microsoft.WindowsAzure.ConfigurationManager package, written for this project:
// there is no Azure service configuration here, so a setting is read from the config file's appSettings.
using System.Configuration;

namespace Microsoft.Azure
{
	public static class CloudConfigurationManager
	{
		public static string GetSetting(string name)
		{
			return ConfigurationManager.AppSettings[name];
		}
	}
}
