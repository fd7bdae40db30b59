/*
 * Maps the unsubscribe reply, where version, status and errorCode all arrive as attributes of the
 * config root. A missing errorCode stays 0.
 */
using System;
using System.Xml.Serialization;

namespace ZenroLin.Data
{
    [XmlRoot(ElementName = "config", Namespace = "http://www.ipc.com/ver10", IsNullable = false)]
    public class UnsubscribeResponseData
    {
        [XmlAttribute(AttributeName = "version")]
        public string Version { get; set; }

        [XmlAttribute(AttributeName = "status")]
        public string Status { get; set; }

        [XmlAttribute(AttributeName = "errorCode")]
        public int ErrorCode { get; set; }
    }
}
