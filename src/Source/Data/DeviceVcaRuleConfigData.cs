/*
 * A plain pair of a rule name and an event name, with no XML attributes.
 */
namespace ZenroLin.Data
{
    public class DeviceVcaRuleConfigData
    {
        public string RuleName { get; set; }
        public string EventName { get; set; }
    }
}
