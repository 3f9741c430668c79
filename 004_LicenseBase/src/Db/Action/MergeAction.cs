/*
 * Merges one customer account into another by moving its users, driven by an invite row that links
 * the invited user to the inviting customer. The usual order is: IsMergeLegal validates the pair,
 * CreateInviteGuid stores or reuses the invite and mails its link, and GetMergeInfo shows names
 * and user count. MergeCustomers then checks the invited user's password, extends the inviter's
 * license end date by the invited license value, moves every user across and terminates the
 * emptied customer. MergeFromTools moves users with no license checks at all.
 */
using LicenseBase.Db.Model;
using LicenseBase.JSON;
using LicenseBase.JSON.Cleverbridge;
using ALTALIXBase;
using OnlineBase;
using OnlineBase.Models;
using System;

namespace LicenseBase.Db.Action
{
	public class MergeAction
	{
		private Guid _id;
		public Guid Id => _id;

		private InviteToCustomerModel _invite;
		public InviteToCustomerModel Invite
		{
			get
			{
				// A missing invite stays null and is re-queried on each access; GetMergeInfo and
				// MergeCustomers turn that into InviteDoesNotExist.
				if (_invite == null)
					_invite = LicenseContext.Current.GetInviteToCustomer(Id);

				return _invite;
			}
		}

		public MergeAction(Guid inviteid)
		{
			_id = inviteid;
		}


		public JSONMergeInformation GetMergeInfo()
		{
			if (Invite == null)
				throw new InviteDoesNotExist();

			var inviterca = new CustomerAction(Invite.Customer_Id);
			// The invited customer is found through the invited user's current customer, not
			// stored in the invite.
			var invitedca = new CustomerAction(new UserAction(Invite.User_Id).User.Customer_Id);
			return new JSONMergeInformation { InvitedCustomerName = invitedca.Customer.Name, InviterCustomerName = inviterca.Customer.Name, UserCount = invitedca.GetUserCount() };
		}
		public static void CreateInviteGuid(string emailinvited, Guid inviterid, string message, Applications app)
		{
			var inviter_user = UserAction.Get(inviterid);
			var invited_user = UserAction.Get(emailinvited);

			if (invited_user == null)
				throw new UserDoesNotExist();

			// This runs with no app, so the product-specific rejections are skipped; any exception
			// it throws stops the call before an invite is written.
			IsMergeLegal(inviter_user.Customer_Id, invited_user.Id, null);

			if (!inviter_user.Admin)
				throw new UserIsNotAdmin();

			// An existing invite for the same user and customer is reused, so repeat invitations
			// send the same merge id.
			var invite = LicenseContext.Current.GetInviteToCustomerByInvitedUserAndCustomer(invited_user.Id, inviter_user.Customer_Id);
			if (invite == null)
			{
				invite = new InviteToCustomerModel {Id = Guid.NewGuid(), User_Id = invited_user.Id, Customer_Id = inviter_user.Customer_Id };
				DapperExtensions.DapperExtensions.Insert<InviteToCustomerModel>(LicenseContext.Current.Connection, invite, null);
			}

			string root;
			// ALTALIX invites link to this site's root; any other app uses the hardcoded MVO root
			// URL setting.
			if (app == Applications.ALTALIX)
				root = $"{Settings.GetSiteRoot()}/account/MergeCustomers?mergeid={invite.Id}";
			else
				root = $"{ALTALIXSettings.MVOHardcodedRootUrl}account/MergeCustomers?mergeid={invite.Id}";


			var invitingca = new CustomerAction(inviter_user.Customer_Id);
			var invitedca = new CustomerAction(invited_user.Customer_Id);
			
			MailAction.SendCustomerInviteMail(invited_user, message, root, inviter_user, invitingca.Customer.Name, app, invitedca.GetUserCount(), invitedca.Customer.Name);
		}


		public static void MergeFromTools(Guid primary, Guid secondary)
		{
			MergeCustomersMoveUsers(primary, secondary);
			// This skips IsMergeLegal and license extension entirely: users move first, then the
			// secondary customer is terminated.
			new CustomerAction(secondary).Terminate();
		}


