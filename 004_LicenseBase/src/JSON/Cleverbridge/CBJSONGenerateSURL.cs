/*
 * Request holding a target URL, and the response carrying a generated URL plus a result message.
 */
namespace LicenseBase.JSON.Cleverbridge
{
	public class CBJSONGenerateSURL
	{
		public string TargetUrl { get; set; }
	}

	public class CBJSONGenerateSURLResponse
	{
		public string Url { get; set; }
		public string ResultMessage { get; set; }
	}
}
