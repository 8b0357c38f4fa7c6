/*
 * Holds raw byte payloads for remote commands and their responses. A response can also carry an
 * int code behind a fixed three-byte prefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Valvavan.SDK.Communication.Remote
{
    public sealed class RemoteCommand
	{
		[System.Text.Json.Serialization.JsonConstructor]
		[Newtonsoft.Json.JsonConstructor]
		public RemoteCommand(byte[] data)
		{
			Data = data;
		}


		public byte[] Data { get; }
	}

	public sealed class RemoteCommandResponse
	{
		[System.Text.Json.Serialization.JsonConstructor]
		[Newtonsoft.Json.JsonConstructor]
		public RemoteCommandResponse(byte[] data)
		{
			Data = data;
		}
		internal RemoteCommandResponse(int code)
		{
			// The layout is seven bytes: the prefix at offsets 0–2, then the 4-byte code at
			// offsets 3–6 in the platform's byte order. HasCode and Code read it back from there.
			Data = new byte[7];
			var prefix = new byte[] { 0xFF, 0xAA, 0xFF };
			prefix.CopyTo(Data, 0);
			BitConverter.GetBytes(code).CopyTo(Data, 3);
		}

		public byte[] Data { get; }

		internal bool HasCode => Data != null && Data.Length == 7 && Data.Take(3).SequenceEqual(new byte[] { 0xFF, 0xAA, 0xFF });

		internal int Code
		{
			get
			{
				// A payload that is null, not exactly 7 bytes, or has a different prefix yields 0.
				if (!HasCode)
					return 0;

				return BitConverter.ToInt32(Data, 3);
			}
		}
	}
}
