/*
 * Reads and writes license property and setting values through LicenseContext.Current. Static
 * helpers resolve per-user values by walking the user's active licenses, or by asking the context
 * for sums and maxima. Other static helpers insert or delete property rows. Instances carry only a
 * property id, set from a Property<T> or a raw Guid, which GetJsonProductProperty uses to load an
 * application property and convert it to JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DapperExtensions;
using LicenseBase.Db.Model;
using LicenseBase.JSON;
using OnlineBase;
using OnlineBase.Converter;
using OnlineBase.Model;

namespace LicenseBase.Db.Action
{
	public class PropertyAction<T>
	{
		LicenseBase.Db.Model.Property<T> _property = null;
		
		/// <summary>
		/// Id used by GetJsonProductProperty to load the application property.
		/// </summary>
		public Guid propid { get; set; }
		
		public PropertyAction(LicenseBase.Db.Model.Property<T> prop)
		{
			propid = prop.Id;
			
			_property = prop;
		}
		
		public PropertyAction(Guid propid)
		{
			this.propid = propid;
		}
		
		public static string GetPropertyString(Guid userid, MultiPropertyType type, MultiPropertyAction action)
		{
			IEnumerable<UserLicense> usl = LicenseContext.Current.GetActiveUserLicensesByUserId(userid);

			List<string> val = new List<string>();
			
			foreach (var ul in usl)
			{
				// For each license the value falls back from the user-license property to the
				// license property, then to the application property; a license with none of the
				// three adds nothing.
				string stringVal = LicenseContext.Current.GetPropertyByUserLicenseId<string>(ul.Id, type);
				
				if (stringVal == null)
					stringVal = LicenseContext.Current.GetLicensePropertyValueByLicenseId<string>(ul.License_Id, type);
				
				if (stringVal == null)
					stringVal = LicenseContext.Current.GetApplicationPropertyValueByLicenseId<string>(ul.License_Id, type);
				
				if (stringVal != null)
					val.Add(stringVal);
			}
			
			if (val.Count == 0)
				return null;
			
			
			// Sum puts a ";" before every value, so values "a" and "b" give ";a;b"; any other
			// action yields null.
			if (action == MultiPropertyAction.Sum)
			{
				string returnVal = "";
				foreach (string s in val)
				{
					returnVal += ";";
					
					returnVal += s;
				}
				
				return returnVal;
			}
			else
			{
				return null;
			}
		}
		
		public static IEnumerable<LicenseProperty> GetLicensePropertiesByValue(MultiPropertyType type, string value)
		{
			return LicenseContext.Current.GetLicensePropertiesByValue(type, value);
		}
		
		public static int GetPropertyInt(Guid userid, MultiPropertyType type, MultiPropertyAction action)
		{
			switch (action)
			{
					case MultiPropertyAction.Max:
						throw new NotImplementedException();
						
					case MultiPropertyAction.Min:
						throw new NotImplementedException();
						
					case MultiPropertyAction.Sum:
						
						// A missing sum becomes 0, while Max and Min throw
						// NotImplementedException.
						int? val = LicenseContext.Current.GetPropertySumOfType(userid, type);
						if (val.HasValue)
							return val.Value;
						else
							return 0;
			}
			
			return 0;
		}
		
		public static int GetSettingInt(Guid userId, SettingsType type, MultiPropertyAction action)
		{
			switch (action)
			{
				case MultiPropertyAction.Max:
					int? setting = LicenseContext.Current.GetSettingMaxOfType(userId, type);
					if (setting.HasValue)
						return setting.Value;
					else
						return 0;
					
				case MultiPropertyAction.Sum:
					// Unlike Max, which falls back to 0, a missing sum throws, naming the setting
					// type.
					int? settings = LicenseContext.Current.GetSettingSumOfType(userId, type);
					if (settings.HasValue)
						return settings.Value;
					else
						throw new Exception("Missing value for setting: " + type.ToString());
					
				case MultiPropertyAction.Min:
						throw new NotImplementedException();
			}
			
			return 0;
		}
		
		public static bool GetSettingBoolean(Guid userId, SettingsType type, MultiPropertyAction action)
		{
			// Max is true only when the largest setting is above zero. Min reaches GetSettingInt's
			// Min case, which throws NotImplementedException, and any other action throws a plain
			// Exception.
			switch (action)
			{
				case MultiPropertyAction.Max:
					return GetSettingInt(userId, type, MultiPropertyAction.Max) > 0;
					
				case MultiPropertyAction.Min:
					return GetSettingInt(userId, type, MultiPropertyAction.Min) > 0;
			}
			
			throw new Exception();
		}
		
		public static void CreateAppProperty(JSONApplicationProperty prop)
		{
			// Enum.Parse ignores case, and an unknown type name throws before any row is inserted;
			// each row gets a fresh Guid.
			ApplicationProperty m = new ApplicationProperty(){
				ApplicationId = prop.ProductId,
				Type = (MultiPropertyType) Enum.Parse(typeof(MultiPropertyType), prop.Type, true),
				Value = prop.Value,
				Id = Guid.NewGuid()
			};
			
			LicenseContext.Current.Connection.Insert(m);
		}
		
		public static void DeleteAppProperty(Guid id)
		{
			LicenseContext.Current.DeleteAppProperty(id);
		}
		
		public static void DeleteUserLicenseProperty(Guid id)
		{
			LicenseContext.Current.DeleteUserLicenseProperty(id);
		}
		
		public static void CreateUserLicenseProperty(JSONUserLicenseProperty prop)
		{
			// The type is parsed the same case-insensitive way as in CreateAppProperty, and a new
			// Guid becomes the row id.
			UserLicenseProperty m = new UserLicenseProperty(){
				UserLicense_Id = prop.UserLicense_Id,
				Id = Guid.NewGuid(),
				Type = (MultiPropertyType) Enum.Parse(typeof(MultiPropertyType), prop.Type, true),
				Value = prop.Value
		};
			
			LicenseContext.Current.Connection.Insert(m);
		}
		
		public JSONApplicationProperty GetJsonProductProperty()
		{
			var model = LicenseContext.Current.GetApplicationProperty(propid);
			ModelConverterFactory<IModelBase, OnlineBase.JSON.IJSONBase> converter = JsonConverterFactory.Instance;
			// The converter result is cast through object, so a result of another type throws
			// InvalidCastException.
			return (JSONApplicationProperty) (object) converter.Convert((IModelBase) model);
		}
	}
}
