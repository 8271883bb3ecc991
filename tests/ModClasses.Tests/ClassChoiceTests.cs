/*
 * Checks choosing a class across the host, Alice, and client games: the menu opened with M, the
 * chat command, and the host's rules. Each test queues commands and timed runs through Play. It
 * then reads screens, team lists, name tags and config, covering both the picker's own feedback
 * and what other players see. The rules covered are the per-class cap (MaxPerClass under Regles),
 * picks only while in orbit, and an empty inventory before a change. The host's cap also overrides
 * a client's own setting.
 */
using Xunit;

namespace ModClasses.Tests;

public class ClassChoiceTests
{
    [Fact]
    public void MenuOpensWithItsCardsFreesTheCursorAndAClickPicksAndCloses()
    {
        var play = new Play("Bob");
        // Holding W while the menu is open must not move Alice, who stays at her start point (-3,
        // 0, 0).
        var menu = play.Do("Alice press M", "run 0.2", "Alice hold W", "run 0.5", "Alice release W", "Alice screen");
        Assert.Contains("text: CHOISIS TA CLASSE", menu);
        Assert.Contains("button: Tank | Subit 20 % de dégâts en moins", menu);
        Assert.Contains("button: Mule | 8 emplacements", menu);
        // With no setting changed, the card shows nobody out of a cap of two.
        Assert.Contains("| 0/2", menu);
        Assert.Contains("Clique sur une classe  •  [M] fermer", menu);
        Assert.Contains("cursor: free", menu);
        Assert.Equal((-3f, 0f, 0f), play.Position("Alice", "Alice"));

        // A click picks the class, closes the menu and locks the cursor again. Bob's team list and
        // Alice's name tag on his game then show the class colour.
        var picked = play.Do("Alice click Tank", "run 0.6", "Alice screen");
        Assert.DoesNotContain("CHOISIS TA CLASSE", picked);
        Assert.Contains("cursor: locked", picked);
        Assert.Contains("text: <color=#4F8CFF>Tank</color>", picked);
        Assert.Contains("tip: Classe : Tank | Subit 20 %", picked);
        var bob = play.Screen("Bob");
        Assert.Contains("Alice  <color=#4F8CFF>Tank</color>", bob);
        Assert.Contains("tag Alice: Alice / <size=65%><color=#4F8CFF>Tank</color>", bob);
    }

    [Fact]
    public void MenuKeyChatGameMenuAndDeathCloseItButADeadPlayerCanOpenIt()
    {
        var play = new Play();
        // M toggles the menu: the first press opens it and the second closes it.
        Assert.Contains("CHOISIS", play.Do("Alice press M", "run 0.1", "Alice screen"));
        Assert.DoesNotContain("CHOISIS", play.Do("Alice press M", "run 0.1", "Alice screen"));
        // Sending a chat message closes the open menu.
        Assert.DoesNotContain("CHOISIS", play.Do("Alice press M", "run 0.1", "Alice chat salut", "run 0.2", "Alice screen"));
        // Escape closes the class menu and opens the game menu, and the cursor stays free there.
        var gameMenu = play.Do("Alice press M", "run 0.1", "Alice press Escape", "run 0.1", "Alice screen");
        Assert.DoesNotContain("CHOISIS", gameMenu);
        Assert.Contains("cursor: free", gameMenu);
        play.Do("Alice press Escape", "run 0.1");
        // Taking 100 damage brings health to 0 and kills Alice, which closes the open menu.
        Assert.DoesNotContain("CHOISIS", play.Do("Alice press M", "run 0.1", "Alice hurt 100", "run 0.1", "Alice screen"));
        // Once dead, she can still open the menu.
        Assert.Contains("CHOISIS", play.Do("Alice press M", "run 0.3", "Alice screen"));
    }

    [Fact]
    public void ChatCommandTipsPicksAndNeverReachesTheChat()
    {
        var play = new Play("Bob");
        // "medecin" without the accent still picks Médecin, and the command itself is kept out of
        // Alice's chat.
        play.Do("Bob chat /classe medecin", "run 0.6");
        Assert.Contains("Bob  <color=#5CFF6E>Médecin</color>", play.Team("Alice"));
        Assert.DoesNotContain("chat:", play.Screen("Alice"));
        // With no argument, the command only names the current class.
        Assert.Contains("tip: Classe actuelle : Médecin", play.Do("Bob chat /classe", "run 0.2", "Bob screen"));
        // /class and !class work like /classe, in any letter case. An unknown name is refused, and
        // so is /classroom, which merely starts with the command.
        Assert.Contains("<color=#C8844A>Mule</color>", play.Do("Bob chat /class MULE", "run 0.6", "Bob screen"));
        Assert.Contains("<color=#4F8CFF>Tank</color>", play.Do("Bob chat !class tank", "run 0.6", "Bob screen"));
        Assert.Contains("tip: Classe inconnue", play.Do("Bob chat /classe pilote", "run 0.2", "Bob screen"));
        Assert.Contains("tip: Classe inconnue", play.Do("Bob chat /classroom", "run 0.2", "Bob screen"));
        Assert.Contains("<color=#5CFF6E>Médecin</color>", play.Do("Bob chat /CLASSE Médecin", "run 0.6", "Bob screen"));
        // "aucune" clears the class, and Alice's team list shows Bob without one.
        Assert.Contains("Bob  <color=#888888>sans classe</color>", play.Do("Bob chat /classe aucune", "run 0.6", "Alice screen"));
        Assert.DoesNotContain("chat:", play.Screen("Alice"));
        // Ordinary chat still reaches the other game.
        Assert.Contains("chat: Bob: salut", play.Do("Bob chat salut", "run 0.2", "Alice screen"));
    }

