/*
 * Eases the Animator's sprintBlend float toward 1 while its isSprinting bool is set and toward 0
 * otherwise, once per frame. Install adds the component to a model at most once.
 */
using UnityEngine;

namespace LucanaMod.Survivors.Lucana.Components
{
    public sealed class LucanaSprintBlend : MonoBehaviour
    {
        private static readonly int SprintingHash = Animator.StringToHash("isSprinting");
        private static readonly int BlendHash = Animator.StringToHash("sprintBlend");
        private const float DampTime = 0.15f;

        private Animator animator;

        public static void Install(GameObject model)
        {
            if (!model || model.GetComponent<LucanaSprintBlend>()) return;
            model.AddComponent<LucanaSprintBlend>();
        }

        private void Awake()
        {
            animator = GetComponent<Animator>();
        }

        private void Update()
        {
            if (!animator || !animator.isActiveAndEnabled) return;
            float target = animator.GetBool(SprintingHash) ? 1f : 0f;
            // The 0.15 s damp time smooths the change rather than snapping the blend straight to 0
            // or 1.
            animator.SetFloat(BlendHash, target, DampTime, Time.deltaTime);
        }
    }
}
