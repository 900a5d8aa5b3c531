/*
 * Runs an IRC bot whose behaviour comes from plugin objects found by reflection. LoadPlugin
 * registers each public instance method marked with PluginEntryPointAttribute under "<attribute
 * type>.<method name>" and under each of its PluginHandlerAttribute events. Every parsed line
 * becomes a string dictionary of bot and message fields, and Dispatch calls the handlers for the
 * key in "msg.dispatch". Handlers answer through that shared dictionary: "msg.action" lines are
 * sent to the server, and a '\0'-separated "msg.dispatch" queues further events, which are
 * dispatched recursively.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Reflection;

namespace Bot_Core
{
	public class CSSBot : IDisposable
	{
		/// <summary>
		/// Connections add themselves in their constructor and remove themselves on Dispose; Run
		/// stops once this list is empty.
		/// </summary>
		internal List<CSSBotConnection> Connections = new List<CSSBotConnection>();

		Dictionary<String, Object>              Plugins			   = new Dictionary<string, object>();
		/// <summary>
		/// Maps an event key such as "irc.privmsg" to the "&lt;type&gt;.&lt;method&gt;" strings
		/// called for it, appended as plugins load.
		/// </summary>
		Dictionary<String, List<String>>        PluginHandlers     = new Dictionary<string, List<string>>();
		Dictionary<String, List<String>>        PluginHandlerDemands = new Dictionary<string, List<string>>();

		private bool Disposed = false;

		public CSSBot()
		{
			// Load order is handler order: PluginAlias.onalias is registered for
			// "commanddispatch.command" before PluginCommandDispatcher.command, so aliases expand
			// before the text is parsed.
			LoadPlugin(typeof(PluginAlias));
			LoadPlugin(typeof(PluginCommandDispatcher));
			LoadPlugin(typeof(PluginTest));
		}

		~CSSBot()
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
					Connections.ToList().ForEach(c => c.Dispose());
				}

				Disposed = true;
			}
		}

		/// <summary>
		/// The connection registers itself and starts connecting in its constructor; disposing the
		/// returned object disposes its socket and drops it from Connections.
		/// </summary>
		public IDisposable Connect(EndPoint endPoint)
		{
			if (Disposed) { throw new ObjectDisposedException("CSSBot"); }

			CSSBotConnection connection = new CSSBotConnection(this, endPoint);
			connection.Message += connection_Message;

			return connection;
		}

		/// <summary>
		/// Builds a fresh dictionary per line; list values such as channels and arguments are
		/// joined with '\0', the separator handlers split on.
		/// </summary>
		void connection_Message(CSSBotConnection connection, String prefix, String command, IList<String> arguments)
		{
			Dictionary<string, string> data = new Dictionary<string, string>();

			data["bot.nick"]        = connection.Nickname;
			data["bot.channels"]    = String.Join("\0", connection.Channels.ToArray());
			data["bot.plugins"]     = String.Join("\0", Plugins.Keys.ToArray());
			data["bot.handlers"]    = String.Join("\0", PluginHandlers.Keys.ToArray());
			data["msg.prefix"]      = prefix;
			data["msg.command"]     = command;
			data["msg.arguments"]   = String.Join("\0", arguments.ToArray());

			data["msg.user.nick"]   = "";
			data["msg.user.user"]   = "";
			data["msg.user.host"]   = "";
			
			// Splits an IRC prefix: "n!u@h" gives nick "n", user "u", host "h"; "n@h" gives nick
			// and host; a prefix with no '@', such as a server name, becomes the nick alone.
			if (prefix.Length > 0)
			{
				int at = prefix.IndexOf('@');

				if (at != -1)
				{
					data["msg.user.host"] = prefix.Substring(at + 1);
					
					int bang = prefix.IndexOf('!');

					if (bang != -1)
					{
						data["msg.user.user"] = prefix.Substring(bang + 1, at - bang - 1);
						data["msg.user.nick"] = prefix.Substring(0, bang);
					}
					else
					{
						data["msg.user.nick"] = prefix.Substring(0, at);
					}
				}
				else
				{
					data["msg.user.nick"] = prefix;
				}
			}

			// Entry event for the line, e.g. "irc.privmsg"; Dispatch consumes this key, and its
			// returned message is discarded here.
			data["msg.dispatch"]    = "irc." + command.ToLowerInvariant();

			Dispatch("  ", connection, data, arguments);
		}

		public void Run()
		{
			// Iterates a snapshot so a connection disposing itself doesn't disturb the pass; the 1
			// ms sleep keeps the loop from spinning.
			while (Connections.Count > 0)
			{
				Connections.ToList().ForEach(c => c.Process());
				Thread.Sleep(1);
			}
		}

		public void LoadPlugin(Type type)
		{
			String typeName = type.Name;
			Console.WriteLine("LoadPlugin(" + typeName + ")");
			object plugin = type.GetConstructor(new Type[0]).Invoke(new Object[0]);

			Dictionary<String, String> entryPoints = new Dictionary<string, string>();
			Dictionary<String, List<String>> demands = new Dictionary<string, List<string>>();

			// GetMethods yields only public methods; statics and unmarked methods are skipped, and
			// a repeated event name within one type makes entryPoints.Add throw.
			foreach (MethodInfo method in type.GetMethods())
			{
				if (method.IsStatic) { continue; }

				Object[] entryPointAttributes = method.GetCustomAttributes(typeof(PluginEntryPointAttribute), false);

				if (entryPointAttributes.Length == 0) { continue; }
				
				String methodKey = typeName + "." + method.Name;
				// PluginAlias.alias with the default attribute is registered as "command.alias",
				// while methodKey "PluginAlias.alias" is what Dispatch splits to find the instance
				// and method.
				String methodName = (entryPointAttributes[0] as PluginEntryPointAttribute).Type + "." + method.Name;

				entryPoints.Add(methodName, methodKey);

				foreach (String eventName in from a in method.GetCustomAttributes(typeof(PluginHandlerAttribute), false)
											 select (a as PluginHandlerAttribute).Event)
				{
					entryPoints.Add(eventName, methodKey);
				}

				List<String> demandedKeys =
					new List<String>(
					from a in method.GetCustomAttributes(typeof(PluginDataDemandAttribute), false)
					select (a as PluginDataDemandAttribute).Key
					);

				demands.Add(methodKey, demandedKeys);
			}

			Plugins.Add(typeName, plugin);

			foreach (KeyValuePair<String, String> entryPoint in entryPoints)
			{
				Console.WriteLine("    {0,-20} handles {1}", entryPoint.Value.Substring(typeName.Length + 1), entryPoint.Key);

				if (!PluginHandlers.ContainsKey(entryPoint.Key))
				{
					PluginHandlers[entryPoint.Key] = new List<String>();
				}

				PluginHandlers[entryPoint.Key].Add(entryPoint.Value);
			}

			foreach (KeyValuePair<String, List<String>> demand in demands)
			{
				foreach (String key in demand.Value)
				{
					Console.WriteLine("    {0,-20} demands {1}", demand.Key.Substring(typeName.Length + 1), key);
				}

				PluginHandlerDemands.Add(demand.Key, demand.Value);
			}
			
		}

		static void OutputDataItem(String indent, IDictionary<String, String> data, String key)
		{
			if (data.ContainsKey(key))
			{
				OutputData(indent, key, data[key]);
			}
			else
			{
				Console.WriteLine(indent + "{0,-50} {1}", key, "<deleted>");
			}
		}

		static void OutputData(String indent, String key, String value)
		{
			if (value.Contains('\0'))
			{
				OutputData(indent, key, value.Split('\0'));
			}
			else
			{
				Console.WriteLine(indent + "{0,-50} = {1}", key, value);
			}
		}

		static void OutputData(String indent, String key, IEnumerable<String> values)
		{
			bool first = true;

			foreach (String value in values)
			{
				if (first)
				{
					Console.WriteLine(indent + "{0,-50} = {1}", key, value);
				}
				else
				{
					Console.WriteLine(indent + "{0,-50}   {1}", "", value);
				}

				first = false;
			}
		}

		/// <summary>
		/// Calls every handler for the key in "msg.dispatch", threading the message from one to the
		/// next, and returns the last result; data is shared with the caller and every nested call,
		/// so changes persist along the chain.
		/// </summary>
		IEnumerable<String> Dispatch(String indent, CSSBotConnection connection, IDictionary<String, String> data, IEnumerable<String> message)
		{
			String outdent = indent + "| ";

			String key = data["msg.dispatch"];
			
			// Removed first so that a "msg.dispatch" present after a handler runs can only be one
			// that handler set.
			data.Remove("msg.dispatch");

			if (!PluginHandlers.ContainsKey(key))
			{
				Console.WriteLine(indent + "+-{0,-50} --> {1}", key, "<none>");
				
				return message;
			}

			foreach (String pluginMethod in PluginHandlers[key])
			{
				Console.WriteLine(indent + "+-{0,-50} --> {1}", key, pluginMethod);

				String[] parts = pluginMethod.Split(new char[] { '.' }, 2);

				if (!Plugins.ContainsKey(parts[0]))
				{
					Console.WriteLine(outdent + "    ---- Plugin '" + parts[0] + "' not found.");
					continue;
				}

				object plugin = Plugins[parts[0]];

				MethodInfo method =
					plugin.GetType().GetMethod(parts[1],
					new[] { typeof(IDictionary<String, String>), typeof(IEnumerable<String>) });

				if (method == null)
				{
					Console.WriteLine(outdent + "    ---- Plugin '" + parts[0] + "' has no method '" + parts[1] + "(IDictionary<string, string>, IEnumerable<string>)'.");
					continue;
				}

				String pluginDataPrefix = parts[0];	
				String pluginDataDemand = parts[0] + ".";
								
				Dictionary<String, String> demandedData = new Dictionary<String, String>();

				// Each handler gets a private copy holding "bot." and "msg." keys plus its own
				// plugin's transitory keys with the type name stripped:
				// "PluginAlias.transitory.alias.expanded" arrives as ".transitory.alias.expanded".
				foreach (String k in data.Keys.Where(k => k.StartsWith("bot.") || k.StartsWith("msg.") || k.StartsWith(pluginDataPrefix + ".transitory.")))
				{
					demandedData[k.StartsWith(pluginDataDemand) ? k.Substring(pluginDataPrefix.Length) : k] = data[k];
				}

				Object result;

				try
				{
					result = method.Invoke(plugin, new Object[] { demandedData, message });
				}
				catch (Exception ex)
				{
					Console.WriteLine(outdent + "    ------ERROR-------");
					Console.WriteLine(ex.ToString());
					// An exception ends this whole call, skipping remaining handlers, actions and
					// queued events; the message as given to the failing handler is returned.
					return message;
				}

				if (result == null)
				{
					message = new String[0];
				}
				else if (result is String)
				{
					message = new String[] { (String)result };
				}
				else if (result is IEnumerable<String>)
				{
					message = (IEnumerable<String>)result;
				}
				else
				{
					Console.WriteLine(outdent + "        Unknown return type: " + result.GetType());
					message = new String[0];
				}



				// Reverses the stripping: ".transitory.pipe" written by PluginCommandDispatcher is
				// copied back as "PluginCommandDispatcher.transitory.pipe", and processedKeys
				// lists keys under restored names.
				String[] keysToProcess = demandedData.Keys.Where(k => k.StartsWith(".")).ToArray();
				String[] processedKeys = demandedData.Keys.Select(k => k.StartsWith(".") ? pluginDataPrefix + k : k).ToArray();

				foreach (String k in keysToProcess)
				{
					demandedData[pluginDataPrefix + k] = demandedData[k];
				}

				// Only "msg." and own transitory keys flow back, and only when new or changed;
				// "bot." and any other keys never reach the shared data.
				String[] demandedKeys = processedKeys.Where(k => (k.StartsWith("msg.") || k.StartsWith(pluginDataPrefix + ".transitory.")) && (!data.ContainsKey(k) || data[k] != demandedData[k])).ToArray();

				foreach (String k in demandedKeys)
				{
					data[k] = demandedData[k];
				}

				// Deleting a "msg." or own transitory key from the copy deletes it from the shared
				// data too.
				String[] reservedKeysToPurge = data.Keys.Where(k => (k.StartsWith("msg.") || k.StartsWith(pluginDataPrefix + ".transitory.")) && !demandedData.ContainsKey(k)).ToArray();

				foreach (String k in reservedKeysToPurge)
				{
					data.Remove(k);
				}

				if (data.ContainsKey("msg.action"))
				{
					foreach (String action in data["msg.action"].Split('\0'))
					{
						connection.SendLine(action);
					}

					data.Remove("msg.action");
				}

				String[] newKeys = new String[0];

				// Queued events, e.g. "commanddispatch.command\0commanddispatch.output", run
				// depth-first in order, each fed the message the previous returned, before the
				// next handler for this key runs.
				if (data.ContainsKey("msg.dispatch"))
				{
					newKeys = data["msg.dispatch"].Split('\0');

					data.Remove("msg.dispatch");
				}
				
				foreach (String newKey in newKeys)
				{
					data["msg.dispatch"] = newKey;

					message = Dispatch(outdent, connection, data, message);
				}
			}

			return message;
		}
	}
}
