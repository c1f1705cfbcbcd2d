/*
 * Declares the configuration loader contract and the send-method enum, whose XML names are "SNS"
 * and "SQS".
 */
using System.Xml.Serialization;

namespace TelriLin.Perun.PerunConfiguration
{
    public interface IPerunConfigurationLoader
    {
        PerunConfiguration LoadConfiguration();
    }

    public enum PerunSendMethod
    {
        [XmlEnum("SNS")]
        SNS = 0,

        [XmlEnum("SQS")]
        SQS = 1
    }
}
