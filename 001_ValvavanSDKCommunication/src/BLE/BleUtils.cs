using System;

namespace Valvavan.SDK.Communication.BLE
{
    public static class BleUtils
    {
        const sbyte RSSI_NEAR = -30;
        const sbyte RSSI_FAR = -100;

        /// <summary>
        /// Id of a device on one channel of a connection: the connection id for channel 1, "{id}_{channel}" for the others.
        /// </summary>
        public static string ConnectionIdToChannelId(string connectionId, byte channel)
        {
            return channel == (byte)DefaultDeviceChannel.Main ? connectionId : $"{connectionId}_{channel}";
        }

        /// <summary>
        /// Converts RSSI (dBm) into proximity from 0 (RSSI_FAR or weaker) to 100 (RSSI_NEAR or stronger).
        /// </summary>
        public static double RssiToProximity(sbyte rssi)
        {
            var proximity = (rssi - RSSI_FAR) * 100.0 / (RSSI_NEAR - RSSI_FAR);
            return Math.Max(0, Math.Min(100, proximity));
        }
    }
}
