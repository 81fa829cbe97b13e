/*
 * Spawns speed-trail effects while the object moves fast. Update adds up the distance moved and,
 * every 1/16 second, creates a trail if the average speed over that window was above 12.5 units
 * per second. Each trail follows the object at a random offset for 0.5 seconds, then stays in
 * place for one more second before it is destroyed.
 */
using UnityEngine;
using System.Collections.Generic;

public class SpeedEffect : MonoBehaviour 
{
	private class CTrail
	{
		public GameObject _effect;
		public float _timefinish;
		public Vector3 _offset;

		public CTrail(GameObject eff, float _finish, Vector3 _off)
		{
			_effect = eff;
			_timefinish = _finish;
			_offset = _off;
		}
	};

	//Trailの元オブジェクト
	private GameObject m_SpeedTrailOriginal;

	//オブジェクトトランスフォーム 
	private Transform m_ThisTransform;
	
	//エフェクト発生用カウンタ 
	private Vector3 m_PrevPos;	//前回の座標 
	private float m_fDistance = 0;	//移動距離
	private List<CTrail> m_listTrail;
	private float m_fTimeLastCreation;

	// Use this for initialization
	void Start () 
	{
		//ローカル変数の初期化 
		m_ThisTransform = gameObject.transform; 
		
		m_PrevPos = m_ThisTransform.position;
		
		m_SpeedTrailOriginal = Resources.Load("effect/speedtrail") as GameObject;

		m_listTrail = new List<CTrail>();
		m_fTimeLastCreation = Time.time;
	}
	
	// Update is called once per frame
	void Update()
	{
		//今回の座標とそのベクトルを求める 
		Vector3 vec = m_ThisTransform.position - m_PrevPos;

		//t秒以上空いていたら、新しいTrailを作る
		if(m_fTimeLastCreation + 1.0f/16.0f < Time.time)
		{
			// For example, a 0.1-second window needs more than 1.25 units of movement. Movement on
			// the checking frame itself is not counted.
			if(m_fDistance > (Time.time - m_fTimeLastCreation) * 12.5f)
			{
				GameObject go = (GameObject)GameObject.Instantiate( m_SpeedTrailOriginal);
				m_listTrail.Add(new CTrail(go, Time.time + 0.5f, new Vector3(Random.value * 1.0f - 0.5f, Random.value * 1.9f, Random.value * 1.0f - 0.5f)));
			}

			m_fTimeLastCreation = Time.time;
			m_fDistance = 0;
		}
		else
		{
			m_fDistance += vec.magnitude;
		}
		// Finished trails are gathered first and removed after the loop, so m_listTrail is not
		// changed while it is being indexed.
		List<CTrail> listFinished = new List<CTrail>();
		for(int i = 0; i < m_listTrail.Count; i++)
		{
			CTrail trail = m_listTrail[i];
			if(trail._timefinish > Time.time)
			{
				trail._effect.transform.position = m_ThisTransform.position + trail._offset;
			}
			else if(trail._timefinish + 1.0f < Time.time)
			{
				Destroy(trail._effect);
				listFinished.Add(trail);
			}
		}
		foreach(CTrail c in listFinished)
		{
			m_listTrail.Remove(c);
		}

		//座標を保存してあるm_PrevPosを今回の座標に更新して、Update関数は終了。
		m_PrevPos.x = m_ThisTransform.position.x;
		m_PrevPos.y = m_ThisTransform.position.y;
		m_PrevPos.z = m_ThisTransform.position.z;
	}
	
	
}
