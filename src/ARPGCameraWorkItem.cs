/*
 * Drives a Unity camera from an instantiated camera-animation prefab. Create loads and
 * instantiates the prefab through ARResource, finds the body and look-at bones by name, and
 * records the start time and clip length. Until that length has passed, each Update moves the rig
 * onto Parent (if set) and places the camera at the body bone, looking at the look-at bone.
 * Restart only resets the start time.
 */
using UnityEngine;

public class ARPGCameraWorkItem
{
	private Transform Parent;
	private float TimeStart;
    private float Duration;
	
	Vector3 PositionStartup;
	Quaternion RotationStartup;

	public GameObject CameraAnimation;
	public Transform CameraBody;
	public Transform CameraLookAt;

    /// <summary>
    /// Searches p itself and all descendants, inactive ones included, and returns the first exact
    /// name match, or null.
    /// </summary>
    private static Transform FindTransform(Transform p, string name)
    {
		Transform[] ts = p.GetComponentsInChildren<Transform>(true);
		
		foreach (Transform t in ts) 
		{
			
			if (t.name == name) return t;
		}
		
		return null;
	}
	
    public static ARPGCameraWorkItem Create(Transform parent, string anim_path, string bone_body, string bone_lookat)
    {
        ARPGCameraWorkItem item = new ARPGCameraWorkItem();
		item.Parent = parent;
        item.CameraAnimation = (GameObject)GameObject.Instantiate(ARResource.Load(anim_path, typeof(GameObject)));
		Debug.Log("ARPGCameraWorkItem.Create : ARResource.Load called");
		item.CameraBody = FindTransform( item.CameraAnimation.transform, bone_body );
		item.CameraLookAt = FindTransform( item.CameraAnimation.transform, bone_lookat );
        item.TimeStart = Time.time;
		// The prefab needs an Animation component with a default clip, whose length bounds how
		// long Update drives the camera.
		item.Duration = item.CameraAnimation.GetComponent<Animation>().clip.length;
        return item;
    }
	
    public void Update(Camera cam)
    {
        if (IsFinished())
        {
            return;
        }

        // The rig follows Parent's pose every frame, so a moving parent carries the camera path
        // with it.
        if (Parent != null) 
		{
			CameraAnimation.transform.position = Parent.transform.position;
			CameraAnimation.transform.rotation = Parent.transform.rotation;
		}

        cam.transform.position = CameraBody.transform.position;
		cam.transform.LookAt(CameraLookAt.transform.position);
    }
	
	public void Restart( )
	{
		TimeStart = Time.time;
	}
	
	public bool IsFinished( )
	{
		return Time.time > TimeStart + Duration;
	}

}
