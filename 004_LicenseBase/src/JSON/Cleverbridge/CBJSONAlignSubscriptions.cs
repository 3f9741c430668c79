/*
 * Request body for aligning a secondary subscription with a primary one, with a mail flag and
 * alignment settings.
 */
namespace LicenseBase.JSON.Cleverbridge
{
	public class CBJSONAlignSubscriptions
	{
		public string PrimarySubscriptionId { get; set; }
		public string SecondarySubscriptionId { get; set; }
		public bool GenerateMail { get; set; }
		public AlignmentSettings AlignmentSettings { get; set; }
	}
}
