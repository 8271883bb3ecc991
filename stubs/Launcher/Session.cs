// Stand-in for the game executable: every player's game in its own load context, stepped in lockstep, with their messages carried between them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;

namespace Launcher
{
    /// <summary>One copy of the stand-in and its plug-ins, as on the player's own machine.</summary>
    internal sealed class GameContext : AssemblyLoadContext
    {
        private readonly string _standIn;
        public GameContext(string name, string standIn) : base(name) => _standIn = standIn;
        /// <summary>
        /// Only the StandIn name gets a separate copy in each context; for any other name,
        /// returning null leaves the load to the default context, as the base class's own Load
        /// does, so those assemblies are shared by every game.
        /// </summary>
        protected override Assembly Load(AssemblyName name) => name.Name == "StandIn" ? LoadFromAssemblyPath(_standIn) : null;
    }

    internal sealed class Game
    {
        public string Name;
        public ulong Id;
        public Action Frame, Host;
        public Action<ulong> Join, Disconnect;
        public Func<string, string> Command;
        public Action<ulong, string, byte[]> Receive;
        public Func<List<(ulong to, string name, byte[] data)>> TakeOutgoing;
    }

    public sealed class Session
    {
        private const ulong Everyone = ulong.MaxValue;
        private readonly string _root;
        private readonly TextWriter _out;
        private readonly List<Game> _games = new();
        private ulong _nextClientId = 1;

        /// <summary>Each player's game keeps its folder (plugins, config) under root, between runs.</summary>
        public Session(string root, TextWriter output)
        {
            _root = root;
            _out = output;
        }

        public void Host(string name) => Start(name, 0).Host();

        public void Execute(string line)
        {
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith("#")) return;
            var game = _games.FirstOrDefault(g => g.Name == words[0]);
            switch (words[0])
            {
                case "join" when words.Length == 2 && _games.All(g => g.Name != words[1]):
                    ulong id = _nextClientId++;
                    Start(words[1], id).Join(id);
                    break;
                case "leave" when _games.FirstOrDefault(g => g.Name == words[1]) is { } leaving:
                    _games.Remove(leaving);
                    if (leaving.Id == 0) _games.Clear();
                    else _games.FirstOrDefault(g => g.Id == 0)?.Disconnect(leaving.Id);
                    break;
                case "run":
                    int frames = (int)Math.Round(double.Parse(words[1], CultureInfo.InvariantCulture) * 30);
                    for (int i = 0; i < frames; i++)
                    {
                        foreach (var g in _games.ToList()) g.Frame();
                        Route();
                    }
                    break;
                case "spawn":
                    foreach (var g in _games) Print(g.Command(line));
                    break;
                case "land":
                case "orbit":
                case "doors":
                    Print(_games.FirstOrDefault(g => g.Id == 0)?.Command(line));
                    break;
                default:
                    if (game == null || words.Length < 2) _out.WriteLine("? " + line);
                    else Print(game.Command(line.Trim()[(words[0].Length + 1)..]));
                    break;
            }
            Route();
        }

        private void Print(string text)
        {
            if (!string.IsNullOrEmpty(text)) _out.WriteLine(text);
        }

        /// <summary>Hands each message to its client's game, which reads it at the start of its next frame.</summary>
        private void Route()
        {
            foreach (var from in _games.ToList())
                foreach (var (to, name, data) in from.TakeOutgoing())
                    foreach (var g in _games.Where(g => to == Everyone ? g != from : g.Id == to))
                        g.Receive(from.Id, name, data);
        }

        private Game Start(string name, ulong id)
        {
            string baseDir = AppContext.BaseDirectory, folder = Path.Combine(_root, name), plugins = Path.Combine(folder, "plugins");
            Directory.CreateDirectory(plugins);
            File.Copy(Path.Combine(baseDir, "ModClasses.dll"), Path.Combine(plugins, "ModClasses.dll"), true);
            var context = new GameContext(name, Path.Combine(baseDir, "StandIn.dll"));
            var host = context.LoadFromAssemblyName(new AssemblyName("StandIn")).GetType("StandIn.GameHost");
            T Method<T>(string method) where T : Delegate => (T)host.GetMethod(method).CreateDelegate(typeof(T));
            Method<Action<string, string, TextWriter>>("Boot")(name, folder, _out);
            var game = new Game
            {
                Name = name,
                Id = id,
                Frame = Method<Action>("Frame"),
                Host = Method<Action>("Host"),
                Join = Method<Action<ulong>>("Join"),
                Disconnect = Method<Action<ulong>>("Disconnect"),
                Command = Method<Func<string, string>>("Command"),
                Receive = Method<Action<ulong, string, byte[]>>("Receive"),
                TakeOutgoing = Method<Func<List<(ulong, string, byte[])>>>("TakeOutgoing"),
            };
            _games.Add(game);
            return game;
        }
    }
}
