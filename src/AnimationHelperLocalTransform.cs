/*
 * Animates the object's local position, rotation and scale over a fixed Duration by sampling
 * curves at a normalized time, always relative to the pose captured in Initialize. Initialize
 * records local position, local and world rotation and scale, then calls Restart, which re-enables
 * any Renderer. Each Advance then rebuilds the transform from those captured values. Billboard
 * modes turn the object toward the main camera and replace the rotation curves. Once Duration has
 * passed without Repeat, the captured pose is restored every frame and the Renderer may be hidden.
 */
using System.Xml.Serialization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[AddComponentMenu("AnimationHelper01/LocalTransform(By Duration)")]
public class AnimationHelperLocalTransform : AnimationHelperBase
{
	//--------------------------------------------------
	// Properties
	//--------------------------------------------------
	public float Duration;
	/// <summary>
	/// When set and Repeat is off, the Renderer is disabled once Duration has passed.
	/// </summary>
	public bool HideAfterFinish;
	public bool Repeat;
	/// <summary>
	/// Position curves give an offset added to the captured local position, rotation curves are in
	/// turns (1 = 360 degrees), and scale curves multiply the captured scale.
	/// </summary>
	public AnimationCurve PositionX;
	public AnimationCurve PositionY;
	public AnimationCurve PositionZ;
	public bool Billboard;
	public bool BillboardVertical;
	public AnimationCurve RotationX;
	public AnimationCurve RotationY;
	public AnimationCurve RotationZ;
	public AnimationCurve ScaleX;
	public AnimationCurve ScaleY;
	public AnimationCurve ScaleZ;

	/// <summary>
	/// Captured in Initialize; every frame writes from these, so curve values never accumulate
	/// across frames.
	/// </summary>
	private Vector3 m_position;
	private Quaternion m_localRotation;
	private Quaternion m_rotation;
	private Vector3 m_scale;

	//--------------------------------------------------
	// Methods
	//--------------------------------------------------
	public override void Restart(float _time)
	{
		base.Restart(_time);
		if(GetComponent<Renderer>()!=null)
		{
			GetComponent<Renderer>().enabled = true;
		}
	} 

	protected override void Initialize()
	{
		m_position = transform.localPosition;
		m_localRotation = transform.localRotation;
		m_rotation = transform.rotation;
		m_scale = transform.localScale;
		
		Restart(m_Time);
	}
	protected override void Advance()
	{
		if (Billboard && Camera.main!=null)
		{
			// Camera rotation times the starting world rotation, applied every frame even after
			// the animation has finished.
			transform.rotation = Camera.main.transform.rotation*m_rotation;
		}
		if (BillboardVertical && Camera.main!=null)
		{
			// Keeps the starting X and Z angles and takes only the camera's yaw.
			Quaternion newRotation = Quaternion.Euler(m_rotation.eulerAngles.x,Camera.main.transform.rotation.eulerAngles.y,m_rotation.eulerAngles.z);
			transform.rotation = newRotation;
		}
		// A zero or negative Duration applies no curves, which also avoids dividing by it below.
		if (Duration <= Mathf.Epsilon) { return; }
		if (m_Time - m_TimeStarted > Duration && !Repeat)
		{
			transform.localPosition = m_position;
			
			if (!BillboardVertical && !Billboard) 
			{
				transform.localRotation = m_localRotation;
			}
			transform.localScale = m_scale;
			if(GetComponent<Renderer>()!= null && HideAfterFinish && GetComponent<Renderer>().enabled )
			{
				GetComponent<Renderer>().enabled =false;
			}
			
			return;
		}
			
		float normalizedTime = (m_Time - m_TimeStarted)/Duration;
		// Example with Duration 2 and 3 s elapsed under Repeat: 1.5 % 1 gives 0.5, so the curves
		// play again from their middle.
		normalizedTime = (!Repeat)?Mathf.Clamp01(normalizedTime):normalizedTime%1f;
		float x = PositionX.Evaluate(normalizedTime);
		float y = PositionY.Evaluate(normalizedTime);
		float z = PositionZ.Evaluate(normalizedTime);
		
		
		float rX = RotationX.Evaluate(normalizedTime);
		float rY = RotationY.Evaluate(normalizedTime);
		float rZ = RotationZ.Evaluate(normalizedTime);
		
		// An empty scale curve yields 1 and leaves the captured scale, while empty position and
		// rotation curves are evaluated directly.
		float sX = ScaleX.length>0? ScaleX.Evaluate(normalizedTime) : 1f;
		float sY = ScaleY.length>0? ScaleY.Evaluate(normalizedTime) : 1f;
		float sZ = ScaleZ.length>0? ScaleZ.Evaluate(normalizedTime) : 1f;
		
		transform.localPosition = m_position+new Vector3(x,y,z);
		if (!Billboard && !BillboardVertical)
		{
			// A curve value of 0.25 becomes 90 degrees, applied on top of the captured local
			// rotation.
			transform.localRotation = m_localRotation*Quaternion.Euler(rX*360,rY*360,rZ*360);
		}
		transform.localScale = new Vector3(m_scale.x*sX,m_scale.y*sY,m_scale.z*sZ);
	}
}
