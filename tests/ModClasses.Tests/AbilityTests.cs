/*
 * Runs scripted sessions through Play to check each class ability end to end: the Tank shout, the
 * Speedrunner dash and sprint noise, and the Mule pickup and drop. Each test queues commands with
 * Do, such as chat, key presses, spawns, teleports and timed runs. It then reads a named player's
 * game through World, Screen and Position. Where an effect must reach everyone, the checks run on
 * both games. A client's action is read back on Alice's game, the host in these sessions.
 */
using Xunit;

namespace ModClasses.Tests;

public class AbilityTests
{
    [Fact]
    public void TankShoutStunsNearEnemiesOnEveryGameWithTheAirhornAndACooldown()
    {
        var play = new Play("Bob");
        // Alice stands at (-3, 0, 0), so the near enemy is 5 m away and the far one 30 m. The
        // shout must stun the first and leave the second alone.
        play.Do("Alice chat /classe tank", "Bob chat /classe tank", "spawn enemy near 2 0 0", "spawn enemy far 27 0 0", "run 0.6", "Alice press F", "run 0.3");
        foreach (var name in new[] { "Alice", "Bob" })
        {
            var world = play.World(name);
            Assert.Matches(@"enemy near at .*: stunned 3\.\ds", world);
            Assert.Contains("enemy far at (27.0, 0.0, 0.0): not stunned", world);
            Assert.Contains("sound: airhorn", play.Screen(name));
        }
        // A second press within the cooldown is refused. The tip gives the wait rounded to 30 s,
        // and the HUD counter may read anything from 30 to 39 s.
        var alice = play.Do("Alice press F", "run 0.1", "Alice screen");
        Assert.Matches(@"Cri : 3\ds", alice);
        Assert.Contains("bar: ", alice);
        Assert.Contains("tip: Cri | Pas encore prêt (30s).", alice);

        // A client's shout goes through the host, which checks his class.
        play.Do("run 4", "Bob press F", "run 0.3");
        Assert.Matches(@"enemy near at .*: stunned 3\.\ds", play.World("Alice"));
        Assert.Contains("sound: airhorn", play.Screen("Alice"));
    }

    [Fact]
    public void SpeedrunnerDashesAheadForStaminaAndIsRefusedWhenExhausted()
    {
        var play = new Play();
        // From eye height at (-3, 1.6, 0), looking at (-3, 1.6, 10) points straight along +z, so
        // the dash should carry Alice about 4.4 m forward.
        play.Do("Alice chat /classe speedrunner", "run 0.6", "Alice look -3 1.6 10", "Alice press F", "run 0.5");
        var screen = play.Screen("Alice");
        Assert.InRange(play.Position("Alice", "Alice").z, 4.35f, 4.45f);
        Assert.Contains("stamina: 7", screen);
        Assert.Contains("Dash : 8s", screen);
        Assert.Contains("Pas encore prêt", play.Do("Alice press F", "run 0.1", "Alice screen"));

        // Ten seconds of sprinting drain 10/11 of a full meter at the 11 s sprint time, on top of
        // the dash's cost, which leaves Alice exhausted. The wait also outlasts the 8 s cooldown,
        // so the refusal comes from stamina alone.
        play.Do("Alice hold LeftShift", "Alice hold W", "run 10", "Alice release W", "Alice release LeftShift", "Alice goto 0 0 0", "run 0.1");
        var tired = play.Do("Alice press F", "run 0.3", "Alice screen");
        Assert.Contains("tip: Dash | Pas assez d'endurance.", tired);
        // A refused dash must not move Alice from the origin.
        Assert.Equal((0f, 0f, 0f), play.Position("Alice", "Alice"));
    }

