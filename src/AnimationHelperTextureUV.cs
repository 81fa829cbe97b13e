/*
 * Scrolls the main texture offset of a per-object material copy at constant speeds and can drive
 * its alpha from a curve. Initialize clones the Renderer's shared material and swaps the clone in.
 * OnDestroy puts the original back and destroys the clone. Advance animates only while
 * Coordinate_Duration is zero (no limit) or not yet reached, and can disable the Renderer
 * afterwards.
 */
using System.Xml.Serialization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
[AddComponentMenu("AnimationHelper01/Texture UV Animation")]
public class AnimationHelperTextureUV : AnimationHelperBase
{
	public float Coordinate_X_Speed;
	public float Coordinate_Y_Speed;

	public AnimationCurve Coordinate_Alpha;
	/// <summary>
	/// Length in whole time units; 0 means scroll forever with no hiding.
	/// </summary>
	public int Coordinate_Duration;
	public bool Coordinate_HideAfterDuration;

	private Material    m_CloneMtl = null;
	private Material    m_OriginalMtl = null;
	private Renderer    m_Renderer;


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
		Material mtl = GetComponent<Renderer>().sharedMaterial;
		if(mtl==null)
		{
			Debug.LogWarning("AnimationHelperTextureUV : no material");
			return;
		}
		// Editing a copy keeps the offset and colour changes off the shared material used by other
		// renderers.
		m_CloneMtl = new Material(mtl);
		m_OriginalMtl = GetComponent<Renderer>().sharedMaterial;
		GetComponent<Renderer>().sharedMaterial = m_CloneMtl;
		m_Renderer = GetComponent<Renderer>();
		Restart(m_Time);
	}
	void OnDestroy()
	{
		// Nothing was cloned if Initialize found no material, so there is nothing to restore.
		if(m_CloneMtl==null)
		{
			return;
		}
		GetComponent<Renderer>().sharedMaterial = m_OriginalMtl;
		// Destroy is used in play mode and DestroyImmediate in edit mode.
		if(Application.isPlaying)
		{
			Destroy(m_CloneMtl);
		}
		else
		{
			DestroyImmediate(m_CloneMtl);
		}
	}
	protected override void Advance()
	{	
		// Without a clone there is no animation and no hiding.
		if(m_CloneMtl==null)
		{
			return;
		}
		if((Coordinate_Duration == 0 || (m_Time - m_TimeStarted) <  Coordinate_Duration))
		{
			Vector2 offset = m_CloneMtl.mainTextureOffset;
			// The offset accumulates per frame and the modulo wraps it, e.g. 0.9 + 0.5 × 0.4 = 1.1
			// becomes 0.1.
			offset.x = (offset.x + Coordinate_X_Speed*m_TimeDelta)%1f;
			offset.y = (offset.y + Coordinate_Y_Speed*m_TimeDelta)%1f;
			m_CloneMtl.mainTextureOffset = offset;

			if(Coordinate_Alpha.keys.Length > 0 )
			{
				// With a duration, time is normalized, e.g. 1 elapsed of 4 samples at 0.25;
				// without one, raw elapsed time is used.
				float time = (Coordinate_Duration == 0) ? (m_Time - m_TimeStarted) : (m_Time - m_TimeStarted)/Coordinate_Duration;
				// Only the first colour property found is written, and its RGB is kept.
				if(m_CloneMtl.HasProperty("_Color"))
				{
					Color OriginalColor = m_CloneMtl.GetColor("_Color");
					m_CloneMtl.SetColor("_Color",new Color(OriginalColor.r,OriginalColor.g,OriginalColor.b,Coordinate_Alpha.Evaluate(time)));
				}
				else if(m_CloneMtl.HasProperty("_MainColor"))
				{
					Color OriginalColor = m_CloneMtl.GetColor("_MainColor");
					m_CloneMtl.SetColor("_MainColor",new Color(OriginalColor.r,OriginalColor.g,OriginalColor.b,Coordinate_Alpha.Evaluate(time)));	
				}
				else if(m_CloneMtl.HasProperty("_TintColor"))
				{
					Color OriginalColor = m_CloneMtl.GetColor("_TintColor");
					m_CloneMtl.SetColor("_TintColor",new Color(OriginalColor.r,OriginalColor.g,OriginalColor.b,Coordinate_Alpha.Evaluate(time)));	
				}
			}
				
		}
		if(Coordinate_HideAfterDuration && Coordinate_Duration != 0
		&& (m_Time - m_TimeStarted) >=  Coordinate_Duration)
		{
			m_Renderer.enabled = false;
		}
	}
}
