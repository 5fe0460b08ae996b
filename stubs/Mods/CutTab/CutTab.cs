// Stand-in for a tab mod whose tab info is bad: the JSON it gives is cut off.
using BepInEx;

namespace Welvotra
{
    [BepInPlugin("example.cuttab", "Cut tab", "0.1.0")]
    public class CutTabPlugin : BaseUnityPlugin
    {
    }

    public static class AdminMenuTab
    {
        public static string GetTabInfo() => "{\"Api\": 1, \"Id\": \"example.cut\", \"Title\": \"Cut\"";

        public static void DrawTab(float width)
        {
        }
    }
}
