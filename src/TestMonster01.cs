/*
 * Moves this object along the track of the scene object named "pathway" at 5 units of progress per
 * second, looping at the track's end. It faces the direction of travel, and a shadow model created
 * in Start follows it and is destroyed with it.
 */
using UnityEngine;

using ClassID = System.UInt32;

public class TestMonster01 : MonoBehaviour {

	private GameObject	m_shadow;
	public	float		m_position;
	private TestPathwayCarrier  m_Pathway;

	void Start () {
		m_position = 0;
		GameObject pathway = GameObject.Find("pathway");
		m_Pathway = pathway.GetComponent<TestPathwayCarrier>();
		
		GameObject m = GameObject.Instantiate(ARPGObjectManager.GetManager().GetOriginalModel("models/shadow/genshadow01")) as GameObject;
		m.transform.position = transform.position;
		m.transform.localScale = 3* Vector3.one;
		m_shadow = m;
	}
	
	void OnDestroy() {
		GameObject.Destroy(m_shadow);
	}

	void Update () {
		
		m_position += Time.deltaTime * 5f;
		// Progress wraps around; with a last progress of 100, a position of 101 becomes 1.
		if(m_position > m_Pathway.GetLastProgress()) {
			m_position -= m_Pathway.GetLastProgress();
		}
		
		Vector3 npos;
		Vector3 direction;
		m_Pathway.ComputePosition(m_position , true, out npos , out direction);
		
		transform.position = npos;
		// Yaw from the travel direction: (0,0,1) gives atan2(1, 0) = 90° − 90 = 0, facing +Z, and
		// (1,0,0) gives 180° − 90 = 90, facing +X.
		transform.rotation = Quaternion.Euler(0 , Mathf.Atan2(direction.z, -direction.x) * Mathf.Rad2Deg - 90 , 0);
		m_shadow.transform.position = transform.position;
	}
}