		/// <Summary>Used to finalize a merge from the MergeCustomers html site</Summary>
		public void MergeCustomers(string password)
		{
			if (Invite == null)
				throw new InviteDoesNotExist();

			var inviteduser = UserAction.Get(Invite.User_Id);

			// The password checked belongs to the invited user, not to the inviter.
			if (UserLogin.GetUserAndValidatePassword(inviteduser.Email, password) == null)
				throw new UserAction.InvalidPassword();

			//We only need to do life expansion if the user is changing customer
			if (IsMergeLegal(Invite.Customer_Id, Invite.User_Id))
			{
				var inviterca = new CustomerAction(Invite.Customer_Id);
				var invitedca = new CustomerAction(new UserAction(Invite.User_Id).User.Customer_Id);

				{
					// This ALTALIX block, mirrored below for MVO, acts only when both licenses
					// have end dates. The inviter's count becomes its subscription's next count
					// plus the invited count. The invited license's remaining man-days are spread
					// over that new count and added to the inviter's end date, which is sent to
					// the billing subscription and then saved. Example: 120 remaining man-days,
					// next count 5 and invited count 3 give 8 seats, and 120 / 8 = 15 extra days.
					var inviterswslicense = inviterca.GetALTALIXLicense();
					var invitedswslicense = invitedca.GetALTALIXLicense();
					if ((invitedswslicense != null) && (invitedswslicense.ExpireDate != null))
					{
						if (inviterswslicense.ExpireDate != null)
						{
							var subaction = new SubscriptionAction((new LicenseAction(inviterswslicense.Id)).GetSubscriptionId());
							int newswscount = subaction.GetNextCount() + invitedswslicense.Count;
							var inviterswslicenseaction = new LicenseAction(inviterswslicense.Id);
							// The count change happens before the invited license's remaining
							// value is read, and the division below uses the same new count.
							inviterswslicenseaction.ChangeCountSecondCall(newswscount, true);
							var invitedswslicenseaction = new LicenseAction(invitedswslicense.Id);
							double invitedremainingdate = invitedswslicenseaction.GetRemainingValueInManDays();
							// No time is added when the invited license has no remaining value.
							if (invitedremainingdate > 0)
							{
								double manDaysMore = invitedremainingdate / Convert.ToDouble(newswscount);
								var newDate = inviterswslicense.ExpireDate.Value.AddDays(manDaysMore);
								CleverbridgeActionNew.UpdateNextBillingDate(inviterswslicenseaction.GetSubscriptionId(), newDate);
								inviterswslicenseaction.SetExpireDate(newDate);
							}
						}
					}
				}
				{
					// IsMergeLegal rejects an invited customer that holds both products, so at
					// most one of these two blocks changes anything.
					var invitermvolicense = inviterca.GetMVOLicense();
					var invitedmvolicense = invitedca.GetMVOLicense();
					if ((invitedmvolicense != null) && (invitedmvolicense.ExpireDate != null))
					{
						if (invitermvolicense.ExpireDate != null)
						{
							var subaction = new SubscriptionAction((new LicenseAction(invitermvolicense.Id)).GetSubscriptionId());
							int newmvocount = subaction.GetNextCount() + invitedmvolicense.Count;
							var invitermvolicenseaction = new LicenseAction(invitermvolicense.Id);
							invitermvolicenseaction.ChangeCountSecondCall(newmvocount, true);
							var invitedmvolicenseaction = new LicenseAction(invitedmvolicense.Id);
							double invitedremainingdate = invitedmvolicenseaction.GetRemainingValueInManDays();
							if (invitedremainingdate > 0)
							{
								double manDaysMore = invitedremainingdate / Convert.ToDouble(newmvocount);
								var newDate = invitermvolicense.ExpireDate.Value.AddDays(manDaysMore);
								CleverbridgeActionNew.UpdateNextBillingDate(invitermvolicenseaction.GetSubscriptionId(), newDate);
								invitermvolicenseaction.SetExpireDate(newDate);
							}
						}
					}
				}


				// The invited user's customer is read again here. Users move first and termination
				// comes after, so the emptied customer is closed last.
				MergeCustomersMoveUsers(Invite.Customer_Id, new UserAction(Invite.User_Id).User.Customer_Id);
				invitedca.Terminate();
			}
		}


