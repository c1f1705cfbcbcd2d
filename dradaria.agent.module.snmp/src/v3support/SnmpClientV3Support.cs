/*
 * Picks one ISnmpClient implementation from a version string and passes every query method
 * straight to it. The constructor and the SnmpVersionNumber setter both branch on the appliance
 * ValteMex flag, and each builder creates a client from cfg for "1", "2" or "3" and throws for any
 * other value. The forwarding methods share only the client field, so they work on whatever client
 * was built last. Assigning Cfg only replaces the stored config; it does not rebuild the client.
 */
using System;
using System.Collections;
using dradaria.agent.framework;
using dradaria.agent.framework.util;

namespace dradaria.agent.module.snmp.v3support
{
  /// <summary>
  /// Wraps one ISnmpClient chosen by SNMP version and forwards every call to it.
  /// </summary>
  public class SnmpClientV3Support
  {
    /// <summary>
    /// Static and shared by every instance; the static constructor creates it once.
    /// </summary>
    private static AgentLog Logger;
    /// <summary>
    /// The initial instance is replaced by the constructor argument.
    /// </summary>
    private SnmpConfigV3Support cfg = new SnmpConfigV3Support();
    /// <summary>
    /// The constructor chooses its client from config.SnmpVersion and never writes this field, so
    /// it stays null until the property setter runs.
    /// </summary>
    private string snmpVersionNumber;
    /// <summary>
    /// An instance always holds a client, because the constructor throws before finishing if the
    /// version is unsupported; each later version change replaces it with a new object.
    /// </summary>
    private ISnmpClient client;

    static SnmpClientV3Support() {
      SnmpClientV3Support.Logger = new AgentLog(log4net.LogManager.GetLogger(typeof (SnmpClientV3Support)), null, null);
    }

    public SnmpClientV3Support(SnmpConfigV3Support config)
    {
      // This must come before the builder call, because both builders pass this.cfg to the client
      // constructors.
      this.cfg = config;
      // snmpVersionNumber is still null here, so this logs only the prefix text.
      if (SnmpClientV3Support.Logger.IsDebugEnabled)
        SnmpClientV3Support.Logger.Debug("SnmpClientV3Support: " + this.snmpVersionNumber);
      if (SnmpClientV3Support.Logger.IsDebugEnabled)
        SnmpClientV3Support.Logger.Debug("ApplianceConfig.Instance.EnableValtemexV1V2: " + ApplianceConfig.Instance.EnableValtemexV1V2);
      // The appliance flag picks the ValteMex-based v1/v2 client family. The v3 client is the
      // same either way.
      if (ApplianceConfig.Instance.EnableValtemexV1V2)
        this.SetClientSolar(config.SnmpVersion);
      else
        this.SetClient(config.SnmpVersion);
    }

    public SnmpConfigV3Support Cfg
    {
      get
      {
        return this.cfg;
      }
      set
      {
        this.cfg = value;
      }
    }

    /// <summary>
    /// Setting this rebuilds the client for the appliance flag, as the constructor does. It
    /// throws on any value other than "1", "2" or "3".
    /// </summary>
    public string SnmpVersionNumber
    {
      get
      {
        return this.snmpVersionNumber;
      }
      set
      {
        // The string is stored before the rebuild. If the builder throws for an unsupported value,
        // this field keeps the rejected string while the previous client stays in use.
        this.snmpVersionNumber = value;
        if (ApplianceConfig.Instance.EnableValtemexV1V2)
          this.SetClientSolar(this.snmpVersionNumber);
        else
          this.SetClient(this.snmpVersionNumber);
      }
    }

    /// <summary>
    /// Versions "1" and "2" share one client type, which reads its settings from cfg. Any other
    /// string, including null, throws.
    /// </summary>
    private void SetClientSolar(string v)
    {
      if (SnmpClientV3Support.Logger.IsDebugEnabled)
        SnmpClientV3Support.Logger.Debug("Inside set client Solar: ");
      if (SnmpClientV3Support.Logger.IsDebugEnabled)
        SnmpClientV3Support.Logger.Debug("SnmpClientV3Support: " + this.cfg.SnmpVersion);
      if (SnmpClientV3Support.Logger.IsDebugEnabled)
        SnmpClientV3Support.Logger.Debug("ApplianceConfig.Instance.EnableValtemexV1V2: " + ApplianceConfig.Instance.EnableValtemexV1V2);
      if (v == "1")
      {
        this.client = new SNMPV2V1SwClient(this.cfg);
      }
      else
      {
        if (v == "2")
        {
          this.client = new SNMPV2V1SwClient(this.cfg);
          // The early return here and the fall-through after version 1 end the same way, with the
          // client assigned.
          return;
        }
        if (v == "3")
        {
          // On-site deployments only add a debug line; the v3 client is built the same way for
          // every deploy type.
          if (ApplianceConfig.Instance.DeployType == ApplianceConfig.AgentDeployType.ONSITE && SnmpClientV3Support.Logger.IsDebugEnabled)
            SnmpClientV3Support.Logger.Debug("SnmpClientV3Support: " + this.cfg.SnmpVersion);
          this.client = new SnmpV3Client(this.cfg);
        }
        else
        {
          if (SnmpClientV3Support.Logger.IsErrorEnabled)
            SnmpClientV3Support.Logger.Error("SnmpClientV3Support: " + this.cfg.SnmpVersion);
          if (SnmpClientV3Support.Logger.IsErrorEnabled)
            SnmpClientV3Support.Logger.Error("Unsupported SNMP version: " + v);
          // The message is the localized text, a colon and the rejected value, so "4" ends the
          // message with ":4" and null ends it with ":".
          throw new Exception(NLocalMsg.Get_Exception_String("AG_ERR_SNMP_020", 2) + ":" + v);
        }
      }
    }

