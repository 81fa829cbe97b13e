/*
 * Pulses the alpha of the Outline on this GameObject between 0 and 1 with a sine of time, keeping
 * the outline's starting RGB.
 */
using UnityEngine;
using UnityEngine.UI;



[AddComponentMenu("AnimationHelper01/UI Outline AlphaBlend")]
public class AnimationHelperUIOutlineAlpha : AnimationHelperBase {
	private Color m_color;
    private Outline m_target;

    [Range (-5f, 5f)]
    public float m_TimeMultiplier = 1f;

	protected override void Initialize() {
        m_target = this.gameObject.GetComponent<Outline>();
        // The colour is read once, so only alpha changes afterwards.
        m_color = m_target.effectColor;
	}
	
	protected override void Advance() {
        // sin(k·t·π)·0.5 + 0.5 spans 0 to 1, and with a multiplier of 1 one cycle takes 2 units of
        // m_Time. Negative values reverse the phase.
        m_target.effectColor = new Color(m_color.r, m_color.g, m_color.b, Mathf.Sin(m_TimeMultiplier * m_Time * Mathf.PI) * 0.5f + 0.5f);
	}

}
