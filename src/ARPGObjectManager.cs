using UnityEngine;
using System.Collections.Generic;

public class ARPGObjectManager : MonoBehaviour
{
    /// <summary>
    /// Prefab cache filled lazily by GetOriginalModel, keyed by the exact requested name; a
    /// fallback prefab is stored under the name that failed to load.
    /// </summary>
    private Dictionary<string, GameObject> m_OriginalModelList = new Dictionary<string, GameObject>();
    public GameObject[] m_OriginalTrackList;

    void Awake()
    {
        // Track
        m_OriginalTrackList = new GameObject[8];

        for (int i = 0; i < m_OriginalTrackList.Length; i++)
        {
            m_OriginalTrackList[i] = ARResource.Load("trackmodels/testtrack0" + (4 + i), typeof(GameObject)) as GameObject;
        }
    }

    /// <summary>
    /// Returns the component on the scene object named "ARPGObjectManager"; a same-named object
    /// without the component is destroyed and replaced by a fresh object carrying a new manager.
    /// </summary>
    public static ARPGObjectManager GetManager()
    {
        var go = GameObject.Find("ARPGObjectManager");

        ARPGObjectManager manager = null;
        if (null != go)
        {
            manager = go.GetComponent<ARPGObjectManager>();
        }

        if (null != go && null != manager)
        {
            return manager;
        }
        if (null != go)
        {
            Object.Destroy(go);
        }

        // create AR Object Manager
        // if not exist
        go = new GameObject("ARPGObjectManager");
        manager = go.AddComponent<ARPGObjectManager>();
        return manager;
    }

    public GameObject GetOriginalModel(string name)
    {
        // On a cache miss, a failed load falls back to "models/bossmob01", which is then cached
        // under the requested name, so later calls return it without retrying. Only when both
        // loads fail is an error logged and null returned, and the next call tries again.
        if (false == m_OriginalModelList.ContainsKey(name))
        {
            GameObject pfb = ARResource.Load(name, typeof(GameObject)) as GameObject;

            if( pfb == null )
                pfb = ARResource.Load("models/bossmob01", typeof(GameObject)) as GameObject;

            if (pfb != null)
            {
                m_OriginalModelList.Add(name, pfb);
            }
            else
            {
                Debug.LogError("ARPGObjectManager.GetOriginalModel : [" + name + "] not found");
            }
        }
        return m_OriginalModelList.ContainsKey(name) ? m_OriginalModelList[name] : null;
    }

    public bool SwapWeapon(Transform model, Transform weapon)
    {
        if (null == model)
        {
            return false;
        }

        // The weapon mount is the first Transform named "Dummy01" found under the model, including
        // inactive ones.
        Transform witem = FindTransform(model, "Dummy01");
        if (null == witem)
        {
            return false;
        }

        // Destroy Equiped Weapon
        if (witem.childCount > 0)
        {
            // Only the first child is destroyed, and Unity defers Destroy to the end of the frame.
            GameObject.Destroy(witem.GetChild(0).gameObject);
        }

        // With a null weapon the equipped one is still removed but false is returned, so callers
        // cannot tell this from a missing mount.
        if (null != weapon)
        {
            weapon.parent = witem;
            // Resetting the local transform snaps the weapon onto the mount regardless of where it
            // was instantiated.
            weapon.transform.localPosition = Vector3.zero;
            weapon.transform.localRotation = Quaternion.identity;
            weapon.transform.localScale = Vector3.one;
            return true;
        }
        return false;
    }

