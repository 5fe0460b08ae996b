/*
 * Picks a document index: entries without a theme or with a target texture are skipped, and the
 * first toast entry wins at once. Otherwise the first usable entry wins. For [no theme, plain,
 * toast] it returns 2, for [plain, plain] it returns 0, and null or all-skipped returns -1.
 */
using System.Collections.Generic;

namespace AdminMenu
{
    internal static class PanelSource
    {
        /// <summary>
        /// Which document to build the menu from, or -1 to build from scratch.
        /// </summary>
        public static int Pick(IReadOnlyList<PanelCandidate> candidates)
        {
            if (candidates == null)
                return -1;
            int fallback = -1;
            for (int i = 0; i < candidates.Count; i++)
            {
                var c = candidates[i];
                if (!c.HasTheme || c.HasTargetTexture)
                    continue;
                if (c.IsToast)
                    return i;
                if (fallback < 0)
                    fallback = i;
            }
            return fallback;
        }
    }
}
