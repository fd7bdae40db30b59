/*
 * Defines the subscribe reply and the shared XML building blocks that the other request and
 * response types use. Most wrappers write their value as element text and add a type attribute,
 * whose default is fixed per class. ListData adds a count attribute and repeated item elements.
 * Time64Data converts its text to and from DateTime. AlarmStatusInfoData groups alarm flags by
 * kind, and each kind is an array of booleans tagged with an id.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace ZenroLin.Data
{
    /// <summary>
    /// Reply to a subscribe request. CurrentTime and TerminationTime are bare UInt32 text, so a
    /// missing element leaves 0 and non-numeric or negative text makes deserialization throw.
    /// </summary>
    [XmlRoot(ElementName = "config", Namespace = "http://www.ipc.com/ver10", IsNullable = false)]
    public class SubscribeResponseData
    {
        [XmlAttribute(AttributeName = "version")]
        public string Version { get; set; }

        [XmlElement(ElementName = "serverAddress")]
        public string ServerAddress { get; set; }

        [XmlElement(ElementName = "currentTime")]
        public UInt32 CurrentTime { get; set; }

        [XmlElement(ElementName = "terminationTime")]
        public UInt32 TerminationTime { get; set; }

        [XmlElement(ElementName = "timeout")]
        public TimeoutData Timeout { get; set; }
    }

    /// <summary>
    /// The timeout element carries its bounds and default as attributes and the value itself as
    /// text. All four are UInt32.
    /// </summary>
    public class TimeoutData
    {
        [XmlAttribute(AttributeName = "min")]
        public UInt32 Min { get; set; }

        [XmlAttribute(AttributeName = "max")]
        public UInt32 Max { get; set; }

        [XmlAttribute(AttributeName = "default")]
        public UInt32 Default { get; set; }

        [XmlText]
        public UInt32 Value { get; set; }
    }

    /// <summary>
    /// Free text with type string. Null Value gives an empty element.
    /// </summary>
    public class StringData
    {
        [XmlText]
        public string Value { get; set; }

        [XmlAttribute(AttributeName = "type")]
        public string Type { get; set; } = "string";
    }

    /// <summary>
    /// For example, Value 30 in property Timeout is written as &lt;timeout
    /// type="uint32"&gt;30&lt;/timeout&gt;. The element name comes from the property that holds the
    /// wrapper.
    /// </summary>
    public class UIntData
    {
        [XmlText]
        public UInt32 Value { get; set; }

        [XmlAttribute(AttributeName = "type")]
        public string Type { get; set; } = "uint32";
    }

    /// <summary>
    /// Byte range 0 to 255. Text outside that range fails to parse.
    /// </summary>
    public class ByteData
    {
        [XmlText]
        public byte Value { get; set; }

        [XmlAttribute(AttributeName = "type")]
        public string Type { get; set; } = "uint8";
    }

    public class UShortData
    {
        [XmlText]
        public UInt16 Value { get; set; }

        [XmlAttribute(AttributeName = "type")]
        public string Type { get; set; } = "uint16";
    }

    /// <summary>
    /// Writes true or false. On reading it accepts true, false, 1 or 0.
    /// </summary>
    public class BoolData
    {
        [XmlText]
        public bool Value { get; set; }

        [XmlAttribute(AttributeName = "type")]
        public string Type { get; set; } = "bool";
    }

    public class FloatData
    {
        [XmlText]
        public float Value { get; set; }

        [XmlAttribute(AttributeName = "type")]
        public string Type { get; set; } = "float";
    }

    /// <summary>
    /// Count and Items are independent: writing emits whatever Count holds, then one item element
    /// per entry. Null Items emits no item elements.
    /// </summary>
    public class ListData<T>
    {
        [XmlAttribute(AttributeName = "count")]
        public UInt32 Count { get; set; }

        [XmlElement(ElementName = "item")]
        public List<T> Items { get; set; }

        [XmlAttribute(AttributeName = "type")]
        public string Type { get; set; } = "list";
    }

    /// <summary>
    /// One subscription entry, made of the kind of object subscribed to and its relation value,
    /// each with its own type attribute.
    /// </summary>
    public class SubscribeListItemData
    {
        [XmlElement(ElementName = "smartType")]
        public SubscribeTypeData SmartType { get; set; }

        [XmlElement(ElementName = "subscribeRelation")]
        public SubscribeRelationData SubscribeRelation { get; set; }
    }

    public class SubscribeTypeData
    {
        [XmlText]
        public string Value { get; set; }

        [XmlAttribute(AttributeName = "type")]
        public string Type { get; set; } = "openAlramObj";
    }

    public class SubscribeRelationData
    {
        [XmlText]
        public string Value { get; set; }

        [XmlAttribute(AttributeName = "type")]
        public string Type { get; set; } = "subscribeRelation";
    }

    /// <summary>
    /// Time as an integer string of microseconds since the Unix epoch, tagged tint64.
    /// </summary>
    public class Time64Data
    {
        [XmlText]
        public string Value { get; set; }

        /// <summary>
        /// The getter returns DateTime.MinValue when Value is null or not an Int64. Otherwise it
        /// turns microseconds into milliseconds by integer division, so precision below a
        /// millisecond is dropped.
        /// </summary>
        public DateTime Time
        {
            get
            {
                Int64 value = 0;
                if (Int64.TryParse(Value, out value))
                {
                    // For example, text 1500000 becomes 1500 ms, which is 1970-01-01 00:00:01.5.
                    // The resulting DateTime has Kind Unspecified.
                    return DateTimeOffset.FromUnixTimeMilliseconds(value / 1000).DateTime;
                }

                return DateTime.MinValue;
            }
            set
            {
                // DateTimeOffset uses offset zero for a Utc DateTime and the local offset for
                // Local or Unspecified. It then multiplies the milliseconds by 1000 back to
                // microseconds.
                Value = Convert.ToString(new DateTimeOffset(value).ToUnixTimeMilliseconds() * 1000);
            }
        }

        [XmlAttribute(AttributeName = "type")]
        public string Type { get; set; } = "tint64";
    }

    /// <summary>
    /// A bool flag that also carries an Int32 id attribute, for example &lt;motionAlarm type="bool"
    /// id="1"&gt;true&lt;/motionAlarm&gt;.
    /// </summary>
    public class AlarmData : BoolData
    {
        [XmlAttribute(AttributeName = "id")]
        public Int32 Id { get; set; }
    }

    /// <summary>
    /// XmlElement on an array makes the entries sibling elements directly under alarmStatusInfo,
    /// with no wrapper element. A kind absent from the reply leaves its array null.
    /// </summary>
    public class AlarmStatusInfoData
    {
        [XmlElement(ElementName = "motionAlarm")]
        public AlarmData[] MotionAlarms { get; set; }

        [XmlElement(ElementName = "perimeterAlarm")]
        public AlarmData[] PerimeterAlarms { get; set; }

        [XmlElement(ElementName = "tripwireAlarm")]
        public AlarmData[] TripwireAlarms { get; set; }

        [XmlElement(ElementName = "oscAlarm")]
        public AlarmData[] OscAlarms { get; set; }

        [XmlElement(ElementName = "sceneChange")]
        public AlarmData[] SceneAlarms { get; set; }

        [XmlElement(ElementName = "clarityAbnormal")]
        public AlarmData[] ClarityAbnormalAlarms { get; set; }

        [XmlElement(ElementName = "colorAbnormal")]
        public AlarmData[] ColorAbnormalAlarms { get; set; }

        [XmlElement(ElementName = "cpcAlarm")]
        public AlarmData[] CpcAlarms { get; set; }

        [XmlElement(ElementName = "ipdAlarm")]
        public AlarmData[] IpdAlarms { get; set; }

        [XmlElement(ElementName = "cddAlarm")]
        public AlarmData[] CddAlarms { get; set; }

        [XmlElement(ElementName = "vfdAlarm")]
        public AlarmData[] VfdAlarms { get; set; }

        [XmlElement(ElementName = "trafficAlarm")]
        public AlarmData[] TrafficAlarms { get; set; }

        [XmlElement(ElementName = "aoiEntryAlarm")]
        public AlarmData[] AoiEntryAlarms { get; set; }

        [XmlElement(ElementName = "aoiLeaveAlarm")]
        public AlarmData[] AoiLeaveAlarms { get; set; }

        [XmlElement(ElementName = "passlineAlarm")]
        public AlarmData[] PasslineAlarms { get; set; }

        [XmlElement(ElementName = "pvdAlarm")]
        public AlarmData[] PvdAlarms { get; set; }

        [XmlElement(ElementName = "loiteringAlarm")]
        public AlarmData[] LoiteringAlarms { get; set; }

        [XmlElement(ElementName = "asdAlarm")]
        public AlarmData[] AsdAlarms { get; set; }
    }

    /// <summary>
    /// Two corners, x1 y1 and x2 y2, each as a uint32 wrapper.
    /// </summary>
    public class RectData
    {
        [XmlElement(ElementName = "x1")]
        public UIntData x1 { get; set; }
        [XmlElement(ElementName = "y1")]
        public UIntData y1 { get; set; }
        [XmlElement(ElementName = "x2")]
        public UIntData x2 { get; set; }
        [XmlElement(ElementName = "y2")]
        public UIntData y2 { get; set; }
    }

    /// <summary>
    /// One point as a pair of uint32 wrappers.
    /// </summary>
    public class PointData
    {
        [XmlElement(ElementName = "x")]
        public UIntData x { get; set; }
        [XmlElement(ElementName = "y")]
        public UIntData y { get; set; }
    }

    /// <summary>
    /// Every attribute is free text. Element names are matched case-sensitively, so the reply must
    /// use Sex with a capital S while the others are lowercase.
    /// </summary>
    public class PersonAttributesData
    {
        [XmlElement(ElementName = "age")]
        public StringData Age { get; set; }

        [XmlElement(ElementName = "backpack")]
        public StringData Backpack { get; set; }

        [XmlElement(ElementName = "glasses")]
        public StringData Glasses { get; set; }

        [XmlElement(ElementName = "hat")]
        public StringData Hat { get; set; }

        [XmlElement(ElementName = "mask")]
        public StringData Mask { get; set; }

        [XmlElement(ElementName = "lowercolor")]
        public StringData LowerColor { get; set; }

        [XmlElement(ElementName = "lowerlength")]
        public StringData LowerLength { get; set; }

        [XmlElement(ElementName = "uppercolor")]
        public StringData UpperColor { get; set; }

        [XmlElement(ElementName = "upperlength")]
        public StringData UpperLength { get; set; }

        [XmlElement(ElementName = "orient")]
        public StringData Orient { get; set; }

        [XmlElement(ElementName = "Sex")]
        public StringData Sex { get; set; }

        [XmlElement(ElementName = "shoulderbag")]
        public StringData ShoulderBag { get; set; }

        [XmlElement(ElementName = "skirt")]
        public StringData Skirt { get; set; }
    }
}
