/*
 * Holds an edited list of world points as either a path or a set of separate points.
 * UpdatePathway, run on Awake and after every edit, moves the transform to the points' average
 * and, for a path, rebuilds the ComputeTrackWay that answers the progress, position and distance
 * queries. Gizmos draw the points in the editor.
 */
using UnityEngine;
using System.Collections.Generic;

public class TestPathwayCarrier : MonoBehaviour {

	public bool    m_EditMode;
	public enum TYPE {
		PATH = 0,
		POINT = 1,
	};

	public TYPE    m_Type;
	public List<Vector3> m_ListPath = new List<Vector3>();
	public Color m_EditColor = Color.red;

	/// <summary>
	/// Each read of UnitIncrementalIndex returns the next integer, starting at 0.
	/// </summary>
	private int            m_UnitIncrementalIndex = -1;
	public int UnitIncrementalIndex {
		get {
			return ++ m_UnitIncrementalIndex;
		}
	}
	
	public bool IsValid() {
		return m_ListPath.Count > 1;
	}
	
	public void AddPath(Vector3 pos) {
		m_ListPath.Add(pos);
		UpdatePathway();
	}
	public void RemovePath() {
		if(m_ListPath.Count <= 0)
			return;
		m_ListPath.RemoveAt(m_ListPath.Count - 1);
		UpdatePathway();
		return;
	}
	
	/// <summary>
	/// The transform moves to the mean of the points; for example, (0,0,0) and (4,0,2) give
	/// (2,0,1). The points are world positions, so moving the transform does not move them. With
	/// one point or fewer, the track is not reset.
	/// </summary>
	public void UpdatePathway() {
		
		Vector3 target = Vector3.zero;
		for(int i = 0; i < m_ListPath.Count; ++i) {
			target += m_ListPath[i] * (1f/m_ListPath.Count);
		}
		this.transform.position = target;
		
		if(m_ListPath.Count <= 1) {
			return;
		}
		
		// POINT types still reset the track but add no route.
		m_TrackWay.Reset(50000f);
		if(m_Type == TYPE.PATH) {
			m_TrackWay.AddRoute(m_ListPath.ToArray());
		}
	}
	
	private ComputeTrackWay m_TrackWay = new ComputeTrackWay();
	public float GetLastProgress() {
		return m_TrackWay.GetLastProgress();
	}
	public Vector3 GetLastPosition() {
		return m_TrackWay.GetLastPosition();
	}
	
	//컨버팅된 client에서 사용할 위치반환 . 무브체크 아님.
	//리플레이만 아니면 둘다써도됨.
	public void ComputePosition(float progress , bool curved , out Vector3 _npos , out Vector3 _direction) {
		m_TrackWay.ComputePosition(progress , curved , out _npos , out _direction);
	}
	
	public float GetDistance(Vector3 pos , out float crossprogress , out Vector3 forward , out Vector3 norm) {
		return m_TrackWay.GetDistance(pos , out crossprogress , out forward , out norm);
	}

	// デバッグ用
	public Vector3 GetRandomPoint(){
		if(m_ListPath.Count > 0)
			return m_ListPath[ (int)( Random.value * m_ListPath.Count * 0.99999f ) ];
		return new Vector3 (0, 0, 0);
	}

	void Awake() {
		UpdatePathway();
	}
	
	void OnDrawGizmos() {
		if(m_ListPath.Count < 1) {
			return;
		}
		
		// A path draws its segments and a white one-unit X at the first point to mark the start.
		// The point type draws an X at every point.
		if(m_Type == TYPE.PATH) {
			
			Gizmos.color = m_EditColor;
			for(int i = 0 ; i < m_ListPath.Count - 1 ;++i) {
				Gizmos.DrawLine (m_ListPath[i] , m_ListPath[i+1]);
			}
			
			Gizmos.color = Color.white;
			Gizmos.DrawLine (m_ListPath[0] + new Vector3(-0.5f , 0 , 0.5f) , m_ListPath[0] + new Vector3(0.5f , 0 , -0.5f));
			Gizmos.DrawLine (m_ListPath[0] + new Vector3(0.5f , 0 , 0.5f) , m_ListPath[0] + new Vector3(-0.5f , 0 , -0.5f));
		}
		else if(m_Type == TYPE.POINT) {
			Gizmos.color = m_EditColor;
			
			for(int i = 0 ; i < m_ListPath.Count ;++i) {
				Gizmos.DrawLine (m_ListPath[i] + new Vector3(-0.5f , 0 , 0.5f) , m_ListPath[i] + new Vector3(0.5f , 0 , -0.5f));
				Gizmos.DrawLine (m_ListPath[i] + new Vector3(0.5f , 0 , 0.5f) , m_ListPath[i] + new Vector3(-0.5f , 0 , -0.5f));
			}
		}
	}

}
