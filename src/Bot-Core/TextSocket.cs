/*
 * Wraps a stream socket as an event-driven text channel: after an asynchronous connect, Connected
 * fires and a receive loop decodes each chunk, raises Received and re-arms until the peer closes
 * or an error occurs, then raises Closed with a reason. Send encodes text and raises Sent with the
 * original string once the write completes. Encoder and decoder persist with flush off, so a
 * multibyte character split across chunks completes on the next call.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Bot_Core
{
	internal class TextSocket : IDisposable
	{
		public event Action<object> Connected;
		public event Action<object, string> Sent;
		public event Action<object, string> Received;
		public event Action<object, string> Closed;

		public bool IsConnected { get; private set; }

		public readonly EndPoint EndPoint;
		private readonly Socket Socket;
		private readonly Encoder Encoder;
		private readonly Decoder Decoder;
		private bool Disposed;

		public TextSocket(EndPoint endPoint, Encoding encoding)
		{
			this.EndPoint = endPoint;
			this.IsConnected = false;
			this.Socket = new Socket(this.EndPoint.AddressFamily, SocketType.Stream, ProtocolType.IP);
			this.Encoder = encoding.GetEncoder();
			this.Decoder = encoding.GetDecoder();
		}

		// Connects once the events are handled, so that a quick connect loses no event.
		public void Connect()
		{
			this.Socket.BeginConnect(this.EndPoint, this.ConnectCallback, null);
		}

		~TextSocket()
		{
			this.Dispose(false);
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Only an explicit Dispose closes the socket; the finalizer path just marks the object
		/// disposed.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!this.Disposed)
			{
				if (disposing)
				{
					this.Socket.Close();
				}

				this.Disposed = true;
			}
		}

		private void ConnectCallback(IAsyncResult result)
		{
			try
			{
				this.Socket.EndConnect(result);
			}
			catch (SocketException ex)
			{
				if (this.Closed != null)
				{
					this.Closed(this, ex.Message);
				}

				return;
			}

			this.IsConnected = this.Socket.Connected;

			if (this.IsConnected)
			{
				if (this.Connected != null)
				{
					this.Connected(this);
				}

				byte[] bytes = new byte[1024];

				this.Socket.BeginReceive(bytes, 0, bytes.Length, SocketFlags.None, this.ReceiveCallback, bytes);
			}
		}

		private void SendCallback(IAsyncResult result)
		{
			this.Socket.EndSend(result);

			if (this.Sent != null)
			{
				this.Sent(this, (string)result.AsyncState);
			}
		}

		private void ReceiveCallback(IAsyncResult result)
		{
			byte[] bytes = (byte[])result.AsyncState;
			// count stays 0 when EndReceive throws, so an error is handled like a close, with the
			// exception message replacing the default reason.
			int count = 0;
			string reason = "Connection closed by the server";

			try
			{
				count = this.Socket.EndReceive(result);
			}
			catch (SocketException ex)
			{
				reason = ex.Message;
			}

			char[] chars = new char[this.Decoder.GetCharCount(bytes, 0, count, false)];

			this.Decoder.GetChars(bytes, 0, count, chars, 0, false);

			// Received fires even when count is 0, carrying an empty string, before Closed is
			// raised.
			if (this.Received != null)
			{
				this.Received(this, new string(chars));
			}

			// The same buffer is reused for every receive; the Disposed check stops the loop and
			// suppresses Closed once Dispose has run, and the empty catch covers disposal racing
			// this call.
			if (!this.Disposed && count > 0)
			{
				try
				{
					this.Socket.BeginReceive(bytes, 0, bytes.Length, SocketFlags.None, this.ReceiveCallback, bytes);
				}
				catch (ObjectDisposedException)
				{
				}
			}
			else if (!this.Disposed && this.Closed != null)
			{
				this.Closed(this, reason);
			}
		}

		public void Send(string text)
		{
			char[] chars = text.ToCharArray();
			byte[] bytes = new byte[this.Encoder.GetByteCount(chars, 0, chars.Length, false)];

			this.Encoder.GetBytes(chars, 0, chars.Length, bytes, 0, false);
			this.Socket.BeginSend(bytes, 0, bytes.Length, SocketFlags.None, this.SendCallback, text);
		}
	}
}
