// Stand-in for Quantum Console (QFSW.QC): the console component of the scene. It keeps whether it is
// open; lines typed into it run through QuantumConsoleProcessor.
using UnityEngine;

namespace QFSW.QC
{
    public class QuantumConsole : MonoBehaviour
    {
        public bool IsActive { get; private set; }

        public void Activate() => IsActive = true;

        public void Deactivate() => IsActive = false;
    }
}
