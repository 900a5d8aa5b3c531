/*
 * Keeps a table of named command texts and rewrites the first word of a command line that names
 * one, before the dispatcher parses it; the "alias" command reads or sets entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bot_Core
{
	class PluginAlias
	{
		private Dictionary<String, String> Aliases = new Dictionary<String, String>();

		public PluginAlias()
		{
			Aliases.Add("commands", "commands | sort | list \", \" | wrap \"Commands: \" . | say");
			Aliases.Add("plugins", "plugins | sort | list \", \" | wrap \"Plugins: \" . | say");
		}

		[PluginEntryPoint]
		public String alias(IDictionary<String, String> data, IEnumerable<String> message)
		{
			IList<String> args = PluginUtil.ArgV(message.FirstOrDefault());

			// One argument looks an alias up; two set or overwrite it.
			if (args.Count == 1) { return Aliases.ContainsKey(args[0]) ? "'" + args[0] + "' is aliased to '" + Aliases[args[0]] + "'." : "No alias '" + args[0] + "'."; }
			if (args.Count == 2) { Aliases[args[0]] = args[1]; return "Aliased '" + args[0] + "' to '" + args[1] + "'."; }

			return "Syntax error: alias <name> [<value>]";
		}

		[PluginHandler("commanddispatch.command")]
		[PluginEntryPoint("alias")]
		public IEnumerable<String> onalias(IDictionary<String, String> data, IEnumerable<String> message)
		{
			if (data.ContainsKey(".transitory.alias.expanded")) { return message; }


			String text = message.FirstOrDefault();

			String key = PluginUtil.Arg(text, 0);

			if (!Aliases.ContainsKey(key)) { return message; }
			
			// Flags the message in this plugin's transitory data so later calls pass it through,
			// keeping an alias like "commands", whose body starts with its own name, from
			// expanding again.
			data[".transitory.alias.expanded"] = "yes";

			return new String[] { String.Join(" ", new[] { Aliases[key] }.Concat(PluginUtil.ArgV(text).Skip(1)).ToArray()) };
		}

	}
}
