/*
 * Combines timed time-scale requests and a pause flag into Time.timeScale once per frame. Requests
 * and the flag are static, so they outlive any single manager. Each public static method calls
 * GetManager first, so a component exists to run LateUpdate. Restart and OnDestroy clear
 * everything and reset the scale to 1.
 */
using UnityEngine;
using System.Collections.Generic;

public class ARPGTimeScaleManager : MonoBehaviour
{
    public static float RealTimeStart;

    struct TimeScaleItem
    {
        public float scale;
        public float timeStart;
		public float duration;
        public float timeFinish;

        public TimeScaleItem(float _scale, float _timeStart, float _duration)
        {
            scale = _scale;
            timeStart = _timeStart;
            // Durations below 0.1 s are raised to 0.1 s.
            duration = Mathf.Max(0.1f, _duration);
			timeFinish = timeStart + duration;
        }
    }

    /// <summary>
    /// Expired requests stay here; only Restart and OnDestroy empty the list.
    /// </summary>
    static List<TimeScaleItem> m_ListTimeScale = new List<TimeScaleItem>();
    static bool m_TimePaused = false;

    /// <summary>
    /// An object with this name that lacks the component is destroyed and replaced.
    /// </summary>
    public static ARPGTimeScaleManager GetManager()
    {
        GameObject go = GameObject.Find("SystemTimeScaleManager");
        ARPGTimeScaleManager mgr = null;
        if (go != null)
            mgr = go.GetComponent<ARPGTimeScaleManager>();
        if (go != null && mgr != null) return mgr;
        
        if (go != null) Destroy(go);

        go = new GameObject("SystemTimeScaleManager");
        mgr = go.AddComponent< ARPGTimeScaleManager>();

        return mgr;
    }

    public static void Restart()
    {
        GetManager();

        RealTimeStart = ARUtil.Seconds;

        m_ListTimeScale.Clear();
        m_TimePaused = false;
        Time.timeScale = 1.0f;
    }

    public static void SetTimePause(bool val)
    {
        GetManager();
        m_TimePaused = val;
    }

    public static void AddTimeScale(float timescale, float duration)
    {
        GetManager();
        m_ListTimeScale.Add(new TimeScaleItem(timescale, Time.time, duration));
    }

    /// <summary>
    /// Reports the most recently added request, whether or not it is still active, or zeros when
    /// there is none.
    /// </summary>
    public static void GetLatestTimeScale(out float start, out float duration)
    {
        start = 0.0f;
        duration = 0.0f;

        if (m_ListTimeScale.Count > 0)
        {
            start = m_ListTimeScale[m_ListTimeScale.Count - 1].timeStart;
            duration = m_ListTimeScale[m_ListTimeScale.Count - 1].duration;
        }        
    }

    void OnDestroy()
    {
        m_ListTimeScale.Clear();
        m_TimePaused = false;
        Time.timeScale = 1.0f;
    }

    /// <summary>
    /// A request is active until its finish time. The smallest scale below 1 wins; otherwise the
    /// largest above 1 applies; pause overrides both with 0. Time.time advances at this scale, so a
    /// 0.5 request for 1 s lasts about 2 real seconds, and nothing expires while paused.
    /// </summary>
    void LateUpdate()
    {
        float _max = 1.0f;
        float _min = 1.0f;
				
        foreach (TimeScaleItem item in m_ListTimeScale)
        {
            if (item.timeFinish >= Time.time)
            {
                if (_max < item.scale) _max = item.scale;
                else if (_min > item.scale) _min = item.scale;                  
            } 
        }

        if (m_TimePaused)
            Time.timeScale = 0.0f;
        else if (_min < 1.0f)
            Time.timeScale = _min;
        else
            Time.timeScale = _max;
    }
};
