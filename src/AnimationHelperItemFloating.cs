/*
 * Makes an object bob and spin around its starting local pose. Initialize captures it. Advance,
 * driven by the base class's m_Time, offsets position along m_FloatScale by a sine and turns about
 * the parent's Y axis.
 */
using UnityEngine;

// Item Floating
[AddComponentMenu("AnimationHelper01/ItemFloating")]
public class AnimationHelperItemFloating : AnimationHelperBase
{
    public Vector3 m_FloatScale;
    public float m_TimeScalePosition;
    public float m_TimeScaleRotation;

    private Vector3 m_position;
    private Quaternion m_rotation;

    // Use this for initialization
    protected override void Initialize()
    {
        m_position = transform.localPosition;
        m_rotation = transform.localRotation;
    }

    // Default function (update is overrided)
    protected override void Advance()
    {
        // The sine's argument is m_Time * m_TimeScalePosition / 100. The yaw is m_Time *
        // m_TimeScaleRotation / 4 degrees.
        transform.localPosition = m_position + Mathf.Sin(m_Time * m_TimeScalePosition * 0.01f) * m_FloatScale;
        transform.localRotation = Quaternion.Euler(0, m_Time * m_TimeScaleRotation * 0.25f, 0) * m_rotation;
    }
}
