/*
 * Exercises the Médecin and Technicien abilities through Play, with both the host and a client in
 * the Médecin role. The tests cover healing an aimed teammate or oneself, the cooldown, reviving a
 * carried body in the landed ship with the daily limit and the host's refusals, the tablet views
 * and battery, and the hacks that only work while the key is held and change the state of doors,
 * mines and turrets.
 */
using Xunit;

namespace ModClasses.Tests;

public class MedicAndTechTests
{
    /// <summary>
    /// Each case runs once with the host as medic and once with the client, so the heal has to work
    /// in both directions.
    /// </summary>
    [Theory]
    [InlineData("Alice", "Bob")]
    [InlineData("Bob", "Alice")]
    public void MedecinHealsTheAimedTeammateOnHisOwnGameOrHimselfAtTheReducedRate(string medic, string hurt)
    {
        var play = new Play("Bob");
        // The wounded player sprints for 1 s to use up stamina and is then put back at 0 0 3, in
        // the medic's aim.
        play.Do($"{medic} chat /classe medecin", "run 0.6", $"{medic} goto 0 0 0", $"{hurt} goto 0 0 3",
            $"{hurt} hold W", $"{hurt} hold LeftShift", "run 1", $"{hurt} release W", $"{hurt} release LeftShift",
            $"{hurt} goto 0 0 3", $"{hurt} hurt 50", "run 0.2", $"{medic} look 0 1 3");
        var before = play.Screen(hurt);
        Assert.Contains("stamina: 9", before);
        Assert.Contains($"tip: Soin | Tu soignes {hurt}.", play.Do($"{medic} press F", "run 0.3", $"{medic} screen"));
        var healed = play.Screen(hurt);
        // The hit of 50 leaves 50 HP and the heal adds 20, so the result is 70; stamina is also
        // refilled to 100%.
        Assert.Contains("health: 70", healed);
        Assert.Contains("stamina: 100%", healed);
        Assert.Contains($"tip: Soigné ! | {medic} t'a rendu 20 PV", healed);
        // A second press during the cooldown is refused, and the remaining time is shown.
        var cooling = play.Do($"{medic} press F", "run 0.1", $"{medic} screen");
        Assert.Contains("Soin : 2", cooling);
        Assert.Contains("Pas encore prêt", cooling);

        // The medic looks away from everyone and waits 20 s for the cooldown; with no target he
        // heals himself, 70 + 10 = 80, the reduced rate.
        play.Do($"{medic} look 0 1.6 -10", "run 20", $"{medic} hurt 30", "run 0.1");
        Assert.Contains("health: 80", play.Do($"{medic} press F", "run 0.3", $"{medic} screen"));
        // After the negative damage restores the medic's health and with no one aimed at, pressing
        // F only gives the aiming hint.
        Assert.Contains("Vise un joueur pour lui rendre PV et endurance.", play.Do("run 20", $"{medic} hurt -20", $"{medic} press F", "run 0.2", $"{medic} screen"));
    }

    [Theory]
    [InlineData("Alice", "Bob")]
    [InlineData("Bob", "Alice")]
    public void MedecinRevivesACarriedBodyInTheLandedShip(string medic, string dead)
    {
        var play = new Play("Bob");
        // The body lies at z 9, outside the ship, after the death.
        play.Do($"{medic} chat /classe medecin", "run 0.6", "land", $"{dead} goto 0 0 9", "run 0.2", $"{dead} hurt 100", "run 0.3");
        Assert.Contains($"body of {dead} at (0.0, 0.0, 9.0): on the ground", play.World(medic));
        play.Do($"{medic} goto 0 0 7", $"{medic} look 0 0 9", $"{medic} press E", "run 0.4");
        // Pressing F while carrying the body outside the ship only tells the medic to bring it
        // back.
        Assert.Contains("Ramène le corps dans le vaisseau.", play.Do($"{medic} press F", "run 0.1", $"{medic} screen"));

        // Inside the landed ship the revive works: the player comes back at (0, 0, 0.8) with 100
        // HP, and both clients see it.
        play.Do($"{medic} goto 0 0 0", $"{medic} look 0 1.6 5", $"{medic} press F", "run 0.5");
        foreach (var name in new[] { "Alice", "Bob" })
        {
            var world = play.World(name);
            Assert.Contains($"player {dead} at (0.0, 0.0, 0.8): 100 HP", world);
            Assert.DoesNotContain("body of", world);
            Assert.Contains($"tip: Réanimation | {medic} a réanimé {dead} !", play.Screen(name));
        }
        Assert.Contains("Réanimations : 0", play.Screen(medic));

        // A second death the same day, with the body picked up again, hits the daily limit of zero
        // revives left.
        play.Do($"{dead} goto 0 0 2", $"{dead} hurt 100", "run 0.3", $"{medic} look 0 0 2", $"{medic} press E", "run 0.4");
        Assert.Contains("Plus de réanimation disponible aujourd'hui.", play.Do($"{medic} press F", "run 0.2", $"{medic} screen"));
        // A new day gives the revive back; in orbit the host refuses it, which costs none.
        play.Do("orbit", "run 0.2", "land", "run 0.2", "orbit", "run 0.2");
        var refused = play.Do($"{medic} press F", "run 0.3", $"{medic} screen");
        Assert.Contains("tip: Impossible | Réanimation impossible maintenant.", refused);
        Assert.Contains("Réanimations : 1", refused);
        // With RevivesPerDay set to 0 by the host, the ability is shown as disabled.
        play.Do("Alice set Medecin RevivesPerDay 0", $"{medic} look 0 0 0.3", $"{medic} press E", "run 0.4");
        Assert.Contains("Désactivée par l'hôte.", play.Do($"{medic} press F", "run 0.2", $"{medic} screen"));
    }

