using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Launcher;

namespace ModClasses.Tests;

/// <summary>A game hosted by Alice in a fresh folder, driven by typed commands.</summary>
public sealed class Play
{
    private readonly StringWriter _out = new();
    private readonly Session _session;
    public readonly string Root = Path.Combine(Path.GetTempPath(), "modclasses-" + Guid.NewGuid().ToString("N"));

    public Play(params string[] joiners)
    {
        _session = new Session(Root, _out);
        _session.Host("Alice");
        foreach (var name in joiners) Do("join " + name);
        Do("run 0.6");
    }

    /// <summary>Runs the lines and returns what they printed.</summary>
    public string Do(params string[] lines)
    {
        int start = _out.GetStringBuilder().Length;
        foreach (var line in lines) _session.Execute(line);
        return _out.GetStringBuilder().ToString(start, _out.GetStringBuilder().Length - start);
    }

    public string Screen(string name) => Do(name + " screen");
    public string World(string name) => Do(name + " world");

    /// <summary>The line of a dump that starts with that prefix.</summary>
    public static string Line(string dump, string prefix) =>
        dump.Split('\n').FirstOrDefault(l => l.StartsWith(prefix)) ?? "";

    /// <summary>A player's position as the world dump gives it.</summary>
    public (float x, float y, float z) Position(string observer, string player)
    {
        var m = Regex.Match(World(observer), $@"player {player} at \((-?[\d.]+), (-?[\d.]+), (-?[\d.]+)\)");
        float F(int i) => float.Parse(m.Groups[i].Value, System.Globalization.CultureInfo.InvariantCulture);
        return (F(1), F(2), F(3));
    }

    public string Team(string name) => Line(Screen(name), "text: <size=80%><color=#FF8C33>ÉQUIPE");

    public string Config(string name) => File.ReadAllText(Path.Combine(Root, name, "config", "ModClasses.cfg"));
}
