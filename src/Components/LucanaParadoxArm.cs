/*
 * Holds one public float, firedAt, which starts at -10.
 */
using RoR2;
using LucanaMod.Survivors.Lucana;
using UnityEngine;
using UnityEngine.Networking;
namespace LucanaMod.Survivors.Lucana.Components
{
    public class LucanaParadoxArm : MonoBehaviour { public float firedAt = -10f; }
}
