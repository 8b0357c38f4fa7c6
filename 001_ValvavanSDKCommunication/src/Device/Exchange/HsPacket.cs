/*
 * Reads and writes header fields in place on a raw device packet held in Data. Byte 1 holds the
 * packet type. If it is one of the special types (commit, progress, cancel, shutdown, busy, wipe),
 * the bit header is byte 2; otherwise byte 1 itself serves as the header. Every bit accessor
 * locates the header through GetHeaderIndex. In the header byte, bits 0–2 are the high bits of N,
 * bit 3 is L, bit 4 is F (read as S on commit packets), and bits 5–7 are C. Equality and hashing
 * compare Data contents.
 */
using Valvavan.SDK.Communication.Utils;
using System;
using System.Collections;
using System.Linq;

namespace Valvavan.SDK.Communication.Device.Exchange
{
    internal sealed class HsPacket
    {
        const int DATA_PKT_HEADER_INDEX = 1;
        const int SPECIAL_PKT_HEADER_INDEX = 2;


        public byte[] Data { get; set; }

        /// <summary>
        /// Index of data portion. Should be queue number for commands and status code for device info. (can be > 3 bytes)
        /// </summary>
        public int N
        {
            get
            {
                byte[] valueBytes = new byte[4];

                // Header bits 0–2 become bits 8–10 and the following byte the low 8 bits, giving
                // an 11-bit value. For example, header bits 0b101 with next byte 0x10 give
                // 5*256+16 = 1296 after the reverse and little-endian ToInt32.
                for (int i = 0; i < 3; i++)
                {
                    valueBytes[2].SetBit(i, Data[GetHeaderIndex()].GetBit(i));
                }

                valueBytes[3] = Data[DATA_PKT_HEADER_INDEX + GetHeaderIndex()];

                Array.Reverse(valueBytes);
                return BitConverter.ToInt32(valueBytes, 0);
            }
            set
            {
                var headerIndex = GetHeaderIndex();
                var b = BitConverter.GetBytes(value);
                Array.Reverse(b);
                // After the reverse, b[3] is the value's low byte and b[2] its second byte; only
                // three bits of b[2] are kept, so values above 2047 lose their upper bits.
                Data[headerIndex + DATA_PKT_HEADER_INDEX] = b[3];

                for (int i = 0; i < 3; i++)
                {
                    Data[headerIndex].SetBit(i, b[2].GetBit(i));
                }
            }
        }

        /// <summary>
        /// flag indicating the last packet in a sequence of packets
        /// </summary>
        public bool L
        {
            get { return Data[GetHeaderIndex()].GetBit(3); }
            set { Data[GetHeaderIndex()].SetBit(3, value); }
        }

        public int C
        {
            get
            {
                //Ignore empty control packets
                if (GetHeaderIndex() >= Data.Length)
                    return 0;

                byte[] valueBytes = new byte[4];

                for (int i = 5; i < 8; i++)
                {
                    // Header bits 5–7 become the value 0–7; a header byte 0x6A gives channel 3.
                    valueBytes[3].SetBit(i - 5, Data[GetHeaderIndex()].GetBit(i));
                }

                Array.Reverse(valueBytes);

                return BitConverter.ToInt32(valueBytes, 0);
            }
            set
            {
                var b = BitConverter.GetBytes(value);
                Array.Reverse(b);

                for (int i = 5; i < 8; i++)
                {
                    // Only the low three bits of the value are stored, so 9 is written as 1.
                    Data[GetHeaderIndex()].SetBit(i, b[3].GetBit(i - 5));
                }
            }
        }

        public bool F
        {
            get { return Data[GetHeaderIndex()].GetBit(4); }
            set { Data[GetHeaderIndex()].SetBit(4, value); }
        }

        /// <summary>
        /// Gets or set flag indicating that every secure packet encodes a successful operation (Option S). Used for commit.
        /// </summary>
        public bool S
        {
            // S and F share header bit 4; S is meaningful only on commit packets, where setting it
            // on any other packet type is ignored.
            get { return IsCommit && Data[GetHeaderIndex()].GetBit(4); }
            set { if (IsCommit) Data[GetHeaderIndex()].SetBit(4, value); }
        }

        /// <summary>
        /// value of the header, type of pkt
        /// </summary>
        public bool IsCommit { get { return Data[DATA_PKT_HEADER_INDEX] == (byte)FwControlCommand.COMMIT; } }

        /// <summary>
        /// STATUS and FINGERPRINT are not special packet types, so those packets keep their header
        /// in byte 1.
        /// </summary>
        public bool IsState { get { return Data[DATA_PKT_HEADER_INDEX] == (byte)FwControlCommand.STATUS; } }

        public bool IsFingerprintState { get { return Data[DATA_PKT_HEADER_INDEX] == (byte)FwControlCommand.FINGERPRINT; } }

        public bool IsProgress { get { return Data[DATA_PKT_HEADER_INDEX] == (byte)FwControlCommand.PROGRESS; } }

        public bool IsCancel { get { return Data[DATA_PKT_HEADER_INDEX] == (byte)FwControlCommand.CANCEL; } }

        public bool IsShutdown { get { return Data[DATA_PKT_HEADER_INDEX] == (byte)FwControlCommand.SHUTDOWN; } }

        public bool IsDeviceBusy { get { return Data[DATA_PKT_HEADER_INDEX] == (byte)FwControlCommand.BUSY; } }

        public bool IsWipe { get { return Data[DATA_PKT_HEADER_INDEX] == (byte)FwControlCommand.WIPE; } }

        public bool IsSpecialPacket
        {
            get
            {
                // This set decides the header position for every bit accessor through
                // GetHeaderIndex.
                return IsCommit || IsProgress || IsCancel || IsShutdown || IsDeviceBusy || IsWipe;
            }
        }

        public byte Battery { get { return Data[SPECIAL_PKT_HEADER_INDEX]; } }

        /// <summary>
        /// Byte 3 is reinterpreted as signed, so 0xC4 reads as -60.
        /// </summary>
        public sbyte Rssi { get { return (sbyte)Data[3]; } }

        /// <summary>
        /// Create packet of specified size. (Sepcify proper size for USB and BLE)
        /// </summary>
        /// <param name="size"></param>
        public HsPacket(int size)
        {
            // The new packet is zero-filled, so every header bit starts cleared.
            Data = new byte[size];
        }

        public HsPacket(byte[] data)
        {
            // The array is used directly, so setters change the caller's buffer.
            Data = data;
        }

        int GetHeaderIndex()
        {
            return IsSpecialPacket ? SPECIAL_PKT_HEADER_INDEX : DATA_PKT_HEADER_INDEX;
        }

        public override bool Equals(object obj)
        {
            if (obj is HsPacket other)
                return Data.SequenceEqual(other.Data);
            return false;
        }

        public override int GetHashCode()
        {
            // Hashes the array contents so packets equal under Equals hash alike.
            return StructuralComparisons.StructuralEqualityComparer.GetHashCode(Data);
        }
    }
}
