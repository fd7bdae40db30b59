/*
 * Defines an XmlSerializer object model for a "config" response that carries a current time, a
 * termination time and a list of alarm items. Each alarm item pairs alarm details (held in a
 * nested element also named "config") with a status element. The details branch into a vsd section
 * with per-target rectangles and image attributes, grid divide counts, a data list, and a listInfo
 * list of per-target corner points and attributes. StringWriterUtf8 is a helper for serializing
 * these classes to a string.
 */
using System;
using System.Text;
using System.Xml.Serialization;

namespace ZenroLin.Data
{
    [XmlRoot(ElementName = "config", Namespace = "http://www.ipc.com/ver10", IsNullable = false)]
    public class PullMessagesResponseData
    {
        /// <summary>
        /// Because this is a string, a null Version leaves the attribute out of the serialized
        /// output.
        /// </summary>
        [XmlAttribute(AttributeName = "version")]
        public string Version { get; set; }

        [XmlElement(ElementName = "currentTime")]
        public UIntData CurrentTime { get; set; }

        [XmlElement(ElementName = "terminationTime")]
        public UIntData TerminationTime { get; set; }

        /// <summary>
        /// The list wrapper shape comes from ListData&lt;T&gt;, so every list in this model shares
        /// that element layout.
        /// </summary>
        [XmlElement(ElementName = "alarmInfoList")]
        public ListData<AlarmInfoListItemData> AlarmInfoList { get; set; }
    }

    /// <summary>
    /// Within an item, the details element is named "config" like the document root, but it is
    /// mapped to AlarmInfoData rather than PullMessagesResponseData.
    /// </summary>
    public class AlarmInfoListItemData
    {
        [XmlElement(ElementName = "config")]
        public AlarmInfoData AlarmData { get; set; }

        [XmlElement(ElementName = "alarmStatusInfo")]
        public AlarmStatusInfoData AlarmStatus { get; set; }
    }

    public class AlarmInfoData
    {
        [XmlAttribute(AttributeName = "version")]
        public string Version { get; set; }

        [XmlElement(ElementName = "smartType")]
        public SubscribeTypeData SmartType { get; set; }

        [XmlElement(ElementName = "subscribeOption")]
        public SubscribeRelationData SubscribeOption { get; set; }

        /// <summary>
        /// The alarm's own time uses Time64Data, while the response-level times use UIntData, so
        /// the two cannot be compared without conversion.
        /// </summary>
        [XmlElement(ElementName = "currentTime")]
        public Time64Data CurrentTime { get; set; }

        [XmlElement(ElementName = "vsd")]
        public VsdData Vsd { get; set; }

        [XmlElement(ElementName = "widthDivideNum")]
        public ByteData WidthDivideNum { get; set; }

        [XmlElement(ElementName = "heightDivideNum")]
        public ByteData HeightDivideNum { get; set; }

        [XmlElement(ElementName = "dataList")]
        public ListData<DataItemData> DataList { get; set; }

        [XmlElement(ElementName = "listInfo")]
        public ListData<VfdInfoData> ListInfo { get; set; }
    }

    public class VsdData
    {
        /// <summary>
        /// Each vsd entry ties an event id and a target id to a RectData box.
        /// </summary>
        [XmlElement(ElementName = "vsdInfo")]
        public ListData<VsdInfoData> VsdInfo { get; set; }

        [XmlElement(ElementName = "targetImageData")]
        public TargetImageData TargetImageData { get; set; }
    }

    public class VsdInfoData
    {
        [XmlElement(ElementName = "eventId")]
        public UIntData EventId { get; set; }

        [XmlElement(ElementName = "targetId")]
        public UIntData TargetId { get; set; }

        [XmlElement(ElementName = "rect")]
        public RectData Rect { get; set; }
    }

    public class DataItemData
    {
        [XmlElement(ElementName = "data")]
        public UIntData Data { get; set; }
    }

    public class TargetImageData
    {
        [XmlElement(ElementName = "dataType")]
        public UIntData DataType { get; set; }

        [XmlElement(ElementName = "targetType")]
        public StringData TargetType { get; set; }

        [XmlElement(ElementName = "personAttr")]
        public PersonAttributesData PersonAttributes { get; set; }
    }

    /// <summary>
    /// Unlike VsdInfoData, a target's position here is given as four separate corner points rather
    /// than one rectangle.
    /// </summary>
    public class VfdInfoData
    {
        [XmlElement(ElementName = "targetId")]
        public UIntData TargetId { get; set; }

        [XmlElement(ElementName = "leftTop")]
        public PointData LeftTop { get; set; }

        [XmlElement(ElementName = "rightTop")]
        public PointData RightTop { get; set; }

        [XmlElement(ElementName = "leftBottom")]
        public PointData LeftBottom { get; set; }

        [XmlElement(ElementName = "rightBottom")]
        public PointData RightBottom { get; set; }

        [XmlElement(ElementName = "pose")]
        public UIntData Pose { get; set; }

        [XmlElement(ElementName = "age")]
        public StringData Age { get; set; }

        [XmlElement(ElementName = "sex")]
        public StringData Sex { get; set; }

        [XmlElement(ElementName = "confidence")]
        public FloatData Confidence { get; set; }

        [XmlElement(ElementName = "glasses")]
        public StringData Glasses { get; set; }

        [XmlElement(ElementName = "wearmask")]
        public StringData WearMask { get; set; }

        /// <summary>
        /// Temperature is stored exactly as received, and TempUnits is a separate string, so
        /// readers must check the units before comparing values.
        /// </summary>
        [XmlElement(ElementName = "temperature")]
        public FloatData Temperature { get; set; }

        [XmlElement(ElementName = "tempUnits")]
        public StringData TempUnits { get; set; }
    }

    /// <summary>
    /// A plain StringWriter reports UTF-16, so an XmlWriter writing into it declares
    /// encoding="utf-16". This override makes the XML declaration say utf-8, although the resulting
    /// .NET string is still UTF-16 in memory.
    /// </summary>
    public class StringWriterUtf8 : System.IO.StringWriter
    {
        public override Encoding Encoding { get { return Encoding.UTF8; } }
    }
}
