/*
 * Collects SNMP connection settings from key/value pairs into two configurations, one for v1/v2
 * and one for v3, and checks the v3 one for required fields. Each setting goes through add, which
 * writes it to whichever configuration uses it; the target address goes to both.
 * getValidationError then reads the gathered state, and its result depends on the version set
 * through add or the SnmpVersion property.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using dradaria.agent.framework;
using dradaria.agent.framework.util;

namespace dradaria.agent.module.snmp.v3support
{
  public class SnmpConfigV3Support
  {
    private static AgentLog logger;
    /// <summary>
    /// Stays "2" until an SNMP_VERSION key arrives; v3 validation runs only when this is exactly
    /// "3".
    /// </summary>
    private string snmpVersion = "2";
    /// <summary>
    /// Both configurations exist from construction, so add can write to either one without null
    /// checks.
    /// </summary>
    private SNMPV1V2Config v2v1 = new SNMPV1V2Config();
    private SNMPV3Config v3 = new SNMPV3Config();

    static SnmpConfigV3Support() {
      SnmpConfigV3Support.logger = new AgentLog(log4net.LogManager.GetLogger(typeof (SnmpConfigV3Support)), null, null);
    }

    public string SnmpVersion
    {
      get
      {
        return this.snmpVersion;
      }
      set
      {
        this.snmpVersion = value;
      }
    }

    public SNMPV1V2Config V2V1
    {
      get
      {
        return this.v2v1;
      }
      set
      {
        this.v2v1 = value;
      }
    }

    public SNMPV3Config V3
    {
      get
      {
        return this.v3;
      }
      set
      {
        this.v3 = value;
      }
    }

    /// <summary>
    /// Both sides are lowered before comparing, so keys match regardless of case. A null or
    /// unrecognized key changes nothing. Numeric values are parsed directly, so non-numeric text
    /// throws, and the v3 timeout, retry and port also throw above 65535.
    /// </summary>
    public bool add(string pKey, string val)
    {
      bool flag = false;
      if (pKey == null)
        return flag;
      string lower = pKey.ToLower();
      if (Keys.SNMP_RETRY.ToLower().Equals(lower))
      {
        this.v2v1.DefaultTries = int.Parse(val);
      }
      else
      {
        if (Keys.TARGET_URI.ToLower().Equals(lower))
        {
          this.v2v1.TargetUriOriginal = val;
          this.v3.TargetUriOriginal = val;
          // Local host names are stored as the IPv4 loopback literal. An IP literal is kept as
          // written. A host name is resolved here, once, to its first IPv4 address, and the name
          // itself is kept if it has none.
          if (Utility.IsLocalHost(val))
          {
            this.v2v1.TargetUri = "127.0.0.1";
            this.v3.TargetUri = "127.0.0.1";
          }
          else
          {
            IPAddress address;
            string resolved = val;
            if (!IPAddress.TryParse(val, out address))
            {
              foreach (IPAddress hostAddress in Dns.GetHostEntry(val).AddressList)
              {
                if (hostAddress.AddressFamily == AddressFamily.InterNetwork)
                {
                  resolved = hostAddress.ToString();
                  break;
                }
              }
            }
            SnmpConfigV3Support.logger.DebugFormat("ip cached value [{0}]", resolved);
            this.v2v1.TargetUri = resolved;
            this.v3.TargetUri = resolved;
          }
        }
        else if (Keys.SNMP_TIMEOUT.ToLower().Equals(lower))
        {
          this.v2v1.DefaultTimeout = int.Parse(val);
        }
        else if (Keys.SNMP_VERSION.ToLower().Equals(lower))
        {
          this.snmpVersion = val;
          // Only "1" and "2" go to the v1/v2 configuration; any other text, "3" included, goes to
          // the v3 one, while snmpVersion always takes the raw value.
          if (val == "1" || val == "2")
            this.v2v1.SnmpVersion = val;
          else
            this.v3.SnmpVersion = val;
        }
        else if (Keys.PORT.ToLower().Equals(lower))
        {
          this.v2v1.Port = int.Parse(val);
        }
        else if (Keys.SNMP_COMMUNITY.ToLower().Equals(lower))
        {
          this.v2v1.ReadCommunityString = val;
          this.v2v1.WriteCommunityString = val;
        }
        else if (Keys.SNMP_USER.ToLower().Equals(lower))
        {
          this.v3.SnmpV3UserName = val;
        }
        else if (Keys.SNMP_CONTEXTNAME.ToLower().Equals(lower))
        {
          this.v3.SnmpContextName = val;
        }
        else if (Keys.SNMP_AUTHTYPE.ToLower().Equals(lower))
        {
          this.v3.SnmpV3AuthTypeStr = val;
        }
        else if (Keys.SNMP_AUTHPASSWORD.ToLower().Equals(lower))
        {
          this.v3.SnmpV3AuthPassword = val;
        }
        else if (Keys.SNMP_ENCRYPTIONTYPE.ToLower().Equals(lower))
        {
          this.v3.SnmpV3EncryptionTypeStr = val;
        }
        else if (Keys.SNMP_ENCRYPTIONPASSWORD.ToLower().Equals(lower))
        {
          this.v3.SnmpV3EncryptionPassword = val;
        }
        else if (Keys.SNMP_V3TIMEOUT.ToLower().Equals(lower))
        {
          this.v3.SnmpV3Timeout = Convert.ToUInt16(val);
        }
        else if (Keys.SNMP_V3RETRY.ToLower().Equals(lower))
        {
          this.v3.SnmpV3Retry = Convert.ToUInt16(val);
        }
        else
        {
          if (!Keys.SNMP_V3PORT.ToLower().Equals(lower))
            return flag;
          this.v3.SnmpV3Port = Convert.ToUInt16(val);
        }
      }
      return flag;
    }

    /// <summary>
    /// Returns null unless the version is "3". It checks target, then port, then version, and
    /// reports only the first gap: an empty target with port 0 yields just the AG_ERR_MIS_003 text.
    /// </summary>
    public string getValidationError()
    {
      bool missing = false;
      string error = null;
      StringBuilder stringBuilder = new StringBuilder();
      if (this.snmpVersion == "3")
      {
        if (this.V3.TargetUri == null || this.V3.TargetUri.Length == 0)
        {
          missing = true;
          stringBuilder.Append(NLocalMsg.Get_Exception_String("AG_ERR_MIS_003", 3));
        }
        else if (this.V3.SnmpV3Port == 0)
        {
          missing = true;
          stringBuilder.Append(NLocalMsg.Get_Exception_String("AG_ERR_MIS_005", 3));
        }
        else if (this.V3.SnmpVersion == null || this.V3.SnmpVersion.Length == 0)
        {
          missing = true;
          stringBuilder.Append(NLocalMsg.Get_Exception_String("AG_ERR_MIS_006", 3));
        }
        if (missing)
          error = stringBuilder.ToString();
      }
      return error;
    }
  }
}
