/*
 * Drives scripted play sessions through Play and checks, from the text each player's screen or
 * position reports, that a chosen class changes inventory slots, movement, stamina, weight, damage
 * and the overlay. Each test starts its own Play, picks classes by chat command, then lets time
 * pass with "run" steps before reading a screen. Slots counts inventory lines, and PickUp collects
 * items one after another.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ModClasses.Tests;

public class EffectsTests
{
    /// <summary>
    /// Counts lines that begin with "slot ", which is one line per inventory slot shown on the
    /// screen.
    /// </summary>
    private static int Slots(string screen) => Regex.Matches(screen, "^slot ", RegexOptions.Multiline).Count;

    /// <summary>
    /// Each item is aimed at and picked up with E, then 0.4 s runs so the pickup settles before the
    /// next one starts.
    /// </summary>
    private static void PickUp(Play play, string name, params string[] items)
    {
        foreach (var item in items)
            play.Do($"{name} look {item}", $"{name} press E", "run 0.4");
    }

    [Fact]
    public void MuleHasEightSlotsAndFewerUsableSlotsStayHidden()
    {
        var play = new Play();
        // The 0.6 s run gives the class change time to reach the screen before it is read.
        var mule = play.Do("Alice chat /classe mule", "run 0.6", "Alice screen");
        Assert.Equal(8, Slots(mule));
        Assert.Contains("slot 5 at (-90, 90): free", mule);
        Assert.Contains("slot 8 at (90, 90): free", mule);
        // Six items are spread over two rows so that each one can be aimed at on its own; the
        // sixth item lands in slot 6, which then holds the cursor.
        string[] spots = { "-3 0 1.5", "-3.6 0 1.5", "-2.4 0 1.5", "-3 0 2.2", "-3.6 0 2.2", "-2.4 0 2.2" };
        for (int i = 0; i < spots.Length; i++) play.Do($"spawn item i{i} {spots[i]}");
        PickUp(play, "Alice", spots);
        Assert.Contains("slot 6 at (-30, 90): i5 <", play.Screen("Alice"));

        // After the F hold and the switch to no class, only four slot lines are left even though
        // six items were held.
        play.Do("Alice hold F", "run 1", "Alice release F", "run 0.1", "Alice chat /classe aucune", "run 0.6");
        Assert.Equal(4, Slots(play.Screen("Alice")));

        var runner = play.Do("Alice chat /classe speedrunner", "run 0.6", "Alice screen");
        Assert.Equal(3, Slots(runner));
        // Four pickups from one spot with only three slots: the last pickup finds no free slot, so
        // exactly three slots hold an item.
        PickUp(play, "Alice", "-3 0 0.1", "-3 0 0.1", "-3 0 0.1", "-3 0 0.1");
        var full = play.Screen("Alice");
        Assert.Equal(3, Regex.Matches(full, "^slot \\d at .*: i", RegexOptions.Multiline).Count);
        Assert.Contains("slot 3 at", Play.Line(full, "slot 3"));
        // Scrolling down from slot 3, the last slot, wraps to slot 1, and scrolling up wraps back
        // to slot 3.
        play.Do("Alice scroll down");
        Assert.EndsWith("<", Play.Line(play.Screen("Alice"), "slot 1"));
        play.Do("Alice scroll up");
        Assert.EndsWith("<", Play.Line(play.Screen("Alice"), "slot 3"));
    }

    [Fact]
    public void MovementAndStaminaFollowTheClass()
    {
        // Alice takes no class and is the baseline; Bob is Speedrunner and Carol is Tank.
        var play = new Play("Bob", "Carol");
        play.Do("Bob chat /classe speedrunner", "Carol chat /classe tank", "run 0.6");
        var names = new[] { "Alice", "Bob", "Carol" };
        foreach (var n in names) play.Do($"{n} hold LeftShift", $"{n} hold W");
        play.Do("run 2");
        foreach (var n in names) play.Do($"{n} release W", $"{n} release LeftShift");
        // Each player reads their own z after 2 s of sprinting, and stamina spent is 100 minus the
        // shown percentage.
        var z = names.Select(n => play.Position(n, n).z).ToArray();
        var stamina = names.Select(n => 100 - int.Parse(Regex.Match(play.Screen(n), @"stamina: (\d+)%").Groups[1].Value)).ToArray();
        // The Speedrunner goes 1.5 to 1.7 times as far as no class, spends 0.65 to 0.85 as much
        // stamina, and the Tank spends 1.15 to 1.35 as much.
        Assert.InRange(z[1] / z[0], 1.5f, 1.7f);
        Assert.InRange(stamina[1] / (float)stamina[0], 0.65f, 0.85f);
        Assert.InRange(stamina[2] / (float)stamina[0], 1.15f, 1.35f);

        // Weight: the Speedrunner keeps part of his bonus, the Tank walks farther than no class.
        foreach (var (n, x) in new[] { ("Alice", -3), ("Bob", -1), ("Carol", 1) })
            play.Do($"{n} goto {x} 0 0", $"spawn item heavy{n} {x} 0 1.5 0.4", $"{n} look {x} 0 1.5", $"{n} press E");
        // Each player is first moved to their own lane and given a heavy item, and the 4 s run
        // lets every pickup finish before they sprint again.
        play.Do("run 4");
        foreach (var n in names) play.Do($"{n} hold W", $"{n} hold LeftShift");
        play.Do("run 1");
        foreach (var n in names) play.Do($"{n} release W", $"{n} release LeftShift");
        var loaded = names.Select(n => play.Position(n, n).z).ToArray();
        // When loaded, the Speedrunner's lead over no class drops to between 1.2 and 1.4 times.
        Assert.InRange(loaded[1] / loaded[0], 1.2f, 1.4f);
        Assert.True(loaded[2] > loaded[0]);
    }

    [Fact]
    public void MuleIsSlowedPastFourItems()
    {
        var play = new Play();
        play.Do("Alice chat /classe mule", "run 0.6");
        string[] spots = { "-3 0 0.1", "-3 0 0.1", "-3 0 0.1", "-3 0 0.1", "-3 0 0.1", "-3 0 0.1" };
        // All six items sit on one spot, so every PickUp aimed there takes whichever item is still
        // left.
        for (int i = 0; i < 6; i++) play.Do($"spawn item i{i} -3 0 0.1");
        PickUp(play, "Alice", spots.Take(4).ToArray());
        play.Do("Alice hold W", "run 1", "Alice release W", "run 0.1");
        // The distance walked in 1 s while carrying four items is the baseline for the slowdown.
        float four = play.Position("Alice", "Alice").z;
        // Moving back to the start makes the second walk start from the same place as the first.
        play.Do("Alice goto -3 0 0");
        PickUp(play, "Alice", spots.Take(2).ToArray());
        play.Do("Alice hold W", "run 1", "Alice release W", "run 0.1");
        Assert.Contains("Charge : 6/8", play.Screen("Alice"));
        // With six of eight slots full, the same 1 s walk covers only 80 to 90 percent of the
        // four-item distance.
        Assert.InRange(play.Position("Alice", "Alice").z, four * 0.8f, four * 0.9f);
    }

    [Fact]
    public void DamageFollowsTheClassAndTheTankSurvivesOneFatalHitADay()
    {
        var play = new Play("Bob", "Carol");
        // Damage is applied after landing.
        play.Do("Alice chat /classe tank", "Bob chat /classe speedrunner", "run 0.6", "land", "run 0.2");
        play.Do("Alice hurt 10", "Bob hurt 10", "Carol hurt 10", "run 0.1");
        // Of 10 damage the Tank loses 8, the Speedrunner 12, and Carol, who has no class, loses
        // the full 10.
        Assert.Contains("health: 92", play.Screen("Alice"));
        Assert.Contains("health: 88", play.Screen("Bob"));
        Assert.Contains("health: 90", play.Screen("Carol"));

        // 77 more damage leaves Alice at 92 − 77 = 15 HP, so even reduced to 32, the 40-point hit
        // that follows is fatal and Dernier souffle holds her at 1 HP.
        play.Do("Alice hurt 77", "run 0.1");
        var saved = play.Do("Alice hurt 40", "run 0.1", "Alice screen");
        Assert.Contains("health: 1", saved);
        Assert.Contains("tip: Dernier souffle !", saved);
        Assert.Contains("Dernier souffle : utilisé", saved);
        // Going to orbit and landing again starts a new day, which resets Dernier souffle to
        // ready.
        Assert.Contains("Dernier souffle : prêt", play.Do("orbit", "run 0.1", "land", "run 0.2", "Alice screen"));
        // At 1 HP there is nothing left to save.
        Assert.Contains("health: 0 (dead)", play.Do("Alice hurt 40", "run 0.1", "Alice screen"));
    }

    [Fact]
    public void OverlayShowsClassStatusTeamAndTagsAsSet()
    {
        var play = new Play("Bob");
        // With no class, the overlay shows only the hint for choosing one and draws no bar.
        var none = play.Screen("Alice");
        Assert.Contains("text: <size=70%>[M] choisir une classe</size>", none);
        Assert.DoesNotContain("bar:", none);
        var tech = play.Do("Alice chat /classe technicien", "Bob chat /classe mule", "run 0.6", "Alice screen");
        Assert.Contains("text: Batterie tablette : 100%", tech);
        Assert.Contains("bar: 100%", tech);
        Assert.Contains("text: Charge : 0/8", play.Screen("Bob"));
        // A dead teammate's name shows in grey and struck through in Alice's list.
        Assert.Contains("<color=#777777><s>Bob</s></color>", play.Do("land", "run 0.1", "Bob hurt 100", "run 0.6", "Alice screen"));

        // The two local settings hide the team list and strip the class name from name tags, while
        // the player's name still shows.
        play.Do("Alice set Local ShowPlayerList false", "Alice set Local ShowClassTags false", "run 0.6");
        var hidden = play.Screen("Alice");
        Assert.DoesNotContain("ÉQUIPE", hidden);
        Assert.Contains("tag Bob: Bob", hidden);
        Assert.DoesNotContain("Mule", Play.Line(hidden, "tag Bob"));
    }

    [Fact]
    public void MedecinSeesTeammatesHealthRelayedByTheHost()
    {
        var play = new Play("Bob");
        // Bob has 70 HP left after 30 damage, and that value shows in green in Alice's list and in
        // Bob's name tag.
        play.Do("Alice chat /classe medecin", "run 0.3", "Bob hurt 30", "run 0.6");
        var alice = play.Screen("Alice");
        Assert.Contains("Bob  <color=#888888>sans classe</color>  <color=#5CFF6E>70 PV</color>", alice);
        Assert.Contains("tag Bob: Bob / <size=65%><color=#5CFF6E>70 PV</color></size>", alice);
        // At 30 HP the colour turns yellow, and Bob, who has no class, sees no health values at
        // all.
        Assert.Contains("<color=#FFD23F>30 PV</color>", play.Do("Bob hurt 40", "run 0.6", "Alice screen"));
        Assert.DoesNotContain(" PV", play.Team("Bob"));

        // The roles are swapped to check that a client medic also gets the values: Alice at 20 HP
        // shows in red, and once dead she shows as mort.
        play.Do("Alice chat /classe aucune", "Bob chat /classe medecin", "run 0.3", "Alice hurt 80", "run 0.6");
        Assert.Contains("<color=#FF4F4F>20 PV</color>", play.Team("Bob"));
        Assert.Contains("<color=#777777>mort</color>", play.Do("land", "run 0.1", "Alice hurt 100", "run 0.6", "Bob screen"));
    }
}