    [Fact]
    public void SpeedrunnerNoiseGrowsIsMuffledInTheClosedShipAndIsReplayedByTheHost()
    {
        var play = new Play("Bob");
        play.Do("Alice chat /classe speedrunner", "Bob chat /classe speedrunner", "run 0.6");
        play.Do("land", "spawn enemy e1 9 0 0", "Alice goto 0 0 0", "Alice look 0 1.6 10", "Alice hold W", "Alice hold LeftShift", "run 0.1");
        // After only 0.1 s of sprinting, the enemy 9 m off has heard nothing.
        Assert.Contains("heard 0 noise(s)", Play.Line(play.World("Alice"), "enemy e1"));
        // Putting Alice back at the origin before each 0.1 s step holds the distance at 9 m for 3
        // s of sprinting. Any change can therefore only come from noise that grows the longer she
        // sprints.
        for (int i = 0; i < 30; i++) play.Do("Alice goto 0 0 0", "run 0.1");
        Assert.DoesNotContain("heard 0", Play.Line(play.World("Alice"), "enemy e1"));

        // At the same spot in the ship, an enemy 5 m away hears it with the doors open, not closed.
        play.Do("Alice release W", "Alice release LeftShift", "spawn enemy e2 5 0 0", "doors closed", "Alice goto 0 0 0", "run 1");
        play.Do("Alice hold W", "Alice hold LeftShift", "run 0.2", "Alice release W", "Alice release LeftShift", "run 0.5");
        Assert.Contains("heard 0 noise(s)", Play.Line(play.World("Alice"), "enemy e2"));
        play.Do("doors open", "Alice goto 0 0 0", "run 0.2");
        play.Do("Alice hold W", "Alice hold LeftShift", "run 0.2", "Alice release W", "Alice release LeftShift");
        // The same 0.2 s sprint with the doors open is heard exactly once.
        Assert.Contains("heard 1 noise(s)", Play.Line(play.World("Alice"), "enemy e2"));

        // Bob, a client, sprints 2 m from e3, and the noise is read on Alice's game, so the host
        // must replay it.
        play.Do("spawn enemy e3 20 0 20", "Bob goto 20 0 18", "Bob hold W", "Bob hold LeftShift", "run 0.3", "Bob release W", "Bob release LeftShift");
        Assert.DoesNotContain("heard 0", Play.Line(play.World("Alice"), "enemy e3"));
    }

    [Fact]
    public void MuleTapPicksUpNearbyItemsAndHoldDropsEverything()
    {
        var play = new Play();
        // From Alice at (-3, 0, 0), items a, b and c lie within about 1.4 m, while loin is 5 m
        // away and must be left on the ground.
        play.Do("Alice chat /classe mule", "spawn item a -3 0 1", "spawn item b -2 0 1", "spawn item c -4 0 1", "spawn item loin -3 0 5", "run 0.6");
        Assert.Contains("Charge : 1/8   Ramassage...", play.Do("Alice press F", "run 0.4", "Alice screen"));
        play.Do("run 1.8");
        var world = play.World("Alice");
        // A held item is kept at its holder's position, which is why c reads (-3.0, 0.0, 0.0)
        // rather than its spawn point.
        Assert.Contains("item c at (-3.0, 0.0, 0.0): held by Alice", world);
        Assert.Contains("item loin at (-3.0, 0.0, 5.0): on the ground", world);
        Assert.Contains("text: Charge : 3/8", play.Screen("Alice"));

        // Holding F for a second, rather than tapping it, drops all three items.
        var dropped = play.Do("Alice hold F", "run 1", "Alice release F", "run 0.1", "Alice screen");
        Assert.Contains("tip: La Mule | Tu lâches tout.", dropped);
        Assert.Contains("Charge : 0/8", dropped);

        // Alice at the origin looks at the crate 0.5 m ahead, within the 4 m reach. E takes it
        // after the 0.2 s grab delay, and carrying a two-handed load then blocks the Mule pickup.
        play.Do("Alice goto 0 0 0", "spawn item caisse 0 0 0.5 0.5 twohanded", "Alice look 0 0 0.5", "Alice press E", "run 0.4");
        Assert.Contains("Tu portes un objet à deux mains.", play.Do("Alice press F", "run 0.4", "Alice screen"));
    }

    [Fact]
    public void MuleWithEveryRightSlotFullSaysSo()
    {
        var play = new Play();
        play.Do("Alice chat /classe mule", "run 0.6");
        // Nine items are one more than the eight the Mule carries. After 6 s the load reads 8/8
        // with one left over, so the next tap is refused as full.
        for (int i = 0; i < 9; i++) play.Do($"spawn item i{i} -3 0 0.5");
        play.Do("Alice press F", "run 6");
        Assert.Contains("Charge : 8/8", play.Screen("Alice"));
        Assert.Contains("tip: La Mule | Inventaire plein.", play.Do("run 0.1", "Alice press F", "run 0.4", "Alice screen"));
    }
}
