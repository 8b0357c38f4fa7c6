/*
 * Wraps the native session library through P/Invoke. OpenContext returns a context handle that
 * every other call here takes, and DeleteContext hands it back to the library. Each wrapper that
 * takes a context rejects a zero handle before calling native code, and most of them rethrow a
 * native access violation as ValvavanException. Command and Relay copy caller data into a
 * full-size buffer before handing it over. Process exchanges a packet with the library in one such
 * buffer and decodes the packed int it returns through HsProcessReply into a
 * PacketProcessingResult.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace Valvavan.SDK.Communication.Security.Cryptolib_2
{
    public static class Cryptolib2
    {
        private const string libraryName = "libValvavanService";
        const int MAXCHANNELS = 4;  // maximum number of channels
        const int MAXMSGSIZE = 0x4000; // 16 KB
        /// <summary>
        /// Every buffer passed to native code is this size: the 0x4000-byte message limit plus 20
        /// bytes, so 16404 bytes in all.
        /// </summary>
        const int BUFFERSIZE = MAXMSGSIZE + 20;


        [DllImport(libraryName, EntryPoint = "hsOpen", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr Lib_hsOpen(int pktsize);

        [DllImport(libraryName, EntryPoint = "hsSetCurve", CallingConvention = CallingConvention.Cdecl)]
        static extern void Lib_hsSetCurve(IntPtr hsi, int curve);

        [DllImport(libraryName, EntryPoint = "hsReset", CallingConvention = CallingConvention.Cdecl)]
        static extern void Lib_hsReset(IntPtr hsi, int channel);

        [DllImport(libraryName, EntryPoint = "hsAuth", CallingConvention = CallingConvention.Cdecl)]
        static extern bool Lib_hsAuth(IntPtr hsi, int channel);

        [DllImport(libraryName, EntryPoint = "hsCommand", CallingConvention = CallingConvention.Cdecl)]
        static extern bool Lib_hsCommand(IntPtr hsi, int channel, int cmd, byte[] data, int length);

        [DllImport(libraryName, EntryPoint = "hsRelay", CallingConvention = CallingConvention.Cdecl)]
        static extern bool Lib_hsRelay(IntPtr hsi, byte[] data, int length);

        [DllImport(libraryName, EntryPoint = "hsProcess", CallingConvention = CallingConvention.Cdecl)]
        static extern int Lib_hsProcess(IntPtr hsi, byte[] buffer, int inlen);

        [DllImport(libraryName, EntryPoint = "hsClose", CallingConvention = CallingConvention.Cdecl)]
        static extern int Lib_hsClose(IntPtr hsi);

        [DllImport(libraryName, EntryPoint = "hsDebugInit", CallingConvention = CallingConvention.Cdecl)]
        static extern int Lib_hsDebugInit(int code);

        /// <summary>
        /// Returns new instance of the message buffer of BUFFERSIZE bytes
        /// </summary>
        /// <returns></returns>
        static byte[] GetBuffer()
        {
            return new byte[BUFFERSIZE];
        }

        /// <summary>
        /// Copies inData to the start of a fresh full-size buffer and passes its length to
        /// hsProcess, or 0 when inData is null. The same buffer comes back through outBuffer, and
        /// Process reads the native output from it.
        /// </summary>
        static HsProcessReply HsProcess(IntPtr hsi, byte[] inData, out byte[] outBuffer)
        {
            outBuffer = GetBuffer();
            int size = 0;

            if (inData != null)
            {
                inData.CopyTo(outBuffer, 0);
                size = inData.Length;
            }

            return new HsProcessReply(Lib_hsProcess(hsi, outBuffer, size));
        }

        ///<summary>
        /// Create the valvavan session context. Must be called first.
        ///</summary>
        [HandleProcessCorruptedStateExceptions]
        public static IntPtr OpenContext(int packetSize)
        {
            // On .NET Framework, the HandleProcessCorruptedStateExceptions attribute lets an
            // access violation raised inside native code reach this catch. There it is rethrown
            // wrapped in ValvavanException, and the other wrappers use the same pattern.
            try
            {
                // No zero check is made on the result here, but every other method rejects
                // IntPtr.Zero through ValidateContext.
                return Lib_hsOpen(packetSize);
            }
            catch (AccessViolationException e)
            {
                throw new ValvavanException(e);
            }
        }

        [HandleProcessCorruptedStateExceptions]
        public static void ResetContext(IntPtr context, int channel)
        {
            ValidateContext(context);
            try
            {
                Lib_hsReset(context, channel);
            }
            catch (AccessViolationException e)
            {
                throw new ValvavanException(e);
            }
        }



        [HandleProcessCorruptedStateExceptions]
        public static void SetCurve(IntPtr context, Curve curve)
        {
            ValidateContext(context);
            try
            {
                Lib_hsSetCurve(context, (int)curve);
            }
            catch (AccessViolationException e)
            {
                throw new ValvavanException(e);
            }
        }


        [HandleProcessCorruptedStateExceptions]
        public static bool AuthorizeContext(IntPtr context, int channel)
        {
            ValidateContext(context);
            try
            {
                return Lib_hsAuth(context, channel);
            }
            catch (AccessViolationException e)
            {
                throw new ValvavanException(e);
            }
        }

        [HandleProcessCorruptedStateExceptions]
        public static bool Command(IntPtr context, int channel, int commandCode, byte[] commandData)
        {
            ValidateContext(context);
            try
            {
                // We must wrap call arguments in buffer of right length
                var commandBuffer = GetBuffer();
                // commandData must be non-null and no longer than BUFFERSIZE, or CopyTo throws
                // before the native call. Only its own length is passed, not the buffer's.
                commandData.CopyTo(commandBuffer, 0);

                return Lib_hsCommand(context, channel, commandCode, commandBuffer, commandData.Length);
            }
            catch (AccessViolationException e)
            {
                throw new ValvavanException(e);
            }
        }

        [HandleProcessCorruptedStateExceptions]
        public static bool Relay(IntPtr context, byte[] remoteBuffer)
        {
            ValidateContext(context);
            try
            {
                // We must wrap call arguments in buffer of right length
                var inBuffer = GetBuffer();
                // This follows the same rule as Command: remoteBuffer is padded into a full-size
                // buffer, and only its own length is reported.
                remoteBuffer.CopyTo(inBuffer, 0);

                return Lib_hsRelay(context, inBuffer, remoteBuffer.Length);
            }
            catch (AccessViolationException e)
            {
                throw new ValvavanException(e);
            }
        }

        [HandleProcessCorruptedStateExceptions]
        public static PacketProcessingResult Process(IntPtr context, byte[] packet = null)
        {
            ValidateContext(context);

            try
            {
                var res = HsProcess(context, packet, out var packetBuffer);

                // Only the first DataSize bytes are kept. DataSize is at most 0x3FFF, so it always
                // fits within the buffer. When no result is ready, the Code passed on is 0.
                var data = packetBuffer.Take(res.DataSize).ToArray();

                return new PacketProcessingResult(res.Status, res.Channel, data);
            }
            catch (AccessViolationException e)
            {
                throw new ValvavanException(e);
            }
        }

        [HandleProcessCorruptedStateExceptions]
        public static void DeleteContext(IntPtr context)
        {
            ValidateContext(context);
            try
            {
                Lib_hsClose(context);
            }
            catch (AccessViolationException e)
            {
                throw new ValvavanException(e);
            }
        }

        [HandleProcessCorruptedStateExceptions]
        [Conditional("DEBUG")]
        public static void EnableDebug()
        {
            // Conditional("DEBUG") drops calls to this method from callers compiled without DEBUG.
            Lib_hsDebugInit(0x05);
        }

        private static void ValidateContext(IntPtr context)
        {
            // A zero handle is refused before it can reach native code.
            if (context == IntPtr.Zero)
                throw new ArgumentNullException("context cannot be zero.");
        }
    }

    internal sealed class HsProcessReply
    {
        /// <summary>
        /// Gets the flag of having to transmit a result to the client
        /// </summary>
        public bool ResultReady { get; }

        /// <summary>
        /// Gets the channel, over which, a response must be sent
        /// </summary>
        public int Channel { get; }

        /// <summary>
        /// Gets the result status code
        /// </summary>
        public int Status { get; }

        /// <summary>
        /// Gets the size of additional data, included within response
        /// </summary>
        public int DataSize { get; }

        /// <summary>
        /// Unpacks the hsProcess return value. For example, v = 0x18004010 is above 255, so
        /// ResultReady is true. Bits 28–30 give Channel 1. Bit 27 is set, so the high part is
        /// 0xE000, and bits 14–25 give 0x001, making Status 0xE001. The low 14 bits give DataSize
        /// 0x10, which is 16.
        /// </summary>
        public HsProcessReply(int v)
        {
            ResultReady = v > 255;
            Channel = (v >> 28) & 7;
            // When ResultReady is false, Status is 0, but DataSize is still decoded from the low
            // bits.
            Status = ResultReady ?
                0 | ((v & 0x08000000) > 0 ? 0xE000 : 0xA000) | (v >> 14) & 0xFFF : 0;
            DataSize = v & 0x3FFF;
        }
    }

    /// <summary>
    /// Carries the decoded status, channel and output bytes from Process to the caller.
    /// </summary>
    public sealed class PacketProcessingResult
    {
        public PacketProcessingResult(int code, int channel, byte[] data)
        {
            Code = code;
            Channel = channel;
            Data = data;
        }


        /// <summary>
        /// Gets the result code
        /// </summary>
        public int Code { get; }


        /// <summary>
        /// Gets the channel, through which, a result must be relayed
        /// </summary>
        public int Channel { get; }


        public byte[] Data { get; }

        public override string ToString()
        {
            // The code is cut to 16 bits and its two bytes are reversed, which puts the high byte
            // first on little-endian platforms. For example, 0xE001 becomes the bytes E0 01 before
            // hex formatting.
            var codeBytes = BitConverter.GetBytes((ushort)Code).Reverse().ToArray();
            var codeString = Valvavan.SDK.Communication.Utils.ConvertUtils.ByteArrayToHexString(codeBytes);

            return $"c:{Channel}, code:{codeString}";
        }
    }
}
