/*
 * Marker component whose flag makes AREffect keep a prefab's own rotation.
 */
using UnityEngine;

public class AREffectProperty : MonoBehaviour
{
	#region Property
	public bool m_DisableRotation = false;
	#endregion
}
