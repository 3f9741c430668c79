/*
 * Manages Gar subscriptions for a school id. Each call builds a fresh Gar client, choosing
 * production or test certificate, credentials and default base URL by server type; a GarUrl
 * setting overrides that default URL. Create, update and delete return true on success. On a
 * GarExeption they log it, keep its message in ErrorMessage and return false, while other
 * exceptions propagate.
 */
using LicenseBase.GAR;
using OnlineBase;
using ALTALIXBase;
using System;

namespace LicenseBase.Db.Action
{
	public class GarAction
	{
		public string ErrorMessage { get; set; }

		public Gar NewGar()
		{
			if (ALTALIXSettings.IsProductionServer())
				return new Gar(Settings.GetSetting("GarUrl") ?? "https://abonnement.gar.education.fr/", Resources.GAR.Certificates.MW_Gar_Cert_Production, "YOUR_CERTIFICATE_PASSWORD", "YOUR_GAR_RESOURCE_ID");
			else
				return new Gar(Settings.GetSetting("GarUrl") ?? "https://abonnement.partenaire.test-gar.education.fr/", Resources.GAR.Certificates.MW_Gar_Cert_Debug, "YOUR_TEST_CERTIFICATE_PASSWORD", "YOUR_GAR_TEST_RESOURCE_ID");
		}

		public bool CreateAccount(string schoolId, DateTime startDate, DateTime endDate)
		{
			try
			{
				// The school id is passed twice, in the first and the last argument positions.
				NewGar().CreateSubscription(schoolId, startDate, endDate, schoolId);
				return true;
			}
			catch (GarExeption e)
			{
				ErrorMessage = e.Message;
				Log.Error(e.Message);
				return false;
			}
		}

		public bool UpdateAccount(string schoolId, DateTime startDate, DateTime endDate)
		{
			try
			{
				NewGar().UpdateSubscription(schoolId, startDate, endDate);
				return true;
			}
			catch (GarExeption e)
			{
				ErrorMessage = e.Message;
				Log.Error(e.Message);
				return false;
			}
		}

		public bool DeleteAccount(string schoolId)
		{
			try
			{
				NewGar().DeleteSubscription(schoolId);
				return true;
			}
			catch (GarExeption e)
			{
				ErrorMessage = e.Message;
				Log.Error(e.Message);
				return false;
			}
		}
	}
}
