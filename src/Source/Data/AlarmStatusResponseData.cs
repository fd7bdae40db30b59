/*
 * Maps the device's alarm status reply: a config root in the ver10 namespace that carries a
 * version attribute and one alarmStatusInfo element.
 */
using System;
using System.Xml.Serialization;

namespace ZenroLin.Data
{
    [XmlRoot(ElementName = "config", Namespace = "http://www.ipc.com/ver10", IsNullable = false)]
    public class AlarmStatusResponseData
    {
        [XmlAttribute(AttributeName = "version")]
        public string Version { get; set; }

        [XmlElement(ElementName = "alarmStatusInfo")]
        public AlarmStatusInfoData AlarmStatus { get; set; }
    }
}