    /// <summary>
    /// Same version rules as SetClientSolar, but uses SnmpV2V1Client for versions 1 and 2.
    /// </summary>
    private void SetClient(string v)
    {
      if (SnmpClientV3Support.Logger.IsDebugEnabled)
        SnmpClientV3Support.Logger.Debug("SnmpClientV3Support: " + this.cfg.SnmpVersion);
      if (SnmpClientV3Support.Logger.IsDebugEnabled)
        SnmpClientV3Support.Logger.Debug("ApplianceConfig.Instance.EnableValtemexV1V2: " + ApplianceConfig.Instance.EnableValtemexV1V2);
      if (v == "1")
      {
        this.client = new SnmpV2V1Client(this.cfg);
      }
      else
      {
        if (v == "2")
        {
          this.client = new SnmpV2V1Client(this.cfg);
          return;
        }
        if (v == "3")
        {
          // The deploy type only adds logging here, as in SetClientSolar; it does not change which
          // client is built.
          if (ApplianceConfig.Instance.DeployType == ApplianceConfig.AgentDeployType.ONSITE)
          {
            if (SnmpClientV3Support.Logger.IsDebugEnabled)
              SnmpClientV3Support.Logger.Debug("Agent SNMP V3 ");
            if (SnmpClientV3Support.Logger.IsDebugEnabled)
              SnmpClientV3Support.Logger.Debug("SnmpClientV3Support: " + this.cfg.SnmpVersion);
          }
          this.client = new SnmpV3Client(this.cfg);
        }
        else
        {
          if (SnmpClientV3Support.Logger.IsErrorEnabled)
            SnmpClientV3Support.Logger.Error("SnmpClientV3Support: " + this.cfg.SnmpVersion);
          if (SnmpClientV3Support.Logger.IsErrorEnabled)
            SnmpClientV3Support.Logger.Error("Unsupported SNMP version: " + v);
          throw new Exception(NLocalMsg.Get_Exception_String("AG_ERR_SNMP_020", 2) + ":" + v);
        }
      }
    }

    public string lookupTargetValue(string oidString, string targetValue)
    {
      // Every forwarding method calls the current client directly, adding no checks, retries or
      // conversions of its own.
      return this.client.lookupTargetValue(oidString, targetValue);
    }

    public string updateTargetIndex(string rootOid, string targetIdx, string targetValue)
    {
      return this.client.updateTargetIndex(rootOid, targetIdx, targetValue);
    }

    public void updateVariables(SortedList snmpVarList, Hashtable oidToKeyHash, string targetIndex)
    {
      // This logs snmpVersionNumber, which is only set through its property and not by the
      // constructor.
      SnmpClientV3Support.Logger.InfoFormat("SnmpClient updateVariables version [{0}] targetIndex [{1}] ", this.snmpVersionNumber, targetIndex);
      this.client.updateVariables(snmpVarList, oidToKeyHash, targetIndex);
    }

    /// <summary>
    /// The index list comes back only through the out parameter, which the client fills.
    /// </summary>
    public void getIndex(string rootOid, out ArrayList strALIndex)
    {
      this.client.getIndex(rootOid, out strALIndex);
    }

    public void getBulk(SortedList snmpVarList, Hashtable oidToKeyHash, string targetIndex)
    {
      this.client.getBulk(snmpVarList, oidToKeyHash, targetIndex);
    }

    public void get(SortedList snmpVarList, Hashtable oidToKeyHash, string targetIndex)
    {
      this.client.get(snmpVarList, oidToKeyHash, targetIndex);
    }

    /// <summary>
    /// bTreatAsNormalString reaches the client unchanged.
    /// </summary>
    public string snmpGet(string oidStr, bool bTreatAsNormalString)
    {
      return this.client.snmpGet(oidStr, bTreatAsNormalString);
    }

    /// <summary>
    /// The OID value is read without treating it as a plain string.
    /// </summary>
    public string snmpGet(string oidStr)
    {
      return this.snmpGet(oidStr, false);
    }

    /// <summary>
    /// The uptime is returned exactly as the client reports it, as a uint.
    /// </summary>
    public uint getSystemUptime()
    {
      return this.client.getSystemUptime();
    }
  }
}
