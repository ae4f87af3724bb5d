/*
 * Supplies the web API server with an HTTP connection built from its config, and turns TLS on when
 * the configured API URL uses the https scheme.
 */
using System;
using Ata = Belsavan;
using Utils= Utils.Locales;
using AtrHttp=Belsavan.HttpClient;

namespace ZenvoNor.HttpServices
{
    class CustomWebApi : Ata.WebAPI.Csharp.ApiServer
    {
        private readonly Utils.HttpApiConfig _config;
        private readonly bool _https;

        public CustomWebApi(Utils.HttpApiConfig apiConfig)
            : base(apiConfig.ApiUrl)
        {
            _config = apiConfig;
            // Uri lowercases the scheme, so an HTTPS URL also matches; an ApiUrl that is not an
            // absolute URI makes this constructor throw.
            _https = new Uri(_config.ApiUrl).Scheme == "https";
        }

        protected override AtrHttp.HttpConnection HttpConnectionProvider()
        {
            return HttpConnectionFactory.Create(_https, _config);
        }
    }
}
