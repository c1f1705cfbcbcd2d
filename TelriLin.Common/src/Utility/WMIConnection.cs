using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Management;
using TelriLin.Contracts.Logging;

namespace TelriLin.Common.Utility
{
    /// <summary>
    /// One connection can only serve to connect to one WMI namespace.
    /// </summary>
    public class WMIConnection
    {
        private readonly IMspLog _logger;
        private string m_userName;
        private string m_password;
        bool _is64;
        /// <summary>
        /// The connection that creates this instance.
        /// </summary>
        private WMIConnection _wmiConnectionOriginalScope;

        /// <summary>
        /// The finalizer disconnects and then clears the password held in the scope options. It
        /// catches everything because an exception thrown from a finalizer would end the process.
        /// </summary>
        ~WMIConnection()
        {
            try
            {
                Disconnect();

                // Clear password for destroying this WMIConnection object
                if (m_wmiScope != null
                    && m_wmiScope.Options != null)
                {
                    m_wmiScope.Options.Password = null;
                }
            }
            catch (Exception) { }//catch all errors
        }

        /// <summary>
        /// Default constructor. Can only connect to the local computer root\cimv2.
        /// </summary>
        public WMIConnection(IMspLog logger) : this(logger, false) { }
        #region Private data containers
        /// <summary>
        /// The HostName property contains the DNS name for the remote
        /// machine name.
        /// </summary>
        private string m_hostName = "localhost";
        /// <summary>
        /// The TargetNamespace property contains the WMI namespace to 
        /// connect to.
        /// </summary>
        private string m_targetNamespace = @"root\cimv2";
        /// <summary>
        /// Two minutes. Every ConnectionOptions object built in SetDefaults copies this value.
        /// </summary>
        private TimeSpan m_timeout = new TimeSpan(0, 2, 0);
        /// <summary>
        /// Field initializers run before any constructor body, so the scope already exists when
        /// SetDefaults assigns its Options and Path.
        /// </summary>
        private ManagementScope m_wmiScope = new ManagementScope();
        private bool m_isPrivilegeEnabled = true;
        #endregion
        /// <summary>
        /// Sets default connection information only. Call Connect to 
        /// actually connect to the target computer.
        /// </summary>
        /// <param name="logger">
        /// Logger used for diagnostic output.
        /// </param>
        /// <param name="TryX64">
        /// Requests the 64-bit WMI provider architecture.
        /// </param>
        public WMIConnection(IMspLog logger, bool TryX64)
        {
            _logger = logger;
            // Passes the field defaults: localhost, root\cimv2, and a null user name and password.
            SetDefaults(m_hostName, m_targetNamespace, m_userName, m_password, TryX64);
        }

        /// <summary>
        /// Returns this instance when it is already 64-bit. Otherwise it builds a 64-bit connection
        /// with the same namespace and credentials, records this instance as its origin, and
        /// disconnects this one. Callers must continue with the returned object.
        /// </summary>
        public WMIConnection GetWmiConnection_x64_Scope(IMspLog logger)
        {
            if (!_is64)
            {
                logger.DebugFormat("Connect: prepare to connect. Host = {0}, Namespace = {1} Requesting x64 Scope", m_hostName, m_targetNamespace);
                if (_wmiConnectionOriginalScope == null)
                {
                    _wmiConnectionOriginalScope = this;
                }
                // The new instance is built through a constructor that takes no logger, so its own
                // log calls are skipped.
                WMIConnection wmi = new WMIConnection(HostName, m_targetNamespace, m_userName, m_password, true);
                wmi._wmiConnectionOriginalScope = this;
                Disconnect();
                if (logger != null)
                {
                    logger.DebugFormat("Changed from x86 to x64 Scope ", m_hostName, m_targetNamespace);
                }
                return wmi;
            }
            return this;
        }

