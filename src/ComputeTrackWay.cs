/*
 * A polyline that records, with each point, the path length from the first point. Reset and
 * AddRoute build it up to a length limit; ComputePosition turns a length into a position and
 * direction, straight or along a Catmull-Rom curve, and GetDistance finds the path spot nearest a
 * point.
 */
using UnityEngine;
using System.Collections.Generic;

// 경로 계산 : 점들을 잇는 길. 진행도(길이)로 위치와 방향을 구한다.
public class ComputeTrackWay {
	public float m_MaxLength;
	public List<Vector3> m_ListPoint = new List<Vector3>();
	/// <summary>
	/// Parallel to m_ListPoint: entry i is the length from the first point to point i.
	/// </summary>
	public List<float> m_ListProgress = new List<float>();

	public void Reset(float maxlength) {
		m_MaxLength = maxlength;
		m_ListPoint.Clear();
		m_ListProgress.Clear();
	}

	public void AddRoute(Vector3[] route) {
		foreach(Vector3 pos in route) {
			// Points (0,0,0) then (3,0,4) get progress 0 then 5.
			float progress = (m_ListPoint.Count > 0) ? GetLastProgress() + (pos - GetLastPosition()).magnitude : 0;
			// The first point past the limit ends the whole route; later points are not added.
			if(progress > m_MaxLength) {
				break;
			}
			m_ListPoint.Add(pos);
			m_ListProgress.Add(progress);
		}
	}

	public float GetLastProgress() {
		return (m_ListProgress.Count > 0) ? m_ListProgress[m_ListProgress.Count - 1] : 0;
	}

	public Vector3 GetLastPosition() {
		return (m_ListPoint.Count > 0) ? m_ListPoint[m_ListPoint.Count - 1] : Vector3.zero;
	}

	Vector3 GetPoint(int index) {
		// Clamping repeats the end points, giving the curve tangents at both ends.
		return m_ListPoint[Mathf.Clamp(index, 0, m_ListPoint.Count - 1)];
	}

	// 진행도의 위치와 방향. curved 면 Catmull-Rom 곡선.
	public void ComputePosition(float progress, bool curved, out Vector3 _npos, out Vector3 _direction) {
		_npos = GetLastPosition();
		_direction = Vector3.forward;
		// With fewer than two points the result is the last point, or zero, facing forward.
		if(m_ListPoint.Count < 2) {
			return;
		}
		progress = Mathf.Clamp(progress, 0, GetLastProgress());
		int i = 0;
		// Finds the segment holding progress, stopping at the last segment.
		while(i < m_ListPoint.Count - 2 && m_ListProgress[i + 1] < progress) {
			++i;
		}
		float length = m_ListProgress[i + 1] - m_ListProgress[i];
		// A zero-length segment gives t 0.
		float t = (length > 0) ? (progress - m_ListProgress[i]) / length : 0;
		Vector3 p0 = GetPoint(i - 1), p1 = GetPoint(i), p2 = GetPoint(i + 1), p3 = GetPoint(i + 2);
		if(!curved) {
			_npos = Vector3.Lerp(p1, p2, t);
			_direction = (p2 - p1).normalized;
			return;
		}
		float t2 = t * t, t3 = t2 * t;
		// Passes through p1 at t 0 and p2 at t 1; the direction below is the curve's derivative.
		_npos = 0.5f * (2 * p1 + (p2 - p0) * t + (2 * p0 - 5 * p1 + 4 * p2 - p3) * t2 + (3 * p1 - p0 - 3 * p2 + p3) * t3);
		_direction = (0.5f * ((p2 - p0) + 2 * (2 * p0 - 5 * p1 + 4 * p2 - p3) * t + 3 * (3 * p1 - p0 - 3 * p2 + p3) * t2)).normalized;
	}

	// 점에서 길까지의 거리. 가장 가까운 곳의 진행도, 방향(forward), 법선(norm)
	public float GetDistance(Vector3 pos, out float crossprogress, out Vector3 forward, out Vector3 norm) {
		float distance = float.MaxValue;
		crossprogress = 0;
		forward = Vector3.forward;
		for(int i = 0; i < m_ListPoint.Count - 1; ++i) {
			Vector3 segment = m_ListPoint[i + 1] - m_ListPoint[i];
			float length = segment.magnitude;
			Vector3 dir = (length > 0) ? segment / length : Vector3.forward;
			// Clamped so the nearest spot stays on the segment.
			float along = Mathf.Clamp(Vector3.Dot(pos - m_ListPoint[i], dir), 0, length);
			float d = (pos - (m_ListPoint[i] + dir * along)).magnitude;
			if(d < distance) {
				distance = d;
				crossprogress = m_ListProgress[i] + along;
				forward = dir;
			}
		}
		// Horizontal normal to the right of forward: forward +z gives +x. An empty path returns
		// float.MaxValue with progress 0.
		norm = Vector3.Cross(Vector3.up, forward).normalized;
		return distance;
	}
}
