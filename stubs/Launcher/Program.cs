// Stand-in for the game executable's start: hosts a game for the player named, then reads typed commands.
using System;
using System.IO;

namespace Launcher
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var session = new Session(Path.Combine(AppContext.BaseDirectory, "games"), Console.Out);
            session.Host(args.Length > 0 ? args[0] : "Host");
            string line;
            while ((line = Console.ReadLine()) != null)
                session.Execute(line);
        }
    }
}