		/// <summary>
		/// First step of a paid merge: it only prices the change and returns
		/// "oldCount;newCount;newDate" in ResultMessage, while the confirmed change happens in
		/// MergeCustomers. ALTALIX takes precedence when both apply; with no matching pair it returns
		/// null.
		/// </summary>
		public static CBJSONUpdateSubscriptionItemResponse CreateInviteFirstCall(Guid inviter_user_id, Guid invited_user_id, Applications app)
        {
			UserAction inviter = new UserAction(inviter_user_id);
			if (!inviter.User.Admin)
				throw new UserIsNotAdmin();

			IsMergeLegal(inviter.User.Customer_Id, invited_user_id, app);

			UserAction invited = new UserAction(invited_user_id);

			var invitercaction = new CustomerAction(inviter.User.Customer_Id);
			var invitedcaction = new CustomerAction(invited.User.Customer_Id);

			CBJSONUpdateSubscriptionItemResponse response = null;
			if ((invitercaction.GetALTALIXLicense() != null) && (invitedcaction.GetALTALIXLicense() != null))
			{
				var inviteracti = new LicenseAction(invitercaction.GetALTALIXLicense().Id);

				// The current count reported is the invited license count. Adding the inviter's 5
				// to an invited 3 gives 8, and the invited license's remaining man-days divided by
				// 8 become extra days on the inviter's end date, which appear only in the message.
				int currentswscount = invitedcaction.GetALTALIXLicense().Count;
				int newswscount = currentswscount + inviteracti.License.Count;
				var invitediaction = new LicenseAction(invitedcaction.GetALTALIXLicense().Id);
				double manDaysMore = invitediaction.GetRemainingValueInManDays() / Convert.ToDouble(newswscount);
				var newDate = invitercaction.GetALTALIXLicense().ExpireDate.Value.AddDays(manDaysMore);

				response = inviteracti.ChangeCountFirstCall(newswscount);
				response.ResultMessage = $"{currentswscount};{newswscount};{newDate.ToShortDateString()}";
			}
			else if ((invitercaction.GetMVOLicense() != null) && (invitedcaction.GetMVOLicense() != null))
			{
				var inviteracti = new LicenseAction(invitercaction.GetMVOLicense().Id);

				int currmvocount = invitedcaction.GetMVOLicense().Count;
				int newmvocount = currmvocount + inviteracti.License.Count;
				var invitediaction = new LicenseAction(invitedcaction.GetMVOLicense().Id);
				double manDaysMore = invitediaction.GetRemainingValueInManDays() / Convert.ToDouble(newmvocount);
				var newDate = invitercaction.GetMVOLicense().ExpireDate.Value.AddDays(manDaysMore);

				response = inviteracti.ChangeCountFirstCall(newmvocount);
				response.ResultMessage = $"{currmvocount};{newmvocount};{newDate.ToShortDateString()}";
			}

			return response;
        }

		

		/// <summary>
		/// Each failed check throws instead of returning false, so true is the only non-throwing
		/// outcome. If either inviter license has no end date, the invited customer must hold
		/// neither product. An inviter license past its end date throws LicenseExpired. Each
		/// product the invited side holds must also exist on the inviter side, and the inviter
		/// needs at least one of the two.
		/// </summary>
		public static bool IsMergeLegal(Guid inviter_customer_id, Guid invited_user_id, Applications? app = null)
		{
			//Verify that user exist
			UserAction invited = new UserAction(invited_user_id);
			if (invited.User == null)
				throw new UserDoesNotExist();

			//Verify customer if different
			if (invited.User.Customer_Id == inviter_customer_id)
				throw new UserAlreadyOnSameCustomer();

			//Verify admin
			if (!invited.User.Admin)
				throw new UserIsNotAdmin();

			var inviter_ca = new CustomerAction(inviter_customer_id);
			var invited_ca = new CustomerAction(invited.User.Customer_Id);

			//Verify that no license is a purchaser
			var invited_license_mvo = invited_ca.GetMVOLicense();
			var invited_license_altalix = invited_ca.GetALTALIXLicense();

			if (invited_license_mvo != null && invited_license_mvo.OfficePurchase)
				throw new NoInviteFromCurrentAccount();

			if (invited_license_altalix != null && invited_license_altalix.OfficePurchase)
				throw new NoInviteFromCurrentAccount();

			//Verify that product is the same
			if (invited_license_mvo != null && invited_license_altalix != null)
				throw new NoInviteFromCurrentAccount();

			//Verify if this is a ALTALIX purchase thus not possible
			if (app!=null && app.Value == Applications.ALTALIX && invited_license_mvo != null)
				throw new NoInviteFromCurrentAccount();

			//Verify if this is a MVO purchase thus not possible
			if (app != null && app.Value == Applications.MVO && invited_license_altalix != null)
				throw new NoInviteFromCurrentAccount();

			var inviter_license_mvo = inviter_ca.GetMVOLicense();
			var inviter_license_altalix = inviter_ca.GetALTALIXLicense();
            if ((inviter_license_mvo != null && inviter_license_mvo.ExpireDate == null) || (inviter_license_altalix != null && inviter_license_altalix.ExpireDate == null))
			{
				if (invited_license_mvo != null || invited_license_altalix != null)
					throw new NoInviteFromCurrentAccount();
			}

			if (inviter_license_mvo != null)
			{
				if (inviter_license_mvo.ExpireDate != null)
				{
					if (DateTime.Now.CompareTo(inviter_license_mvo.ExpireDate) > 0)
						throw new LicenseExpired();
				}
			}

			if (inviter_license_altalix != null)
			{
				if (inviter_license_altalix.ExpireDate != null)
				{
					if (DateTime.Now.CompareTo(inviter_license_altalix.ExpireDate) > 0)
						throw new LicenseExpired();
				}
			}


			if (invited_license_mvo != null && inviter_license_mvo == null)
				throw new NoInviteFromCurrentAccount();
			if (invited_license_altalix != null && inviter_license_altalix == null)
				throw new NoInviteFromCurrentAccount();

			if (inviter_license_mvo == null && inviter_license_altalix == null)
				throw new NoInviteFromCurrentAccount();

			return true;
		}

