using UnityEngine;

namespace Gnomes.World;

/// <summary>
/// Stretchy body-attached arms. Each arm is anchored at its own shoulder pivot. While attached
/// it only swings about that shoulder. While detached, Pose stretches and rotates it so that its
/// hanging axis reaches a hand point given in the parent's space.
/// </summary>
internal sealed partial class GnomeArms
{
    // Divisor on the rest length when measuring how far the hand reaches past rest.
    private const float StretchLimit = 1.3f;
    // Sideways and backward shoulder shift at full stretch.
    private const float ShoulderOutShift = 0.045f;
    private const float ShoulderBackShift = 0.08f;

    private readonly Transform[] _pivot = new Transform[2];
    private readonly MeshRenderer[] _renderer = new MeshRenderer[2];
    private readonly Vector3[] _shoulder = new Vector3[2];
    private readonly Vector3[] _grip = new Vector3[2];
    // Rotation taking -Y onto the rest grip direction. Pose aims the limb's actual hanging
    // axis instead of -Y.
    private readonly Quaternion[] _hang = new Quaternion[2];
    private readonly MeshRenderer _body;
    private float _rest = 0.2f; // shoulder→grip distance, the arm's natural length ("from body to hand")

    /// <summary>True while the arms are posed toward hand points instead of carried.</summary>
    public bool Detached { get; private set; }
    public float RestLength => _rest;

    /// <summary>The arm's rest hand point (its stage grip) in the body's space; Pose there gives stretch 1.</summary>
    public Vector3 RestHand(bool right) => _grip[right ? 0 : 1];

    public GnomeArms(MeshRenderer body, Transform armR, Transform armL,
        MeshRenderer rendererR, MeshRenderer rendererL)
    {
        _body = body;
        _pivot[0] = armR;
        _pivot[1] = armL;
        _renderer[0] = rendererR;
        _renderer[1] = rendererL;
    }

    /// <summary>Shoulder and grip placement per avatar stage, in the mesh's own local space.</summary>
    public void SetStage(int stage)
    {
        for (int i = 0; i < 2; i++)
        {
            _shoulder[i] = VoxelLibrary.GnomeShoulder(stage, i == 0);
            _grip[i] = VoxelLibrary.GnomeGrip(stage, i == 0);
            // Pose aims the limb's ACTUAL hanging axis at the target direction, not a fixed -Y:
            // the axis tilts with the limb, and a hardcoded -Y would then put the hand the
            // tilt angle away from the solve.
            Vector3 rest = _grip[i] - _shoulder[i];
            // A zero rest offset would give FromToRotation no direction, so it falls back to
            // identity.
            _hang[i] = rest.sqrMagnitude > 1e-8f
                ? Quaternion.FromToRotation(Vector3.down, rest.normalized)
                : Quaternion.identity;
        }
        // Only the right arm sets the shared rest length. The 0.01 floor keeps Pose's divisions by
        // _rest finite.
        _rest = Mathf.Max(0.01f, (_grip[0] - _shoulder[0]).magnitude);
        // Re-seat the pose: Pose set the pivot's scale explicitly and a stage change keeps the
        // same pivot, so the axis would otherwise stay stretched until the next solve.
        if (!Detached)
        {
            Swing(true, 0f);
            Swing(false, 0f);
        }
    }

    /// <summary>From here the arms draw only through Pose, starting at their rest hand points.</summary>
    public bool Detach()
    {
        if (Detached)
            return true;
        Detached = true;
        Pose(true, RestHand(true));
        Pose(false, RestHand(false));
        return true;
    }

    /// <summary>The arms return to their carrying pose.</summary>
    public void Attach()
    {
        if (!Detached)
            return;
        Detached = false;
        // Swing resets the scale that Pose stretched.
        Swing(true, 0f);
        Swing(false, 0f);
    }

    /// <summary>While detached, each arm is shown exactly when the body is shown.</summary>
    public void Sync()
    {
        if (!Detached || _body == null)
            return;

        bool showBody = _body.enabled;
        for (int i = 0; i < 2; i++)
        {
            if (_renderer[i] != null && _renderer[i].enabled != showBody)
                _renderer[i].enabled = showBody;
        }
    }

    /// <summary>Carrying pose: only the swing tilts the arm off its spawn pose; scale 1.</summary>
    public void Swing(bool right, float degrees)
    {
        int i = right ? 0 : 1;
        Transform pivot = _pivot[i];
        if (pivot == null)
            return;
        Quaternion target = degrees != 0f
            ? Quaternion.Euler(degrees, 0f, 0f)
            : Quaternion.identity;
        // Each value is written only when it differs, so a steady pose leaves the transform
        // untouched.
        if (pivot.localPosition != _shoulder[i])
            pivot.localPosition = _shoulder[i];
        if (pivot.localRotation != target)
            pivot.localRotation = target;
        if (pivot.localScale != Vector3.one)
            pivot.localScale = Vector3.one;
    }

    /// <summary>Stretches the arm from its shoulder to the hand point, optionally rolled about
    /// its own axis.</summary>
    public void Pose(bool right, Vector3 hand, float roll = 0f)
    {
        int i = right ? 0 : 1;
        Transform pivot = _pivot[i];
        if (pivot == null)
            return;
        Vector3 shoulder = _shoulder[i];
        // The farther the hand reaches past rest length, the more the shoulder shifts outward
        // and up; a hand behind the shoulder also draws it back.
        float reach = Mathf.Clamp01(((hand - shoulder).magnitude - _rest) / (_rest * StretchLimit));
        // A hand 0.15 or more behind the shoulder (smaller z) gives the full backward pull. A hand
        // level with or ahead of the shoulder gives none.
        float behind = Mathf.Clamp01((shoulder.z - hand.z) / 0.15f);
        shoulder += new Vector3((right ? ShoulderOutShift : -ShoulderOutShift) * reach, 0.015f * reach,
            -ShoulderBackShift * reach * behind);
        Vector3 arm = hand - shoulder;
        float length = arm.magnitude;
        Quaternion rotation = length > 0.0001f
            ? Quaternion.FromToRotation(Vector3.down, arm / length) * Quaternion.Inverse(_hang[i])
            : Quaternion.identity;
        // Measured from the shifted shoulder. Length 0.3 at rest 0.2 gives scale 1.5, always held
        // within 0.35 to 2.6.
        float stretch = Mathf.Clamp(length / _rest, 0.35f, 2.6f);
        pivot.localPosition = shoulder;
        // The roll is applied before the aim, so it turns the arm about its own local Y.
        pivot.localRotation = roll != 0f ? rotation * Quaternion.Euler(0f, roll, 0f) : rotation;
        pivot.localScale = new Vector3(1f, stretch, 1f);
    }
}