    [Fact]
    public void TechnicienTabletCyclesItsViewsOnBattery()
    {
        var play = new Play("Bob");
        // A player without the Technicien class gets no tablet screen from T.
        Assert.DoesNotContain("screen:", play.Do("Alice press T", "run 0.2", "Alice screen"));
        play.Do("Alice set Technicien TabletBattery 5", "Alice chat /classe technicien", "run 0.6");
        // T turns the tablet on in radar view, and F changes the tracked player from Alice to Bob.
        var radar = play.Do("Alice press T", "run 0.2", "Alice screen");
        Assert.Contains("screen: MapTexture, camera on", radar);
        Assert.Contains("text: RADAR : Alice", radar);
        Assert.Contains("text: RADAR : Bob", play.Do("Alice press F", "run 0.1", "Alice screen"));
        // Each further press of T moves on, through the outside camera and the inside camera, to
        // off.
        Assert.Contains("CAMÉRA EXTÉRIEURE", play.Do("Alice press T", "run 0.1", "Alice screen"));
        Assert.Contains("screen: InsideCameraTexture, camera on", play.Do("Alice press T", "run 0.1", "Alice screen"));
        var off = play.Do("Alice press T", "run 0.1", "Alice screen");
        Assert.DoesNotContain("screen:", off);
        Assert.Contains("Batterie tablette : 9", off);

        // With a battery of 5 set by the host, a further 5.5 s of use after the first views drains
        // it: the tablet shuts itself off and cannot be turned on again.
        play.Do("run 5", "Alice press T", "run 5.5");
        var empty = play.Screen("Alice");
        Assert.Contains("tip: Tablette | Batterie vide.", empty);
        Assert.DoesNotContain("screen:", empty);
        Assert.Contains("Batterie trop faible.", play.Do("Alice press T", "run 0.1", "Alice screen"));
    }

    [Fact]
    public void TechnicienHacksWhatIsNearWhileTheKeyIsHeld()
    {
        var play = new Play();
        // The four targets are 20 units apart, so the technician is only ever near one of them.
        play.Do("Alice chat /classe technicien", "spawn door porte 0 1 2", "spawn bigdoor blindee 20 1 2", "spawn mine mine 40 0 2", "spawn turret tourelle 60 1 2", "run 0.6");
        Assert.Contains("Rien à pirater à proximité.", play.Do("Alice goto 0 0 -20", "Alice look 0 1 -30", "Alice press F", "run 0.2", "Alice screen"));

        // After 1 s of the 4 s TechHackTime the bar is only partly filled, and letting go leaves
        // the door locked.
        play.Do("Alice goto 0 0 0", "Alice look 0 1 2", "Alice hold F", "run 1");
        var hacking = play.Screen("Alice");
        Assert.Contains("text: Piratage...", hacking);
        Assert.Contains("bar: 2", hacking);
        play.Do("Alice release F", "run 0.1");
        Assert.Contains("porte at (0.0, 1.0, 2.0): locked", play.World("Alice"));
        // Moving 3 units away while holding F cancels the hack.
        play.Do("Alice hold F", "run 0.5", "Alice goto 0 0 -3", "run 0.1");
        Assert.Contains("Trop loin, piratage annulé.", play.Screen("Alice"));
        // Holding F for 4.2 s, longer than TechHackTime, completes the hack.
        play.Do("Alice release F", "Alice goto 0 0 0", "run 0.1", "Alice hold F", "run 4.2", "Alice release F", "run 0.1");
        Assert.Contains("porte at (0.0, 1.0, 2.0): unlocked", play.World("Alice"));
        Assert.Contains("Porte déverrouillée.", play.Screen("Alice"));

        // Each kind of target gives its own result: the blast door opens, the mine is disarmed for
        // good, and the turret is only turned off for a while.
        foreach (var (x, tip) in new[] { (20, "Porte blindée activée."), (40, "Mine désactivée définitivement."), (60, "Tourelle désactivée temporairement.") })
        {
            play.Do($"Alice goto {x} 0 0", $"Alice look {x} 1 2", "run 0.1", "Alice hold F", "run 4.2", "Alice release F", "run 0.1");
            Assert.Contains(tip, play.Screen("Alice"));
        }
        var world = play.World("Alice");
        Assert.Contains("bigdoor blindee at (20.0, 1.0, 2.0): open", world);
        Assert.Contains("mine mine at (40.0, 0.0, 2.0): disarmed", world);
        Assert.Contains("turret tourelle at (60.0, 1.0, 2.0): disabled", world);
    }
}
