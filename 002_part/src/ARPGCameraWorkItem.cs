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
        ARPGCameraWorkItem cat = new ARPGCameraWorkItem();
		cat.Parent = parent;
        cat.CameraAnimation = (GameObject)GameObject.Instantiate(ARResource.Load(anim_path, typeof(GameObject))) as GameObject;
		Debug.Log("ARPGCameraWorkItem.Create : ARResource.Load called");
		cat.CameraBody = FindTransform( cat.CameraAnimation.transform, bone_body );
		cat.CameraLookAt = FindTransform( cat.CameraAnimation.transform, bone_lookat );
        cat.TimeStart = Time.time;
		cat.Duration = cat.CameraAnimation.GetComponent<Animation>().clip.length;
        return cat;
    }
	
    public void Update(Camera cam)
    {
        if (IsFinished())
        {
            return;
        }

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
