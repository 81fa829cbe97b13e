using UnityEngine;

// Heart Beat Scale transform with sin function
[AddComponentMenu("AnimationHelper01/HeartBeat Pulse(Scale)")]
public class AnimationHelperHeartBeat : AnimationHelperBase {

    private Vector3 m_scale;

	// Use this for initialization
	protected override void Initialize () {
        // Captured once so each frame scales from this base instead of compounding.
        m_scale = transform.localScale;
	}
	
	// Default function (update is overrided)
    protected override void Advance()
    {
        // Scale swings between 0.9 and 1.1 of the start scale, one cycle every 2 units of m_Time.
        transform.localScale = m_scale * (1 + 0.1f * Mathf.Sin(m_Time * Mathf.PI));
    }   
	
}
