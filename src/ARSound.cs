/*
 * Caches audio clips by name on a lazily created scene object, loading missing ones through
 * ARResource from the "SoundClip/" path, and plays them as one-shots. The static Instance lets
 * later calls skip the scene search, and OnDestroy clears it so the next call builds a new object
 * with an empty cache.
 */
using UnityEngine;
using System.Collections.Generic;

public class ARSound : MonoBehaviour
{
    private static ARSound Instance;
    public Dictionary<string, AudioClip> m_Clips = new Dictionary<string, AudioClip>();

    static ARSound()
    {

    }

    /// <summary>
    /// Unlike ARResource, the object is not marked DontDestroyOnLoad, so a scene change destroys it
    /// along with the cache.
    /// </summary>
    static ARSound GetSoundManager()
    {
        if (Instance != null)
            return Instance;

        GameObject go = GameObject.Find("SystemSoundClipManager");
        ARSound rt = null;
        if (go != null)
            rt = go.GetComponent<ARSound>();
        if (go != null && rt != null)
            return rt;

        if (go != null)
            GameObject.Destroy(go);
        go = new GameObject("SystemSoundClipManager");
        go.AddComponent<ARSound>();
        rt = go.GetComponent<ARSound>();

        Instance = rt;
        return rt;
    }

    public static AudioClip Get(string _name)
    {
        ARSound sc = GetSoundManager();
        if (sc.m_Clips.ContainsKey(_name))
            return sc.m_Clips[_name];

        AudioClip c = ARResource.Load("SoundClip/" + _name, typeof(AudioClip)) as AudioClip;
        // A clip that fails to load is not cached, so every later call tries to load it again.
        if (c != null)
        {
            sc.m_Clips.Add(_name, c);
            return c;
        }
        return null;
    }

    public static void Play(AudioSource _source, string _name, float vol = 1.0f)
    {
        // The name is lowercased here, so Play uses lowercase cache keys, while direct calls to
        // Get use the name as given.
        AudioClip c = Get(_name.ToLower());
        if (c == null)
            return;

        _source.PlayOneShot(c, vol);
    }

    /// <summary>
    /// Unloads every cached clip and then empties the cache.
    /// </summary>
    public static void Clear()
    {
        ARSound sc = GetSoundManager();

        foreach (AudioClip c in sc.m_Clips.Values)
        {
            UnityEngine.Resources.UnloadAsset(c);
        }

        sc.m_Clips.Clear();
    }

    void OnDestroy()
    {
        m_Clips.Clear();
        Instance = null;
    }
}
