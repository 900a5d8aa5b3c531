using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Bot_Core
{
	public static class PluginUtil
	{
		/// <summary>
		/// Splits on spaces and tabs, dropping quotes and escape backslashes: `hi "echo hello |
		/// shout"` gives "hi" and "echo hello | shout". "a  b" gives "a", "", "b"; a trailing
		/// separator adds nothing; "" gives no arguments.
		/// </summary>
		public static IList<string> ArgV(string line)
		{
			return ArgumentParser(line, new char[] { ' ', '\t' }, true);
		}

		/// <summary>
		/// Throws ArgumentOutOfRangeException when index is not below the argument count.
		/// </summary>
		public static string Arg(string line, int index)
		{
			return PluginUtil.ArgV(line)[index];
		}

		/// <summary>
		/// Splits on one character, keeping quotes and backslashes for a later pass.
		/// </summary>
		public static IList<string> Split(string line, char ch)
		{
			return ArgumentParser(line, new char[] { ch }, false);
		}

		/**
		 * Argument parser that splits string into separate parts based on user specified delimiters.
		 * 
		 * <p>
		 * Nested quotes are defined by an escape character before quote that doesn't belong to any
		 * quote on the inside and vice-version.
		 * </p>
		 */
		private static IList<string> ArgumentParser(string line, ICollection<char> split, bool unescape)
		{
			List<string> args = new List<string>();
			StringBuilder arg = new StringBuilder();
			bool quote = false;
			bool escape = false;

			// A null line throws NullReferenceException.
			foreach (char ch in line)
			{
				if (split.Contains(ch)) // Split character found
				{
					// In case of an escaped split character or a quote, append the split character as-is.
					if (quote || escape)
					{
						arg.Append(ch);
						escape = false;
					}
					else
					{
						args.Add(arg.ToString());
						arg.Length = 0;
					}
				}
				else if (ch == '"') // Quote character found
				{
					// Escaping, add the quote character as-is.
					if (escape)
					{
						arg.Append(ch);
						escape = false;
					}
					else
					{
						// In case of a quote, add it after unescaping unless unescaping is turned off.
						if (!unescape)
						{
							arg.Append(ch);
						}

						quote = !quote;
					}
				}
				else if (ch == '\\') // Escape character found
				{
					// Escaping, add the escape character as-is.
					if (escape || !unescape)
					{
						arg.Append(ch);
					}

					// Toggle escaping.
					// \\" toggles escaping once (2 rounds)
					// \\\" toggles escaping twice (3 rounds)
					escape = !escape;
				}
				else
				{
					// Otherwise append any and all characters.
					arg.Append(ch);
					escape = false;
				}
			}

			// If we still were escaping, add it back as it has important semantic information.
			if (escape)
			{
				arg.Append('\\');
			}

			// If there are any unprocessed bytes in the buffer, append it as its own argument.
			if (arg.Length > 0)
			{
				args.Add(arg.ToString());
			}

			return args;
		}
		/// <summary>
		/// Like ArgumentParser, but with bracket pairs: each operator's first character opens and
		/// its last closes, and separators split only when nothing is open. A character that both
		/// opens and closes, like a quote, closes when its pair is open and opens otherwise. With
		/// operator "()", a space separator and unescape, "a (b c) d" gives "a", "b c", "d";
		/// without unescape the middle one is "(b c)".
		/// </summary>
		public static IList<string> Parser(string input, char escape, bool unescape, IList<string> operators, IList<char> separators)
		{
			List<char> left = new List<char>(from o in operators
											 select o[0]);
			List<char> right = new List<char>(from o in operators
											  select o[o.Length - 1]);
			List<string> args = new List<string>();
			StringBuilder arg = new StringBuilder();
			// depth marks which operators are open; stack counts the open ones.
			bool[] depth = new bool[operators.Count];
			int stack = 0;
			bool escaped = false;

			foreach (char ch in input)
			{
				if (separators.Contains(ch)) // Split character found
				{
					// In case of an escaped split character or a quote, append the split character as-is.
					if (stack > 0 || escaped)
					{
						arg.Append(ch);
						escaped = false;
					}
					else
					{
						args.Add(arg.ToString());
						arg.Length = 0;
					}
				}
				else if (escape == ch) // Escape character found
				{
					// Escaping, add the escape character to stream. This is required as more syntax
					// is passed onwards to command dispatch.
					if (escaped || !unescape)
					{
						arg.Append(ch);
					}

					escaped = !escaped;
				}
				else if (right.Contains(ch) && (depth[right.IndexOf(ch)] || !left.Contains(ch)))
				{
					// In case of a quote, add it after unescaping unless unescaping is turned off.
					if (escaped)
					{
						arg.Append(ch);
						escaped = false;
					}
					else
					{
						if (!unescape)
						{
							arg.Append(ch);
						}

						int pos = right.IndexOf(ch);
						depth[pos] = false;
						--stack;
					}
				}
				else if (left.Contains(ch))
				{
					if (escaped)
					{
						arg.Append(ch);
						escaped = false;
					}
					else
					{
						if (!unescape)
						{
							arg.Append(ch);
						}

						int pos = left.IndexOf(ch);
						depth[pos] = true;
						++stack;
					}
				}
				else
				{
					// Otherwise append any and all characters.
					arg.Append(ch);
					escaped = false;
				}
			}

			// If we still were escaping, add the escape character back.
			if (escaped)
			{
				arg.Append(escape);
			}

			// If there are any unprocessed bytes in the buffer, append it as its own argument.
			if (arg.Length > 0)
			{
				args.Add(arg.ToString());
			}

			return args;
		}
	}
}
