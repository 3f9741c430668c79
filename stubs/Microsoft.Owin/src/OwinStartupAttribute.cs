// Stand-in for the Microsoft.Owin package (Katana), written for this project: names the class whose
// Configuration(IAppBuilder) method builds the site's OWIN pipeline.
using System;

namespace Microsoft.Owin
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class OwinStartupAttribute : Attribute
    {
        public OwinStartupAttribute(Type startupType) : this(string.Empty, startupType)
        {
        }

        public OwinStartupAttribute(string friendlyName, Type startupType)
        {
            FriendlyName = friendlyName;
            StartupType = startupType;
        }

        public string FriendlyName { get; private set; }

        public Type StartupType { get; private set; }
    }
}
