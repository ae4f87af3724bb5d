using Belsavan.ZalteLor;
using Belsavan.ZalteLor.Http;
using Utils;
using Utils.Logging;
using LogLevel = Belsavan.ZalteLor.LogLevel;

namespace ZenvoNor.HttpServices
{
    /// <summary>
    /// ZalteLor client bound to one manifest, with its log output sent to the application logger
    /// under the package name.
    /// </summary>
    internal class CustomZaltelorReader : ZalteLorClient
    {
        private readonly string _name;
        public readonly string LocalStorageDirectory;
        public CustomZaltelorReader(string name, string localStorageDirectory, string manifestUrl, Locales.HttpConnectionConfig httpConfig)
            : base(localStorageDirectory,
                manifestUrl,
                CreateClient(httpConfig, manifestUrl))
        {
            _name = name;
            LocalStorageDirectory = localStorageDirectory;
            LogMessage += LogMessageCallback;
        }

        private static IZalteLorHttpClient CreateClient(Locales.HttpConnectionConfig config, string manifestUrl)
        {
            // The 3 is passed as-is to the HTTP client.
            return new ZalteLorHttpClient(config.GetHttpConfig(manifestUrl), 3);
        }

        /// <summary>
        /// Maps the library's log levels to the logger's levels; Debug and any unknown level become
        /// Debug.
        /// </summary>
        private void LogMessageCallback(LogLevel level, string message)
        {
            Utils.Logging.LogLevel loggerLevel;
            switch (level)
            {
                case LogLevel.Debug:
                    loggerLevel = Utils.Logging.LogLevel.Debug;
                    break;
                case LogLevel.Information:
                    loggerLevel = Utils.Logging.LogLevel.Info;
                    break;
                case LogLevel.Warning:
                    loggerLevel = Utils.Logging.LogLevel.Warning;
                    break;
                case LogLevel.Error:
                    loggerLevel = Utils.Logging.LogLevel.Error;
                    break;
                default:
                    loggerLevel = Utils.Logging.LogLevel.Debug;
                    break;
            }
            Logger.Log(loggerLevel, "[ZalteLor][" + _name + "] " + message);
        }
    }
}
