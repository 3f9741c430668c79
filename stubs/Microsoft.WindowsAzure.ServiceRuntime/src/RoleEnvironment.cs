// A stand-in for Microsoft.WindowsAzure.ServiceRuntime, written for this project: the program never runs
// inside an Azure cloud-service role here, so no role environment is available.
namespace Microsoft.WindowsAzure.ServiceRuntime
{
	public static class RoleEnvironment
	{
		public static bool IsAvailable
		{
			get { return false; }
		}
	}
}
