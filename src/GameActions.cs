/*
 * Static helpers behind each admin-menu action, acting through the game's own objects and calls.
 * Each action finds what it needs (the local player, a character by client id, the first cart,
 * checkpoints or teleport points) and either returns a status line for the menu or throws
 * InvalidOperationException with a short user-facing reason. Players() builds the roster whose
 * client ids the per-player actions take back in, and RequireBody resolves those ids to a display
 * name and a character. Placement code shares ViewForward and Flat, so every "in front of" or
 * "behind" uses a horizontal unit direction. Kill briefly sets the shared
 * Patches.Invincibility.Bypass flag.
 */
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace AdminMenu;

// Inside the namespace, so the cart game's PlayerController wins over Valheim's global one.
using Trash;

/// Everything the menu can do, done through the game's own methods.
internal static partial class GameActions
{
    /// <summary>
    /// Inclusive upper bound for AddMoney; the error message prints it with N0, for example
    /// 1,000,000.
    /// </summary>
    private const float MaxMoney = 1_000_000f;

    /// <summary>
    /// False when no NetworkManager exists, so ItemCatalog.Spawn refuses on clients and outside a
    /// session.
    /// </summary>
    public static bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;

    /// <summary>
    /// First non-null controller the local client owns, or null; RequireLocalPlayer turns that null
    /// into an error.
    /// </summary>
    public static PlayerController LocalPlayer()
    {
        foreach (PlayerController player in PlayerController.All)
            if (player != null && player.IsOwner)
                return player;
        return null;
    }

    /// <summary>
    /// Always logs; the 2.5-second toast appears only when a ToastUI instance resolves.
    /// </summary>
    public static void Toast(string message)
    {
        Plugin.Log.LogInfo(message);
        if (ToastUI.Instance.TryGet(out ToastUI toasts) && toasts != null)
            toasts.ShowToast(message, 2.5f);
    }

    /// <summary>
    /// One entry per online-player record rather than per spawned character, so players without a
    /// body still appear with HasBody false.
    /// </summary>
    public static List<PlayerInfo> Players()
    {
        // Without a NetworkManager, self is ulong.MaxValue, and an entry is marked local only if
        // its id equals that value.
        ulong self = NetworkManager.Singleton != null ? NetworkManager.Singleton.LocalClientId : ulong.MaxValue;
        List<PlayerInfo> people = new();

        foreach (Ox1.OnlinePlayer entry in Ox1.OnlinePlayer.All)
        {
            if (entry == null) continue;
            ulong id = entry.OwnerClientId;
            string name = entry.PlayerName.Value;
            PlayerInfo info = new()
            {
                ClientId = id,
                Name = string.IsNullOrWhiteSpace(name) ? $"Player {id}" : name,
                IsLocal = id == self
            };
            // HasBody and IsDead keep their defaults when the client has no character.
            if (PlayerSpawner.TryGetPlayerOwnedBy(id, out PlayerController body) && body != null)
            {
                info.HasBody = true;
                info.IsDead = body.IsDead;
            }
            people.Add(info);
        }

        // Local player first, then the rest by name ignoring case, so a local "zed" still comes
        // before "Amy".
        return people.OrderBy(p => p.IsLocal ? 0 : 1).ThenBy(p => p.Name, System.StringComparer.OrdinalIgnoreCase).ToList();
    }

    public static string Revive(ulong clientId)
    {
        PlayerController body = RequireBody(clientId, out string name);
        // Revive and Heal make the same FullyHeal call; they differ only in which state they
        // accept.
        if (!body.IsDead)
            throw new System.InvalidOperationException($"{name} isn't dead");
        body.Health.FullyHeal();
        return $"Revived {name}";
    }

    public static string Heal(ulong clientId)
    {
        PlayerController body = RequireBody(clientId, out string name);
        if (body.IsDead)
            throw new System.InvalidOperationException($"{name} is dead; use Revive");
        body.Health.FullyHeal();
        return $"Healed {name}";
    }

    public static string Kill(ulong clientId)
    {
        PlayerController body = RequireBody(clientId, out string name);
        if (body.IsDead)
            throw new System.InvalidOperationException($"{name} is already dead");
        // The flag lets this single hit through the invincibility patch, and finally clears it
        // even if TakeDamage throws, so invincibility is never left switched off.
        Patches.Invincibility.Bypass = true;
        try { body.Health.TakeDamage(1f, body.transform.position + Vector3.up, DamageType.Global); }
        finally { Patches.Invincibility.Bypass = false; }
        // Success is judged from IsDead after the hit rather than assumed from the call.
        if (!body.IsDead)
            return $"{name} took no damage (the game ignores hits within a second of the last one); try again";
        return $"Killed {name}";
    }