		/// <summary>
		/// For a paid purchase the invited customer must have no MVO or ALTALIX licence at all.
		/// </summary>
		public static bool IsCBPurchaseMergeLegal(Guid inviter_customer_id, Guid invited_user_id)
		{
			// Unlike IsMergeLegal, this checks nothing about the inviter customer.
			var invited = new UserAction(invited_user_id);

			if (invited.User == null)
				throw new UserDoesNotExist();

			//Verify customer if different
			if (invited.User.Customer_Id == inviter_customer_id)
				throw new UserAlreadyOnSameCustomer();

			//Verify admin  
			if (!invited.User.Admin)
				throw new UserIsNotAdmin();

			var invited_ca = new CustomerAction(invited.User.Customer_Id);
			var invited_license_mvo = invited_ca.GetMVOLicense();
			var invited_license_altalix = invited_ca.GetALTALIXLicense();

			if (invited_license_mvo != null)
				throw new NoInviteFromCurrentAccount();

			if (invited_license_altalix != null)
				throw new NoInviteFromCurrentAccount();

			return true;
		}
		/// <summary>
		/// The inviter's licenses are read once, before the loop. Each user of the invited customer
		/// loses pending invites and is moved. The user then gets the inviter's MVO or ALTALIX
		/// license only if HasLicense reports that product, and the free-view license whenever one
		/// exists. Finally, the user's licenses tied to the old customer id are removed.
		/// </summary>
		private static void MergeCustomersMoveUsers(Guid inviterid, Guid invitedid)
		{
			var invitedcaction = new CustomerAction(invitedid);
			var users = invitedcaction.GetUsers();
			var inviterCaction = new CustomerAction(inviterid);
			var mvolicense = inviterCaction.GetMVOLicense();
			var swslicense = inviterCaction.GetALTALIXLicense();
			var freeview = inviterCaction.GetFreeViewLicense();
			foreach (var user in users)
			{
				var ua = new UserAction(user);
				ua.DeleteAllInviteToCustomer();
				ua.MoveUser(inviterid);
				if (mvolicense != null && ua.HasLicense(Applications.MVO))
					ua.AddLicense(mvolicense.Id);
				if (swslicense != null && ua.HasLicense(Applications.ALTALIX))
					ua.AddLicense(swslicense.Id);
				if (freeview != null)
					ua.AddLicense(freeview.Id);

				//Remove all users without license
				ua.DeleteUserLicensesFromCustomer(invitedcaction.Customer.Id);
			}
		}

		/// <summary>
		/// The exception types below carry the string keys passed to BaseException and are thrown
		/// by the checks above.
		/// </summary>
		public class UserDoesNotExist : OnlineBase.BaseException
		{
			public UserDoesNotExist() : base("user_does_not_exist") { }
		}
		public class UserIsNotAdmin : OnlineBase.BaseException
		{
			public UserIsNotAdmin() : base("user_is_not_admin") { }
		}

		public class NoInviteFromCurrentAccount : OnlineBase.BaseException
		{

			public NoInviteFromCurrentAccount() : base("cant_invite_with_current_accounts")
			{
			}
		}
		public class LicenseExpired : OnlineBase.BaseException
		{

			public LicenseExpired() : base("license_expired")
			{
			}
		}
		public class UserAlreadyOnSameCustomer : OnlineBase.BaseException
		{
			public UserAlreadyOnSameCustomer() : base("user_on_same_customer") { }
		}
		public class InviteDoesNotExist : OnlineBase.BaseException
		{
			public InviteDoesNotExist() : base("invite_does_not_exist") { }
		}
	}
}
