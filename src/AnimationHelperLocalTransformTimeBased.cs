/*
 * Runs the same pose animation as the Duration-based helper, but samples every curve at raw
 * elapsed time, so curve keys are placed in seconds rather than 0 to 1. There is no repeat or
 * normalization. When HideAfter is positive, once that time has passed the captured pose is
 * restored and the Renderer is disabled each frame.
 */
using System.Xml.Serialization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[AddComponentMenu("AnimationHelper01/LocalTransform(By Time-flow)")]
public class AnimationHelperLocalTransformTimeBased : AnimationHelperBase
{
	//--------------------------------------------------
	// Properties
	//--------------------------------------------------
	public float HideAfter;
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
	/// Starting pose from Initialize; offsets, rotations and scale factors are always applied to
	/// these values.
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
		m_position     = transform.localPosition;
		m_localRotation= transform.localRotation;
		m_rotation     = transform.rotation;
		m_scale        = transform.localScale;
		
		Restart(m_Time);
	}
	protected override void Advance()
	{
		if (Billboard && Camera.main!=null)
		{
			// Billboard rotation is applied before the hide check, so it keeps tracking the camera
			// after HideAfter.
			transform.rotation = Camera.main.transform.rotation*m_rotation;
		}
		if (BillboardVertical && Camera.main!=null)
		{
			Quaternion newRotation = Quaternion.Euler(m_rotation.eulerAngles.x,Camera.main.transform.rotation.eulerAngles.y,m_rotation.eulerAngles.z);
			transform.rotation = newRotation;
		}
		// The Epsilon test makes a HideAfter of zero mean never hide, not hide immediately.
		if (HideAfter > Mathf.Epsilon && m_Time - m_TimeStarted > HideAfter)
		{
			transform.localPosition = m_position;
			
			if (!BillboardVertical && !Billboard) 
			{
				transform.localRotation = m_localRotation;
			}
			transform.localScale = m_scale;
			if(GetComponent<Renderer>()!= null && GetComponent<Renderer>().enabled )
			{
				GetComponent<Renderer>().enabled =false;
			}
			
			return;
		}
			
		// Example: 1.5 elapsed samples every curve at time 1.5.
		float elapsed = (m_Time - m_TimeStarted);
		float x = PositionX.Evaluate(elapsed);
		float y = PositionY.Evaluate(elapsed);
		float z = PositionZ.Evaluate(elapsed);
		
		
		float rX = RotationX.Evaluate(elapsed);
		float rY = RotationY.Evaluate(elapsed);
		float rZ = RotationZ.Evaluate(elapsed);
		
		// An empty scale curve counts as 1, keeping the captured scale.
		float sX = ScaleX.length>0? ScaleX.Evaluate(elapsed) : 1f;
		float sY = ScaleY.length>0? ScaleY.Evaluate(elapsed) : 1f;
		float sZ = ScaleZ.length>0? ScaleZ.Evaluate(elapsed) : 1f;
		
		transform.localPosition = m_position+new Vector3(x,y,z);
		if (!Billboard && !BillboardVertical)
		{
			// Curve values are turns, so 0.5 rotates 180 degrees on that axis.
			transform.localRotation = m_localRotation*Quaternion.Euler(rX*360,rY*360,rZ*360);
		}
		transform.localScale = new Vector3(m_scale.x*sX,m_scale.y*sY,m_scale.z*sZ);
	}
}