        /// <summary>
        /// This mirrors the 64-bit switch. It returns this instance when it is already 32-bit, and
        /// otherwise a new 32-bit connection whose origin is this instance.
        /// </summary>
        public WMIConnection GetWmiConnection_x86_Scope(IMspLog logger)
        {
            if (_is64)
            {
                logger.DebugFormat("Connect: prepare to connect. Host = {0}, Namespace = {1} Requesting X86 Scope", m_hostName, m_targetNamespace);
                if (_wmiConnectionOriginalScope == null)
                {
                    _wmiConnectionOriginalScope = this;
                }
                WMIConnection wmi = new WMIConnection(HostName, m_targetNamespace, m_userName, m_password, false);
                wmi._wmiConnectionOriginalScope = this;
                Disconnect();
                logger.DebugFormat("Changed from x64 to x86 Scope ", m_hostName, m_targetNamespace);
                return wmi;
            }
            return this;
        }

        public WMIConnection(string hostName, string targetNamespace)
        {
            SetDefaults(hostName, targetNamespace, m_userName, m_password, false);
        }

        public WMIConnection(string hostName, string targetNamespace, bool TryX64)
        {
            SetDefaults(hostName, targetNamespace, m_userName, m_password, TryX64);
        }


        /// <summary>
        /// Sets default connection information only. Call Connect to 
        /// actually connect to the target computer.
        /// </summary>
        /// <param name="hostName">
        /// Host Name of the machine that contains the WMI namespace to 
        /// be connected to.
        /// </param>
        /// <param name="targetNamespace">
        /// Namespace that contains the classes to be operated on.
        /// </param>
        /// <param name="userName">
        /// User to impersonate to begin the connection.
        /// </param>
        /// <param name="password">
        /// Password associated with userName.
        /// </param>
        public WMIConnection(string hostName, string targetNamespace,
            string userName, string password)
        {
            SetDefaults(hostName, targetNamespace, userName, password, false);
        } // WMIConnection()

        /// <summary>
        /// Sets default connection information only. Call Connect to 
        /// actually connect to the target computer.
        /// </summary>
        /// <param name="hostName">
        /// Host Name of the machine that contains the WMI namespace to 
        /// be connected to.
        /// </param>
        /// <param name="targetNamespace">
        /// Namespace that contains the classes to be operated on.
        /// </param>
        /// <param name="userName">
        /// User to impersonate to begin the connection.
        /// </param>
        /// <param name="password">
        /// Password associated with userName.
        /// </param>
        public WMIConnection(string hostName, string targetNamespace,
            string userName, string password, bool TryX64)
        {
            SetDefaults(hostName, targetNamespace, userName, password, TryX64);
        } // WMIConnection()

        /// <summary>
        /// This method overrides the defaults set with the constructors
        /// pior to connection.
        /// </summary>
        /// <param name="hostName">
        /// Host Name of the machine that contains the WMI namespace to 
        /// be connected to.
        /// </param>
        /// <param name="targetNamespace">
        /// Namespace that contains the classes to be operated on.
        /// </param>
        /// <param name="userName">
        /// User to impersonate to begin the connection.
        /// </param>
        /// <param name="password">
        /// Password associated with userName.
        /// </param>
        private void SetDefaults(string hostName, string targetNamespace,
            string userName, string password, bool TryX64)
        {
            // A null namespace is stored as an empty string.
            m_targetNamespace = (targetNamespace == null) ? "" : targetNamespace;
            // A fresh options object is built on every call, so credentials or context from an
            // earlier setup do not carry over.
            ConnectionOptions options = new ConnectionOptions();
            options.EnablePrivileges = m_isPrivilegeEnabled;
            options.Username = userName;
            options.Password = password;
            options.Timeout = m_timeout;
            //This is our machinery to force the Scope (x32 or x64) of the
            //WMI Connection, i.e. Root\CimV2, ROOT\DEFAULT etc.
            if (TryX64)
            {
                _is64 = true;
                ManagementNamedValueCollection context = new ManagementNamedValueCollection();                
                context.Add("__ProviderArchitecture", 64);
                context.Add("__RequiredArchitecture", true);
                options.Context = context;                
            }
            // The Path must exist before HostName is assigned, because the HostName setter writes
            // to Path.Server.
            m_wmiScope.Options = options;
            m_wmiScope.Path = new ManagementPath();
            HostName = hostName;
            m_wmiScope.Path.NamespacePath = m_targetNamespace;
        } // SetDefaults()

