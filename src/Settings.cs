/*
 * Binds the mod's config entries and lets each gameplay setting carry a value received from the
 * host. Local entries (keys, default class, display toggles) are plain ConfigEntry fields. Each
 * gameplay entry goes through Sync, which wraps it in Synced and appends it to All, and that order
 * is the order values travel in. Host values come in through SetHost and are dropped by
 * ClearHostValues, and Value returns the host's copy while one is held, otherwise the file's. Bind
 * must run before any field is read, and it rebuilds All each time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine.InputSystem;

namespace ModClasses;

/// <summary>A gameplay setting whose value comes from the host once received.</summary>
internal interface ISynced
{
    /// <summary>
    /// The file's own value as a float whatever T is, so every setting fits one numeric form. A
    /// bool gives 1 or 0.
    /// </summary>
    float Local { get; }
    void SetHost(float value);
    void ClearHost();
}

internal sealed class Synced<T> : ISynced where T : IConvertible
{
    private readonly ConfigEntry<T> _entry;
    private T _host;
    /// <summary>
    /// Kept apart from _host because default(T), such as 0 or false, is itself a valid host value.
    /// </summary>
    private bool _hasHost;

    public Synced(ConfigEntry<T> entry)
    {
        _entry = entry;
        // A change made on the host reaches the clients at once; elsewhere BroadcastConfig does nothing.
        entry.SettingChanged += (_, _) => Net.BroadcastConfig();
    }

    /// <summary>
    /// While a host value is held, a client plays by the host's rules even if its own file differs.
    /// After ClearHost it reads the file again.
    /// </summary>
    public T Value => _hasHost ? _host : _entry.Value;
    public float Local => Convert.ToSingle(_entry.Value, CultureInfo.InvariantCulture);

    public void SetHost(float value)
    {
        // ChangeType rounds a float to the nearest int, with halves going to even (2.5 gives 2),
        // and turns any non-zero value into true for bool. A float outside int's range throws
        // OverflowException here, before _hasHost is set, so the previous state stays.
        _host = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        _hasHost = true;
    }

    public void ClearHost() => _hasHost = false;
}

/// <summary>Réglages du fichier de config ; ceux de la partie suivent les valeurs de l'hôte.</summary>
internal static class Settings
{
    /// <summary>
    /// Local-only entries, never added to All and never overridden by the host.
    /// </summary>
    public static ConfigEntry<Key> MenuKey, AbilityKey, TabletKey;
    public static ConfigEntry<PlayerClass> DefaultClass;
    public static ConfigEntry<bool> ShowClassTags, ShowPlayerList;

    public static Synced<int> MaxPerClass, RevivesPerDay;
    public static Synced<bool> ChangeOnlyInOrbit, TankLastStand;
    public static Synced<float> HealAmount, HealStamina, HealCooldown, HealRange, SelfHealMult,
        RunnerSprintMult, RunnerWeightLimit, RunnerDashStamina, RunnerDashCooldown, RunnerNoiseRange,
        TankWeightPenalty, TankShoutCooldown, TankShoutRange, TankShoutStunTime, MuleSlowAtFull,
        TabletBattery, TabletRecharge, TechDoorRange, TechTrapRange, TechHackTime;

    /// <summary>Host-synced settings, in the order they travel on the wire.</summary>
    public static readonly List<ISynced> All = new();

    /// <summary>
    /// All is cleared first so a second call leaves no stale wrappers. The order of the Sync calls
    /// below sets each setting's position in All, so both ends must bind the same settings in the
    /// same order for values to land on the right setting.
    /// </summary>
    public static void Bind(ConfigFile cfg)
    {
        All.Clear();
        MenuKey = cfg.Bind("Touches", "MenuKey", Key.M, "Ouvre et ferme le menu des classes.");
        AbilityKey = cfg.Bind("Touches", "AbilityKey", Key.F, "Capacité de la classe (appui, ou touche maintenue).");
        TabletKey = cfg.Bind("Touches", "TabletKey", Key.T, "Tablette du technicien : vue suivante.");
        DefaultClass = cfg.Bind("Local", "DefaultClass", PlayerClass.Aucune, "Classe demandée en rejoignant une partie.");
        ShowClassTags = cfg.Bind("Local", "ShowClassTags", true, "Affiche la classe au-dessus de la tête des coéquipiers.");
        ShowPlayerList = cfg.Bind("Local", "ShowPlayerList", true, "Affiche la liste de l'équipe.");

        MaxPerClass = Sync(cfg, "Regles", "MaxPerClass", 2, "Joueurs au plus dans une même classe (0 : sans limite).");
        ChangeOnlyInOrbit = Sync(cfg, "Regles", "ChangeOnlyInOrbit", true, "Changement de classe seulement en orbite.");
        HealAmount = Sync(cfg, "Medecin", "HealAmount", 20f, "PV rendus par un soin.");
        HealStamina = Sync(cfg, "Medecin", "HealStamina", 0.5f, "Endurance rendue par un soin (0 à 1).");
        HealCooldown = Sync(cfg, "Medecin", "HealCooldown", 20f, "Secondes entre deux soins.");
        HealRange = Sync(cfg, "Medecin", "HealRange", 5f, "Distance du soin, en mètres.");
        SelfHealMult = Sync(cfg, "Medecin", "SelfHealMult", 0.5f, "Efficacité du soin sur soi-même.");
        RevivesPerDay = Sync(cfg, "Medecin", "RevivesPerDay", 1, "Réanimations par jour et par médecin (0 : désactivée).");
        RunnerSprintMult = Sync(cfg, "Speedrunner", "RunnerSprintMult", 1.6f, "Vitesse de sprint, sans charge.");
        RunnerWeightLimit = Sync(cfg, "Speedrunner", "RunnerWeightLimit", 84f, "Poids porté (lb) qui annule le bonus de sprint.");
        RunnerDashStamina = Sync(cfg, "Speedrunner", "RunnerDashStamina", 0.25f, "Endurance dépensée par un dash (0 à 1).");
        RunnerDashCooldown = Sync(cfg, "Speedrunner", "RunnerDashCooldown", 8f, "Secondes entre deux dashs.");
        RunnerNoiseRange = Sync(cfg, "Speedrunner", "RunnerNoiseRange", 12f, "Portée du bruit du sprint après 3 s, en mètres.");
        TankWeightPenalty = Sync(cfg, "Tank", "TankWeightPenalty", 0.4f, "Part du ralentissement dû au poids que subit le tank (0 à 1).");
        TankLastStand = Sync(cfg, "Tank", "TankLastStand", true, "Survit à un coup mortel une fois par jour.");
        TankShoutCooldown = Sync(cfg, "Tank", "TankShoutCooldown", 30f, "Secondes entre deux cris.");
        TankShoutRange = Sync(cfg, "Tank", "TankShoutRange", 10f, "Portée du cri, en mètres (40 au plus).");
        TankShoutStunTime = Sync(cfg, "Tank", "TankShoutStunTime", 4f, "Secondes d'immobilisation des monstres.");
        MuleSlowAtFull = Sync(cfg, "Mule", "MuleSlowAtFull", 0.7f, "Vitesse de la mule à 8 objets.");
        TabletBattery = Sync(cfg, "Technicien", "TabletBattery", 60f, "Secondes d'utilisation de la tablette.");
        TabletRecharge = Sync(cfg, "Technicien", "TabletRecharge", 0.5f, "Recharge de la batterie par seconde, tablette fermée.");
        TechDoorRange = Sync(cfg, "Technicien", "TechDoorRange", 3f, "Distance de piratage des portes, en mètres.");
        TechTrapRange = Sync(cfg, "Technicien", "TechTrapRange", 5f, "Distance de piratage des mines et tourelles, en mètres.");
        TechHackTime = Sync(cfg, "Technicien", "TechHackTime", 4f, "Secondes de piratage.");
    }

    private static Synced<T> Sync<T>(ConfigFile cfg, string section, string key, T value, string description) where T : IConvertible
    {
        // The description gains a note that the host's value applies. The wrapper takes the next
        // position in All and is returned for its field.
        var s = new Synced<T>(cfg.Bind(section, key, value, description + " Valeur de l'hôte."));
        All.Add(s);
        return s;
    }

    public static void ClearHostValues()
    {
        // Afterwards every Value reads the local file again.
        foreach (ISynced s in All)
            s.ClearHost();
    }
}
