/*
 * Builds the subscribe request body: channel, initial term time, a subscribe flag and a list of
 * subscription items. All of them are typed wrappers under a ver10 config root whose version
 * defaults to 1.7.
 */
using System;
using System.Xml.Serialization;

namespace ZenroLin.Data
{
    [XmlRoot(ElementName = "config", Namespace = "http://www.ipc.com/ver10", IsNullable = false)]
    public class SubscribeRequestData
    {
        [XmlElement(ElementName = "channelID")]
        public UIntData ChannelId { get; set; }

        [XmlElement(ElementName = "initTermTime")]
        public UIntData InitTermTime { get; set; }

        [XmlElement(ElementName = "subscribeFlag")]
        public SubscribeTypesData SubscribeFlag { get; set; }

        /// <summary>
        /// ListData does not derive Count from Items, so the caller must set Count to match the
        /// number of items.
        /// </summary>
        [XmlElement(ElementName = "subscribeList")]
        public ListData<SubscribeListItemData> SubscribeList { get; set; }

        [XmlAttribute(AttributeName = "version")]
        public string Version { get; set; } = "1.7";
    }

    /// <summary>
    /// A text-only flag element that is written with type subscribeTypes unless Type is changed.
    /// </summary>
    public class SubscribeTypesData
    {
        [XmlText]
        public string Value { get; set; }

        [XmlAttribute(AttributeName = "type")]
        public string Type { get; set; } = "subscribeTypes";
    }
}
