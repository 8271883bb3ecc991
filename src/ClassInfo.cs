/*
 * Maps each PlayerClass to its menu name, description, tag colour and the numbers that change
 * stamina drain, usable slots, inventory size and damage taken. Every switch falls back to the
 * no-class (Aucune) values, so a value it does not list behaves like no class. TryParse turns
 * typed text back into a class, and Color is built from the same string Hex returns, so the two
 * always agree.
 */
using UnityEngine;

namespace ModClasses;

/// <summary>Noms, textes, couleurs et chiffres de chaque classe.</summary>
internal static class ClassInfo
{
    /// <summary>The classes offered in the menu, in the chat help's order.</summary>
    public static readonly PlayerClass[] Selectable =
        { PlayerClass.Tank, PlayerClass.Speedrunner, PlayerClass.Medecin, PlayerClass.Technicien, PlayerClass.Mule };

    public static string DisplayName(PlayerClass c) => c switch
    {
        PlayerClass.Tank => "Tank",
        PlayerClass.Speedrunner => "Speedrunner",
        PlayerClass.Medecin => "Médecin",
        PlayerClass.Technicien => "Technicien",
        PlayerClass.Mule => "Mule",
        _ => "Aucune"
    };

    public static string Description(PlayerClass c) => c switch
    {
        PlayerClass.Tank => "Subit 20 % de dégâts en moins et est moins ralenti par le poids, mais s'essouffle plus vite. "
                          + "Cri : immobilise les monstres proches. Dernier souffle : survit à un coup mortel une fois par jour.",
        PlayerClass.Speedrunner => "Sprint plus rapide (moins avec du poids) et endurance qui dure plus longtemps. "
                                 + "Dash vers l'avant. Seulement 3 emplacements, 20 % de dégâts en plus, et son sprint fait du bruit.",
        PlayerClass.Medecin => "Soigne le joueur visé (PV et endurance), ou se soigne à efficacité réduite. "
                             + "Réanime un mort en ramenant son corps dans le vaisseau. Voit la santé de l'équipe.",
        PlayerClass.Technicien => "Tablette sur batterie : radar et caméras. Touche maintenue : pirate les portes verrouillées, "
                                + "les portes blindées, les mines et les tourelles proches.",
        PlayerClass.Mule => "8 emplacements d'inventaire, ralentie au-delà de 4 objets. "
                          + "Ramasse tout autour d'elle d'un appui ; touche maintenue : lâche tout.",
        _ => "Pas de classe : ni bonus ni malus."
    };

    /// <summary>
    /// Six hex digits with no leading sign, two per channel in red, green, blue order, which is the
    /// layout Color decodes.
    /// </summary>
    public static string Hex(PlayerClass c) => c switch
    {
        PlayerClass.Tank => "4F8CFF",
        PlayerClass.Speedrunner => "FFD23F",
        PlayerClass.Medecin => "5CFF6E",
        PlayerClass.Technicien => "3FE0D0",
        PlayerClass.Mule => "C8844A",
        _ => "888888"
    };

    public static Color Color(PlayerClass c)
    {
        // Example: Speedrunner's FFD23F parses to 0xFFD23F, so red is FF = 255/255 = 1, green D2 =
        // 210/255 ≈ 0.82 and blue 3F = 63/255 ≈ 0.25, while the three-argument Color constructor
        // leaves alpha at 1.
        int rgb = System.Convert.ToInt32(Hex(c), 16);
        return new Color((rgb >> 16 & 255) / 255f, (rgb >> 8 & 255) / 255f, (rgb & 255) / 255f);
    }

    /// <summary>Accepts the chat help's words in any case, médecin with or without its accent.</summary>
    public static bool TryParse(string text, out PlayerClass c)
    {
        // Trimming and invariant lower-casing come first, so " Tank " and "MÉDECIN" both match.
        // "aucune" is a successful parse to no class, but an unknown word also sets Aucune and
        // returns false, so callers must test the result and not c.
        switch (text.Trim().ToLowerInvariant())
        {
            case "tank": c = PlayerClass.Tank; return true;
            case "speedrunner": c = PlayerClass.Speedrunner; return true;
            case "medecin":
            case "médecin": c = PlayerClass.Medecin; return true;
            case "technicien": c = PlayerClass.Technicien; return true;
            case "mule": c = PlayerClass.Mule; return true;
            case "aucune": c = PlayerClass.Aucune; return true;
            default: c = PlayerClass.Aucune; return false;
        }
    }

    public static float StaminaDrainMultiplier(PlayerClass c) =>
        c == PlayerClass.Speedrunner ? 0.75f : c == PlayerClass.Tank ? 1.25f : 1f;

    /// <summary>Slots the class may fill; the rest stay hidden and empty.</summary>
    public static int UsableSlots(PlayerClass c) =>
        c == PlayerClass.Speedrunner ? 3 : c == PlayerClass.Mule ? 8 : 4;

    /// <summary>The inventory's size: the game's 4, or 8 for the Mule.</summary>
    public static int InventorySize(PlayerClass c) => c == PlayerClass.Mule ? 8 : 4;

    /// <summary>
    /// Tank takes 0.8 and Speedrunner 1.2 of the incoming damage, so a 50-point hit scales to 40 or
    /// 60, and every other class takes it unchanged.
    /// </summary>
    public static float DamageMultiplier(PlayerClass c) =>
        c == PlayerClass.Tank ? 0.8f : c == PlayerClass.Speedrunner ? 1.2f : 1f;
}
