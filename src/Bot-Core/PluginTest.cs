/*
 * Provides the bot's built-in entry points: event handlers that join a channel or greet on join,
 * and text stages that take the message as a sequence of lines and return new lines, so they can
 * be chained in a pipe. Handlers talk to the host only through the shared data dictionary, reading
 * keys such as bot.nick or msg.pipe and writing msg.action, msg.target, msg.dispatch or
 * msg.public. Stage arguments come from msg.pipe, parsed by PluginUtil.ArgV with quote and
 * backslash handling. Most transforms are deferred LINQ queries, so their work, and any regex
 * timeout, happens when the caller enumerates the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Bot_Core
{
	public class PluginTest
	{
		// Debug plugin; this is for easy development and testing of the bot process overall
		[PluginHandler("irc.001")]
		[PluginEntryPoint("event")]
		public void onstartup(IDictionary<string, string> data, IEnumerable<string> message)
		{
			// Writes a protocol line into msg.action instead of returning text; being void, this
			// handler produces no output lines.
			data["msg.action"] = "JOIN #cssb";
		}

		[PluginEntryPoint("event")]
		[PluginHandler("irc.join")]
		public string onjoin(IDictionary<string, string> data, IEnumerable<string> message)
		{
			// The first message element becomes the target; FirstOrDefault makes it null for an
			// empty message.
			data["msg.target"] = message.FirstOrDefault();
			data["msg.dispatch"] = "commanddispatch.output";

			// String == is ordinal and case-sensitive, so a nick that differs from bot.nick only
			// in case takes the else branch.
			if (data["msg.user.nick"] == data["bot.nick"])
			{
				return "Hello " + data["msg.user.nick"] + "! Oh, crap, that's me!";
			}
			else
			{
				return "Hello " + data["msg.user.nick"] + "!";
			}
		}

		[PluginDataDemand("bot.nick")]  // That data is used.
		[PluginEntryPoint]
		[PluginDataDemand("msg.user.nick")]  // Also used, same as above.
		public IEnumerable<string> test(IDictionary<string, string> data, IEnumerable<string> message)
		{
			// Being an iterator, neither key is read until the caller enumerates; the two yields
			// come out as two separate output lines.
			yield return "Reply from " + data["bot.nick"] + " to " + data["msg.user.nick"] + "!";
			yield return "Second line for breaking other commands. :)";  // Should result in two messages in IRC channel.
		}

		[PluginEntryPoint]
		public void raw(IDictionary<string, string> data, IEnumerable<string> message)
		{
			// Message elements are rejoined with single spaces into one line stored in msg.action.
			data["msg.action"] = string.Join(" ", message.ToArray());
		}

		[PluginEntryPoint]
		public void quit(IDictionary<string, string> data, IEnumerable<string> message)
		{
			// Example: message ["bye", "all"] gives msg.action "QUIT :bye all"; an empty message
			// gives "QUIT :".
			data["msg.action"] = "QUIT :" + string.Join(" ", message.ToArray());
		}

		[PluginEntryPoint]
		public IEnumerable<string> plugins(IDictionary<string, string> data, IEnumerable<string> message)
		{
			// bot.plugins holds names separated by NUL characters; each name becomes one output
			// line.
			return data["bot.plugins"].Split('\0');
		}

		[PluginEntryPoint]
		public IEnumerable<string> commands(IDictionary<string, string> data, IEnumerable<string> message)
		{
			// Keeps handler names starting with "command." and drops those 8 characters, so
			// "command.sed" is listed as "sed"; handlers such as irc.join are left out.
			return from h in data["bot.handlers"].Split('\0')
				   where h.StartsWith("command.")
				   select h.Substring(8);
		}


		// Default text processings for text pipes
		[PluginEntryPoint]
		public IEnumerable<string> echo(IDictionary<string, string> data, IEnumerable<string> message)
		{
			return message;
		}

		[PluginEntryPoint]
		public IEnumerable<string> join(IDictionary<string, string> data, IEnumerable<string> message)
		{
			yield return string.Join(" ", message.ToArray());
		}

		[PluginEntryPoint]
		public IEnumerable<string> split(IDictionary<string, string> data, IEnumerable<string> message)
		{
			// Each line is split on every space and tab, so adjacent delimiters yield empty
			// elements: "a  b" gives "a", "", "b".
			return from m in message
				   from z in m.Split(new char[] { ' ', '\t' })
				   select z;
		}

		[PluginEntryPoint]
		public IEnumerable<string> list(IDictionary<string, string> data, IEnumerable<string> message)
		{
			// The first msg.pipe argument is the separator; with msg.pipe ", " written in quotes,
			// the quotes are stripped and the quoted space kept, so lines a and b become "a, b".
			// Arg indexes a List, so a msg.pipe with no arguments throws
			// ArgumentOutOfRangeException.
			yield return string.Join(PluginUtil.Arg(data["msg.pipe"], 0), message.ToArray());
		}

		[PluginEntryPoint]
		public IEnumerable<string> prefix(IDictionary<string, string> data, IEnumerable<string> message)
		{
			// Arg sits inside the deferred select, so msg.pipe is parsed again for every line.
			return from m in message
				   select (PluginUtil.Arg(data["msg.pipe"], 0) + m);
		}

		[PluginEntryPoint]
		public IEnumerable<string> suffix(IDictionary<string, string> data, IEnumerable<string> message)
		{
			return from m in message
				   select (m + PluginUtil.Arg(data["msg.pipe"], 0));
		}

		[PluginEntryPoint]
		public IEnumerable<string> wrap(IDictionary<string, string> data, IEnumerable<string> message)
		{
			// Argument 0 goes before and argument 1 after each line; both must be present or Arg
			// throws.
			return from m in message
				   select (PluginUtil.Arg(data["msg.pipe"], 0) + m + PluginUtil.Arg(data["msg.pipe"], 1));
		}

		[PluginEntryPoint]
		public IEnumerable<string> sort(IDictionary<string, string> data, IEnumerable<string> message)
		{
			// OrderBy is stable, so lines equal when case is ignored keep their input order.
			return message.OrderBy(m => m, StringComparer.InvariantCultureIgnoreCase);
		}

		[PluginEntryPoint]
		public IEnumerable<string> say(IDictionary<string, string> data, IEnumerable<string> message)
		{
			// say and reply differ only in msg.public: say removes the key, reply sets it to
			// "yes"; both pass the lines through unchanged.
			if (data.ContainsKey("msg.public"))
			{
				data.Remove("msg.public");
			}

			return message;
		}

		[PluginEntryPoint]
		public IEnumerable<string> reply(IDictionary<string, string> data, IEnumerable<string> message)
		{
			data["msg.public"] = "yes";

			return message;
		}

		[PluginEntryPoint]
		public IEnumerable<string> shout(IDictionary<string, string> data, IEnumerable<string> message)
		{
			// \002 for mIRC
			return from m in message
				   select ("\u0002" + m + "\u0002");
		}

		[PluginEntryPoint]
		public IEnumerable<string> reverse(IDictionary<string, string> data, IEnumerable<string> message)
		{
			// Reverses the characters within each line, while tac reverses the order of the lines.
			return from m in message
				   select new string((from z in m.ToCharArray().Reverse()
									  select z).ToArray());
		}

		[PluginEntryPoint]
		public IEnumerable<string> tac(IDictionary<string, string> data, IEnumerable<string> message)
		{
			return message.Reverse();
		}

		[PluginEntryPoint]
		public IEnumerable<string> wc(IDictionary<string, string> data, IEnumerable<string> message)
		{
			// Reports line count, word count and total characters: ["ab cd", "e"] joins to "ab cd
			// e" and gives "2 3 6"; the character total excludes the joining spaces.
			yield return string.Format(
				"{0} {1} {2}",
				message.Count(),
				String.Join(" ", message.ToArray()).Split(new char[] { ' ', '\t', '\r', '\n' }).Length,
				message.Sum(m => m.Length)
			);
		}

		[PluginEntryPoint]
		public IEnumerable<string> sed(IDictionary<string, string> data, IEnumerable<string> message)
		{
			// Accepts only a whole argument of the form s/pattern/replacement/flags with flags
			// from g and i; the class excluding backslash before each slash lets an escaped slash
			// stay inside a part, and the empty alternative allows an empty pattern or
			// replacement. Being anchored, it matches at most once per argument.
			Regex syntax = new Regex(@"^s/(|.*?[^\\])/(|.*?[^\\])/([gi]*)$");

			// Each matching msg.pipe argument is chained onto the previous result, so arguments
			// s/a/b/ and s/b/c/ turn a into c.
			foreach (string args in PluginUtil.ArgV(data["msg.pipe"]))
			{
				for (Match match = syntax.Match(args); match.Success; match = match.NextMatch())
				{
					// Patterns use ECMAScript syntax, flag i adds IgnoreCase, and a one-second
					// timeout bounds each match, raising RegexMatchTimeoutException when the
					// result is enumerated.
					Regex userRegex = new Regex(match.Groups[1].Value, match.Groups[3].Value.Contains('i') ? RegexOptions.ECMAScript | RegexOptions.IgnoreCase : RegexOptions.ECMAScript, TimeSpan.FromSeconds(1));
					string replacement = match.Groups[2].Value;

					// With g every match in a line is replaced; otherwise a count of 1 replaces
					// only the first match per line. userRegex and replacement are declared inside
					// the loop, so each deferred query keeps its own pair.
					if (match.Groups[3].Value.Contains('g'))
					{
						message = from m in message
								  select userRegex.Replace(m, replacement);
					}
					else
					{
						message = from m in message
								  select userRegex.Replace(m, replacement, 1);
					}
				}
			}

			return message;
		}

		[PluginEntryPoint]
		public IEnumerable<string> grep(IDictionary<string, string> data, IEnumerable<string> message)
		{
			// Same shape as sed's syntax without the replacement, /pattern/flags; there is no
			// empty alternative here, so the pattern needs at least one character.
			Regex syntax = new Regex(@"^/(.*?[^\\])/([gi]*)$");

			foreach (String args in PluginUtil.ArgV(data["msg.pipe"]))
			{
				for (Match match = syntax.Match(args); match.Success; match = match.NextMatch())
				{
					Regex userRegex = new Regex(match.Groups[1].Value, match.Groups[2].Value.Contains('i') ? RegexOptions.ECMAScript | RegexOptions.IgnoreCase : RegexOptions.ECMAScript, TimeSpan.FromSeconds(1));

					// With g all matching lines are kept; without it the result is a single
					// element, the first matching line, or null when no line matches.
					if (match.Groups[2].Value.Contains('g'))
					{
						message = from m in message
								  where userRegex.IsMatch(m)
								  select m;
					}
					else
					{
						message = new string[] {
							(from m in message
							 where userRegex.IsMatch(m)
							 select m).FirstOrDefault()
						};
					}
				}
			}
			return message;
		}

		[PluginEntryPoint]
		public IEnumerable<string> curl(IDictionary<string, string> data, IEnumerable<string> message)
		{
			// Only the first message element is used as the URI; the prefix check is
			// case-sensitive, so "HTTP:" is refused.
			string uri = message.FirstOrDefault();

			if (!uri.StartsWith("http:") && !uri.StartsWith("https:"))
			{
				return new string[] { "Invalid URI (use http: or https:)." };
			}

			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(message.FirstOrDefault());
			HttpWebResponse response;

			try
			{
				response = (HttpWebResponse)request.GetResponse();
			}
			catch (WebException ex) when (ex.Response != null)
			{
				// Error statuses raise WebException; taking its response lets the status check
				// below report them rather than throw.
				response = (HttpWebResponse)ex.Response;
			}

			if (response.StatusCode == HttpStatusCode.OK)
			{
				Stream stream = response.GetResponseStream();
				// ContentLength is -1 when the server sends no length, so the capacity below
				// clamps to 0; otherwise it is capped at 1 MB, e.g. 5000 gives a capacity of 5000.
				int contentLength = (int)response.ContentLength;
				byte[] bytes = new byte[1048576]; /* 1 MB */
				StringBuilder stringBuilder = new StringBuilder(Math.Max(Math.Min(contentLength, bytes.Length), 0));
				// The text encoding is looked up from the charset name the response reports.
				Encoding encoding = Encoding.GetEncoding(response.CharacterSet);

				// Reading stops at end of stream or once the builder holds at least 1048576
				// characters; a single read can add up to a full buffer, so the text may exceed
				// that bound before the check stops it.
				while (stringBuilder.Length < bytes.Length && (contentLength = stream.Read(bytes, 0, bytes.Length)) != 0)
				{
					stringBuilder.Append(encoding.GetString(bytes, 0, contentLength));
				}

				// Lines are split on line feeds only, so any carriage return stays at the end of
				// its line.
				return stringBuilder.ToString().Split(new char[] { '\n' });
			}
			else
			{
				return new string[] { "Invalid response (" + response.StatusDescription + ")" };
			}
		}
	}
}
