/*
 * Decides who may use the admin panel and edits the server's admin list, reading ZNet's private
 * m_adminList through a HarmonyLib field reference and calling its SendAdminList after each
 * change. Ids are compared after Plain strips a leading "Steam_", so both forms of an id match.
 * IsClientAdmin, Entries and Unlocked cache their result per Time.frameCount. MayUsePanel combines
 * Unlocked with the host or admin checks.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace AdminMenu
{
    internal static class AdminRights
    {
        internal static readonly HashSet<string> OwnCharacterCommands = new HashSet<string>
        {
            "confirmcheats", "fly", "nocost", "debugmode", "raiseskill", "resetskill",
            "resetcharacter", "exploremap", "resetmap", "goto", "spawn", "wind",
            "resetwind", "forcedelete", "env", "resetenv", "addstatus", "stopfire"
        };

        /// <summary>
        /// Reflection handles to ZNet internals: the field reference reads the instance's admin
        /// list, and the delegate below calls its SendAdminList method.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZNet, SyncedList> AdminList =
            AccessTools.FieldRefAccess<ZNet, SyncedList>("m_adminList");

        private static readonly Action<ZNet> SendAdminList = AccessTools.MethodDelegate<Action<ZNet>>(
            AccessTools.Method(typeof(ZNet), "SendAdminList", null, null));

        private static readonly List<string> entries = new List<string>();
        /// <summary>
        /// Frame numbers of the last computation for each cache; -1 never equals Time.frameCount,
        /// so it forces a fresh read.
        /// </summary>
        private static int entriesFrame = -1, adminFrame = -1, unlockedFrame = -1;
        private static bool clientAdmin, unlocked;

        /// <summary>Whether this client may change the admin list: only on its own server.</summary>
        internal static bool CanEdit { get { return ZNet.instance && ZNet.instance.IsServer() && AdminList.Invoke(ZNet.instance) != null; } }

        /// <summary>Whether a connected client is on the host's admin list, from the list the host has sent.</summary>
        internal static bool IsClientAdmin
        {
            get
            {
                if (Time.frameCount == adminFrame) return clientAdmin;
                adminFrame = Time.frameCount;
                // False on the server itself and when offline; on a client, true when the local
                // user id matches an entry in either Steam_ form.
                clientAdmin = ZNet.instance && !ZNet.instance.IsServer() && Contains(ZNet.instance.GetAdminList(), UserInfo.GetLocalUser().UserId.ToString());
                return clientAdmin;
            }
        }

        /// <summary>Read once per frame.</summary>
        internal static List<string> Entries
        {
            get
            {
                if (Time.frameCount == entriesFrame) return entries;
                entriesFrame = Time.frameCount;
                // The shared list is cleared and refilled in place, so a reference held from an
                // earlier frame changes with it; when CanEdit is false it stays empty.
                entries.Clear();
                if (CanEdit) entries.AddRange(AdminList.Invoke(ZNet.instance).GetList());
                return entries;
            }
        }

        /// <summary>Whether the panel serves this client: it must be unlocked, and the client offline, the server or an admin.</summary>
        internal static bool MayUsePanel
        {
            get
            {
                if (!Unlocked) return false;
                return !ZNet.instance || ZNet.instance.IsServer() || IsClientAdmin;
            }
        }

        /// <summary>Whether this client's panel is open -- or needs no opening.</summary>
        internal static bool Unlocked
        {
            get
            {
                if (Time.frameCount == unlockedFrame) return unlocked;
                unlockedFrame = Time.frameCount;
                return unlocked = ReadUnlocked();
            }
        }

        private static bool ReadUnlocked()
        {
            // With locking off the panel is always open; with locking on and an empty UnlockedFor
            // it is always closed.
            if (!Plugin.PanelLocked.Value) return true;
            string ids = Plugin.UnlockedFor.Value;
            if (string.IsNullOrEmpty(ids)) return false;
            string me = LocalId(), name = Game.instance ? Game.instance.GetPlayerProfile()?.GetName() : null;
            foreach (string part in ids.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string id = part.Trim();
                // Matches by id in either Steam_ form or by profile name ignoring case:
                // "Steam_123; Bob" opens for user 123 and for a character named bob.
                if ((me != null && Plain(id) == Plain(me)) || (name != null && string.Equals(id, name, StringComparison.OrdinalIgnoreCase)))
                    return true;
            }
            return false;
        }

        internal static string LocalId()
        {
            try { return UserInfo.GetLocalUser().UserId.ToString(); } catch (Exception) { return null; }
        }

        /// <summary>Locks the panel again, optionally keeping it open for this client's own id.</summary>
        internal static void LockPanel(bool keepMine)
        {
            string me = LocalId();
            if (keepMine && !string.IsNullOrEmpty(me))
            {
                string ids = Plugin.UnlockedFor.Value;
                bool already = false;
                foreach (string part in ids.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                    if (Plain(part.Trim()) == Plain(me)) already = true;
                // Appends the id only when it is absent: an empty setting becomes "123", and "abc"
                // becomes "abc,123".
                if (!already) Plugin.UnlockedFor.Value = ids.Trim().Length == 0 ? me : ids.Trim() + "," + me;
            }
            Plugin.PanelLocked.Value = true;
            Plugin.Log.LogInfo("panel locked by its own button" + (keepMine ? ", still open for " + me : ""));
        }

        /// <summary>Whether the user is this server's own player, by name or by id in either form.</summary>
        internal static bool IsHost(string user)
        {
            if (!ZNet.instance || !ZNet.instance.IsServer() || !Player.m_localPlayer || string.IsNullOrEmpty(user)) return false;
            user = user.Trim();
            if (string.Equals(user, Game.instance.GetPlayerProfile().GetName(), StringComparison.OrdinalIgnoreCase)) return true;
            return Plain(user) == Plain(UserInfo.GetLocalUser().UserId.ToString());
        }

        /// <summary>
        /// On the server it checks the live list via Entries, on a client the list the host sent,
        /// and with no ZNet the static entries list as last filled.
        /// </summary>
        internal static bool Has(string id) { return Contains(CanEdit ? Entries : ZNet.instance ? ZNet.instance.GetAdminList() : entries, id); }

        internal static void Set(string id, bool admin)
        {
            if (!CanEdit || string.IsNullOrEmpty(id)) return;
            var list = AdminList.Invoke(ZNet.instance);
            if (admin && !Contains(list.GetList(), id)) list.Add(id);
            // Removal walks a copy, since the list changes inside the loop, and drops every entry
            // equal in either form.
            if (!admin) foreach (string have in new List<string>(list.GetList()))
                    if (Plain(have) == Plain(id)) list.Remove(have);
            // Resets the Entries cache so a read in the same frame sees the change.
            entriesFrame = -1;
            SendAdminList.Invoke(ZNet.instance);
        }

        private static bool Contains(List<string> list, string id)
        {
            string plain = Plain(id);
            foreach (string have in list) if (Plain(have) == plain) return true;
            return false;
        }

        internal static string Plain(string id)
        {
            id = (id ?? "").Trim();
            // Trims, maps null to empty and strips a case-insensitive Steam_ prefix: " Steam_7656
            // " becomes "7656"; comparisons after it stay case-sensitive.
            return id.StartsWith("Steam_", StringComparison.OrdinalIgnoreCase) ? id.Substring(6) : id;
        }
    }
}
