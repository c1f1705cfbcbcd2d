using System;
using System.Management;
using TelriLin.Contracts.Logging;

namespace TelriLin.Common.Utility
{
    /// <summary>
    /// Executes WQL queries over a WMIConnection.
    /// </summary>
    public class WQLCommand
    {
        private readonly IMspLog _logger;
        private WMIConnection m_wmiConnection;
        private string m_wqlQuery;
        private const string s_wqlNamespace = @"root\cimv2";
        public WQLCommand(IMspLog logger, WMIConnection connection)
        {
            _logger = logger;
            m_wmiConnection = connection;
        }
        /// <summary>
        /// Sets/Gets the current host name to connect to.
        /// </summary>
        public String HostName
        {
            get
            {
                return m_wmiConnection.HostName;
            } // get accessor 
            // set accessor
            set
            {
                m_wmiConnection.HostName = value;
            } // set accessor
        } // HostName
        /// <summary>
        /// Sets/Gets the current namespace to connect to.
        /// </summary>
        public string TargetNamespace
        {
            // get accessor
            get
            {
                return m_wmiConnection.TargetNamespace;
            } // get accessor 
            // set accessor
            set
            {
                m_wmiConnection.TargetNamespace = value;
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
                return m_wmiConnection.UserName;
            } // get accessor 
            // set accessor
            set
            {
                m_wmiConnection.UserName = value;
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
                return m_wmiConnection.Password;
            } // get accessor 
            // set accessor
            set
            {
                m_wmiConnection.Password = value;
            }
        }//Password

        public string WQLQuery
        {
            get { return m_wqlQuery; }
            set { m_wqlQuery = value; }
        }
        /// <summary>
        /// Executes the WQL query and returns the enumeration of objects
        /// contained within the WQL query.
        /// </summary>
        /// <returns>
        /// ManagementObjectCollection containing the objects that are the
        /// result of the WQL query.
        /// </returns>
        public ManagementObjectCollection ExecuteWQL()
        {
            // Uses the query stored in WQLQuery, which is null if it was never set.
            return ExecuteWQL(m_wqlQuery);
        } // ManagementObjectCollection ExecuteWQL()
        /// <summary>
        /// Executes the WQL query operating on the namespace and host
        /// as specified by the properties on the object. 
        /// </summary>
        /// <param name="wqlQuery">String with the WQL query text.</param>
        /// <returns>
        /// ManagementObjectCollection containing the objects that are the
        /// result of the WQL query.
        /// </returns>
        public ManagementObjectCollection ExecuteWQL(string wqlQuery)
        {
            _logger.DebugFormat("ExecuteWQL: Query is {0}", wqlQuery);
            // Connect sits outside the try, so its own mapped exceptions reach the caller
            // unchanged. It is a no-op when the scope is already connected.
            m_wmiConnection.Connect();
            try
            {
                ObjectQuery query = new ObjectQuery(wqlQuery);
                ManagementObjectCollection returnValue = null;
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(m_wmiConnection.WMIScope, query))
                {
                    EnumerationOptions options = new EnumerationOptions();
                    // With ReturnImmediately, Get returns before all results arrive. Errors raised
                    // while the caller enumerates the collection are not caught by the handlers
                    // here.
                    options.ReturnImmediately = true;
                    searcher.Options = options;
                    returnValue = searcher.Get();
                }
                return returnValue;
            }
            catch (UnauthorizedAccessException uae)
            {
                _logger.Error("ExecuteWQL: UnauthorizedAccessException", uae);
                throw new WMIAccessDenyException("Unauthorized access when connect to Host " + m_wmiConnection.HostName +
                                ", Namespace = " + m_wmiConnection.TargetNamespace + " WQL = " + wqlQuery, uae);
            }
            catch (System.Runtime.InteropServices.COMException ce)
            {
                _logger.Error("ExecuteWQL: COMException", ce);
                throw new WMIUnreachableException("Access denied when connecting to " + m_wmiConnection.HostName +
                                ", Namespace = " + m_wmiConnection.TargetNamespace + " WQL = " + wqlQuery, ce);
            }
            catch (ManagementException me)
            {
                _logger.Error("ExecuteWQL: ManagementException", me);
                // Access denied, invalid class, invalid namespace and invalid query get their own
                // exception types. Every other status becomes WMIAccessDenyException.
                switch (me.ErrorCode)
                {
                    case ManagementStatus.AccessDenied:
                        throw new WMIAccessDenyException("Access denied when connecting to Host " + m_wmiConnection.HostName +
                                ", Namespace = " + m_wmiConnection.TargetNamespace + " WQL = " + wqlQuery, me);
                    case ManagementStatus.InvalidClass:
                        throw new InvalidParameterException("Invalid parameters \'Class\'. Invalid matrix implementation method. Key " + m_wmiConnection.HostName +
                                "  Namespace = " + m_wmiConnection.TargetNamespace + " WQL = " + wqlQuery, me);
                    case ManagementStatus.InvalidNamespace:
                        throw new InvalidParameterException("Invalid parameters \'Namespace\'. Invalid matrix implementation method. Key " + m_wmiConnection.HostName +
                                "  Namespace = " + m_wmiConnection.TargetNamespace + " WQL = " + wqlQuery, me);
                    case ManagementStatus.InvalidQuery:
                        throw new InvalidParameterException("Invalid parameters \'WQL\'. Invalid matrix implementation method. Key " + m_wmiConnection.HostName +
                                "  Namespace = " + m_wmiConnection.TargetNamespace + " WQL = " + wqlQuery, me);
                    default:
                        throw new WMIAccessDenyException("Exception caught when execute task. Invalid matrix implementation method. Key " + m_wmiConnection.HostName +
                                "  Namespace = " + m_wmiConnection.TargetNamespace + " WQL = " + wqlQuery, me);
                }
            }
            catch (Exception e)
            {
                _logger.Error("ExecuteWQL: Exception", e);
                throw new GenericException("Exception caught when execute task. Host=" + m_wmiConnection.HostName +
                                "  Namespace = " + m_wmiConnection.TargetNamespace + " WQL = " + wqlQuery, e);
            }
        } // ManagementObjectCollection ExecuteWQL( string wqlQuery )
    }//End class WQL Command
}
