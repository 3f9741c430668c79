/*
 * Sends two kinds of localized notice emails to a user: a license-expired notice and a warning
 * that files will be deleted in a given number of days. Each method sets the user's language,
 * fills a Postal template's fields, sends it and logs it. On any error it reports to Elmah and
 * rethrows, so "success" is returned only after a send that didn't throw.
 */
using System;
using LicenseBase.Db.Model;
using Microsoft.AspNet.Identity;
using Newtonsoft.Json;
using OnlineBase;
using OnlineBase.Models;
using OnlineBase.Resources.Language;
using Postal;

namespace LicenseBase.Db.Action
{
	public partial class MailAction
	{
		public static string SendNotifyHasExpiredEmail(DbUser user, Applications app, String url = null)
		{
			try
			{
				// Runs before the subject resource is read, so any language it sets applies to
				// that subject.
				SetLanguage(user.Language);

				dynamic email;
				// Only MVO gets the CB template; every other value, including Undefined, gets the
				// demo template.
				if (app==Applications.MVO)
				{
					email = new Email(Templates.MVONotifyCBLicenseHasExpired.ToString());
					email.Subject = MVOEmails.Notify_Subject_CB_has_expired;
				}
				else 
				{ email = new Email(Templates.MVONotifyDemoLicenseHasExpired.ToString());
					email.Subject = MVOEmails.Notify_Subject_Demo_has_expired;
				}
					

				if (app == Applications.Undefined || app == Applications.SharedWorkspace)
				{
					email.From = "NoReply@noreply-sender.example";
				} else
				{
					email.From = FromMvoEmail;
				}

				email.To = user.Email;
				// Can be null, since url defaults to null.
				email.buyurl = url;
				email.name = user.Name;

				email.Send(); //Cannot await result
				Log.Info("SendMail NotifyHasExpiredEmail to "+email.To);
				return "success";
			}
			catch (Exception error)
			{
				Elmah.ErrorSignal.FromCurrentContext().Raise(error);
				throw;
			}
		}

		public static string SendNotifyDeleteNDaysEmail(DbUser user, Applications app, String url = null, int daysremaining=0)
		{
			try
			{
				SetLanguage(user.Language);

				dynamic email = new Email(Templates.MVONotifyFileDeletionInNDays.ToString());
				// The "{1}" placeholder takes the day count: daysremaining 7 gives "7"; the
				// default gives "0".
				email.Subject = MVOEmails.Notify_Subject_Files_deleted_in.Replace("{1}", "" + daysremaining); 

				email.From = FromMvoEmail;
				email.To = user.Email;
				email.buyurl = url;
				email.admin = user.Admin;
				email.days = daysremaining;
				email.name = user.Name;

				email.Send();
				Log.Info("SendMail NotifyDelete "+daysremaining+" DaysEmail to " + email.To);
				return "success";
			}
			catch (Exception error)
			{
				// Reports to Elmah, then rethrows the original exception to the caller.
				Elmah.ErrorSignal.FromCurrentContext().Raise(error);
				throw;
			}
		}
	}
}