    public void SwapWeapon(Transform model, ARDBAccess2 DB, int weaponmodelid)
    {
        if (null == model)
        {
            return;
        }

        Transform weapon = null;
        // An id of zero or less leaves the current weapon untouched.
        if (weaponmodelid > 0)
        {
            string weaponmodel = DB.GetDBString(weaponmodelid, "model_id")?.ToLower();
            ARPGMotionEvent am = model.gameObject.GetComponent<ARPGMotionEvent>();
            if (null != weaponmodel && weaponmodel.Length > 0 && null != am && am.m_ListAttachmentObject.Count > 0)
            {
                // The first attachment name containing the database model_id, compared in lower
                // case, is chosen. For example, a model_id of "Sword01" matches
                // "Weapons/sword01_a".
                foreach (string s in am.m_ListAttachmentObject)
                {
                    if( s.ToLower().Contains(weaponmodel) == false)
                        continue;

                    GameObject pfb = GameObject.Instantiate(GetOriginalModel(s)) as GameObject;
                    if (null != pfb)
                    {
                        weapon = pfb.transform;
                    }
                    break;
                }
            }
        }

        if (null != weapon)
        {
            // When no mount is found, the new instance is destroyed so it does not stay loose in
            // the scene.
            if (false == SwapWeapon(model, weapon))
            {
                GameObject.Destroy(weapon.gameObject);
            }
        }
    }

    static Transform FindTransform(Transform p, string name)
    {
        // The search includes p itself, and the first match in hierarchy order wins.
        Transform[] rs = p.GetComponentsInChildren<Transform>(true);
        foreach (var r in rs)
        {
            if (r.name == name)
            {
                return r;
            }
        }
        return null;
    }

    /// <summary>
    /// Hides every cached background without destroying it, so GetBGObject can reactivate it later.
    /// </summary>
    public void UnloadBGObject()
    {
        foreach (BGItem bg in m_BGList.Values)
        {
            bg.BG.SetActive(false);
        }
    }

    #region BGObject

    private class BGItem
    {
        public string assetname;

        /// <summary>
        /// Time.time of the most recent request, used for eviction.
        /// </summary>
        public float LatestUsed;
        public GameObject BG;
    }

    /// <summary>
    /// Keys are lower-cased asset names.
    /// </summary>
    private Dictionary<string, BGItem> m_BGList = new Dictionary<string, BGItem>();

    public GameObject GetBGObject(string assetname)
    {
        bool create = !m_BGList.ContainsKey(assetname.ToLower());
        if (create)
        {
            // At most two backgrounds are kept. For a new name, the one idle longest is evicted:
            // at time 10, with A used at 3 and B at 7, A is destroyed. If every entry was used at
            // the current Time.time, no interval exceeds 0, nothing is evicted and the cache
            // grows.
            if (m_BGList.Count >= 2)
            {
                string longestUnused = string.Empty;
                float intervaltime = 0.0f;

                foreach (BGItem bg in m_BGList.Values)
                {
                    if (intervaltime < (Time.time - bg.LatestUsed))
                    {
                        longestUnused = bg.assetname;
                        intervaltime = (Time.time - bg.LatestUsed);
                    }
                }

                if (longestUnused.Length > 0)
                {
                    GameObject.DestroyImmediate(m_BGList[longestUnused].BG);
                    System.GC.Collect();

                    m_BGList.Remove(longestUnused);
                }
            }
        }

        // Every cached background is deactivated first, so only the one returned stays active.
        foreach (BGItem bg in m_BGList.Values)
        {
            bg.BG.SetActive(false);
        }

        if (create)
        {
            BGItem item = new BGItem();

            item.assetname = assetname.ToLower() ;
            item.LatestUsed = Time.time;

            // The load path keeps the caller's casing, while the cache key is lower-cased.
            GameObject pfb = ARResource.Load("BGPrefab/" + assetname, typeof(GameObject)) as GameObject;
            item.BG = (GameObject)Object.Instantiate(pfb);
            item.BG.name = "BG";
            item.BG.SetActive(true);

            m_BGList.Add(assetname.ToLower(), item);
            return item.BG;
        }

        BGItem bgitem = m_BGList[assetname.ToLower()];
        bgitem.LatestUsed = Time.time;
        bgitem.BG.SetActive(true);


        return bgitem.BG;
    }

    #endregion
}
