/*
 * Plays a list of named sounds through ARSound at their delays after Start, adding an AudioSource
 * when the object has none. The list is copied and sorted by delay, so inspector order does not
 * matter and the serialized array is left unchanged.
 */
using UnityEngine;
using System.Collections;
using System;
using System.Collections.Generic;
public class AREffectSoundGuide : MonoBehaviour
{
    [Serializable]
    public class SoundClip
    {
        public float delay;
        public string assetname;
    }
    public SoundClip[] m_SoundsToPlay;

    SoundClip[] m_CopySoundsToPlay;

    IEnumerator Start()
    {
        m_CopySoundsToPlay = new SoundClip[m_SoundsToPlay.Length];
        Array.Copy(m_SoundsToPlay, m_CopySoundsToPlay, m_SoundsToPlay.Length);
        Array.Sort(m_CopySoundsToPlay, (SoundClip a, SoundClip b) => { return a.delay.CompareTo(b.delay); });
        AudioSource asource = gameObject.GetComponent<AudioSource>();
        if (asource == null) asource = gameObject.AddComponent<AudioSource>();

        float prev_played = 0;
        for (int it = 0; it < m_CopySoundsToPlay.Length; it++)
        {
            // Waits only the gap since the previous sound: delays 0.5, 0.2, 1.0 sort to 0.2, 0.5,
            // 1.0 and wait 0.2, 0.3, 0.5 s. Equal delays play in the same frame.
            if (m_CopySoundsToPlay[it].delay - prev_played > 0) yield return new WaitForSeconds(m_CopySoundsToPlay[it].delay - prev_played);

            ARSound.Play(gameObject.GetComponent<AudioSource>(), m_CopySoundsToPlay[it].assetname, 1);
            prev_played = m_CopySoundsToPlay[it].delay;
        }
    }
}
