/*
 * Limits twist on the left ankle. OnEnable caches both foot bones and takes each foot's twist axis
 * from its first child's local position. LateUpdate measures the left ankle's twist about that
 * axis, and past the limit it removes the twist and keeps the swing. Watch records peak twist on
 * both ankles and shins and logs them on an interval.
 */
using UnityEngine;

namespace LucanaMod.Survivors.Lucana.Components;

// Retains ankle pitch/roll (toe aim) while removing excess axial twist from
// the left ankle. Runs last on LateUpdate.
[DefaultExecutionOrder(12000)]
public sealed class LucanaLeftFoot : MonoBehaviour
{
    /// <summary>
    /// Past 25°, the entire twist is removed, not clamped to 25°.
    /// </summary>
    private const float TwistLimit = 25f;
    private const float LogInterval = 3f;
    private Transform ankle;
    private Transform rightAnkle;
    private Vector3 axis;
    private Vector3 rightAxis;

    /// <summary>
    /// Does nothing for a null object or one that already has the component.
    /// </summary>
    public static void Install(GameObject model)
    {
        if (!model || model.GetComponent<LucanaLeftFoot>())
            return;
        model.AddComponent<LucanaLeftFoot>();
    }

    private void OnEnable()
    {
        ankle = null;
        var animator = GetComponent<Animator>();
        if (animator)
        {
            ankle = animator.GetBoneTransform(HumanBodyBones.LeftFoot);
            rightAnkle = animator.GetBoneTransform(HumanBodyBones.RightFoot);
        }
        if (rightAnkle && rightAnkle.childCount > 0)
            rightAxis = rightAnkle.GetChild(0).localPosition.normalized;
        if (!ankle || ankle.childCount == 0)
            return;
        axis = ankle.GetChild(0).localPosition;
        // A child sitting at the ankle's origin gives no usable axis, so correction is disabled.
        if (axis.sqrMagnitude < 1e-7f)
        {
            ankle = null;
            return;
        }
        axis.Normalize();
    }

    private float nextLog;
    private float peakLeft, peakRight, peakLeftShin, peakRightShin;

    private void LateUpdate()
    {
        if (!ankle)
            return;
        var rotation = ankle.localRotation;
        var twist = TwistDegrees(rotation, axis);
        Watch(twist);
        if (Mathf.Abs(twist) <= TwistLimit)
            return;
        ankle.localRotation = RemoveTwist(rotation, axis);
    }

    // Compares both ankles continuously: if one intermittently exceeds the
    // limit while its counterpart does not, that imbalance is the flicker.
    private void Watch(float leftTwist)
    {
        // Watching is skipped unless a CharacterModel is on this same object.
        if (!rightAnkle || !GetComponent<RoR2.CharacterModel>())
            return;
        peakLeft = Mathf.Max(peakLeft, Mathf.Abs(leftTwist));
        peakRight = Mathf.Max(peakRight, Mathf.Abs(TwistDegrees(rightAnkle.localRotation, rightAxis)));
        // Shin twist is measured in the shin's frame, about the direction to the ankle.
        peakLeftShin = Mathf.Max(peakLeftShin, Mathf.Abs(TwistDegrees(ankle.parent.localRotation, ankle.localPosition.normalized)));
        peakRightShin = Mathf.Max(peakRightShin, Mathf.Abs(TwistDegrees(rightAnkle.parent.localRotation, rightAnkle.localPosition.normalized)));
        if (Time.time < nextLog)
            return;
        nextLog = Time.time + LogInterval;
        var text = "Lucana foot twist peak ankle L=" + peakLeft.ToString("0") +
            " R=" + peakRight.ToString("0") + " shin L=" + peakLeftShin.ToString("0") +
            " R=" + peakRightShin.ToString("0");
        // Logs at Info when the left ankle exceeded the limit or the left shin beat the right by
        // more than 25°, otherwise at Debug. The peaks then reset for the next interval.
        if (peakLeft > TwistLimit || peakLeftShin > peakRightShin + TwistLimit)
            Log.Info(text);
        else
            Log.Debug(text);
        peakLeft = peakRight = peakLeftShin = peakRightShin = 0f;
    }

    private static Quaternion RemoveTwist(Quaternion rotation, Vector3 twistAxis)
    {
        // This is a swing-twist split. The twist is the vector part projected onto the axis with
        // the original w, normalized, and rotation * inverse(twist) keeps only the swing. Example:
        // a pure 40° turn about the axis returns identity.
        var projection = Vector3.Project(new Vector3(rotation.x, rotation.y, rotation.z), twistAxis);
        var twist = new Quaternion(projection.x, projection.y, projection.z, rotation.w);
        var length = Mathf.Sqrt(twist.x * twist.x + twist.y * twist.y + twist.z * twist.z + twist.w * twist.w);
        // A near-zero length, for example a 180° turn perpendicular to the axis, leaves the
        // rotation unchanged.
        if (length < 1e-7f)
            return rotation;
        twist = new Quaternion(twist.x / length, twist.y / length, twist.z / length, twist.w / length);
        return rotation * Quaternion.Inverse(twist);
    }

    // Signed angle of the rotation's twist about the anatomical axis.
    private static float TwistDegrees(Quaternion rotation, Vector3 twistAxis)
    {
        var projection = Vector3.Project(new Vector3(rotation.x, rotation.y, rotation.z), twistAxis);
        var twist = new Quaternion(projection.x, projection.y, projection.z, rotation.w);
        // Forcing w≥0 keeps the angle magnitude within 0–180°. Example: 30° about the axis gives
        // w=cos 15°, so the angle is 30 with a + sign.
        if (twist.w < 0f)
            twist = new Quaternion(-twist.x, -twist.y, -twist.z, -twist.w);
        var length = Mathf.Sqrt(twist.x * twist.x + twist.y * twist.y + twist.z * twist.z + twist.w * twist.w);
        if (length < 1e-7f)
            return 0f;
        twist = new Quaternion(twist.x / length, twist.y / length, twist.z / length, twist.w / length);
        var angle = 2f * Mathf.Acos(Mathf.Clamp(twist.w, -1f, 1f)) * Mathf.Rad2Deg;
        // The sign comes from the twist's vector part along the axis. A zero dot counts as
        // positive.
        var direction = Mathf.Sign(Vector3.Dot(new Vector3(twist.x, twist.y, twist.z), twistAxis));
        return angle * (direction == 0f ? 1f : direction);
    }
}
