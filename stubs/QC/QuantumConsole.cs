// Stand-in for Quantum Console (QFSW.QC), the optional in-game console: present when the game's
// content adds it, open while active.
using UnityEngine;

namespace QFSW.QC
{
    public class QuantumConsole : MonoBehaviour
    {
        public static QuantumConsole Instance { get; private set; }

        public bool IsActive { get; set; }

        private void Awake() => Instance = this;

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
    }
}
