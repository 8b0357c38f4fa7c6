using Valvavan.SDK.Communication.Command;
using Valvavan.SDK.Communication.Interfaces;
using System;
using System.Linq;
using System.Reflection;

namespace Valvavan.SDK.Communication.Utils
{
    public static class DeviceExtensions
    {
        public static bool CheckIfCommandAvailable(this IDevice device, string methodName)
        {
            var method = typeof(IDevice).GetMethod(methodName);
            if (method == null)
                throw new ArgumentException($"\"{methodName}\" is not a member of IDevice interface");

            var minFirmwareAttributes = method
                .GetCustomAttributes(typeof(MinimumFirmwareAttribute))
                .Select(a => (MinimumFirmwareAttribute)a);

            if (minFirmwareAttributes.Count() == 0)
                return true;

            foreach (var minFirmwareAttribute in minFirmwareAttributes)
            {
                if (minFirmwareAttribute.MinimumVersion.Major == device.FirmwareVersion.Major &&
                    device.FirmwareVersion >= minFirmwareAttribute.MinimumVersion)
                    return true;
            }

            return false;
        }

        public static bool IsWinBleConnection(this IDevice device)
        {
            return device.DeviceConnection.Connection.ConnectionId.IdProvider == (byte)DefaultConnectionIdProvider.WinBle;
        }

        public static bool IsCsrConnection(this IDevice device)
        {
            return device.DeviceConnection.Connection.ConnectionId.IdProvider == (byte)DefaultConnectionIdProvider.Csr;
        }

        public static string GetDeviceModelName(this IDevice device)
        {
            string prefix = "Valvavan Key";
            //insert a dot after the first character of the model code
            string modelCode = device.DeviceModelCode.Insert(1, ".");
            return prefix + ' ' + modelCode;
        }
    }
}
