/*
 * Pure decision helpers for the admin menu. From plain flags about menu, host, player and input
 * state, they return what a toggle press should do, and whether to auto-close, re-enable game
 * input, clear menu suppression or lock the cursor. No state is kept, so callers supply every flag
 * on each call.
 */
namespace AdminMenu
{
    public enum ToggleDecision
    {
        Open,
        Close,
        HostOnly,
        NotInLevel,
        GameMenuOpen, // another menu is up; opening ours would stack over it
    }

    internal static class MenuGate
    {
        /// <summary>
        /// What a toggle press should do.
        /// </summary>
        public static ToggleDecision Decide(bool menuOpen, bool isServer, bool hasLocalPlayer, bool gameMenuOpen, bool consoleOpen)
        {
            // Order matters. An open menu always closes, even for a non-host. Otherwise a missing
            // local player is checked before hosting, so a client outside a level gets NotInLevel,
            // not HostOnly.
            if (menuOpen)
                return ToggleDecision.Close;
            if (!hasLocalPlayer)
                return ToggleDecision.NotInLevel;
            if (!isServer)
                return ToggleDecision.HostOnly;
            if (gameMenuOpen || consoleOpen)
                return ToggleDecision.GameMenuOpen;
            return ToggleDecision.Open;
        }

        public static string Message(ToggleDecision decision)
        {
            // Only HostOnly produces user-facing text; every other decision yields null.
            if (decision != ToggleDecision.HostOnly)
                return null;
            return "Admin menu: host only";
        }

        public static bool ShouldAutoClose(bool isServer, bool hasLocalPlayer)
        {
            return !isServer || !hasLocalPlayer;
        }

        public static bool ShouldEnableGameInput(bool gameMenuVisible, bool consoleOpen)
        {
            return !gameMenuVisible && !consoleOpen;
        }

        public static bool ShouldClearMenuSuppression(bool suppressedByUs, bool consoleOpen)
        {
            return suppressedByUs && !consoleOpen;
        }

        public static bool ShouldLockCursor(bool gameMenuOpen)
        {
            return !gameMenuOpen;
        }
    }
}
