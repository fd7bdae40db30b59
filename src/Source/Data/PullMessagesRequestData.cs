/*
 * Builds the pull-messages request body: a ver10 config root whose version defaults to 1.7,
 * holding a CDATA-wrapped server address, a timeout and a message limit.
 */
using System;
using System.Xml;
using System.Xml.Serialization;

namespace ZenroLin.Data
{
    [XmlRoot(ElementName = "config", Namespace = "http://www.ipc.com/ver10", IsNullable = false)]
    public class PullMessagesRequestData
    {
        [XmlAttribute(AttributeName = "version")]
        public string Version { get; set; } = "1.7";

        [XmlIgnore]
        public string ServerAddressRaw { get; set; }

        /// <summary>
        /// The getter wraps ServerAddressRaw in a new CDATA section on every read, so the address
        /// is written unescaped. The setter keeps only the section's text.
        /// </summary>
        [XmlElement(ElementName = "serverAddress")]
        public XmlCDataSection ServerAddress { get { return new XmlDocument().CreateCDataSection(ServerAddressRaw); } set { ServerAddressRaw = value.Value; } }

        [XmlElement(ElementName = "timeout")]
        public UIntData Timeout { get; set; }

        [XmlElement(ElementName = "messageLimit")]
        public UIntData MessageLimit { get; set; }
    }
}
