using System.IO;
using Xunit;

namespace ModClasses.Tests;

public class LoadAndJoinTests
{
    [Fact]
    public void LoaderStartsThePluginWithEveryDefaultAndKeepsAnEditedValue()
    {
        var play = new Play();
        var cfg = play.Config("Alice");
        Assert.Contains("## Ouvre et ferme le menu des classes.", cfg);
        Assert.Contains("MenuKey = M", cfg);
        Assert.Contains("HealCooldown = 20", cfg);
        Assert.Contains("TechHackTime = 4", cfg);
        Assert.Equal(30, System.Text.RegularExpressions.Regex.Matches(cfg, "# Default value").Count);

        Assert.Contains("[Info   :ModClasses] ModClasses 1.0.0 chargé", play.Do("join Bob", "run 0.6", "leave Bob"));
        var path = Path.Combine(play.Root, "Bob", "config", "ModClasses.cfg");
        File.WriteAllText(path, File.ReadAllText(path).Replace("MenuKey = M", "MenuKey = K"));
        play.Do("join Bob", "run 0.6");
        Assert.Contains("MenuKey = K", play.Config("Bob"));
        // The edited key is used, and the patched Update draws the overlay with it.
        Assert.Contains("[K] choisir une classe", play.Screen("Bob"));
    }

    [Fact]
    public void JoinAndLeaveShowInEveryTeamList()
    {
        var play = new Play("Bob");
        foreach (var name in new[] { "Alice", "Bob" })
        {
            var list = Play.Line(play.Screen(name), "text: <size=80%><color=#FF8C33>ÉQUIPE");
            Assert.Contains("Alice", list);
            Assert.Contains("Bob", list);
        }
        play.Do("leave Bob", "run 0.6");
        Assert.DoesNotContain("Bob", Play.Line(play.Screen("Alice"), "text: <size=80%><color=#FF8C33>ÉQUIPE"));
    }
}
