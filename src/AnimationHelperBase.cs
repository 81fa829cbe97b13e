/*
 * Advances subclass animation on every LateUpdate, in edit mode too. It uses the time of a
 * ParticleSystem on the same object when there is one, and Time.time otherwise. Simulate runs
 * Initialize once, then calls Advance.
 */
using UnityEngine;

[ExecuteInEditMode()]
public abstract class AnimationHelperBase : MonoBehaviour {
	private ParticleSystem m_ParticleAdjacency	= null;

	virtual public void Restart( float _time ) {
		m_TimeStarted	= _time;
	}

	void Awake() {
		m_Initialized			= false;
		m_ParticleAdjacency		= gameObject.GetComponent<ParticleSystem>();
		m_TimeStarted			= m_ParticleAdjacency != null ? 0.0f: Time.time;
	}

	void LateUpdate() {
		Simulate( m_ParticleAdjacency != null ? m_ParticleAdjacency.time : Time.time );
	}

	virtual protected float m_Time { get; private set; }
	virtual protected float m_TimeDelta { get; private set; }
	virtual protected float m_TimeStarted { get; private set; }
	private bool m_Initialized = false;
	abstract protected void Initialize();

	public void Simulate( float time ) {
		if ( !m_Initialized ){
			m_Initialized	= true;
			m_Time			= time;
			Initialize();
		}
		// On the first call the delta is 0, because m_Time has just been set to time.
		m_TimeDelta			= time - m_Time;
		m_Time				= time;
		Advance();
	}

	abstract protected void Advance();
}
