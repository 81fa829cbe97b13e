/*
 * Plays a texture sheet on a per-object material copy: frames form a UVSnap_X_Count by
 * UVSnap_Y_Count grid. Each Advance picks a frame index from elapsed time, speed and an optional
 * curve, scales the main texture to one cell and offsets it to that cell. The material is cloned
 * and restored as in the UV scrolling helper, and UV_Offset keeps the original offset as the grid
 * origin. After UNSnap_Duration (zero means unlimited) the last frame is held and the Renderer may
 * be hidden, and an optional alpha curve drives the first colour property found.
 */
using System.Xml.Serialization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
[AddComponentMenu("AnimationHelper01/Texture Sheet Animation")]
public class AnimationHelperTextureUVSnap : AnimationHelperBase
{
	public AnimationCurve UVSnap_Curve;
	public float UVSnap_Speed;
	public int UVSnap_X_Count;
	public int UVSnap_Y_Count;
	
	public AnimationCurve UVSnap_Alpha;

	/// <summary>
	/// Time limit for the sheet; 0 loops forever.
	/// </summary>
	public float UNSnap_Duration;
	public bool UVSnap_HideAfterDuration;

	private Material    m_CloneMtl = null;
	private Material    m_OriginalMtl = null;
	private Renderer    m_Renderer;
	private Vector2     UV_Offset; 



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
		m_CloneMtl = new Material(mtl);
		m_OriginalMtl = GetComponent<Renderer>().sharedMaterial;
		// Grid origin, so cell offsets add to the material's own starting offset.
		UV_Offset = m_OriginalMtl.mainTextureOffset;
		m_Renderer = GetComponent<Renderer>();

		GetComponent<Renderer>().sharedMaterial = m_CloneMtl;

		Restart(m_Time);
	}
	void OnDestroy()
	{
		if(m_CloneMtl==null)
		{
			return;
		}
		GetComponent<Renderer>().sharedMaterial = m_OriginalMtl;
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
		if(m_CloneMtl==null)
		{
			return;
		}
		
		float widthPer = 1;
		float heightPer = 1;
		int widthCount = 1;


		// If either count is zero the whole texture is one cell, and planeCount below is 0, giving
		// index 0.
		if(UVSnap_X_Count == 0 || UVSnap_Y_Count == 0)
		{	//전체사용
			widthPer = 1f;
			heightPer = 1f;
			widthCount = 1;
		}
		else
		{
			widthPer = 1f / UVSnap_X_Count ;
			heightPer = 1f / UVSnap_Y_Count ;
			widthCount  = UVSnap_X_Count;
		}

		// Number of frames, e.g. a 4 by 2 grid has 8.
		int planeCount = Mathf.Abs(UVSnap_X_Count * UVSnap_Y_Count);
		
		int currIndex = 0; 
		if(UNSnap_Duration == 0||((m_Time - m_TimeStarted) <  UNSnap_Duration))
		{
			if(UVSnap_Curve.keys.Length > 0)
			{
				// Elapsed time × speed, mod 1, is the loop phase, so speed is loops per time unit.
				// The curve remaps that phase, and 0.99999 keeps a value of 1 below planeCount.
				// Example: phase 0.5 with 8 frames gives (int)3.99996 = 3.
				currIndex = (int)( UVSnap_Curve.Evaluate(((m_Time - m_TimeStarted)*UVSnap_Speed)%1f) * 0.99999f * planeCount );
			}
			else
			{
				currIndex = (int)(((m_Time - m_TimeStarted)*UVSnap_Speed)%1f * 0.99999f *planeCount);
			}
			
		}
		else
		{			
			// Once the duration is over, the last frame is held.
			currIndex = planeCount  - 1; 
			
			if(UVSnap_HideAfterDuration)
			{
				m_Renderer.enabled = false;
			}
		}
		// Frames run row by row, e.g. index 5 with 4 columns is column 1, row 1.
		int currIndex_X  = currIndex % widthCount;
		int currIndex_Y  = currIndex / widthCount;   
		
		// Offset and scale are left untouched once the Renderer is hidden.
		if(m_Renderer.enabled)
		{

			Vector2 currOffset = Vector2.zero;
			// The modulo keeps offsets inside one texture repeat.
			currOffset.x = (UV_Offset.x + widthPer * currIndex_X) % 1f;
			currOffset.y = (UV_Offset.y + heightPer * currIndex_Y) % 1f;

			m_CloneMtl.SetTextureOffset("_MainTex", currOffset  );
			m_CloneMtl.SetTextureScale("_MainTex",  new Vector2(widthPer, heightPer) );
		
		}

		//-----------------------------------------알파값 연산을 위한 구간

		if(UVSnap_Alpha.keys.Length > 0 && m_Renderer.enabled )
		{
			// As in the UV scrolling helper, time is normalized by the duration when one is set.
			float time = (UNSnap_Duration == 0) ? (m_Time - m_TimeStarted) : (m_Time - m_TimeStarted)/UNSnap_Duration;
			if(m_CloneMtl.HasProperty("_Color"))
			{
				Color OriginalColor = m_CloneMtl.GetColor("_Color");
				m_CloneMtl.SetColor("_Color",new Color(OriginalColor.r,OriginalColor.g,OriginalColor.b,UVSnap_Alpha.Evaluate(time)));
			}
			else if(m_CloneMtl.HasProperty("_MainColor"))
			{
				Color OriginalColor = m_CloneMtl.GetColor("_MainColor");
				m_CloneMtl.SetColor("_MainColor",new Color(OriginalColor.r,OriginalColor.g,OriginalColor.b,UVSnap_Alpha.Evaluate(time)));	
			}
			else if(m_CloneMtl.HasProperty("_TintColor"))
			{
				Color OriginalColor = m_CloneMtl.GetColor("_TintColor");
				m_CloneMtl.SetColor("_TintColor",new Color(OriginalColor.r,OriginalColor.g,OriginalColor.b,UVSnap_Alpha.Evaluate(time)));	
			}
		}
	}
}
