/*
 * Converters that turn database user, setting, payment, application property, customer and license
 * models into their JSON counterparts, each by creating a fresh JSON object and copying fields
 * across. User conversions are layered. UserConverter.CopyUserData fills the shared user fields.
 * The access and extended converters call it first, and then their own CopyUserData adds their
 * extra fields to the same object. The customer and license converters wrap the model in a
 * lazy-loaded object to read counts and related values.
 */
using LicenseBase.Db.LazyLoad;
using LicenseBase.Db.Model;
using OnlineBase.Converter;
using OnlineBase.JSON;

namespace LicenseBase.JSON.Converter {


	/// <summary>
	/// Fills only id, name and email; unlike UserConverter, it sets no admin, date, data center or
	/// customer fields.
	/// </summary>
	public class UserConverterSimple : JsonConverter<DbSimpleUser>
	{
		/// <summary>
		/// Converts the PostgreSQl object to the JSON representation
		/// </summary>
		public override IJSONBase ConvertToJson(DbSimpleUser user)
		{
			JSONSimpleUser returnJsonUser = new JSONSimpleUser();

			CopyUserData(user, returnJsonUser);

			return returnJsonUser;
		}


		/// <summary>
		/// Writes into an existing object and leaves its other properties untouched.
		/// </summary>
		public static void CopyUserData(DbSimpleUser user, JSONSimpleUser jsonuser)
		{
			jsonuser.UserId = user.Id;
			jsonuser.Name = user.Name;
			jsonuser.Email = user.Email;
		}
	}

	public class UserConverterWithAccess : JsonConverter<DbUserWithAccess> {
		public override IJSONBase ConvertToJson(DbUserWithAccess user)
		{
			JSONUserWithAccess returnJsonUser = new JSONUserWithAccess();
			// The first step treats the arguments as DbUser and JSONUser, so every base user field
			// is set before the license flags are added.
			UserConverter.CopyUserData(user, returnJsonUser);
			// Without a class qualifier, this resolves to the overload below in this class, not to
			// UserConverter's.
			CopyUserData(user, returnJsonUser);
			return returnJsonUser;
		}

		/// <summary>
		/// Sets only the two license flags, so a complete object also needs
		/// UserConverter.CopyUserData.
		/// </summary>
		public static void CopyUserData(DbUserWithAccess user, JSONUserWithAccess jsonuser)
		{
			jsonuser.HasMVOLicense = user.HasMVOLicense;
			jsonuser.HasALTALIXLicense = user.HasALTALIXLicense;
		}

	}

	public class UserConverterExtended : JsonConverter<UserLazyLoaded>
	{
		public override IJSONBase ConvertToJson(UserLazyLoaded user)
		{
			JSONUserExtended returnJsonUser = new JSONUserExtended();
			// This is the same two-step fill as UserConverterWithAccess: base user fields first,
			// then the customer name, the access and license flags, and the external logins.
			UserConverter.CopyUserData(user, returnJsonUser);
			CopyUserData(user, returnJsonUser);

			return returnJsonUser;
		}

		public static void CopyUserData(UserLazyLoaded user, JSONUserExtended jsonuser)
		{
			jsonuser.Customername = user.Customername;
			jsonuser.HasALTALIXAccess = user.HasALTALIXAccess;
			jsonuser.HasMVOAccess = user.HasMVOAccess;
			jsonuser.HasALTALIXLicense = user.HasALTALIXLicense;
			// The external login value is assigned as it stands, with no per-entry conversion
			// through ExternalLoginEntryConverter.
			jsonuser.ExternalLoginEntrys = user.ExternalLogin;
			jsonuser.HasMVOLicense = user.HasMVOLicense;
		}
	}

	public class UserPropertyConverter : JsonConverter<UserSetting>
	{
		public override IJSONBase ConvertToJson(UserSetting userproperty)
		{
			JSONUserProperty returnJsonUserproperty = new JSONUserProperty();
			returnJsonUserproperty.Id = userproperty.Id;
			returnJsonUserproperty.UserId = userproperty.UserId;
			returnJsonUserproperty.Value = userproperty.Value;
			// Type is turned into text with ToString, so the JSON carries a string rather than the
			// Type value itself.
			returnJsonUserproperty.Type = userproperty.Type.ToString();
			
			return returnJsonUserproperty;
		}
	}

	public class UserLicensePropertyConverter : JsonConverter<UserLicenseProperty>
	{
		public override IJSONBase ConvertToJson(UserLicenseProperty userproperty)
		{
			JSONUserLicenseProperty returnJsonUserproperty = new JSONUserLicenseProperty();
			returnJsonUserproperty.Id = userproperty.Id;
			returnJsonUserproperty.UserLicense_Id = userproperty.UserLicense_Id;
			returnJsonUserproperty.Value = userproperty.Value;
			// This is the same mapping as UserPropertyConverter, but keyed by UserLicense_Id
			// instead of a user id.
			returnJsonUserproperty.Type = userproperty.Type.ToString();
			
			return returnJsonUserproperty;
		}
	}

	public class PaymentConverter : JsonConverter<Payment>
	{
		public override IJSONBase ConvertToJson(Payment payment)
		{
			JSONPayment returnJsonPayment = new JSONPayment();
			returnJsonPayment.Amount = payment.Amount;
			returnJsonPayment.Currency = payment.Currency;
			returnJsonPayment.Date = payment.Date;
			returnJsonPayment.NoUsers = payment.NoUsers;
			returnJsonPayment.PdfUrl = payment.PdfUrl;
			// The name is the last path segment of PdfUrl. For example, a URL ending in
			// /invoices/a17.pdf gives a17.pdf, and a null PdfUrl gives a null name.
			returnJsonPayment.PdfName = System.IO.Path.GetFileName(payment.PdfUrl);
			returnJsonPayment.NextPaymentDate = payment.NextPaymentDate;

			return returnJsonPayment;
		}
	}

