// Stand-in for the cart game (namespaces Trash and Ox1): plain players, health, the cart with its
// panels and wheels, checkpoints, teleport points, items, team money, the pause menu (which also
// prints each change of the game input and the cursor) and toasts.
// What the game does by itself is driven by the host's `game` verbs (CartVerbs).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Stubs;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Ox1
{
    /// The one live instance of a game singleton.
    public sealed class Single<T> where T : Object
    {
        private T _value;
        public bool TryGet(out T value)
        {
            value = _value ? _value : null;
            return value != null;
        }
        internal void Set(T value) => _value = value;
    }

    public class OnlinePlayer : NetworkBehaviour
    {
        private static readonly List<OnlinePlayer> Players = new List<OnlinePlayer>();
        public static IReadOnlyList<OnlinePlayer> All => Players;
        public NetworkVariable<string> PlayerName { get; } = new NetworkVariable<string>("");
        private void Awake() => Players.Add(this);
        private void OnDestroy() => Players.Remove(this);
    }

    public struct LocalizedString
    {
        public string Text;
    }

    public static class Loc
    {
        /// The current language's table; a key it lacks comes back unchanged.
        public static readonly Dictionary<string, string> Table = new Dictionary<string, string>();
        public static LocalizedString Localize(string key)
            => new LocalizedString { Text = Table.TryGetValue(key, out var text) ? text : key };
    }

    public class LocalCamera : MonoBehaviour
    {
        public static readonly Single<LocalCamera> Instance = new Single<LocalCamera>();
        public Vector3 Position => transform.position;
        private void Awake() => Instance.Set(this);
    }
}

namespace Trash
{
    public enum DamageType { Generic, Fall, Explosion, Global }

    public enum Rarity { Common, Uncommon, Rare, Epic, Legendary }

    public class PlayerHealth : NetworkBehaviour
    {
        public const float Max = 100f;
        public float Current = Max;
        private float _lastHit = -10f;

        public bool IsDead => Current <= 0f;

        public void FullyHeal()
        {
            Current = Max;
            Host.Game($"{name} healed to {Current:0}");
        }

        /// Hits within a second of the last one are ignored; global damage (kill zones) is lethal.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamage(float amount, Vector3 point, DamageType type)
        {
            if (IsDead || Time.time - _lastHit < 1f) return;
            _lastHit = Time.time;
            Current = type == DamageType.Global ? 0f : System.Math.Max(0f, Current - amount);
            Host.Game($"{name} took {amount:0} damage, health {Current:0}{(IsDead ? ", dead" : "")}");
        }
    }

    public class PlayerController : NetworkBehaviour
    {
        private static readonly List<PlayerController> Players = new List<PlayerController>();
        public static IReadOnlyList<PlayerController> All => Players;
        public PlayerHealth Health => GetComponent<PlayerHealth>();
        public bool IsDead => Health.IsDead;

        public void Teleport(Vector3 position, Quaternion rotation)
        {
            transform.position = position;
            transform.rotation = rotation;
            Host.Game($"{name} moved to {position}");
        }

        private void Awake() => Players.Add(this);
        private void OnDestroy() => Players.Remove(this);
    }

    public static class PlayerSpawner
    {
        public static bool TryGetPlayerOwnedBy(ulong clientId, out PlayerController player)
        {
            player = PlayerController.All.FirstOrDefault(p => p && p.OwnerClientId == clientId);
            return player != null;
        }
    }

    /// Requests to block the camera's look input, by requester.
    public sealed class InputBlocks
    {
        private readonly HashSet<object> _requests = new HashSet<object>();
        public bool Blocked => _requests.Count > 0;
        public void SetRequest(object requester, bool block)
        {
            if (block) _requests.Add(requester);
            else _requests.Remove(requester);
        }
    }

    public static class PlayerCamera
    {
        public static readonly InputBlocks LookInputBlocks = new InputBlocks();
    }

    public sealed class Observable<T>
    {
        public T Value { get; set; }
    }

