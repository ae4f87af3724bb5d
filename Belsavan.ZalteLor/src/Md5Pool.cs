/*
 * Keeps a reusable set of MD5 hashers so concurrent callers can hash streams without each building
 * a provider: ComputeHash takes one from a thread-safe bag, hashes, and puts it back.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;

namespace Belsavan.ZalteLor
{
    internal class Md5Pool : System.IDisposable
    {
        private readonly ConcurrentBag<MD5CryptoServiceProvider> _pool = new ConcurrentBag<MD5CryptoServiceProvider>();
        public Md5Pool(int defaultConcurrency)
        {
            for (var i = 0; i < defaultConcurrency; i++)
            {
                _pool.Add(new MD5CryptoServiceProvider());
            }
        }

        private MD5CryptoServiceProvider Get()
        {
            // An empty bag yields a fresh provider instead of waiting, and Store later adds it, so
            // the pool can grow past the starting count.
            return _pool.TryTake(out var result) ? result : new MD5CryptoServiceProvider();
        }

        private void Store(MD5CryptoServiceProvider md5)
        {
            _pool.Add(md5);
        }

        public byte[] ComputeHash(Stream data)
        {
            MD5CryptoServiceProvider provider = null;
            try
            {
                provider = Get();
                return provider.ComputeHash(data);
            }
            finally
            {
                // The provider stays null only if Get threw, so a hasher is returned even when
                // hashing the stream throws.
                if (provider != null)
                {
                    Store(provider);
                }
            }
        }

        public void Dispose()
        {
            while (_pool.TryTake(out var result))
            {
                result.Dispose();
            }
        }
    }
}
