// The cart game's content for `--game cart`: the players (one dead), the cart with its panels and
// wheels, checkpoints, teleport points, item prefabs, the team's money, the toast UI with a themed
// UIDocument, the pause menu and the optional Quantum Console.
using Ox1;
using QFSW.QC;
using Trash;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Example
{
    public static class CartContent
    {
        public static void Load(string localName, bool notHost)
        {
            InputSystem.actions = new InputActionAsset();
            Cursor.lockState = CursorLockMode.Locked;
            Loc.Table.Clear();
            Loc.Table["item.apple"] = "Apple";
            Loc.Table["item.beans"] = "Canned Beans";
            Loc.Table["item.watch"] = "Gold Watch";

            var network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            network.IsServer = !notHost;
            network.LocalClientId = notHost ? 1UL : 0UL;

            // The local player is the host (client 0), or with --not-host the client 1.
            Player(0, notHost ? "Host" : localName, new Vector3(0, 0, 0), dead: false);
            Player(1, notHost && localName != "Host" ? localName : "alice", new Vector3(4, 0, 0), dead: false);
            Player(2, "Bob", new Vector3(-4, 0, 2), dead: true);
            PlayerSpawner.TryGetPlayerOwnedBy(network.LocalClientId, out var local);
            // The camera rides at the local player's eyes, so it follows them as the game's does.
            var camera = new GameObject("Camera");
            camera.transform.SetParent(local.transform, false);
            camera.transform.localPosition = Vector3.up * 1.6f;
            camera.AddComponent<LocalCamera>();

            var cart = new GameObject("Cart");
            cart.transform.position = new Vector3(0, 0, 6);
            var controller = cart.AddComponent<ShoppingCartController>();
            controller.AccumDamage = 0.25f;
            controller.Panels = new WagonPanel[5];
            for (int i = 0; i < 5; i++)
            {
                var panel = new GameObject($"Panel {i + 1}");
                panel.transform.SetParent(cart.transform, false);
                controller.Panels[i] = panel.AddComponent<WagonPanel>();
                controller.Panels[i].IsBroken = i >= 3;
            }
            foreach (var corner in new[] { "FL", "FR", "BL", "BR" })
            {
                var wheel = new GameObject("Wheel " + corner);
                wheel.transform.SetParent(cart.transform, false);
                wheel.AddComponent<ShoppingCartWheel>();
            }

            Checkpoint("Checkpoint A", 1, new Vector3(0, 0, 40), reached: true);
            Checkpoint("Checkpoint B", 2, new Vector3(0, 0, 80), reached: false);
            foreach (var (name, x) in new[] { ("Parking lot", 10f), ("Checkout", 20f), ("parking LOT", 30f), ("Bakery", 40f) })
            {
                var point = new GameObject("Teleport " + name);
                point.transform.position = new Vector3(x, 0, -10);
                point.AddComponent<TeleportHere>().Name = name;
            }

            ItemPrefab(network, "Apple", "item.apple", Rarity.Common);
            ItemPrefab(network, "Beans", "item.beans", Rarity.Common);
            ItemPrefab(network, "GoldWatch", "item.watch", Rarity.Rare);
            ItemPrefab(network, "Mystery", "item.mystery", Rarity.Epic);
            var crate = new GameObject("Crate");
            crate.SetActive(false);
            network.NetworkConfig.Prefabs.Add(new NetworkPrefab { Prefab = crate });

            new GameObject("Team").AddComponent<TeamInventory>().MoneyVar.Value = 500f;
            new GameObject("Campaign").AddComponent<CampaignManager>();
            new GameObject("Menus").AddComponent<MenuSceneManager>();
            new GameObject("QuantumConsole").AddComponent<QuantumConsole>();

            // The toast UI's document carries the game's theme; the HUD's renders offscreen.
            var toast = new GameObject("ToastUI");
            toast.AddComponent<ToastUI>();
            var toastDocument = new GameObject("ToastDocument");
            toastDocument.transform.SetParent(toast.transform, false);
            var settings = ScriptableObject.CreateInstance<PanelSettings>();
            settings.themeStyleSheet = ScriptableObject.CreateInstance<ThemeStyleSheet>();
            settings.scaleMode = PanelScaleMode.ScaleWithScreenSize;
            settings.referenceResolution = new Vector2Int(1920, 1080);
            toastDocument.AddComponent<UIDocument>().panelSettings = settings;
            var hud = new GameObject("HUD").AddComponent<UIDocument>();
            hud.panelSettings = ScriptableObject.CreateInstance<PanelSettings>();
            hud.panelSettings.themeStyleSheet = settings.themeStyleSheet;
            hud.panelSettings.targetTexture = new RenderTexture();

            CartVerbs.Register();
        }

        private static void Player(ulong id, string name, Vector3 position, bool dead)
        {
            var online = new GameObject("Online " + name).AddComponent<OnlinePlayer>();
            online.OwnerClientId = id;
            online.PlayerName.Value = name;
            var body = new GameObject(name);
            body.transform.position = position;
            body.AddComponent<PlayerHealth>().OwnerClientId = id;
            body.AddComponent<Trash.PlayerController>().OwnerClientId = id;
            if (dead) body.GetComponent<PlayerHealth>().Current = 0f;
        }

        private static void Checkpoint(string name, int order, Vector3 position, bool reached)
        {
            var go = new GameObject(name);
            go.transform.position = position;
            var trigger = go.AddComponent<CheckpointTrigger>();
            trigger.Order = order;
            trigger.IsReached = reached;
        }

        private static void ItemPrefab(NetworkManager network, string name, string key, Rarity rarity)
        {
            var prefab = new GameObject(name);
            prefab.SetActive(false);
            prefab.AddComponent<Item>();
            prefab.AddComponent<Loot>().Rarity = rarity;
            var label = new GameObject("Pickup");
            label.transform.SetParent(prefab.transform, false);
            label.AddComponent<PickupInteractionText>().NameKey = key;
            network.NetworkConfig.Prefabs.Add(new NetworkPrefab { Prefab = prefab });
        }
    }
}
