namespace Launcher.Core.Models;

/// <summary>Which part of the catalogue is listed.</summary>
public enum CatalogueView { All, Favorites, Recent }

/// <summary>List order. Players and Mods sort descending, the text sorts ascending.</summary>
public enum CatalogueSort { Players, Name, Map, Region, Mods }

/// <summary>Vanilla keeps servers without mods, Modded keeps servers with mods.</summary>
public enum CatalogueServerType { Any, Vanilla, Modded }

/// <summary>Official keeps servers flagged Official, Community keeps the rest.</summary>
public enum CatalogueListing { All, Official, Community }

/// <summary>
/// The filter settings of one catalogue pass. A null Region, Map or GameId means no constraint;
/// the text values are compared ignoring case. Each true flag removes the servers that fail it.
/// </summary>
public sealed record CatalogueFilter(
    CatalogueView View,
    CatalogueSort Sort,
    string? Region,
    string? Map,
    CatalogueServerType ServerType,
    bool HasPlayersOnly,
    bool HasAvailableSlotsOnly,
    bool VerifiedOnly,
    string? GameId = null,
    CatalogueListing Listing = CatalogueListing.All,
    bool HidePassworded = false,
    bool SecureOnly = false,
    bool BattlEyeOnly = false,
    bool FirstPersonOnly = false);
