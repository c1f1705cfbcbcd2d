/*
 * One route entry: name and prefix, plus application base, configuration file, assembly and type
 * strings.
 */
using System;
namespace TelriLin.Contracts.Rpc
{
    public class RpcServerRoute
    {
        public string Name { get; set; }
        public string Prefix { get; set; }
        public string ApplicationBase { get; set; }
        public string ConfigurationFile { get; set; }
        public string Assembly { get; set; }
        public string Type { get; set; }
    }
}
