using System;
using System.Configuration;

using TelriLin.Contracts.Rpc;

namespace AutomationManager.AgentService
{
    /// <summary>
    /// The class provides configuration parameters for application.
    /// </summary>
    public static class AppConfiguration
    {
        /// <summary>
        /// Defaults are assigned before reading. A setting that is missing or invalid makes the
        /// first use of this class throw, with an error that names the setting.
        /// </summary>
        static AppConfiguration()
        {
            IId = Guid.Empty;
            Protocol = RpcProtocol.NETTcp;
            Id = "8080";
            PageSize = 1024 * 1024;

            Exception error;
            if (!ReadConfiguration(out error))
            {
                throw new ConfigurationErrorsException(error.Message, error);
            }
        }

        /// <summary>
        /// Retrieves parameters from the configuration file.
        /// </summary>
        /// <returns>Returns true if parameters were retrieved successfully.</returns>
        private static bool ReadConfiguration(out Exception error)
        {
            bool result = true;
            error = null;

            // The first invalid key stops the read: earlier keys keep their new values and later
            // ones keep their defaults. For example, a bad Protocol leaves IId updated but Id at
            // "8080".
            try
            {
                string sIId = ConfigurationManager.AppSettings["RPCServer.IId"];
                Guid iid;
                if (string.IsNullOrWhiteSpace(sIId) || !Guid.TryParse(sIId, out iid))
                {
                    throw new ArgumentException("The configuration parameter doesn't contain valid value.", "RPCServer.IId");
                }
                IId = iid;

                RpcProtocol protocol;
                // Case-insensitive; a missing key gives null, which fails the parse.
                if (!Enum.TryParse<RpcProtocol>(ConfigurationManager.AppSettings["RPCServer.Protocol"], true, out protocol))
                {
                    throw new ArgumentException("The configuration parameter doesn't contain valid value.", "RPCServer.Protocol");
                }
                Protocol = protocol;

                string id = ConfigurationManager.AppSettings["RPCServer.Id"];
                if (string.IsNullOrWhiteSpace(id))
                {
                    throw new ArgumentException("The configuration parameter doesn't contain valid value.", "RPCServer.Id");
                }
                Id = id;

                string assemblyName = ConfigurationManager.AppSettings["RPCServer.Assembly"];
                // IsNullOrEmpty, unlike the Id check, so a whitespace-only value is accepted.
                if (string.IsNullOrEmpty(assemblyName))
                {
                    throw new ArgumentException("The configuration parameter doesn't contain valid value.", "RPCServer.Assembly");
                }
                Assembly = assemblyName;

                string typeName = ConfigurationManager.AppSettings["RPCServer.Type"];
                if (string.IsNullOrEmpty(typeName))
                {
                    throw new ArgumentException("The configuration parameter doesn't contain valid value.", "RPCServer.Type");
                }
                Type = typeName;

                int pageSize;
                // Any int is accepted, including zero or negative; the default is 1024 * 1024 =
                // 1048576.
                if (!int.TryParse(ConfigurationManager.AppSettings["RPCClient.PageSize"], out pageSize))
                {
                    throw new ArgumentException("The configuration parameter doesn't contain valid value.", "RPCClient.PageSize");
                }
                PageSize = pageSize;
            }
            catch (Exception ex)
            {
                error = ex;
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Contains IId parameter of the RPC server.
        /// </summary>
        public static Guid IId { set; get; }

        /// <summary>
        /// Contains Protocol parameter of the RPC server.
        /// </summary>
        public static RpcProtocol Protocol { set; get; }

        /// <summary>
        /// Contains Id parameter of the RPC server.
        /// </summary>
        public static string Id { set; get; }

        /// <summary>
        /// Get or set page size for buffer
        /// </summary>
        public static int PageSize { set; get; }

        /// <summary>
        /// Get or set type name
        /// </summary>
        public static string Type { set; get; }

        /// <summary>
        /// Get or set assembly name
        /// </summary>
        public static string Assembly { set; get; }
    }
}