    [Fact]
    public void PickRulesAreCheckedByTheClientAndEnforcedByTheHost()
    {
        var play = new Play("Bob", "Carol");
        // The host caps each class at one before Alice takes Tank.
        play.Do("Alice set Regles MaxPerClass 1", "Alice chat /classe tank", "run 0.6");
        // The client's own check marks Tank full and refuses Bob's click, leaving the menu open.
        var full = play.Do("Bob press M", "run 0.1", "Bob click Tank", "run 0.6", "Bob screen");
        Assert.Contains("PLEINE</color>  1/1", full);
        Assert.Contains("Cette classe est déjà prise.</color>", full);
        Assert.Contains("CHOISIS", full);

        // Both ask in the same frame: the host grants one and refuses the other.
        play.Do("Bob press M", "run 0.1", "Bob chat /classe mule", "Carol chat /classe mule", "run 0.6");
        var refused = play.Screen("Bob") + play.Screen("Carol");
        Assert.Contains("Cette classe est déjà prise (limite de l'hôte).", refused);
        // Exactly one Mule appears in Alice's team list.
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(play.Team("Alice"), "Mule"));

        // Asking for the class already held changes nothing and shows no tip.
        Assert.DoesNotContain("tip: Classe", play.Do("Alice chat /classe tank", "run 0.3", "Alice screen"));

        // After landing, a click in the menu is refused with a message in the menu itself.
        var landed = play.Do("land", "run 0.1", "Alice press M", "run 0.1", "Alice click Mule", "run 0.3", "Alice screen");
        Assert.Contains("<color=#FF8060>Tu ne peux changer de classe qu'en orbite.</color>", landed);
        // Closing and reopening the menu while landed shows a note that changes wait for orbit.
        play.Do("Alice press M", "run 0.1");
        Assert.Contains("Changement de classe possible seulement en orbite.", play.Do("Alice press M", "run 0.1", "Alice screen"));

        // M closes the menu. Back in orbit, Alice picks up an item 1.5 m ahead, which blocks a
        // change until G drops it.
        play.Do("Alice press M", "orbit", "spawn item pomme -3 0 1.5", "run 0.2", "Alice look -3 0 1.5", "Alice press E", "run 0.4");
        Assert.Contains("Vide ton inventaire avant de changer de classe.", play.Do("Alice chat /classe speedrunner", "run 0.3", "Alice screen"));
        play.Do("Alice press G", "run 0.2", "Alice chat /classe aucune", "run 0.6");
        // Once the inventory is empty, clearing the class works and reaches Bob.
        Assert.Contains("Alice  <color=#888888>sans classe</color>", play.Team("Bob"));
    }

    [Fact]
    public void AClassChangeReachesEveryGameAndResetsTheCooldown()
    {
        var play = new Play("Bob");
        // Bob shouts as Tank so that its 30 s cooldown is running when he switches.
        play.Do("Bob chat /classe tank", "run 0.6", "Bob press F", "run 0.2");
        Assert.Contains("Cri : 30s", play.Screen("Bob"));
        var alice = play.Do("Bob chat /classe speedrunner", "run 0.6", "Alice screen");
        Assert.Contains("Bob  <color=#FFD23F>Speedrunner</color>", alice);
        Assert.Contains("tag Bob: Bob / <size=65%><color=#FFD23F>Speedrunner</color>", alice);
        var bob = play.Screen("Bob");
        Assert.Contains("tip: Classe : Speedrunner", bob);
        // The Speedrunner dash is ready at once, so the cooldown did not carry over.
        Assert.Contains("Dash prêt [F]", bob);
    }

    [Fact]
    public void ClientsUseTheHostsSyncedValuesAndItsChanges()
    {
        var play = new Play("Bob");
        // Bob sets his own cap to 3 and rejoins. His config keeps 3, yet his menu shows the host's
        // 1.
        play.Do("Alice set Regles MaxPerClass 1", "Bob set Regles MaxPerClass 3", "leave Bob", "run 0.2", "join Bob", "run 0.6");
        Assert.Contains("MaxPerClass = 3", play.Config("Bob"));
        Assert.Contains("| 0/1", play.Do("Bob press M", "run 0.2", "Bob screen"));
        // A later change by the host reaches Bob within 0.2 s.
        Assert.Contains("| 0/2", play.Do("Alice set Regles MaxPerClass 2", "run 0.2", "Bob screen"));
        // No cap: a head count, and a class held by others is never full.
        var open = play.Do("Alice chat /classe tank", "Alice set Regles MaxPerClass 0", "run 0.6", "Bob screen");
        // Alice's Tank counts as one player on Bob's card.
        Assert.Contains("| 1 joueur(s)", open);
        Assert.DoesNotContain("PLEINE", open);
    }
}