    public static string BringToMe(ulong clientId)
    {
        PlayerController me = RequireLocalPlayer();
        PlayerController body = RequireBody(clientId, out string name);
        // Reference comparison: targeting your own character is refused.
        if (body == me)
            throw new System.InvalidOperationException("that's you");
        // A little in front of you and slightly raised, facing you.
        Vector3 ahead = ViewForward();
        // With ahead = (0,0,1), the target lands 1.5 units in front and 0.5 up, and
        // LookRotation(-ahead) turns them back toward you.
        body.Teleport(me.transform.position + ahead * 1.5f + Vector3.up * 0.5f, Quaternion.LookRotation(-ahead));
        return $"Brought {name} to you";
    }

    public static string GoTo(ulong clientId)
    {
        PlayerController me = RequireLocalPlayer();
        PlayerController body = RequireBody(clientId, out string name);
        if (body == me)
            throw new System.InvalidOperationException("that's you");
        // Behind them rather than on top of them, facing the way they are facing.
        Vector3 facing = Flat(body.transform.forward);
        // Your position is 1.5 units behind theirs along their flattened facing, plus 0.5 up.
        me.Teleport(body.transform.position - facing * 1.5f + Vector3.up * 0.5f, Quaternion.LookRotation(facing));
        return $"Went to {name}";
    }

    /// <summary>
    /// Null, not zero, when the level has no team inventory, so callers can tell "no money here"
    /// from "empty".
    /// </summary>
    public static float? Money()
    {
        if (TeamInventory.Instance.TryGet(out TeamInventory team) && team != null)
            return team.MoneyVar.Value;
        return null;
    }

    public static string AddMoney(float amount)
    {
        if (amount < 1 || amount > MaxMoney)
            throw new System.InvalidOperationException($"amount must be between 1 and {MaxMoney:N0}");
        if (!TeamInventory.Instance.TryGet(out TeamInventory team) || team == null)
            throw new System.InvalidOperationException("no team money in this level");
        // The game's own call.
        team.Deposit(amount);
        // Reads MoneyVar back after Deposit, so the total shown is whatever the variable holds at
        // that point.
        return $"Added ${amount:N0} (team now has ${team.MoneyVar.Value:N0})";
    }

    public static string CartSummary()
    {
        if (!TryGetCart(out ShoppingCartController cart))
            return "No cart in this level.";
        // Null Panels is treated as empty, which gives "0/0 panels intact".
        WagonPanel[] panels = cart.Panels ?? System.Array.Empty<WagonPanel>();
        // Null panels count toward the total but never as intact.
        int intact = panels.Count(p => p != null && !p.IsBroken);
        string tipped = cart.IsTippedOver() ? ", tipped over" : string.Empty;
        // AccumDamage is formatted as a whole percentage, so 0.25 shows as 25 percent.
        return $"Cart: {intact}/{panels.Length} panels intact, damage {cart.AccumDamage:P0}{tipped}";
    }

    public static string BringCart()
    {
        PlayerController me = RequireLocalPlayer();
        ShoppingCartController cart = RequireCart();
        // Three units ahead of you and 0.5 up, with the cart facing your view direction.
        Vector3 ahead = ViewForward() * 3f;
        cart.Teleport(me.transform.position + ahead + Vector3.up * 0.5f, Quaternion.LookRotation(ViewForward()));
        return "Brought the cart to you";
    }

    public static string FlipCart()
    {
        ShoppingCartController cart = RequireCart();
        float yaw = cart.transform.eulerAngles.y;
        // Only yaw is kept, so zeroing pitch and roll stands the cart upright; it is also raised
        // 0.5 units from where it was.
        cart.Teleport(cart.transform.position + Vector3.up * 0.5f, Quaternion.Euler(0f, yaw, 0f));
        return "Flipped the cart upright";
    }

    public static string RepairCart()
    {
        ShoppingCartController cart = RequireCart();
        int repaired = 0;
        foreach (WagonPanel panel in cart.Panels ?? System.Array.Empty<WagonPanel>())
        {
            if (panel == null || !panel.IsBroken)
                continue;
            panel.Repair(1);
            repaired++;
        }
        // Damage is cleared whether or not any panel was broken; repaired only picks the message.
        cart.AccumDamage = 0f;
        return repaired == 0 ? "No broken panels; cleared cart damage" : $"Repaired {repaired} panel(s) and cleared cart damage";
    }

