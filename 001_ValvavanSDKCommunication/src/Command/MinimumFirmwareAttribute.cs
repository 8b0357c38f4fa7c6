/*
 * Marks a method, possibly more than once, with a minimum firmware version parsed by
 * System.Version from a string such as "1.2.3".
 */
using System;

namespace Valvavan.SDK.Communication.Command
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    internal class MinimumFirmwareAttribute : Attribute
    {
        public Version MinimumVersion { get; }

        public MinimumFirmwareAttribute(string versionString)
        {
            MinimumVersion = new Version(versionString);
        }
    }
}
