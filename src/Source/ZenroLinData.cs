/*
 * Three optional settings. Each nullable property can stay unset.
 */
using System;

namespace ZenroLin
{
    public class ZenroLinData
    {
        public int? Port { get; set; }
        public string Type { get; set; }
        public bool? UseDeviceTimestamp { get; set; }
    }
}
