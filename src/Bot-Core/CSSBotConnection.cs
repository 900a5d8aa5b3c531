/*
 * Drives one IRC client connection: it registers with the bot, sends NICK and USER once the socket
 * connects, reassembles received text into lines and parses each into prefix, command and
 * arguments. Every line except PING, which it answers itself, is raised through Message. It tracks
 * its own nickname and channels from NICK, JOIN and PART lines carrying its own prefix, and
 * disposes itself, leaving the bot's Connections, on ERROR or when the socket closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;

namespace Bot_Core
{
	internal class CSSBotConnection : IDisposable
	{
		public readonly CSSBot                  Bot;
		public readonly EndPoint                EndPoint;
		public readonly IList<String>           Channels;

		private readonly TextSocket             Socket;

		public String                           Nickname { get; private set; }
		private StringBuilder                   ReceiveBuffer;
		
		private bool Disposed = false;

		public event Action<CSSBotConnection, String, String, IList<String>> Message;

		public CSSBotConnection(CSSBot bot, EndPoint endPoint)
		{
			Bot = bot;
			EndPoint = endPoint;
			Nickname = "cssb";
			Channels = new List<String>();

			Socket = new TextSocket(endPoint, Encoding.UTF8);
			ReceiveBuffer = new StringBuilder();

			Socket.Connected    += Socket_Connected;
			Socket.Sent         += Socket_Sent;
			Socket.Received     += Socket_Received;
			Socket.Closed       += Socket_Closed;

			// Listed before connecting, so the bot's Run loop keeps polling while this connection
			// exists.
			Bot.Connections.Add(this);
			Socket.Connect();
		}

		~CSSBotConnection()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (!Disposed)
			{
				if (disposing)
				{
					Bot.Connections.Remove(this);
					Socket.Dispose();
				}
				
				Disposed = true;
			}
		}

		public void SendLine(String text)
		{
			Console.WriteLine(">>> " + text);
			Socket.Send(text + "\r\n");
		}

		void Socket_Connected(Object sender)
		{
			SendLine("NICK " + Nickname);
			SendLine("USER cssb * * cssb");
		}

		void Socket_Sent(Object sender, String text)
		{
		}

		void Socket_Closed(Object sender, String reason)
		{
			Console.WriteLine("*** " + reason);
			Dispose();
		}

		void Socket_Received(Object sender, String text)
		{
			ReceiveBuffer.Append(text);

			// Only complete '\n'-terminated lines are handled; a trailing partial line stays
			// buffered for the next Received call, and '\r' is dropped.
			int newLine = ReceiveBuffer.ToString().IndexOf('\n');

			while (newLine != -1)
			{
				String line = ReceiveBuffer.ToString(0, newLine).Replace("\r", "");

				ReceiveBuffer.Remove(0, newLine + 1);

				newLine = ReceiveBuffer.ToString().IndexOf('\n');

				String prefix = "";
				String command = "";

				List<String> arguments = new List<String>();

				int start = -1;
				int next = line.IndexOf(' ', start + 1);

				if (line.StartsWith(":"))
				{
					// Appending a space when no separator follows lets the same Substring
					// arithmetic handle a line ending right after the prefix or command.
					if (next == -1) { line += " "; next = line.Length - 1; }

					prefix = line.Substring(start + 2, next - start - 2);
					start = next;
					next = line.IndexOf(' ', start + 1);
				}

				if (next == -1) { line += " "; next = line.Length - 1; }

				command = line.Substring(start + 1, next - start - 1).ToUpperInvariant();

				start = next;
				next = line.IndexOf(' ', start + 1);

				// A parameter starting with ':' stops the loop and is taken whole: ":n!u@h PRIVMSG
				// #c :hi there" yields prefix "n!u@h", command "PRIVMSG", arguments "#c" and "hi
				// there".
				while (next != -1)
				{
					if (line[start + 1] == ':') { break; }

					arguments.Add(line.Substring(start + 1, next - start - 1));

					start = next;
					next = line.IndexOf(' ', start + 1);
				}

				if (start + 1 < line.Length)
				{
					if (line[start + 1] == ':')
					{
						arguments.Add(line.Substring(start + 2));
					}
					else
					{
						arguments.Add(line.Substring(start + 1));
					}
				}

				Console.WriteLine("<<< " + line);

				// The case-insensitive "<nick>!" match limits state updates to lines about this
				// client's own nick.
				if (prefix.StartsWith(Nickname + "!", StringComparison.InvariantCultureIgnoreCase))
				{
					switch (command)
					{
						case "NICK": Nickname = arguments[0]; break;

						case "JOIN": Channels.Add(arguments[0]); break;
						case "PART": Channels.Remove(arguments[0]); break;
					}
				}

				if (command == "PING")
				{
					SendLine("PONG :" + arguments[0]);
				}
				else if (Message != null)
				{
					Message(this, prefix, command, arguments);
				}
				
				if (command == "ERROR")
				{
					Dispose();
				}
			}
		}

		public void Process()
		{

		}
	}
}
