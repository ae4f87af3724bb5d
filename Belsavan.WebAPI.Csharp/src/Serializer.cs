/*
 * Turns an object's public instance fields into a URL-encoded "name=value" string for queries and
 * form bodies. A private instance per runtime type holds that type's field list, built by
 * reflection and cached in a concurrent dictionary. Serialize fetches it through Get, then walks
 * the fields in order, skipping nulls, escaping names and values, and rejecting values that are
 * not simple types.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Belsavan.WebAPI.Csharp
{
    public class Serializer
    {
        private readonly FieldInfo[] _fields;
        private static readonly ConcurrentDictionary<Type, Serializer> Cache = new ConcurrentDictionary<Type, Serializer>();

        private Serializer(Type type)
        {
            var fields = type.GetFields(BindingFlags.Public | BindingFlags.Instance);
            // Fields marked NonSerialized are dropped once here, per type.
            _fields = fields.Where(fi => !fi.IsNotSerialized).ToArray();
        }

        private Serializer()
        {

        }

        protected static Serializer Get(Type t)
        {
            // Reflection runs once per type; the cache is shared across threads.
            return Cache.GetOrAdd(t, t2 => new Serializer(t2));
        }


        /// <summary>
        /// Builds "name=value&amp;..." from public fields; null fields are omitted, e.g. {Id=5,
        /// Active=true} gives "id=5&amp;active=1".
        /// </summary>
        public static string Serialize(object target)
        {
            if (target == null)
                throw new ArgumentNullException("target");


            var serializer = Get(target.GetType());
            var builder = new StringBuilder();

            foreach (var f in serializer._fields)
            {
                if (f.IsNotSerialized)
                    continue;

                // A Nullable field with a value boxes to its underlying type, so an int? holding 5
                // is written as "5", while an empty one is skipped as null.
                var value = f.GetValue(target);
                if (value == null)
                    continue;

                var name = f.Name;
                // Lower the first letter to match the camel-case JSON names.
                if (char.IsUpper(name, 0))
                    name = char.ToLowerInvariant(name[0]) + name.Substring(1);

                // The separator goes only before later pairs, so skipped null fields never leave a
                // stray or doubled '&'.
                if (builder.Length > 0)
                    builder.Append('&');

                builder.Append(Uri.EscapeDataString(name));
                builder.Append('=');

                // The test uses the runtime value's type, so a decimal or Guid field throws, while
                // an object field holding an int passes.
                if (!value.GetType().IsPrimitive && value.GetType() != typeof(string) && value.GetType() != typeof(DateTime) && !value.GetType().IsEnum)
                    throw new NotSupportedException("only primitive types are supported: " + name + ": " + value.GetType().FullName);

                // Booleans become 0 or 1; other values use the invariant culture, so 1.5 stays
                // "1.5" under any locale.
                if (value is bool)
                    builder.Append(((bool)value) == false ? "0" : "1");
                else
                    builder.Append(Uri.EscapeDataString(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)));
            }

            return builder.ToString();
        }
    }
}
