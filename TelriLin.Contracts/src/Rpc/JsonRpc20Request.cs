/*
 * Models a JSON-RPC 2.0 request that gets a fresh GUID string as its Id. It also turns an array of
 * name=value strings in Params into a dictionary.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace TelriLin.Contracts.Rpc
{
    public class JsonRpc20Request
    {
        public int PageLength { get; set; } = 0x100000;

        public JsonRpc20Request()
        {
            Id = Guid.NewGuid().ToString();
        }

        public JsonRpc20Request(string method, object parameters)
            : this()
        {
            Method = method;
            Params = parameters;
        }

        public string Jsonrpc => "2.0";
        public string Method { get; set; }
        public object Params { get; set; }
        public string Id { get; set; }

        /// <summary>
        /// Only a JArray Params is read; each element is cast to string, split at its first '=',
        /// and both sides are trimmed. Example: " a = b=c " gives key a and value b=c. Empty
        /// elements and elements without '=' are skipped. A repeated name makes Dictionary.Add
        /// throw ArgumentException. Any other Params type returns an empty dictionary.
        /// </summary>
        public Dictionary<string, string> GetParams()
        {
            Dictionary<string, string> d_params = new Dictionary<string, string>();
            if (Params is JArray par)
            {
                foreach (var param in par)
                {
                    var p = (string)param;
                    if (!String.IsNullOrEmpty(p))
                    {
                        int pos = p.IndexOf("=", StringComparison.InvariantCultureIgnoreCase);
                        if (pos >= 0)
                        {
                            string name = p.Substring(0, pos).Trim();
                            string value = p.Substring(pos+1).Trim();
                            d_params.Add(name, value);
                        }
                    }
                }
            }
            return d_params;
        }
    }
}
