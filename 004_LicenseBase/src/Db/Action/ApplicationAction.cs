/*
 * Wraps one application row identified by its integer id, loading the full Application from
 * LicenseContext.Current only when first asked for and reusing it afterwards. An instance can be
 * built from an Applications enum value, a raw id or an already loaded Application.
 * CreateApplication and AddProperty insert new rows through DapperExtensions on the shared context
 * connection. GetProperties and GetPropertyInt read the application's properties back.
 */
using DapperExtensions;

namespace LicenseBase.Db.Action
{
    using LicenseBase.Db.Model;
    using LicenseBase.JSON;
    using OnlineBase.Models;
    using System;
    using System.Collections.Generic;

    public class ApplicationAction
    {
        private int _id;

        private Application _application;

        public Application Application
        {
            get
            {
                // The lookup runs at most once per instance while it returns non-null; if it
                // returns null, the lookup is retried on every access.
                if (_application == null)
                    _application = LicenseContext.Current.GetApplication(_id);

                return _application;
            }
        }

        public int Id { get => _id; }

        public ApplicationAction(Applications app)
        {
            _id = (int)app;
        }

        public ApplicationAction(int Id)
        {
            _id = Id;
        }

        public ApplicationAction(Application application)
        {
            _application = application;
            _id = application.Id;
        }

        public static Application CreateApplication(int Id, string name, bool handle)
        {
            Application application = new Application() { Id = Id, Name = name, Handle=handle };
            DapperExtensions.DapperExtensions.Insert(LicenseContext.Current.Connection, application);
            return application;
        }

        public IEnumerable<JSONApplicationProperty> GetProperties()
        {
            var licenseAppliactionProperties = LicenseContext.Current.GetApplicationProperties(this.Id);
            List<JSONApplicationProperty> jsonApplicationProperties = new List<JSONApplicationProperty>();
            foreach (var licenseAppliactionProperty in licenseAppliactionProperties)
            {
                jsonApplicationProperties.Add(new PropertyAction<MultiPropertyType>(licenseAppliactionProperty).GetJsonProductProperty());
            }

            return jsonApplicationProperties;
        }

        public int GetPropertyInt(MultiPropertyType type)
        {
            // This reads through Application.Id rather than _id, so it forces the lazy load first;
            // Convert.ToInt32 gives 0 for a null value.
            return Convert.ToInt32(LicenseContext.Current.GetApplicationProperty(this.Application.Id, type));
        }

        public void AddProperty(MultiPropertyType type, string value)
        {
            var prop = new ApplicationProperty() { Id = Guid.NewGuid(), ApplicationId = this.Application.Id, Type = type, Value = value };
            DapperExtensions.DapperExtensions.Insert(LicenseContext.Current.Connection, prop);
        }
    }
}
