using UnityEngine;

namespace AdminMenu
{
    // Admin ↔ any player, over the game's own routed RPC. The admin's client asks; the player's
    // client answers with its items; whatever the admin then gives, takes or deletes from that
    // list is relayed as one more request. Requests are only carried out when they come from the
    // server or from someone in its admin list.
    //
    //   admin ──AskInventory──▶ target
    //   admin ◀──Inventory───── target
    //   admin ──Give──────────▶ target
    //   admin ──Effect────────▶ target
    //   admin ──Take / Delete─▶ target
    //   admin ◀──Taken───────── target
    internal static class PlayerLink
    {
        /// <summary>
        /// Both ends register and send under this name; a client using any other name never
        /// receives these packages.
        /// </summary>
        const string Rpc = "AdminMenu_Player";

        /// <summary>
        /// These numbers are the wire values, written as the first int of every package;
        /// renumbering breaks exchange with clients that use the old numbers.
        /// </summary>
        enum Op
        {
            Give = 1,
            Effect = 2,
            AskInventory = 3,
            Inventory = 4,
            Take = 5,
            Delete = 6,
            Taken = 7,
        }

        // Client side of AskInventory: the player asked, and what came back.
        internal static long ShownOf;
        internal static string ShownName = "";
        internal static readonly System.Collections.Generic.List<Slot> Shown =
            new System.Collections.Generic.List<Slot>();
        internal static int ShownVersion;
        // When the last ask went out.
        internal static float AskedAt = -100f;
        // Takes sent to each player and not yet answered.
        static readonly System.Collections.Generic.Dictionary<long, int> takes =
            new System.Collections.Generic.Dictionary<long, int>();

        internal sealed class Slot
        {
            internal int X, Y, Stack, Quality;
            internal string Prefab, Name;
        }

        internal static void Register(ZRoutedRpc rpc)
        {
            rpc.Register<ZPackage>(Rpc, OnMessage);
        }

        /// <summary>Hand the player an item.</summary>
        internal static void Give(long player, string prefab, int amount, int quality, bool toGround)
        {
            Send(player, Op.Give, p => { p.Write(prefab); p.Write(amount); p.Write(quality); p.Write(toGround); });
        }

        internal static void Effect(long player, int hash, float duration)
        {
            Send(player, Op.Effect, p => { p.Write(hash); p.Write(duration); });
        }

        /// <summary>Ask the player for their current inventory; <see cref="Shown"/> fills in.</summary>
        internal static void AskInventory(long player, string name)
        {
            // A different player's list is dropped at once so it never shows under the new name;
            // asking the same player again keeps the old list up until the reply replaces it.
            if (ShownOf != player)
            {
                Shown.Clear();
            }

            ShownOf = player;
            ShownName = name;
            // Unscaled time keeps counting while the game's time scale is slowed or paused.
            AskedAt = Time.unscaledTime;
            Send(player, Op.AskInventory, null);
        }

        internal static void Take(long player, Slot slot)
        {
            int sent;
            takes.TryGetValue(player, out sent);
            takes[player] = sent + 1;
            Send(player, Op.Take, p => { WriteSlot(p, slot); });
        }

        internal static void Delete(long player, Slot slot)
        {
            Send(player, Op.Delete, p => { WriteSlot(p, slot); });
        }

        static void WriteSlot(ZPackage p, Slot slot)
        {
            p.Write(slot.X);
            p.Write(slot.Y);
            p.Write(slot.Prefab);
        }

        static void Send(long player, Op op, System.Action<ZPackage> write)
        {
            // Without a routed RPC instance the request is dropped without notice.
            if (ZRoutedRpc.instance == null) return;

            ZPackage pkg = new ZPackage();
            // The op goes first because OnMessage reads it before anything else.
            pkg.Write((int)op);
            if (write != null) write(pkg);

            ZRoutedRpc.instance.InvokeRoutedRPC(player, Rpc, new object[] { pkg });
        }

