namespace ModClasses;

/// <summary>Classe d'un joueur ; envoyée sur le réseau en int.</summary>
internal enum PlayerClass
{
    Aucune,
    Tank,
    Speedrunner,
    Medecin,
    Technicien,
    Mule
}

/// <summary>Vue affichée sur la tablette du technicien.</summary>
internal enum TabletView
{
    Off,
    Radar,
    Exterieur,
    Interieur
}
