using System;
using System.Collections.Generic;

namespace Valvavan.SDK.Communication.Utils
{
    public class DeviceLogEntry
    {
        public const string UNKNOWN_TIME_STR = "  -- . -- . ----    -- : -- : --";

        public System.DateTime Time { get; set; } = DateTime.MinValue;
        public string Entry { get; set; } = String.Empty;
        public override string ToString()
        {
            string timeStr;
            if (Time == DateTime.MinValue)
                timeStr = UNKNOWN_TIME_STR;
            else
                timeStr = Time.ToString();

            return timeStr + Entry;
        }
    }

    public class DailyDeviceLog
    {
        public System.DateTime Date { get; set; } = DateTime.MinValue;
        public List<DeviceLogEntry> Entries { get; set; } = new List<DeviceLogEntry>();
    }

    public static class DeviceLogParser
    {
        /// <summary>
        /// Reads a little-endian UInt32 at the offset; bytes past the end of the data count as zero.
        /// </summary>
        public static uint BinToUint32(byte[] data, int offset)
        {
            uint value = 0;
            for (int i = 3; i >= 0; i--)
                value = (value << 8) | (offset + i < data.Length ? data[offset + i] : (byte)0);
            return value;
        }
    }
}