        static void OnMessage(long sender, ZPackage pkg)
        {
            // A short or malformed package throws on the first read past its end; the catch keeps
            // that inside this handler.
            try
            {
                Op op = (Op)pkg.ReadInt();
                Player me = Player.m_localPlayer;

                // ── The answers to this client's own asks, from the players it asked ────────
                if (op == Op.Inventory || op == Op.Taken)
                {
                    // A list is heard only from the player last asked, so a late answer from an
                    // earlier target cannot replace it. A taken item comes from any player with a
                    // Take unanswered, so closing or switching the list before it loses nothing.
                    int waiting = 0;
                    if (op == Op.Inventory ? sender != ShownOf : !takes.TryGetValue(sender, out waiting) || waiting == 0) return;

                    if (op == Op.Inventory) ReadInventory(pkg);
                    else
                    {
                        takes[sender] = waiting - 1;
                        Spawner.GiveItem(pkg.ReadString(), pkg.ReadInt(), pkg.ReadInt(), false);
                    }
                    return;
                }

                // ── Requests from elsewhere: only an admin gets to ask ──────────────────────
                string admin;
                // No local player means no inventory to act on. An op number outside the enum
                // passes this check and matches no branch below.
                if (!me || !Trusted(sender, out admin)) return;

                if (op == Op.Give)
                {
                    string prefab = pkg.ReadString();
                    // Read in the order Give writes: prefab, amount, quality, ground.
                    int amount = pkg.ReadInt(), quality = pkg.ReadInt();
                    bool ground = pkg.ReadBool();
                    Spawner.GiveItem(prefab, amount, quality, ground);
                    me.Message(MessageHud.MessageType.TopLeft, L.F("link.given", admin, prefab, amount));
                }
                else if (op == Op.Effect)
                {
                    int hash = pkg.ReadInt();
                    StatusEffect effect = ObjectDB.instance ? ObjectDB.instance.GetStatusEffect(hash) : null;
                    // The duration is read after the hash, matching the order Effect writes them.
                    Effects.Apply(hash, effect ? effect.name : hash.ToString(), me, pkg.ReadSingle());
                }
                else if (op == Op.AskInventory)
                {
                    SendInventory(sender, me);
                }
                else if (op == Op.Take || op == Op.Delete)
                {
                    int x = pkg.ReadInt(), y = pkg.ReadInt();
                    string expected = pkg.ReadString();
                    Inventory inv = me.GetInventory();

                    ItemDrop.ItemData item = inv.GetItemAt(x, y);
                    // The admin names a slot by position and prefab from a list that may be old;
                    // an empty slot, or one now holding another prefab, removes nothing.
                    if (item == null || !item.m_dropPrefab ||
                        item.m_dropPrefab.name != expected) return;

                    // Unequip first, so nothing stays equipped that the inventory no longer holds.
                    if (item.m_equipped) me.UnequipItem(item, true);

                    inv.RemoveItem(item);
                    if (op == Op.Take)
                    {
                        // The removed item is still readable; its stack and quality go back so the
                        // admin's client spawns the same amount in its Taken branch.
                        Send(sender, Op.Taken, p =>
                        {
                            p.Write(expected);
                            p.Write(item.m_stack); p.Write(item.m_quality);
                        });
                    }

                    me.Message(MessageHud.MessageType.TopLeft,
                        L.F(op == Op.Take ? "link.taken" : "link.deleted", admin, expected, item.m_stack));

                    // The admin's copy of this list is now stale; give them a fresh one.
                    SendInventory(sender, me);
                }
            }
            catch (System.Exception e) { Guard.Report("player request", e); }
        }

        /// <summary>Whether the sender may make requests of this client: the server itself, or a
        /// player in the server's admin list. <paramref name="admin"/> is the name to show.</summary>
        static bool Trusted(long sender, out string admin)
        {
            // The fallback name, kept when the sender is not in the player list.
            admin = L.T("link.admin");
            ZNet net = ZNet.instance;
            if (!net) return false;
            // On the server, only requests from its own UID are honoured.
            if (net.IsServer()) return sender == ZNet.GetUID();

            ZNetPeer server = net.GetServerPeer();
            foreach (ZNet.PlayerInfo info in net.GetPlayerList())
            {
                if (info.m_characterID.UserID != sender) continue;

                admin = info.m_name;
                // The server's own peer passes even when it is not in the admin list.
                if (server != null && sender == server.m_uid) return true;

                // The player's id and each list entry both go through AdminRights.Plain, so they
                // are compared in the same form.
                string id = AdminRights.Plain(info.m_userInfo.m_id.ToString());
                foreach (string entry in net.GetAdminList())
                    if (AdminRights.Plain(entry) == id) return true;
                return false;
            }

            // A sender missing from the player list is accepted only as the server peer, and is
            // shown under the fallback name.
            return server != null && sender == server.m_uid;
        }

        static void SendInventory(long to, Player me)
        {
            System.Collections.Generic.List<ItemDrop.ItemData> items = me.GetInventory().GetAllItems();
            Send(to, Op.Inventory, p =>
            {
                p.Write(items.Count);
                foreach (ItemDrop.ItemData item in items)
                {
                    p.Write(item.m_gridPos.x);
                    p.Write(item.m_gridPos.y);
                    // An item without a drop prefab goes out with an empty prefab; a Take or
                    // Delete for that slot is refused, as there is no prefab to match.
                    p.Write(item.m_dropPrefab ? item.m_dropPrefab.name : "");
                    p.Write(item.m_shared.m_name);
                    p.Write(item.m_stack);
                    p.Write(item.m_quality);
                }
            });
        }

        static void ReadInventory(ZPackage pkg)
        {
            Shown.Clear();
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++)
            {
                // Read in the order SendInventory writes: x, y, prefab, name, stack, quality.
                Slot slot = new Slot { X = pkg.ReadInt(), Y = pkg.ReadInt(), Prefab = pkg.ReadString() };
                string name = pkg.ReadString();
                slot.Name = Localization.instance != null ? Localization.instance.Localize(name) : name;
                slot.Stack = pkg.ReadInt();
                slot.Quality = pkg.ReadInt();
                Shown.Add(slot);
            }

            // Row by row, the way the inventory grid reads.
            Shown.Sort((a, b) => a.Y != b.Y ? a.Y.CompareTo(b.Y) : a.X.CompareTo(b.X));
            // Bumped for each new list, so a viewer can tell it changed without comparing
            // contents.
            ShownVersion++;
        }
    }
}
