/*
 * Maps a port configuration document: a ver10 config root with one port element. Each child of
 * port is a typed wrapper, so every value is written with its type attribute, such as uint16 or
 * bool.
 */
using System;
using System.Xml;
using System.Xml.Serialization;

namespace ZenroLin.Data
{
    [XmlRoot(ElementName = "config", Namespace = "http://www.ipc.com/ver10", IsNullable = false)]
    public class PortConfigData
    {
        [XmlAttribute(AttributeName = "version")]
        public string Version { get; set; }

        [XmlElement(ElementName = "port")]
        public PortData Port { get; set; }
    }

    /// <summary>
    /// A child missing from the XML stays null after reading, and a null child is left out when
    /// writing.
    /// </summary>
    public class PortData
    {
        /// <summary>
        /// UShortData holds a UInt16, so port text outside 0 to 65535 makes deserialization throw.
        /// </summary>
        [XmlElement(ElementName = "httpPort")]
        public UShortData HttpPort { get; set; }

        [XmlElement(ElementName = "netPort")]
        public UShortData NetPort { get; set; }

        [XmlElement(ElementName = "rtspPort")]
        public UShortData RtspPort { get; set; }

        [XmlElement(ElementName = "httpsPort")]
        public UShortData HttpsPort { get; set; }

        [XmlElement(ElementName = "longPollingPort")]
        public UShortData LongPollingPort { get; set; }

        [XmlElement(ElementName = "enablelongPollingHttp")]
        public BoolData EnableLongPollingHttp { get; set; }

        [XmlElement(ElementName = "wsPort")]
        public UShortData WsPort { get; set; }
    }
}
