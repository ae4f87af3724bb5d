using System.Collections.Generic;

namespace Utils
{
    /// <summary>
    /// A server-given path that may name variables as %name%, such as %programs%; Resolve puts
    /// their values in. Unknown names are left as they are.
    /// </summary>
    public class DynamicPath
    {
        private readonly string _path;

        public DynamicPath(string path)
        {
            _path = path ?? string.Empty;
        }

        public string Resolve(IDictionary<string, string> variables)
        {
            string result = _path;
            foreach (var variable in variables)
            {
                result = result.Replace("%" + variable.Key + "%", variable.Value);
            }
            return result;
        }
    }
}
