/*
 * Attributes read by the bot's plugin loader: an entry point registers a method as "<Type>.<method
 * name>", Type defaulting to "command"; handler attributes add event names, and data demands
 * record keys.
 */
using System;

namespace Bot_Core
{
	[AttributeUsage(AttributeTargets.Method)]
	class PluginEntryPointAttribute : Attribute
	{
		public readonly String Type;

		public PluginEntryPointAttribute()
			: this("command")
		{
		}

		public PluginEntryPointAttribute(String type)
		{
			Type = type;
		}
	}

	[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
	class PluginDataDemandAttribute : Attribute
	{
		public readonly String Key;
		
		public PluginDataDemandAttribute(String key)
		{
			Key = key;
		}
	}

	[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
	class PluginHandlerAttribute : Attribute
	{
		public readonly String Event;

		public PluginHandlerAttribute(String eventName)
		{
			Event = eventName;
		}
	}
}