    public static string NextCheckpoint()
    {
        // Includes inactive checkpoints, unlike the other scene searches here.
        CheckpointTrigger[] checkpoints = Object.FindObjectsByType<CheckpointTrigger>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        if (checkpoints.Length == 0)
            throw new System.InvalidOperationException("no checkpoints in this level");
        // Throws before the game's static teleport when every checkpoint is null or already
        // reached.
        if (checkpoints.All(c => c == null || c.IsReached))
            throw new System.InvalidOperationException("every checkpoint is already reached");
        CheckpointTrigger.TeleportToNextCheckpoint();
        return "Teleported everyone to the next checkpoint";
    }

    public static string CompleteLevel()
    {
        if (!CampaignManager.Instance.TryGet(out CampaignManager campaign) || campaign == null)
            throw new System.InvalidOperationException("no campaign running in this scene");
        campaign.CompleteLevel();
        return "Completing the level";
    }

    /// The names of the scene's teleport points, without duplicates, sorted.
    public static List<string> TeleportPoints()
    {
        // Teleport points with blank names are skipped, so they never reach the menu.
        IEnumerable<string> labels = Object.FindObjectsByType<TeleportHere>(FindObjectsSortMode.None)
            .Where(t => t != null && !string.IsNullOrWhiteSpace(t.Name))
            .Select(t => t.Name);
        // Distinct ignores case, so "Shop" and "shop" collapse into one entry.
        return labels.Distinct(System.StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n, System.StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public static string TeleportTo(string name)
    {
        // Names match the same case-insensitive way TeleportPoints lists them; if the point has
        // vanished since listing, this throws.
        TeleportHere point = Object.FindObjectsByType<TeleportHere>(FindObjectsSortMode.None)
            .FirstOrDefault(t => t != null && string.Equals(t.Name, name, System.StringComparison.OrdinalIgnoreCase))
            ?? throw new System.InvalidOperationException($"teleport point {name} is gone");
        point.Execute();
        return $"Teleported everyone and the cart to {name}";
    }

    /// A fixed distance out from the camera, or from the local player when there is no camera.
    public static Vector3 SpawnPoint(float distance)
    {
        if (Ox1.LocalCamera.Instance.TryGet(out Ox1.LocalCamera camera) && camera != null)
            return camera.Position + ViewForward() * distance;
        // The player-based fallback adds one unit of height, which the camera path does not.
        return RequireLocalPlayer().transform.position + ViewForward() * distance + Vector3.up;
    }

    /// Flat and normalised, so pitching up or down gives the same direction as facing.
    private static Vector3 ViewForward()
    {
        // Camera first, then the local player, then world forward when neither exists.
        if (Ox1.LocalCamera.Instance.TryGet(out Ox1.LocalCamera camera) && camera != null)
            return Flat(camera.transform.forward);
        PlayerController me = LocalPlayer();
        return me != null ? Flat(me.transform.forward) : Vector3.forward;
    }

    private static Vector3 Flat(Vector3 direction)
    {
        direction.y = 0f;
        // A vertical input such as (0,-1,0) flattens to zero length, so Vector3.forward is
        // returned instead of normalising a zero vector.
        return direction.sqrMagnitude < 0.0001f ? Vector3.forward : direction.normalized;
    }

    private static PlayerController RequireLocalPlayer()
    {
        return LocalPlayer() ?? throw new System.InvalidOperationException("you have no player right now");
    }

    private static PlayerController RequireBody(ulong clientId, out string name)
    {
        Ox1.OnlinePlayer online = Ox1.OnlinePlayer.All.FirstOrDefault(p => p != null && p.OwnerClientId == clientId);
        // The name is resolved before the body check so the error can name the player, falling
        // back to "Player 7" for id 7.
        name = online != null && !string.IsNullOrWhiteSpace(online.PlayerName.Value) ? online.PlayerName.Value : $"Player {clientId}";
        if (!PlayerSpawner.TryGetPlayerOwnedBy(clientId, out PlayerController body) || body == null)
            throw new System.InvalidOperationException($"{name} has no character right now");
        return body;
    }

    private static bool TryGetCart(out ShoppingCartController cart)
    {
        // First non-null cart; with several carts, which one is found is unspecified because
        // FindObjectsSortMode.None is used.
        cart = Object.FindObjectsByType<ShoppingCartController>(FindObjectsSortMode.None).FirstOrDefault(c => c != null);
        return cart != null;
    }

    private static ShoppingCartController RequireCart()
    {
        return TryGetCart(out ShoppingCartController cart)
            ? cart
            : throw new System.InvalidOperationException("no cart in this level");
    }
}