        /// <summary>
        /// Disconnects from the WMI namespace by resetting the scope path.
        /// </summary>
        public void Disconnect()
        {
            // Assigning a new path resets the scope's connection state. Restoring the saved path
            // keeps the target, so the next Connect reconnects to the same namespace.
            if (m_wmiScope != null)
            {
                ManagementPath path = m_wmiScope.Path;
                m_wmiScope.Path = new ManagementPath();
                m_wmiScope.Path = path;
            }
        } // Disconnect()

        /// <summary>
        /// Connect to the remote computer. This process can
        /// be changed with with appropriate changes to the endpoint
        /// of WMI. Usually, DCOM is used, but any RPC OxID request
        /// can be used.
        /// </summary>
        public void Connect()
        {
            // Connecting is a no-op while the scope is already connected.
            if (m_wmiScope.IsConnected)
            {
                return;
            }
            bool reconnect = false;
            StringBuilder sb = new StringBuilder();

            _logger?.DebugFormat("Connect: prepare to connect. Host = {0}, Namespace = {1}", m_hostName, m_targetNamespace);

            try
            {
                // Each failure is mapped to a library exception below, except LocalCredentials,
                // which leads to a retry.
                m_wmiScope.Connect();
            }
            catch (UnauthorizedAccessException uae)
            {
                _logger?.Error("Connect: UnauthorizedAcessException ", uae);

                sb.AppendFormat("Unauthorized access when connect to Host = {0}, Namespace = {1}, UserName ={2}", m_hostName, m_targetNamespace, m_wmiScope.Options.Username);
                throw new WMIAccessDenyException(sb.ToString());
            }
            catch (System.Runtime.InteropServices.COMException ce)
            {
                _logger?.Error("Connect: COMException", ce);

                sb.Remove(0, sb.Length);
                sb.AppendFormat("Access denied when connecting to: {0}, Namespace = {1}, UserName ={2}", m_hostName, m_targetNamespace, m_wmiScope.Options.Username);
                throw new WMIUnreachableException(sb.ToString());
            }
            catch (ManagementException me)
            {
                switch (me.ErrorCode)
                {
                    case ManagementStatus.AccessDenied:
                        _logger?.Error("Connect: ManagementException", me);
                        sb.Remove(0, sb.Length);
                        sb.AppendFormat("Access denied when connecting to: {0}, Namespace = {1}", m_hostName, m_targetNamespace);
                        throw new WMIAccessDenyException(sb.ToString());
                    case ManagementStatus.InvalidNamespace:
                        _logger?.Error("Connect: ManagementException", me);
                        sb.Remove(0, sb.Length);
                        sb.AppendFormat("Invalid namespace: Host = {0}, Namespace = {1}", m_hostName, m_targetNamespace);
                        throw new InvalidParameterException(sb.ToString());
                    // WMI rejects explicit credentials on a local connection. The code clears them
                    // and tries again.
                    case ManagementStatus.LocalCredentials:
                        reconnect = true;
                        break;
                    default:
                        _logger?.Error("Connect: ManagementException", me);
                        sb.Remove(0, sb.Length);
                        sb.AppendFormat("ManagementException caught when connect to Host = {0}, Namespace = {1}", m_hostName, m_targetNamespace);
                        throw new WMIUnreachableException(sb.ToString());
                }
            }

            if (reconnect)
            {
                _logger?.InfoFormat("Connect: credentials are used for local connection. Will retry without credential set.");
                UserName = null;
                Password = null;
                // The retry runs with a null user name and password.
                Connect();
            }

        } // Connect()

