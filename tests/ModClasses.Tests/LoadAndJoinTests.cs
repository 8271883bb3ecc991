/*
 * Checks how the plugin loads its config and how players joining or leaving appear in each team
 * list. The tests cover the default settings, a value edited by hand that is still there after the
 * plugin restarts, the class and default class a new client receives, and whether a slot is freed
 * under the per-class cap.
 */
using System.IO;
using System.Text.RegularExpressions;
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
        // Thirty entries carry a default value marker in the config file.
        Assert.Equal(30, Regex.Matches(cfg, "# Default value").Count);

        // Bob first joins and leaves so that his config file exists and is closed before it is
        // edited on disk.
        Assert.Contains("[Info   :ModClasses] ModClasses 1.0.0 chargé", play.Do("join Bob", "run 0.6", "leave Bob"));
        var path = Path.Combine(play.Root, "Bob", "config", "ModClasses.cfg");
        // The file is edited while Bob is away, so the next join reads MenuKey = K.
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
            Assert.Contains("Alice", play.Team(name));
            Assert.Contains("Bob", play.Team(name));
        }
        play.Do("leave Bob", "run 0.6");
        Assert.DoesNotContain("Bob", play.Team("Alice"));
    }

    [Fact]
    public void JoiningClientGetsEveryClassAndRequestsItsDefaultClass()
    {
        var play = new Play();
        // Bob joins after Alice already picked Tank, so her class has to be sent to him when he
        // arrives.
        play.Do("Alice chat /classe tank", "run 0.3", "join Bob", "run 0.6");
        Assert.Contains("Alice  <color=#4F8CFF>Tank</color>", play.Team("Bob"));

        // After the rejoin Bob asks for his DefaultClass, and the host's list shows it as well.
        play.Do("Bob set Local DefaultClass Mule", "leave Bob", "run 0.2", "join Bob", "run 0.6");
        Assert.Contains("<b>Bob</b>  <color=#C8844A>Mule</color>", play.Team("Bob"));
        Assert.Contains("Bob  <color=#C8844A>Mule</color>", play.Team("Alice"));
    }

    [Fact]
    public void LeavingFreesTheClassForTheCapAndTheNextPlayerInTheSlot()
    {
        var play = new Play("Bob");
        // With a cap of one per class, Bob's leaving has to free the Médecin slot.
        play.Do("Alice set Regles MaxPerClass 1", "Bob chat /classe medecin", "run 0.6", "leave Bob", "run 0.6");
        Assert.DoesNotContain("Bob", play.Team("Alice"));

        play.Do("join Carol", "run 0.6");
        // Carol joins in the slot Bob left and starts with no class, not with his.
        Assert.Contains("<b>Carol</b>  <color=#888888>sans classe</color>", play.Team("Carol"));
        Assert.Contains("Carol  <color=#888888>sans classe</color>", play.Team("Alice"));
        play.Do("Carol chat /classe medecin", "run 0.6");
        Assert.Contains("Carol  <color=#5CFF6E>Médecin</color>", play.Team("Alice"));
    }
}
