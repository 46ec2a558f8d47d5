/*
 * Frames commands for a serial link and splits incoming bytes back into messages. SendCommand
 * encodes its arguments with BinaryEncoder, puts a four-byte header in front and writes the packet
 * through ISerial. DataReceived buffers bytes across calls, cuts out each complete packet and
 * passes the header and payload to IDispatch as an event or a response. Initialize must supply
 * dispatch and serial before either path runs.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Runtime.CompilerServices;

namespace Peldera.BgLib
{
	public class Response	{
	}

	public class Event	{
	}

	public class Header
	{
		public const int Size = 4;
		public const byte ble_msg_type_evt = 0x80;

		/// <summary>
		/// Bit 7 marks an event; the packet length comes from lolen alone.
		/// </summary>
		public byte type_hilen;
		public byte lolen;
		public byte cls;
		public byte command;
	}

	public class Logging
	{
		/// <summary>
		/// The caller attributes fill in the calling file and line; a null logger writes nothing.
		/// </summary>
		public static void LogDebug(ILogger logger, string message, [CallerFilePath] string path = "", [CallerLineNumber] uint line = 0)
		{
			if (logger != null)
			{
				logger.LogDebug(message, path, line);
			}
		}

		public static void LogError(ILogger logger, string message, [CallerFilePath] string path = "", [CallerLineNumber] uint line = 0)
		{
			if (logger != null)
			{
				logger.LogError(message, path, line);
			}
		}
	}

	public class Gateway : IGateway {
		public IDispatch dispatch;
		public ISerial serial;

		public Gateway() {
			incomingBytes = new List<byte>();
		}

		public void Initialize(IDispatch dispatch, ISerial serial)
		{
			this.dispatch = dispatch;
			this.serial = serial;
		}

		public void SendCommand(byte classId, byte commandId, params object[] args) {
			BinaryEncoder encoder = new BinaryEncoder();

			// Types must match exactly, so a plain int argument throws ArgumentException; callers
			// must cast it to byte, ushort or uint.
			foreach (object arg in args) {
				if (arg is byte) {
					encoder.PutUInt8((byte)arg);
				} else if (arg is sbyte) {
					encoder.PutUInt8((byte)(sbyte)arg);
				} else if (arg is ushort) {
					encoder.PutUInt16((ushort)arg);
				} else if (arg is short) {
					encoder.PutUInt16((ushort)(short)arg);
				} else if (arg is uint) {
					encoder.PutUInt32((uint)arg);
				} else if (arg is byte[]) {
					encoder.PutByteArray((byte[])arg);
				} else if (arg is Address) {
					encoder.PutAddress((Address)arg);
				} else if (arg is Connection) {
					encoder.PutConnection((Connection)arg);
				} else if (arg is ErrorCode) {
					encoder.PutErrorCode((ErrorCode)arg);
				} else if (arg is DBM) {
					encoder.PutDBM((DBM)arg);
				} else {
					throw new ArgumentException("Parameter cannot be " + (arg == null ? "null" : "of class " + arg.GetType().FullName), "args");
				}
			}
			// A type byte of 0 leaves bit 7 clear, which marks a command. For example, classId 0
			// and commandId 2 with (ushort)0x1234 write 00 02 00 02 34 12.
			byte[] header = new byte[] { 0, (byte)encoder.data.Count, classId, commandId };
			encoder.data.InsertRange(0, header);
			serial.SerialWrite(encoder.ToByteArray());
		}

		/// <summary>
		/// Bytes received but not yet part of a full packet; they carry over between DataReceived
		/// calls.
		/// </summary>
		private List<byte> incomingBytes;

		public void DataReceived(byte[] bytes) {
			incomingBytes.AddRange(bytes);

			while (true)
			{
				if (incomingBytes.Count < Header.Size)
					break;

				Header header = new Header();
				header.type_hilen = incomingBytes[0];
				header.lolen = incomingBytes[1];
				header.cls = incomingBytes[2];
				header.command = incomingBytes[3];

				// For example, 80 02 03 04 aa bb is a six-byte packet with payload aa bb, sent on
				// as an event.
				int packetLength = Header.Size + header.lolen;

				// A partial packet stays buffered until later bytes complete it.
				if (incomingBytes.Count < packetLength)
					break;

				List<byte> data = incomingBytes.GetRange(Header.Size, header.lolen);
				incomingBytes.RemoveRange(0, packetLength);

				DispatchMessage(header, data);
			}
		}

		void DispatchMessage(Header header, List<byte> data) {
			if ((((byte)(header.type_hilen& (1 << 7))) == 0x80))  {
				dispatch.DispatchEvent(header, data);
			} else {
				dispatch.DispatchResponse(header, data);
			}
		}
	}

}
