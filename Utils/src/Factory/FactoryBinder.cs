using System;
using System.Collections.Specialized;
using System.Configuration;
using Factory.Base;

namespace Factory
{
    /// <summary>
    /// Creates the frontend and OS modules that the exe's config names (appSettings
    /// "FrontendFactory" and "OperatingSystemFactory", each an assembly-qualified type name), so the
    /// core never references a module. Without a frontend module the plain FrontendFactory serves.
    /// </summary>
    public static class FactoryBinder
    {
        private static FrontendFactory _frontend;

        public static FrontendFactory Frontend => _frontend ?? (_frontend = new FrontendFactory());

        public static OperatingSystemFactory OS { get; private set; }

        public static void Bind(NameValueCollection settings = null)
        {
            settings = settings ?? ConfigurationManager.AppSettings;
            OS = Create<OperatingSystemFactory>(settings["OperatingSystemFactory"]);
            _frontend = Create<FrontendFactory>(settings["FrontendFactory"]);
        }

        private static T Create<T>(string typeName) where T : class
        {
            if (string.IsNullOrWhiteSpace(typeName))
                return null;
            return (T)Activator.CreateInstance(Type.GetType(typeName, true));
        }
    }
}
