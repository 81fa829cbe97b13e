/*
 * Keeps one persistent scene object that registers platform-specific asset bundles by url and
 * version, downloads them one at a time from its per-frame update, and answers asset loads from an
 * image carrier, the loaded bundles or the built-in Resources folder. AddAB records a bundle and
 * clears the ready flag. Update then starts a request whenever none is in flight, stores each
 * finished bundle in its entry, and raises the flag once every entry is loaded. Load ignores
 * bundles until that flag is set, so callers should wait for GetDownloadProgress to return 1.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class ARResource : MonoBehaviour
{
    /// <summary>
    /// Per-bundle record keyed by url without the platform suffix; version goes to the cache,
    /// initialized marks a finished download and AB holds the loaded bundle.
    /// </summary>
    private class AssetBundleItem
    {
        public string url;
        public int version;
        public bool initialized = false;
        public AssetBundle AB;
    }

    /// <summary>
    /// True once every registered bundle has loaded; AddAB clears it to restart the download scan,
    /// and Load consults bundles only while it is true.
    /// </summary>
    private bool m_Initialized = false;
    private Dictionary<string, AssetBundleItem> m_AssetBundleHash = new Dictionary<string, AssetBundleItem>();

    /// <summary>
    /// Key of the entry that the request in m_www belongs to, used to store the bundle when the
    /// request completes.
    /// </summary>
    private string m_wwwURL = null;
    private WWW m_www = null;

    /// <summary>
    /// Fraction from 0 to 1 last computed by Update; GetDownloadProgress scales it before returning
    /// it.
    /// </summary>
    private float m_DownloadProgress = 0;

    private ARImageCarrier m_ImageCarrier = null;

    /// <summary>
    /// Finds the holder object by name and destroys and recreates it if it lacks the component;
    /// DontDestroyOnLoad keeps the registered bundles across scene loads.
    /// </summary>
    public static ARResource GetManager()
    {
        GameObject go = GameObject.Find("SystemResourceUtil");
        ARResource rt = null;
        if (go != null)
            rt = go.GetComponent<ARResource>();
        if (go != null && rt != null)
            return rt;

        if (go != null)
            GameObject.Destroy(go);
        go = new GameObject("SystemResourceUtil");
        go.AddComponent<ARResource>();
        GameObject.DontDestroyOnLoad(go);
        rt = go.GetComponent<ARResource>();
        return rt;
    }

    /// <summary>
    /// For example, "patch/ui" becomes "patch/ui_Android.unity3d" on Android; other platforms get
    /// the url unchanged.
    /// </summary>
    private static string GetFullURL(string url)
    {
        if (Application.platform == RuntimePlatform.IPhonePlayer)
            return url + "_iOS.unity3d";

        if (Application.platform == RuntimePlatform.Android)
            return url + "_Android.unity3d";

        return url;
    }

    /// <summary>
    /// Returns true on platforms other than iOS and Android, which never download bundles.
    /// </summary>
    public static bool IsCachedAB(string url, int version)
    {
        bool rt = true;
        if (Application.platform == RuntimePlatform.IPhonePlayer  ||
            Application.platform == RuntimePlatform.Android)
            rt = Caching.IsVersionCached(GetFullURL(url), version);
        return rt;
    }

    /// <summary>
    /// GetManager runs before the platform check, so the holder object is created even when the
    /// call then returns early.
    /// </summary>
    public static void AddAB(string url, int version)
    {
        ARResource rm = GetManager();
        if (Application.platform != RuntimePlatform.IPhonePlayer &&
            Application.platform != RuntimePlatform.Android)
            return;

        // The same url and version is a no-op that keeps an already loaded bundle.
        if (rm.m_AssetBundleHash.ContainsKey(url) && 
            rm.m_AssetBundleHash[url].version == version)
            return;

        if (rm.m_AssetBundleHash.ContainsKey(url) &&
            rm.m_AssetBundleHash[url].AB != null)
        {
            // Unload(true) also destroys objects that were loaded from the old bundle.
            rm.m_AssetBundleHash[url].AB.Unload(true);
            rm.m_AssetBundleHash[url].AB = null;
        }

        rm.m_AssetBundleHash.Remove(url);
        System.GC.Collect();

        AssetBundleItem item = new AssetBundleItem();
        item.url = url;
        item.version = version;

        rm.m_AssetBundleHash.Add(url, item);
        // Clearing the flag makes Update scan again and makes Load fall back to Resources until
        // all entries are ready.
        rm.m_Initialized = false;

        Debug.Log("add patch : " + url);
    }

    public static void SetImageCarrier(ARImageCarrier imgc)
    {
        ARResource rm = GetManager();
        rm.m_ImageCarrier = imgc;
    }

    void Awake()
    {
        m_Initialized = false;
    }

    void Update()
    {
        if (m_Initialized == true)
            return;
        if (m_AssetBundleHash.Count <= 0)
            return;

        AssetBundleItem item;

        /// 현재 멤버 변수에 다운로드중인 AB가 있으면 마무리 시키자.
        if (m_www != null && m_www.isDone)
        {
            // A failed entry stays uninitialized, so the scan below requests it again on a later
            // frame.
            if (m_www.error != null && m_www.error.Length > 0)
            {
                Debug.Log("error on downloading : " + m_www.url
                    + "(" + m_www.error + ")");
            }
            else
            {
                item = m_AssetBundleHash[m_wwwURL];
                item.AB = m_www.assetBundle;
                item.initialized = true;

                Debug.Log("success on downloading : " + m_www.url);
            }

            m_www.Dispose();
            m_www = null;
            System.GC.Collect();
        }

        // This counting pass also starts at most one download, taking the first uninitialized
        // entry it meets while no request is in flight.
        int initializedCount = 0;
        int notInitializedCount = 0;
        foreach (AssetBundleItem e in m_AssetBundleHash.Values)
        {
            if (e.initialized == true)
            {
                initializedCount++;
                continue;
            }
            else
            {
                notInitializedCount++;

                if (m_www == null)
                {
                    m_wwwURL = e.url;
                    if (Application.platform == RuntimePlatform.IPhonePlayer)
                        m_www = WWW.LoadFromCacheOrDownload(m_wwwURL + "_iOS.unity3d", e.version);
                    else if (Application.platform == RuntimePlatform.Android)
                        m_www = WWW.LoadFromCacheOrDownload(m_wwwURL + "_Android.unity3d", e.version);
                }
            }
        }

        // For example, with 3 bundles, 1 done and the current request at 0.5, the progress is (1 +
        // 0.5) / 3 = 0.5.
        m_DownloadProgress = (initializedCount +
            ((m_www == null) ? 0 : m_www.progress))
            / m_AssetBundleHash.Count;

        if (initializedCount >= m_AssetBundleHash.Count)
            m_Initialized = true;
    }

    /// <summary>
    /// The 0.99 factor keeps the value below 1 until the ready flag is set, so 0.5 is reported as
    /// 0.495.
    /// </summary>
    public static float GetDownloadProgress()
    {
        ARResource rm = GetManager();

        if ((rm.m_Initialized == true) ||
            (rm.m_AssetBundleHash.Count <= 0))
            return 1;

        return rm.m_DownloadProgress * 0.99f;
    }

    /// <summary>
    /// Textures come from the image carrier first. Once the bundles are ready, each bundle is
    /// searched with the lowercased name in dictionary order and the first match wins; otherwise
    /// the asset comes from Resources.
    /// </summary>
    public static UnityEngine.Object Load(string name, System.Type type)
    {
        ARResource rm = GetManager();

        UnityEngine.Object rt = null;

        if (rm.m_ImageCarrier != null)
        {
            if (type == typeof(Texture) || type == typeof(Texture2D))
                rt = rm.m_ImageCarrier.Get(name);
        }

        if (rt != null)
            return rt;

        if (rm.m_AssetBundleHash.Count <= 0 || rm.m_Initialized == false)
        {
            rt = UnityEngine.Resources.Load(name, type);
        }
        else
        {
            foreach (AssetBundleItem e in rm.m_AssetBundleHash.Values)
            {
                rt = e.AB.LoadAsset(name.ToLower(), type);
                if (rt != null)
                    break;
            }

            if (rt == null)
                rt = UnityEngine.Resources.Load(name, type);
        }
        return rt;
    }

    /// <summary>
    /// Unloads every loaded object of the given type that FindObjectsOfTypeAll reports, not only
    /// the ones obtained through Load.
    /// </summary>
    public static void Unload(System.Type type)
    {
        UnityEngine.Object[] objs = UnityEngine.Resources.FindObjectsOfTypeAll(type);
        for (int i = 0; i < objs.Length; i++)
            Resources.UnloadAsset(objs[i]);
    }
}