        /// <summary>
        /// Sets the target to a new host and namespace. May only be called
        /// after the object has been constructed. All other settings are
        /// inherited from the constructor.
        /// </summary>
        /// <param name="hostName"></param>
        /// <param name="targetNamespace"></param>
        public void SetTarget(string hostName, string targetNamespace)
        {
            // Any settings on the scope other than host and namespace are kept.
            HostName = hostName;
            m_targetNamespace = (targetNamespace == null) ? string.Empty : targetNamespace;
            m_wmiScope.Path.NamespacePath = m_targetNamespace;
        } // SetTarget()

        /// <summary>
        /// Returns if the WMI endpoint is considered connected. If connected,
        /// GetObject, FindInstance and ExecuteWQL calls will succeed (the
        /// namespace exists, the userName and password are good, etc.)
        /// </summary>
        public bool IsConnected()
        {
            return m_wmiScope.IsConnected;
        } // bool IsConnected()

        public string NamespacePath
        {
            get { return m_wmiScope.Path.NamespacePath; }
            set
            {
                // The path is written only when it differs, because a path change resets the
                // connection.
                if (String.Compare(value, m_wmiScope.Path.NamespacePath) != 0)
                {
                    m_wmiScope.Path.NamespacePath = value;
                }
            }
        }

        /// <summary>
        /// Gets the management scope used by this connection.
        /// </summary>
        public ManagementScope WMIScope
        {
            get { return m_wmiScope; }
        }

        /// <summary>
        /// Gets the current host name to connect to.
        /// </summary>
        public string HostName
        {
            get { return m_hostName; }
            set
            {
                //Host name gets set to 127.0.0.1
                m_hostName = (value == null) ? string.Empty : value;
                m_wmiScope.Path.Server = "127.0.0.1";
                _logger?.DebugFormat("Hostname/TargetName \'{0}\' is set to \'127.0.0.1\'", m_hostName);
            }
        }

        /// <summary>
        /// Sets/Gets the current namespace to connect to.
        /// </summary>
        public string TargetNamespace
        {
            // get accessor
            get
            {
                return m_targetNamespace;
            } // get accessor 
            // set accessor
            set
            {
                m_targetNamespace = (value == null) ? "" : value;
                m_wmiScope.Path.NamespacePath = m_targetNamespace;
            } // set accessor
        }//End Namespace

        /// <summary>
        /// Sets/Gets the current user name to impersonate.
        /// </summary>
        public string UserName
        {
            // get accessor
            get
            {
                return m_userName;
            } // get accessor 
            // set accessor
            set
            {
                // The field keeps the trimmed name. An empty or whitespace-only name is passed to
                // the options as null.
                m_userName = value;
                if (m_userName != null)
                {
                    m_userName = m_userName.Trim();
                    if (String.IsNullOrEmpty(m_userName))
                    {
                        m_wmiScope.Options.Username = null;
                    }
                    else
                    {
                        m_wmiScope.Options.Username = m_userName;
                    }
                }
                else
                {
                    m_wmiScope.Options.Username = m_userName;
                }
            } // set accessor
        }//User Name
        /// <summary>
        /// Sets/Gets the current password to use for impersonation.
        /// </summary>
        public string Password
        {
            // get accessor
            get
            {
                return m_password;
            } // get accessor 
            // set accessor
            set
            {
                // The password follows the same rule as the user name: it is trimmed, and an empty
                // or whitespace-only value becomes null in the options.
                m_password = value;
                if (m_password != null)
                {
                    m_password = m_password.Trim();
                    if (String.IsNullOrEmpty(m_password))
                    {
                        m_wmiScope.Options.Password = null;
                    }
                    else
                    {
                        m_wmiScope.Options.Password = m_password;
                    }
                }
                else
                {
                    m_wmiScope.Options.Password = m_password;
                }
            } // set accessor
        }//Password

        /// <summary>
        /// The connection that created this instance when switching scope.
        /// </summary>
        public WMIConnection WmiConnectionOriginalScope
        {
            get { return _wmiConnectionOriginalScope; }
        }
    }//End class WMI Connection
}
