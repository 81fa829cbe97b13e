/*
 * Holds a stage's camera framing and its fog and ambient values as one serializable block, so the
 * values can be stored and copied as a unit. The environment values move to and from Unity's
 * global RenderSettings through one read method and one write method. The camera values are pushed
 * onto whichever Camera is passed in.
 */
using UnityEngine;

[System.Serializable]
public class ARPGRenderSetting
{
	public	bool	m_CameraIsOrtho = false;
	public	float	m_CameraFOV = 45;
	public	float	m_CameraSize = 10;
	public	float	m_CameraLookAtHeight = 1;
	public	float	m_CameraLookAtYaw = 0;
	public	float	m_CameraLookAtPitch = 45;
	public	float	m_CameraLookAtDistance = 19;

	[HideInInspector] public	Color	m_AmbientLightColor = Color.white;

	[HideInInspector] public	bool	m_FogEnabled = false;
	[HideInInspector] public	Color	m_FogColor = Color.gray;
	[HideInInspector] public	FogMode	m_FogMode = UnityEngine.FogMode.ExponentialSquared;
	[HideInInspector] public	float	m_FogDensity = 0.02f;
	[HideInInspector] public	float	m_FogNear = 0.0f;
	[HideInInspector] public	float	m_FogFar = 100.0f;
	
	/// <summary>
	/// Copies every field from src one by one, and src must not be null. Colors and enums are value
	/// types, so editing src afterwards does not change this instance.
	/// </summary>
	public	void	Copy(ARPGRenderSetting src)
	{
		m_CameraIsOrtho = src.m_CameraIsOrtho;
		m_CameraFOV = src.m_CameraFOV;
		m_CameraSize = src.m_CameraSize;
		m_CameraLookAtHeight = src.m_CameraLookAtHeight;
		m_CameraLookAtYaw = src.m_CameraLookAtYaw;
		m_CameraLookAtPitch = src.m_CameraLookAtPitch;
		m_CameraLookAtDistance = src.m_CameraLookAtDistance;

		m_AmbientLightColor = src.m_AmbientLightColor;

		m_FogEnabled = src.m_FogEnabled;
		m_FogColor = src.m_FogColor;
		m_FogMode = src.m_FogMode;
		m_FogDensity = src.m_FogDensity;
		m_FogNear = src.m_FogNear;
		m_FogFar = src.m_FogFar;
	}
	
	public	void	CopyEnvironmentFromUnity()
	{
		m_AmbientLightColor = RenderSettings.ambientLight;
		m_FogEnabled= RenderSettings.fog;
		m_FogMode = RenderSettings.fogMode;
		m_FogColor = RenderSettings.fogColor;
		m_FogDensity = RenderSettings.fogDensity;
		m_FogNear = RenderSettings.fogStartDistance;
		m_FogFar = RenderSettings.fogEndDistance;
	}

	/// <summary>
	/// RenderSettings is scene-wide, so these values reach every camera in the scene, not only the
	/// one that uses this setting.
	/// </summary>
	public	void	ApplyEnvironmentToUnity()
	{
		RenderSettings.ambientLight = m_AmbientLightColor;
		RenderSettings.fog = m_FogEnabled;
		RenderSettings.fogMode = m_FogMode;
		RenderSettings.fogColor = m_FogColor;
		RenderSettings.fogDensity = m_FogDensity;
		RenderSettings.fogStartDistance = m_FogNear;
		RenderSettings.fogEndDistance = m_FogFar;
	}
	
	public	void	ApplyCameraOption(Camera cam)
	{
		cam.orthographic = m_CameraIsOrtho;
		cam.orthographicSize = m_CameraSize;
		cam.fieldOfView = m_CameraFOV;
		// When fog is on, the clear color takes the fog color so the backdrop blends into the fog;
		// otherwise it is black. orthographicSize and fieldOfView are both written in either mode,
		// and no look-at value is applied here.
		cam.backgroundColor = (m_FogEnabled == true) ? m_FogColor : Color.black;
	}
}
