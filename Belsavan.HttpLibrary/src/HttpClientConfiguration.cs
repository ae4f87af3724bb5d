/*
 * Holds the settings of one shared HTTP client and gives them value equality, so configurations
 * with the same proxy, redirect, timeout, connection limit and base address select the same cached
 * client. The hash code is computed once, from those five values, when the object is built; every
 * field is readonly, so it cannot go stale. In the constructors, field initializers run first,
 * then the private constructor, then the body of the base-address constructor.
 */
using System;

namespace Belsavan.HttpLibrary
{
	public class HttpClientConfiguration : IEquatable<HttpClientConfiguration>
	{
		public readonly bool UseDefaultProxyWithUserCredentials = true;
		public readonly bool AllowRedirect = true;
		public readonly int TimeoutMs = 10*1000;
		public readonly int ConnectionLimit = 2;
		public readonly Uri BaseAddress;
		private readonly int _hashCode;

		public HttpClientConfiguration(Uri baseAdress, int timeoutMs = 10000, 
			int connectionsLimit = 2, bool useProxy = true, bool allowRedirect = true)
			: this(computeHashcode: false, timeoutMs, useProxy, allowRedirect)
        {
			ConnectionLimit = connectionsLimit;
			if(baseAdress != null)
			{
				if(!baseAdress.IsAbsoluteUri)
				{
					throw new Exception("Failed to initialize HttpClientConfiguration : Base address has to be a absolute");
				}
				BaseAddress = new Uri(baseAdress.GetLeftPart(UriPartial.Authority));
			}
			// The hash is computed here and not in the private constructor because ConnectionLimit
			// and BaseAddress are only assigned above.
			_hashCode = new { UseDefaultProxyWithUserCredentials, AllowRedirect, TimeoutMs, ConnectionLimit, BaseAddress }.GetHashCode();
        }


		private HttpClientConfiguration(bool computeHashcode, int timeoutMs = 10000, bool useProxy = true, bool allowRedirect = true)
		{
			TimeoutMs = timeoutMs;
			UseDefaultProxyWithUserCredentials = useProxy;
			AllowRedirect = allowRedirect;

			if (computeHashcode)
			{
				_hashCode = new { UseDefaultProxyWithUserCredentials, AllowRedirect, TimeoutMs, ConnectionLimit, BaseAddress }
				.GetHashCode();
			}
		}

		/// <summary>
		/// Leaves BaseAddress null and ConnectionLimit at its initializer value of 2.
		/// </summary>
		public HttpClientConfiguration(int timeoutMs = 10000, bool useProxy = true, bool allowRedirect = true)
			: this(computeHashcode: true, timeoutMs, useProxy, allowRedirect)
		{
		}



		public override int GetHashCode() => _hashCode;

		public bool Equals(HttpClientConfiguration other)
		{
			if (other == null)
			{
				return false;
			}

			// Equal hash codes can collide, so the settings themselves are compared.
			return new { UseDefaultProxyWithUserCredentials, AllowRedirect, TimeoutMs, ConnectionLimit, BaseAddress }
				.Equals(new { other.UseDefaultProxyWithUserCredentials, other.AllowRedirect, other.TimeoutMs, other.ConnectionLimit, other.BaseAddress });
		}

		public override bool Equals(object obj)
		{
			if (!(obj is HttpClientConfiguration))
			{
				return false;
			}

			return Equals((HttpClientConfiguration)obj);
		}
	}
}