    /// The pause menu: Escape opens and closes it unless menus are suppressed. At the end of each
    /// frame it prints what changed of the game input and the cursor (whoever changed them).
    public class MenuSceneManager : MonoBehaviour
    {
        public static bool IsMenuOpen { get; private set; }
        public static bool MenusSuppressed { get; set; }
        public static readonly Observable<bool> AnyMenuVisible = new Observable<bool>();
        private string _input, _cursor;

        private void Awake()
        {
            IsMenuOpen = MenusSuppressed = AnyMenuVisible.Value = false;
            (_input, _cursor) = (GameInput(), CursorState());
        }

        private static string GameInput() => InputSystem.actions != null && InputSystem.actions.enabled ? "on" : "off";

        // A locked cursor is hidden whatever Cursor.visible says, as in Unity.
        private static string CursorState() => (Cursor.lockState == CursorLockMode.None ? "free" : Cursor.lockState.ToString().ToLowerInvariant())
            + (Cursor.visible && Cursor.lockState != CursorLockMode.Locked ? ", shown" : ", hidden");

        private void LateUpdate()
        {
            if (GameInput() != _input) Host.Game("game input " + (_input = GameInput()));
            if (CursorState() != _cursor) Host.Game("cursor " + (_cursor = CursorState()));
        }

        private void Update()
        {
            if (!Keyboard.current.escapeKey.wasPressedThisFrame || MenusSuppressed) return;
            IsMenuOpen = AnyMenuVisible.Value = !IsMenuOpen;
            if (IsMenuOpen) InputSystem.actions.Disable();
            else InputSystem.actions.Enable();
            Cursor.lockState = IsMenuOpen ? CursorLockMode.None : CursorLockMode.Locked;
            Host.Game(IsMenuOpen ? "pause menu opened" : "pause menu closed");
        }
    }

    public class ToastUI : MonoBehaviour
    {
        public static readonly Ox1.Single<ToastUI> Instance = new Ox1.Single<ToastUI>();
        private void Awake() => Instance.Set(this);
        public void ShowToast(string message, float seconds) => Host.Game($"toast \"{message}\" for {seconds:0.#} s");
    }

    public class TeamInventory : NetworkBehaviour
    {
        public static readonly Ox1.Single<TeamInventory> Instance = new Ox1.Single<TeamInventory>();
        public NetworkVariable<float> MoneyVar { get; } = new NetworkVariable<float>();
        private void Awake() => Instance.Set(this);

        public void Deposit(float amount)
        {
            MoneyVar.Value += amount;
            Host.Game($"team money +{amount:0.##} = {MoneyVar.Value:0.##}");
        }
    }

    public class WagonPanel : MonoBehaviour
    {
        public bool IsBroken;
        public int Tier = 1;

        public void Repair(int tier)
        {
            IsBroken = false;
            Tier = tier;
            Host.Game($"{name} repaired at tier {tier}");
        }
    }

    public class ShoppingCartWheel : MonoBehaviour
    {
        public float Health = 100f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamage(float amount)
        {
            Health -= amount;
            Host.Game($"{name} took {amount:0} damage, health {Health:0}");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeImpactDamage(float amount)
        {
            Health -= amount;
            Host.Game($"{name} took {amount:0} impact damage, health {Health:0}");
        }
    }

    public class ShoppingCartController : NetworkBehaviour
    {
        public WagonPanel[] Panels;
        public float AccumDamage;

        public bool IsTippedOver() => transform.up.y < 0.5f;

        public void Teleport(Vector3 position, Quaternion rotation)
        {
            transform.position = position;
            transform.rotation = rotation;
            Host.Game($"cart moved to {position}{(IsTippedOver() ? ", tipped over" : ", upright")}");
        }

        /// Each hit adds to the damage (1 = wrecked) and breaks the first intact panel.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamage(float amount)
        {
            AccumDamage = System.Math.Min(1f, AccumDamage + amount / 100f);
            var panel = Panels.FirstOrDefault(p => !p.IsBroken);
            if (panel != null) panel.IsBroken = true;
            Host.Game($"cart took {amount:0} damage{(panel != null ? ", " + panel.name + " broke" : "")}");
        }
    }

