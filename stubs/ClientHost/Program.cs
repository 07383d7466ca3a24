// Stand-in for the native remote-session client: reads one command a line from standard input.
using System;

namespace ClientHost
{
    static class Program
    {
        /// <summary>
        /// The one argument is the session file, e.g. stubs/session.xml.
        /// </summary>
        static void Main(string[] args)
        {
            Host host = new Host(args[0], Console.Out);
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                host.Execute(line);
            }
            host.Controller.RemoveAll();
        }
    }
}
