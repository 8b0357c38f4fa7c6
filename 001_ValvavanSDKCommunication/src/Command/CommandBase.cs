/*
 * Accumulates a command's payload bytes in call order; subclasses append values in their
 * constructors, and Data returns a fresh array copy of everything appended so far.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Valvavan.SDK.Communication.Command
{
    internal abstract class CommandBase
    {
        List<byte> _data = new List<byte>();

        protected CommandBase()
        {
        }

        #region Common methods

        /// <summary>
        /// Integers use BitConverter's host byte order; reverse=true flips it, which gives high
        /// byte first on a little-endian host.
        /// </summary>
        protected void PutValue(Int32 value, bool reverse = false)
        {
            byte[] bytes = BitConverter.GetBytes(value);

            if (reverse)
            {
                Array.Reverse(bytes);
            }

            _data.AddRange(bytes);
        }

        protected void PutValue(UInt16 value, bool reverse = false)
        {
            byte[] bytes = BitConverter.GetBytes(value);

            if (reverse)
            {
                Array.Reverse(bytes);
            }

            _data.AddRange(bytes);
        }

        protected void PutValue(Byte value)
        {
            _data.Add(value);
        }

        protected void PutValue(byte[] value)
        {
            _data.AddRange(value);
        }

        /// <summary>
        /// Zero-fills up to length and does nothing when the payload is already that long, e.g. 5
        /// bytes padded to 8 gets 3 zeros.
        /// </summary>
        protected void PadTo(int length)
        {
            if (_data.Count < length)
            {
                int delta = length - _data.Count;
                _data.AddRange(new byte[delta]);
            }
        }

        #endregion

        public Byte[] Data { get { return _data.ToArray(); } }
    }
}