    internal static class Everyone
    {
        /// Every player and the cart to one place.
        public static void MoveTo(Vector3 position)
        {
            foreach (var p in PlayerController.All) p.Teleport(position, p.transform.rotation);
            foreach (var cart in Object.FindObjectsByType<ShoppingCartController>(FindObjectsSortMode.None))
                cart.Teleport(position + Vector3.forward * 2f, Quaternion.identity);
        }
    }

    public class CheckpointTrigger : MonoBehaviour
    {
        public int Order;
        public bool IsReached;

        public static void TeleportToNextCheckpoint()
        {
            var next = Object.FindObjectsByType<CheckpointTrigger>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                .Where(c => !c.IsReached).OrderBy(c => c.Order).FirstOrDefault();
            if (next == null) return;
            next.IsReached = true;
            Host.Game($"checkpoint {next.name} reached");
            Everyone.MoveTo(next.transform.position);
        }
    }

    public class CampaignManager : MonoBehaviour
    {
        public static readonly Ox1.Single<CampaignManager> Instance = new Ox1.Single<CampaignManager>();
        public bool Completed;
        private void Awake() => Instance.Set(this);

        public void CompleteLevel()
        {
            Completed = true;
            Host.Game("level completed");
        }
    }

    public class TeleportHere : MonoBehaviour
    {
        public string Name;

        public void Execute()
        {
            Host.Game($"teleport point {Name}");
            Everyone.MoveTo(transform.position);
        }
    }

    public class Item : MonoBehaviour { }

    public class PickupInteractionText : MonoBehaviour
    {
        public string NameKey;
    }

    public class Loot : MonoBehaviour
    {
        public Rarity Rarity;
    }

    public static class ItemSpawnManager
    {
        public static GameObject InstantiateRuntimeItem(GameObject prefab, Vector3 position, Quaternion rotation)
        {
            var item = Object.Instantiate(prefab, position, rotation);
            Host.Game($"spawned {prefab.name} at {position}");
            return item;
        }
    }

    /// What the game does by itself, as the host's `game` verbs.
    public static class CartVerbs
    {
        public static void Register()
        {
            Host.GameVerbs["hurt-player"] = args =>
            {
                var online = Ox1.OnlinePlayer.All.First(p => p.PlayerName.Value == args[0]);
                PlayerSpawner.TryGetPlayerOwnedBy(online.OwnerClientId, out var body);
                float before = body.Health.Current;
                body.Health.TakeDamage(float.Parse(args[1], System.Globalization.CultureInfo.InvariantCulture), body.transform.position, DamageType.Generic);
                return $"{args[0]} health {before:0} -> {body.Health.Current:0}";
            };
            Host.GameVerbs["hurt-cart"] = args =>
            {
                float amount = float.Parse(args[0], System.Globalization.CultureInfo.InvariantCulture);
                var cart = Cart();
                float before = cart.AccumDamage;
                cart.TakeDamage(amount);
                var wheels = cart.GetComponentsInChildren<ShoppingCartWheel>();
                float wheelsBefore = wheels.Sum(w => w.Health);
                foreach (var wheel in wheels)
                {
                    wheel.TakeDamage(amount);
                    wheel.TakeImpactDamage(amount);
                }
                return $"cart damage {before:P0} -> {cart.AccumDamage:P0}, wheels {wheelsBefore:0} -> {wheels.Sum(w => w.Health):0}";
            };
            Host.GameVerbs["tip-cart"] = args =>
            {
                // Rolled onto its side where it stands; the heading stays.
                var cart = Cart();
                float yaw = cart.transform.eulerAngles.y;
                cart.transform.rotation = Quaternion.Euler(0f, yaw, 90f);
                return $"cart on its side at {cart.transform.position}, heading {yaw:0}{(cart.IsTippedOver() ? ", tipped over" : ", upright")}";
            };
            Host.GameVerbs["console"] = args =>
            {
                var console = QFSW.QC.QuantumConsole.Instance;
                if (console == null) return "no console";
                console.IsActive = args.Length == 0 || args[0] != "close";
                return console.IsActive ? "console opened" : "console closed";
            };
        }

        private static ShoppingCartController Cart() => Object.FindObjectsByType<ShoppingCartController>(FindObjectsSortMode.None).First();
    }
}
