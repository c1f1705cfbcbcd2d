using System.Collections.Generic;
using System.Xml.Serialization;

namespace TelriLin.Common.Utility
{
    public static class XmlSerializerStore
    {
        /// <summary>
        /// The key combines the type with the root namespace and element. Therefore one type used
        /// with two different roots gets two serializers.
        /// </summary>
        private static readonly Dictionary<string, XmlSerializer> _store = new Dictionary<string, XmlSerializer>();

        private static readonly object _lock = new object();

        /// <summary>
        /// Returns a cached XmlSerializer for the given type and root element.
        /// See https://msdn.microsoft.com/en-us/library/43fx0c88(v=vs.110).aspx for why serializers created with a root attribute are cached.
        /// </summary>
        /// <param name="type">The type of the object to be serialized</param>
        /// <param name="root">The name of the root element of the xdocument</param>
        /// <returns>The cached XmlSerializer</returns>
        public static XmlSerializer Get(System.Type type, XmlRootAttribute root)
        {
            // Dictionary is not thread-safe, so both the check and the add happen under the lock.
            lock (_lock)
            {
                var key = GenerateKey(type, root);
                if (!_store.ContainsKey(key))
                {
                    _store.Add(key, new XmlSerializer(type, root));
                }
                return _store[key];
            }
        }

        internal static IEnumerable<string> GetKeys()
        {
            return _store.Keys;
        }

        private static string GenerateKey(System.Type type, XmlRootAttribute root)
        {
            // For example, type A.B with namespace urn:x and element Root gives "A.B_urn:x_Root".
            // A null namespace formats as empty, which gives "A.B__Root".
            return string.Format("{0}_{1}_{2}", type.FullName, root.Namespace, root.ElementName);
        }
    }
}
