/*
 * Drives a real CSSBot over loopback TCP through IrcServer, which registers it, welcomes it and
 * has it join #cssb before each test sends alice's lines and checks the bot's replies in the order
 * they arrive. Each test builds its own IrcServer. Disposing it sends ERROR, waits for Run to end,
 * then closes the bot, client and listener. The first test also captures console output to check
 * what the bot logs.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Bot_Core.Tests
{
	// The bot as Program runs it, one test for each thing it does, with alice in #cssb.
	public class BotTests
	{
		[Fact]
		public void StartsRegistersAnswersPingAndJoinsOnWelcome()
		{
			// Run logs from its own task while this thread reads the log, so the writer is
			// synchronized, and the finally block restores the old writer for later tests.
			TextWriter console = Console.Out;
			StringWriter log = new StringWriter();
			Console.SetOut(TextWriter.Synchronized(log));

			try
			{
				using (IrcServer server = new IrcServer().Welcome())
				{
					// Neither an empty line nor an unknown verb may draw a non-empty reply, or
					// Expect would see it before the PONG.
					server.Send("");
					server.Send(":alice!a@h AWAY");
					server.Send("PING :x");
					server.Expect("PONG :x");
				}

				// A server that refuses the connection ends the run.
				TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
				// Starting and then stopping the listener leaves a loopback port with nobody
				// listening, so the connection is refused.
				closed.Start();
				closed.Stop();
				using (CSSBot bot = new CSSBot())
				{
					bot.Connect(closed.LocalEndpoint);
					// Run must finish within ten seconds after the refused connection.
					Assert.True(Task.Run(bot.Run).Wait(10000));
				}
			}
			finally
			{
				Console.SetOut(console);
			}

			// The captured log marks received lines with <<< and sent lines with >>>, and it shows
			// the 001 welcome routed to PluginTest.onstartup.
			Assert.Contains("<<< PING :x", log.ToString());
			Assert.Contains(">>> PONG :x", log.ToString());
			Assert.Matches(@"irc\.001 +--> PluginTest\.onstartup", log.ToString());
		}

		[Fact]
		public void GreetsEachJoin()
		{
			using (IrcServer server = new IrcServer().Welcome())
			{
				// Another user's join gets a plain greeting by nick, unlike the bot's own join
				// that Welcome expects.
				server.Send(":alice!a@h JOIN :#cssb");
				server.Expect("PRIVMSG #cssb :Hello alice!");
			}
		}

		[Fact]
		public void AnswersCommandsInChannelAndPrivateOnly()
		{
			using (IrcServer server = new IrcServer().Welcome())
			{
				server.Say("@test");
				server.Expect("PRIVMSG #cssb :alice: Reply from cssb to alice!", "PRIVMSG #cssb :alice: Second line for breaking other commands. :)");
				server.Whisper("test");
				server.Expect("PRIVMSG alice :Reply from cssb to alice!", "PRIVMSG alice :Second line for breaking other commands. :)");
				// A channel line without @ gets no answer, which the next Expect proves by reading
				// the echo output first.
				server.Say("test");
				// Echoing 1201 characters gives three 400-character lines, and the trailing d
				// never arrives, because the next line read is the reply to "echo next".
				server.Say("@echo " + new string('a', 400) + new string('b', 400) + new string('c', 400) + "d");
				server.Expect("PRIVMSG #cssb :alice: " + new string('a', 400), "PRIVMSG #cssb :alice: " + new string('b', 400), "PRIVMSG #cssb :alice: " + new string('c', 400));
				server.Say("@echo next");
				server.Expect("PRIVMSG #cssb :alice: next");
			}
		}

		[Fact]
		public void RunsPipelines()
		{
			using (IrcServer server = new IrcServer().Welcome())
			{
				// "b a" is split into words, sorted to a and b, and joined with commas into a,b.
				server.Say("@echo b a | split | sort | list ,");
				server.Expect("PRIVMSG #cssb :alice: a,b");
				// A semicolon also separates stages, so reverse turns ab into ba.
				server.Say("@echo ab ; reverse");
				server.Expect("PRIVMSG #cssb :alice: ba");
				server.Say("@echo \"a | b\"");
				server.Expect("PRIVMSG #cssb :alice: \"a | b\"");
				// Parentheses and quotes keep a pipe from splitting. The quoted wrap argument
				// loses its quotes, so "x | " + "(a | b)" + "." gives x | (a | b).
				server.Say("@echo (a | b) | wrap \"x | \" .");
				server.Expect("PRIVMSG #cssb :alice: x | (a | b).");
				// An escaped pipe does not split, and the backslash stays in the output.
				server.Say("@echo a \\| b");
				server.Expect("PRIVMSG #cssb :alice: a \\| b");
			}
		}

		[Fact]
		public void FiltersText()
		{
			using (IrcServer server = new IrcServer().Welcome())
			{
				server.Say("@echo abc | reverse | prefix < | suffix >");
				server.Expect("PRIVMSG #cssb :alice: <cba>");
				// wc counts lines, words and characters: "one two" is 1 line, 2 words and 7
				// characters.
				server.Say("@echo one two | wc");
				server.Expect("PRIVMSG #cssb :alice: 1 2 7");
				server.Say("@echo x y | split | tac | join | wrap [ ] | shout");
				server.Expect("PRIVMSG #cssb :alice: \u0002[y x]\u0002");
			}
		}

		[Fact]
		public void RoutesRepliesWithSayAndReply()
		{
			using (IrcServer server = new IrcServer().Welcome())
			{
				// say sends to the channel without the "alice: " prefix, and reply adds that
				// prefix even in private, where answers otherwise go without it.
				server.Say("@echo x | say");
				server.Expect("PRIVMSG #cssb :x");
				server.Whisper("echo y | reply");
				server.Expect("PRIVMSG alice :alice: y");
			}
		}

		[Fact]
		public void AppliesRegularExpressions()
		{
			using (IrcServer server = new IrcServer().Welcome())
			{
				// With g every l is replaced. Without it, only the first is replaced.
				server.Say("@echo hello | sed s/l/L/g");
				server.Expect("PRIVMSG #cssb :alice: heLLo");
				server.Say("@echo Hello | sed s/l/L/");
				server.Expect("PRIVMSG #cssb :alice: HeLlo");
				server.Say("@echo foo bar baz | split | grep /ba/g | list ,");
				server.Expect("PRIVMSG #cssb :alice: bar,baz");
				// /ba/g above yields both bar and baz, while only bar is expected here.
				server.Say("@echo foo bar baz | split | grep /BA/i");
				server.Expect("PRIVMSG #cssb :alice: bar");
			}
		}

		[Fact]
		public void ListsCommandsAndPlugins()
		{
			using (IrcServer server = new IrcServer().Welcome())
			{
				server.Say("@commands");
				// No "alice: " prefix appears, because commands is an alias that ends in say, as
				// the alias test shows.
				server.Expect("PRIVMSG #cssb :Commands: alias, commands, curl, echo, grep, join, list, plugins, prefix, quit, raw, reply, reverse, say, sed, shout, sort, split, suffix, tac, test, wc, wrap.");
				server.Say("@plugins");
				server.Expect("PRIVMSG #cssb :Plugins: PluginAlias, PluginCommandDispatcher, PluginTest.");
			}
		}

		[Fact]
		public void ShowsSetsAndRunsAliases()
		{
			using (IrcServer server = new IrcServer().Welcome())
			{
				server.Say("@alias commands");
				server.Expect("PRIVMSG #cssb :alice: 'commands' is aliased to 'commands | sort | list \", \" | wrap \"Commands: \" . | say'.");
				server.Say("@alias hi \"echo hello | shout\"");
				server.Expect("PRIVMSG #cssb :alice: Aliased 'hi' to 'echo hello | shout'.");
				server.Say("@hi");
				server.Expect("PRIVMSG #cssb :alice: \u0002hello\u0002");
				// One argument shows an alias and two set one. An unknown name gets "No alias",
				// and a missing name gets the syntax line.
				server.Say("@alias nope");
				server.Expect("PRIVMSG #cssb :alice: No alias 'nope'.");
				server.Say("@alias");
				server.Expect("PRIVMSG #cssb :alice: Syntax error: alias <name> [<value>]");
			}
		}

		[Fact]
		public void SendsRawLinesAndQuitsOnError()
		{
			using (IrcServer server = new IrcServer().Welcome())
			{
				server.Say("@raw PRIVMSG #cssb :hi");
				server.Expect("PRIVMSG #cssb :hi");
				server.Say("@quit see you");
				server.Expect("QUIT :see you");
				// ERROR from the server ends Run, and the bot's side closes, so Read meets the end
				// of the stream and returns null.
				server.Send("ERROR :Closing link");
				Assert.True(server.Running.Wait(10000));
				Assert.Null(server.Read());
			}

			// Disposing the bot with its link open, or a server that closes the link, ends the run.
			using (IrcServer server = new IrcServer().Welcome())
			{
				server.Bot.Dispose();
				Assert.True(server.Running.Wait(10000));
			}
			using (IrcServer server = new IrcServer().Welcome())
			{
				// Half-closing the server's sending side gives the bot an end of stream, which
				// must also end Run.
				server.Client.Client.Shutdown(SocketShutdown.Send);
				Assert.True(server.Running.Wait(10000));
			}
		}

		[Fact]
		public void FetchesPagesOverHttpOnly()
		{
			// This minimal HTTP server reads request headers up to the blank line. It answers the
			// first connection with 200 and the second with 404. Content-Length 22 covers "first
			// line\nsecond line": 10 + 1 + 11.
			TcpListener http = new TcpListener(IPAddress.Loopback, 0);
			http.Start();
			Task.Run(() =>
			{
				foreach (string status in new[] { "200 OK", "404 Not Found" })
				{
					using (TcpClient client = http.AcceptTcpClient())
					{
						StreamReader reader = new StreamReader(client.GetStream());
						while (reader.ReadLine() != "") { }
						byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.0 " + status + "\r\nContent-Type: text/plain\r\nContent-Length: 22\r\n\r\nfirst line\nsecond line");
						client.GetStream().Write(reply, 0, reply.Length);
					}
				}
			});

			using (IrcServer server = new IrcServer().Welcome())
			{
				string uri = "http://127.0.0.1:" + ((IPEndPoint)http.LocalEndpoint).Port + "/a.txt";
				server.Say("@curl " + uri);
				// Each body line becomes its own reply.
				server.Expect("PRIVMSG #cssb :alice: first line", "PRIVMSG #cssb :alice: second line");
				server.Say("@curl ftp://x");
				// An ftp URI is rejected before any connection is made, so the next curl uses the
				// second accept and gets the 404 reason in its reply.
				server.Expect("PRIVMSG #cssb :alice: Invalid URI (use http: or https:).");
				server.Say("@curl " + uri);
				server.Expect("PRIVMSG #cssb :alice: Invalid response (Not Found)");

				// A plugin that throws leaves its input as the reply, and the bot goes on.
				http.Stop();
				server.Say("@curl " + uri);
				server.Say("@echo next");
				server.Expect("PRIVMSG #cssb :alice: " + uri, "PRIVMSG #cssb :alice: next");
			}
		}
	}
}
