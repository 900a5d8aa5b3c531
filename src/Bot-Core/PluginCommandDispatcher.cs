/*
 * Turns IRC messages into bot commands through chained events. onprivmsg picks out addressed text
 * and queues "commanddispatch.input", which queues "command" then "output". command splits the
 * text into a "command.<name>" event plus one "commanddispatch.pipe" event per later segment, each
 * pipe call popping the next stored segment; output turns the final message into PRIVMSG lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bot_Core
{
	class PluginCommandDispatcher
	{
		[PluginHandler("irc.privmsg")]
		[PluginEntryPoint("commanddispatch")]
		public IEnumerable<String> onprivmsg(IDictionary<String, String> data, IEnumerable<String> message)
		{
			String target = message.FirstOrDefault();
			String text = message.Skip(1).FirstOrDefault();

			// Channel text counts only with a leading '@', which is stripped and the reply sent to
			// the channel; private text is used whole and answered to the sender's nick.
			if (target.StartsWith("#"))
			{
				if (text != null && text.StartsWith("@"))
				{
					data["msg.public"] = "yes";
					data["msg.target"] = target;
					data["msg.dispatch"] = "commanddispatch.input";
					return new[] { text.Substring(1) };
				}
			}
			else if (text != null)
			{
				data["msg.target"] = data["msg.user.nick"];
				data["msg.dispatch"] = "commanddispatch.input";
				return new[] { text };
			}

			return message;
		}

		[PluginEntryPoint("commanddispatch")]
		public IEnumerable<String> input(IDictionary<String, String> data, IEnumerable<String> message)
		{
			// Queued events run in order, so output runs only after the command and all its pipe
			// stages finish.
			data["msg.dispatch"] = "commanddispatch.command" + '\0' + "commanddispatch.output";
			return message;
		}

		[PluginEntryPoint("commanddispatch")]
		public IEnumerable<String> command(IDictionary<String, String> data, IEnumerable<String> message)
		{
			String text = message.FirstOrDefault();

			bool first = true;

			var commands = PluginUtil.Parser(text, '\\', false, new[] { "()", "\"" }, new[] { ';' });

			foreach (String command in commands)
			{
				var pipeline = PluginUtil.Parser(command, '\\', false, new[] { "()", "\"" }, new[] { '|' });

				foreach (String segment in pipeline)
				{
					String segmentText = segment.Trim();
					
					// "commands | sort" gives dispatch "command.commands\0commanddispatch.pipe",
					// message "" and transitory pipe "sort"; first is set once for the whole text,
					// so segments after ';' are queued as pipe stages too.
					if (first)
					{
						String[] parts = segmentText.Split(new[] { ' ', '\t' }, 2);

						data["msg.dispatch"] = "command." + parts[0];

						message = new[] { parts.Length > 1 ? parts[1] : "" };

						first = false;
					}
					else
					{
						data["msg.dispatch"] += '\0' + "commanddispatch.pipe";

						if (!data.ContainsKey(".transitory.pipe"))
						{
							data[".transitory.pipe"] = segmentText;
						}
						else
						{
							data[".transitory.pipe"] += '\0' + segmentText;
						}
					}
				}
			}

			return message;
		}

		[PluginEntryPoint("commanddispatch")]
		public IEnumerable<String> pipe(IDictionary<String, String> data, IEnumerable<String> message)
		{
			String pipeData = data[".transitory.pipe"];

			String[] pipe = pipeData.Split('\0');

			String text = pipe.First();

			data[".transitory.pipe"] = String.Join("\0", pipe.Skip(1).ToArray());

			String[] parts = text.Split(new[] { ' ', '\t' }, 2);

			data["msg.dispatch"] = "command." + parts[0];

			// The popped stage's own arguments go in "msg.pipe", while the message from the
			// previous stage passes through unchanged.
			data["msg.pipe"] = parts.Length > 1 ? parts[1] : "";

			return message;
		}

		[PluginEntryPoint("commanddispatch")]
		public void output(IDictionary<String, String> data, IEnumerable<String> message)
		{
			// Newlines become spaces and each message is cut into 400-character chunks, 3 lines at
			// most in total: 1000 characters give 400, 400 and 200; 1300 characters lose the last
			// 100.
			message = message.Select(m => m.Replace('\r', ' ').Replace('\n', ' '))
							 .SelectMany(m =>
							 {
								 List<String> chunks = new List<String>();
								 int offset = 0;

								 for (; offset + 400 < m.Length; offset += 400)
								 {
									 chunks.Add(m.Substring(offset, 400));
								 }

								 chunks.Add(m.Substring(offset));
								 return chunks;
							 })
							 .Take(3);
			
			List<String> lines = new List<String>();

			foreach (String m in message)
			{
				if (data.ContainsKey("msg.public"))
				{
					lines.Add("PRIVMSG " + data["msg.target"] + " :" + data["msg.user.nick"] + ": " + m);
				}
				else
				{
					lines.Add("PRIVMSG " + data["msg.target"] + " :" + m);
				}
			}
			
			data["msg.action"] = String.Join("\0", lines.ToArray());
		}
	}
}