	public class AppPropertyConverter : JsonConverter<ApplicationProperty>
	{
		public override IJSONBase ConvertToJson(ApplicationProperty appproperty)
		{
			JSONApplicationProperty returnJsonAppproperty = new JSONApplicationProperty();
			returnJsonAppproperty.Id = appproperty.Id;
			// The application id is exposed under the JSON name ProductId.
			returnJsonAppproperty.ProductId = appproperty.ApplicationId;
			returnJsonAppproperty.Value = appproperty.Value;
			returnJsonAppproperty.Type = appproperty.Type.ToString();

			return returnJsonAppproperty;
		}

		public JSONApplicationProperty ConvertToJsonWithChildObjects() {
			return null;
		}
	}

	public class CustomerConverter : JsonConverter<Customer>
	{
		public override IJSONBase ConvertToJson(Customer customer)
		{
			CustomerLazyLoaded customerLazyLoaded = new CustomerLazyLoaded(customer);

			JSONCustomer returnJsonCustomer = new JSONCustomer();
			returnJsonCustomer.Id = customer.Id;
			returnJsonCustomer.Name = customer.Name;
			// The wrapper supplies user ids and licenses. Both are copied into lists only to take
			// their counts, so every entry is enumerated on each conversion.
			returnJsonCustomer.Usercount = System.Linq.Enumerable.ToList(customerLazyLoaded.UserIds).Count;
			returnJsonCustomer.Licensecount = System.Linq.Enumerable.ToList(customerLazyLoaded.Licenses).Count;
			returnJsonCustomer.Active = customer.Active;
			returnJsonCustomer.CreateDate = customer.CreateDate;
			returnJsonCustomer.Purpose = customer.Purpose;
			
			return returnJsonCustomer;
		}

		public JSONCustomer ConvertToJsonWithChildObjects() {
			return null;
		}
	}

	public class LicenseConverter : JsonConverter<License>
	{
		public override IJSONBase ConvertToJson(License license)
		{
			// Plain fields come from the license itself. The application name, used count and
			// office purchase come from this wrapper.
			LicenseLazyLoaded licenseLazyLoaded = new LicenseLazyLoaded(license);

			JSONLicense returnJsonLicense = new JSONLicense();
			returnJsonLicense.Id = license.Id;
			returnJsonLicense.Active = license.Active;
			returnJsonLicense.ApplicationId = license.ApplicationId;
			returnJsonLicense.AutoAssign = license.AutoAssign;
			returnJsonLicense.Count = license.Count;
			returnJsonLicense.Customer_Id = license.Customer_Id;
			returnJsonLicense.ExpireDate = license.ExpireDate;
			returnJsonLicense.Key = license.Key;
			returnJsonLicense.AppName = licenseLazyLoaded.ApplicationName;
			returnJsonLicense.UsedCount = licenseLazyLoaded.UsedCount;
			returnJsonLicense.OfficePurchase = licenseLazyLoaded.OfficePurchase;
			return returnJsonLicense;
		}

		public JSONCustomer ConvertToJsonWithChildObjects()
		{
			return null;
		}
	}

	public class UserConverter : JsonConverter<DbUser>
	{
		/// <summary>
		/// Converts the PostgreSQl object to the JSON representation
		/// </summary>
		public override IJSONBase ConvertToJson(DbUser user)
		{
			JSONUser returnJsonUser = new JSONUser();

			CopyUserData(user, returnJsonUser);

			return returnJsonUser;
		}

		/// <summary>
		/// Fills every base user field. UserConverterWithAccess and UserConverterExtended reuse it
		/// before adding their own fields.
		/// </summary>
		public static void CopyUserData(DbUser user, JSONUser jsonuser)
		{
			jsonuser.UserId = user.Id;
			jsonuser.Name = user.Name;
			jsonuser.Email = user.Email;
			jsonuser.Admin = user.Admin;
			jsonuser.Datacenter = user.PreferredDataCenter;
			jsonuser.LastLogin = user.LastLogin;
			jsonuser.Active = user.Active;
			jsonuser.Customerid = user.Customer_Id;
			jsonuser.CreateDate = user.CreateDate;
			// LastLogin is sent twice: once as a date, and once as milliseconds since the epoch,
			// which is -1 when there is no login.
			jsonuser.LastLoginMilis = ConvertDateTimeToMili(user.LastLogin);
			jsonuser.DisableDate = user.DisableDate;
		}

		/// <summary>
		/// Works from raw ticks and ignores DateTimeKind, so a local time is not shifted to UTC
		/// before counting.
		/// </summary>
		public static long ConvertDateTimeToMili(System.DateTime? time)
		{
			// 621355968000000000 refers to Jan 1, 1970 12:00am - and is absolute
			// 10000 refers to the division from ticks to milliseconds

			if (time == null)
			{	// As specified by this Converter - this is a default value, if no value of time is set
				return -1;
			}
			// Example: a time 1.5 seconds past the epoch has 15000000 more ticks than the offset,
			// so 15000000 / 10000 = 1500. Earlier times give negative results, and integer
			// division drops sub-millisecond ticks.
			return (((System.DateTime)time).Ticks - 621355968000000000) / 10000;
		}
	}

}
