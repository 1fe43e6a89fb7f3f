/*
 * A MonoBehaviour whose only method, Awake, has an empty body.
 */
using UnityEngine;

namespace LucanaMod.Survivors.Lucana.Components {
    internal class LucanaWeaponComponent : MonoBehaviour {
        private void Awake() {
        }
    }
}
