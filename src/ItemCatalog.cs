/*
 * Keyboard-shortcut checks, the spawnable item list and its search. Hotkey maps configured KeyCode
 * shortcuts onto the input system's Keyboard. ItemCatalog scans the network prefab list for
 * prefabs with an item component, caches an ItemEntry per prefab, and keeps a map from each entry
 * to its prefab. ItemSearch filters and sorts those entries for display. Spawn finds prefabs only
 * through that map, so it works only with entries from the latest All() build.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using TrashItem = Trash.Item;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace AdminMenu;

/// Checks a configured shortcut against the new input system's keyboard.
internal static class Hotkey
{
    /// <summary>
    /// The main key must go down this frame and every modifier must be held; a modifier that cannot
    /// be mapped fails the check, and extra held keys are ignored.
    /// </summary>
    public static bool WasPressed(KeyboardShortcut shortcut)
    {
        Keyboard keyboard = Keyboard.current;
        if (keyboard == null || shortcut.MainKey == KeyCode.None)
            return false;
        if (!TryGetKey(shortcut.MainKey, out Key key) || !keyboard[key].wasPressedThisFrame)
            return false;
        foreach (KeyCode modifier in shortcut.Modifiers)
            if (!TryGetKey(modifier, out Key held) || !keyboard[held].isPressed)
                return false;
        return true;
    }

    // The new input system names these differently enough that Enum.TryParse alone would match
    // nothing for them.
    private static readonly Dictionary<KeyCode, Key> Renamed = new()
    {
        [KeyCode.Return] = Key.Enter,
        [KeyCode.KeypadEnter] = Key.NumpadEnter,
        [KeyCode.LeftControl] = Key.LeftCtrl, [KeyCode.RightControl] = Key.RightCtrl,
        [KeyCode.LeftCommand] = Key.LeftMeta, [KeyCode.RightCommand] = Key.RightMeta,
        [KeyCode.BackQuote] = Key.Backquote,
        [KeyCode.KeypadPlus] = Key.NumpadPlus, [KeyCode.KeypadMinus] = Key.NumpadMinus,
        [KeyCode.KeypadMultiply] = Key.NumpadMultiply, [KeyCode.KeypadDivide] = Key.NumpadDivide,
        [KeyCode.KeypadPeriod] = Key.NumpadPeriod,
    };

    private static bool TryGetKey(KeyCode code, out Key key)
    {
        // Renamed wins; otherwise prefixes are rewritten before a case-insensitive parse (Alpha5 →
        // Digit5, Keypad7 → Numpad7), and a parse to Key.None counts as failure.
        if (Renamed.TryGetValue(code, out key))
            return true;
        string text = code.ToString();
        if (text.StartsWith("Alpha"))
            text = "Digit" + text.Substring("Alpha".Length);
        else if (text.StartsWith("Keypad"))
            text = "Numpad" + text.Substring("Keypad".Length);
        return System.Enum.TryParse(text, true, out key) && key != Key.None;
    }

    public static bool EscapePressed()
    {
        return Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame;
    }

    public static bool EscapeHeld()
    {
        return Keyboard.current != null && Keyboard.current.escapeKey.isPressed;
    }
}

/// Every network prefab in the network manager config that carries the game's Item component;
/// spawning goes through ItemSpawnManager.InstantiateRuntimeItem.
internal static class ItemCatalog
{
    /// <summary>
    /// With _builtCount, identifies the cached build; a different manager or prefab count triggers
    /// a rebuild.
    /// </summary>
    private static NetworkManager _builtFor;

    public static IReadOnlyList<ItemEntry> All()
    {
        NetworkManager network = NetworkManager.Singleton;
        IReadOnlyList<NetworkPrefab> prefabs = network != null ? network.NetworkConfig?.Prefabs?.Prefabs : null;
        if (prefabs == null)
            return System.Array.Empty<ItemEntry>();
        if (network == _builtFor && prefabs.Count == _builtCount)
            return _entries;

        // Clearing the map drops entries from the previous build, so Spawn rejects them and the
        // user is asked to reopen the menu.
        Prefabs.Clear();
        List<ItemEntry> entries = new();
        foreach (NetworkPrefab entry in prefabs)
        {
            GameObject prefab = entry?.Prefab;
            if (prefab == null)
                continue;
            // A prefab that throws is logged and skipped, so one bad prefab does not stop the
            // scan.
            try
            {
                if (prefab.GetComponent<TrashItem>() == null)
                    continue;
                ItemEntry item = new() { Name = DisplayName(prefab), Rarity = Rarity(prefab), PrefabName = prefab.name };
                entries.Add(item);
                // ItemEntry does not override equality, so the map is keyed by instance; only
                // objects from this build resolve.
                Prefabs[item] = prefab;
            }
            catch (System.Exception error)
            {
                Plugin.Log.LogWarning($"Skipping item prefab {prefab.name}: {error.Message}");
            }
        }
        _entries = entries;
        _builtFor = network;
        _builtCount = prefabs.Count;
        Plugin.Log.LogInfo($"Item catalog: {entries.Count} items");
        return _entries;
    }

    private static readonly Dictionary<ItemEntry, GameObject> Prefabs = new();
    private static List<ItemEntry> _entries = new();
    /// <summary>
    /// Starts at -1, which no list Count can equal, so the first call with prefabs always builds.
    /// </summary>
    private static int _builtCount = -1;

    public static string Spawn(ItemEntry entry, int count)
    {
        if (entry == null || !Prefabs.TryGetValue(entry, out GameObject prefab) || prefab == null)
            throw new System.InvalidOperationException("that item is no longer available; reopen the menu");
        if (!GameActions.IsServer)
            throw new System.InvalidOperationException("only the host can spawn items");

        // In front of the host, slightly raised.
        Vector3 ahead = GameActions.SpawnPoint(2f) + Vector3.up * 0.3f;
        for (int i = 0; i < count; i++)
        {
            // Fanned out a little on the floor, then a little up, so copies don't spawn inside
            // each other.
            Vector3 spread = new(Random.Range(-0.3f, 0.3f), i * 0.15f, Random.Range(-0.3f, 0.3f));
            Trash.ItemSpawnManager.InstantiateRuntimeItem(prefab, ahead + spread, Quaternion.identity);
        }
        return count == 1 ? $"Spawned {entry.Name}" : $"Spawned {count} x {entry.Name}";
    }

    /// The localized name from the pickup prompt's key, or the prefab name if it doesn't resolve.
    private static string DisplayName(GameObject prefab)
    {
        Trash.PickupInteractionText text = prefab.GetComponentInChildren<Trash.PickupInteractionText>(true);
        string key = text != null ? text.NameKey : null;
        if (string.IsNullOrEmpty(key))
            return prefab.name;
        string localized = Ox1.Loc.Localize(key).Text;
        // Treated as unresolved when localisation returns blank text or the key itself.
        return !string.IsNullOrWhiteSpace(localized) && localized != key ? localized : prefab.name;
    }

    private static string Rarity(GameObject prefab)
    {
        Trash.Loot loot = prefab.GetComponent<Trash.Loot>();
        // Empty string when the prefab has no Loot component.
        return loot != null ? loot.Rarity.ToString() : string.Empty;
    }
}

/// Plain data shared by the catalog (which fills it) and the window (which lists it).
internal sealed class ItemEntry
{
    public string Name;
    public string Rarity;
    public string PrefabName;
}

internal static class ItemSearch
{
    /// Case-insensitive substring match on the display name, sorted by name and then prefab name.
    public static List<ItemEntry> Filter(IEnumerable<ItemEntry> items, string query)
    {
        // A null query counts as empty and whitespace is trimmed; an empty term keeps every
        // non-null item.
        string term = (query ?? string.Empty).Trim();
        return (items ?? Enumerable.Empty<ItemEntry>())
            .Where(i => i != null && (term.Length == 0 || Contains(i.Name, term)))
            .OrderBy(i => i.Name ?? string.Empty, System.StringComparer.OrdinalIgnoreCase)
            .ThenBy(i => i.PrefabName ?? string.Empty, System.StringComparer.Ordinal)
            .ToList();
    }

    private static bool Contains(string text, string term)
    {
        return text != null && text.IndexOf(term, System.StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
