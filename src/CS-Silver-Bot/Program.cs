/*
 * Resolves a host from the first argument or a default name, connects the bot to its first address
 * on port 6667, runs it, then disposes both.
 */
using Bot_Core;
using System.Net;
using System.Net.Sockets;

namespace CS_Silver_Bot
{
    class Program
    {
        static void Main(string[] args)
        {
            using (CSSBot Bot = new CSSBot())
            {
                IPAddress[] host = Dns.GetHostAddresses(args.Length > 0 ? args[0] : "irc.chatnet.example");
                // Only the first resolved address is tried.
                using (Bot.Connect(new IPEndPoint(host[0], 6667))) 
                { Bot.Run();}
            }
        }
    }
}
