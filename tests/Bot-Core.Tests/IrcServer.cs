using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Bot_Core.Tests
{
	// Plays the IRC server on loopback for a bot joined as Program joins it: new CSSBot(), Connect, Run.
	sealed class IrcServer : IDisposable
	{
		/// <summary>
		/// Port 0 lets the OS pick a free port, which is read back for Connect.
		/// </summary>
		readonly TcpListener Listener = new TcpListener(IPAddress.Loopback, 0);
		public readonly CSSBot Bot = new CSSBot();
		public readonly TcpClient Client;
		readonly StreamReader Reader;
		readonly StreamWriter Writer;
		public readonly Task Running;

		public IrcServer()
		{
			// Listening before Connect lets the connect finish from the backlog before the accept.
			Listener.Start();
			Bot.Connect(new IPEndPoint(IPAddress.Loopback, ((IPEndPoint)Listener.LocalEndpoint).Port));
			Running = Task.Run(Bot.Run);
			Client = Listener.AcceptTcpClient();
			// ReadLine throws after 10 seconds instead of hanging on a silent bot.
			Client.ReceiveTimeout = 10000;
			Reader = new StreamReader(Client.GetStream(), new UTF8Encoding(false));
			// No BOM goes before the first line, and IRC lines end in CRLF.
			Writer = new StreamWriter(Client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\r\n" };
		}

		public void Send(string line)
		{
			Writer.WriteLine(line);
		}

		// The next line the bot sends, past the empty lines that an action without output leaves.
		public string Read()
		{
			string line;
			// ReadLine gives null at end of stream, which ends the loop.
			do { line = Reader.ReadLine(); } while (line == "");
			return line;
		}

		public void Expect(params string[] lines)
		{
			foreach (string line in lines)
			{
				Assert.Equal(line, Read());
			}
		}

		// Registers the bot, welcomes it and lets it join #cssb.
		public IrcServer Welcome()
		{
			Expect("NICK cssb", "USER cssb * * cssb");
			Send(":irc.test 001 cssb :Welcome");
			Expect("JOIN #cssb");
			Send(":cssb!c@h JOIN #cssb");
			Expect("PRIVMSG #cssb :Hello cssb! Oh, crap, that's me!");
			return this;
		}

		// alice types a line in #cssb, or to the bot in private.
		public void Say(string text)
		{
			Send(":alice!a@h PRIVMSG #cssb :" + text);
		}

		public void Whisper(string text)
		{
			Send(":alice!a@h PRIVMSG cssb :" + text);
		}

		public void Dispose()
		{
			if (!Running.IsCompleted)
			{
				Send("ERROR :Closing link");
				Running.Wait(10000);
			}
			Bot.Dispose();
			Client.Dispose();
			Listener.Stop();
		}
	}
}
