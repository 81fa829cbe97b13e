/*
 * Spawns floating 3D number and effect meshes and 2D status images at world positions, then
 * animates and retires them. One manager component sits on a scene object that Get finds or
 * creates. Its Awake turns the children of a loaded prefab into templates keyed by child name and
 * fills a table of status textures. The Add methods clone templates under new root objects with
 * their own material copies and queue them with a start time and duration. LateUpdate destroys
 * expired meshes, moves and squashes the rest and drops expired panels. OnGUI draws due panels
 * when ShowImages is true.
 */
using UnityEngine;
using System.Collections.Generic;

public class ARPGTextMesh : MonoBehaviour
{
    /// <summary>
    /// AddTextMeshNumber indexes this directly, so "0" (whose material it copies) and every digit
    /// it draws must be present as keys.
    /// </summary>
    Dictionary<string, GameObject> m_TextMeshOriginal = new Dictionary<string, GameObject>();
    /// <summary>
    /// A panel is queued only when its "mh2statustext/" key is here, and OnGUI reads the texture by
    /// that same key.
    /// </summary>
    Dictionary<string, ARGUITexture> m_TextureForStatus = new Dictionary<string, ARGUITexture>();

    List<MeshText> m_ListMeshText = new List<MeshText>();
    List<TextPanel> m_ListTextPanel = new List<TextPanel>();

    private class MeshText
    {
        public float timeStart;
        public float duration;
        public string text;
        /// <summary>
        /// LateUpdate adds speed * deltaTime * 100 each frame, so the root travels 100 times this
        /// vector per second of scaled time.
        /// </summary>
        public Vector3 speed;
        public Vector3 scale;
        /// <summary>
        /// Items with this false are squashed in their last half second; true items keep their
        /// scale until removal.
        /// </summary>
        public bool isIcon;
        public Color color;
        public Material material;
        public Material material2;
        public GameObject meshObject;
    }

    /// <summary>
    /// text holds the full texture key. timeStart may lie ahead of Time.time, and OnGUI skips the
    /// panel until then. position is an offset from attachbone, or a world position when attachbone
    /// is null.
    /// </summary>
    private class TextPanel
    {
        public string text;
        public float timeStart;
        public float duration;
        public Vector3 position;
        public Transform attachbone;
    }

    //Create once
    private static ARPGTextMesh Instance = null;

    /// <summary>
    /// Adding the component runs Awake, which sets Instance and loads the templates. The assignment
    /// below only fills Instance while it is null.
    /// </summary>
    public static ARPGTextMesh Get()
    {
        GameObject newTextMeshManager = GameObject.Find("SystemMeshTextManager");
        if (newTextMeshManager == null)
        {
            newTextMeshManager = new GameObject("SystemMeshTextManager");
        }

        ARPGTextMesh mgr = newTextMeshManager.GetComponent<ARPGTextMesh>();
        if (mgr == null) mgr = newTextMeshManager.AddComponent<ARPGTextMesh>();

        if (Instance == null)
        {
            Instance = mgr;
        }

        return mgr;
    }

    public static bool ShowImages{ get; set; }

    /// <summary>
    /// Only direct children become templates. Two children with the same name make Dictionary.Add
    /// throw.
    /// </summary>
    static void SetTextMeshOriginal(GameObject obj)
    {
        if (ARPGTextMesh.Instance == null) return;
        ARPGTextMesh.Instance.m_TextMeshOriginal.Clear();
        for (int i = 0; i < obj.transform.childCount; i++)
            ARPGTextMesh.Instance.m_TextMeshOriginal.Add(obj.transform.GetChild(i).name, obj.transform.GetChild(i).gameObject);
    }

    /// <summary>
    /// The sign is dropped for display: -123 draws 1, 2, 3, while item.text keeps "-123".
    /// </summary>
    public static void AddTextMeshNumber(int number, float duration, float speed, Vector3 worldpos, Vector3 forward, Vector3 scale, Color color)
    {
        Get(); // Check
        if (ARPGTextMesh.Instance == null) return;

        // For forward (0,0,1), _right is (-1,0,0) and _up is (0,1,0). If forward is parallel to
        // world up, _up is zero and the number does not drift.
        Vector3 _right = Vector3.Cross(forward, Vector3.up);
        Vector3 _up = -Vector3.Cross(forward, _right.normalized).normalized;

        string numberstr = Mathf.Abs(number).ToString();
        List<int> numberList = new List<int>();
        for (int i = 0; i < numberstr.Length; i++)
        {
            numberList.Add(numberstr[i] - '0');
        }

        // _space is the first digit's x and drops by 0.4 per digit, so three digits sit at x 0.6,
        // 0.2 and -0.2.
        float _space = ((float)numberList.Count) * 0.5f * 0.4f;
        
		GameObject mainObject = new GameObject("number " + number);

        // These copies let each number take its own colour without touching the template. All
        // digits share them, and the item destroys them on expiry.
        Material material01 = new Material(Instance.m_TextMeshOriginal["0"].GetComponent<Renderer>().sharedMaterial);
        Material material02 = new Material(Instance.m_TextMeshOriginal["0"].GetComponent<Renderer>().sharedMaterial);

        material01.color = color;
        material02.color = Color.black;

        for (int i = 0; i < numberList.Count; i++)
        {
            GameObject newMeshObject = (GameObject)GameObject.Instantiate(
                Instance.m_TextMeshOriginal["" + numberList[i]],
                new Vector3(_space, 0, 0),
                Quaternion.Euler(-90, 0, 0));

            newMeshObject.GetComponent<Renderer>().sharedMaterial = material01;

            newMeshObject.name = "" + numberList[i];
            newMeshObject.transform.localPosition = new Vector3(_space, 0, 0);
            newMeshObject.transform.localScale = Vector3.one * 0.4f * 0.175f;
            newMeshObject.transform.parent = mainObject.transform;

            GameObject newMeshObjectTwo = (GameObject)GameObject.Instantiate(
                Instance.m_TextMeshOriginal["" + numberList[i]],
                new Vector3(_space, 0, 0),
                Quaternion.Euler(-90, 0, 0));

			newMeshObjectTwo.GetComponent<Renderer>().sharedMaterial = material02;

            newMeshObjectTwo.name = "" + numberList[i];
            newMeshObjectTwo.transform.localPosition = new Vector3(_space, 0, 0);
            newMeshObjectTwo.transform.localScale = Vector3.one * 0.4f * 0.175f;
            newMeshObjectTwo.transform.parent = mainObject.transform;

            // The new root is still at the origin with identity rotation, so this offset lands in
            // its local frame and turns with it when the root is rotated below.
            newMeshObjectTwo.transform.position += -_up * 0.1f;

            _space -= 0.4f;
        }


        // The root is posed only after every digit is attached, so its rotation, position and
        // scale carry the whole row.
        mainObject.transform.rotation = Quaternion.LookRotation(forward, Vector3.up);
        mainObject.transform.position = worldpos;
        mainObject.transform.localScale = scale;

        MeshText item = new MeshText();
        item.timeStart = Time.time;
        item.duration = duration;
        item.speed = speed * _up;
        item.scale = scale;
        item.text = number.ToString();
        item.isIcon = false;
        item.color = color;
        item.material = material01;
        item.material2 = material02;
        item.meshObject = mainObject;

        Instance.m_ListMeshText.Add(item);
    }

    /// <summary>
    /// Queues up to two independent items. A stationary coloured text mesh is added when a template
    /// named effect exists. A black icon drifting along _up at icon_speed is added when
    /// "&lt;effect&gt;_icon" exists. Both are marked isIcon, so neither is squashed.
    /// </summary>
    public static void AddTextMeshEffect(string effect, float duration, float icon_speed, Vector3 worldpos, Vector3 forward, Vector3 scale, Color color)
    {
        Get(); // Check
        if (ARPGTextMesh.Instance == null) return;

        Vector3 _right = Vector3.Cross(forward, Vector3.up);
        Vector3 _up = -Vector3.Cross(forward, _right.normalized).normalized;

        bool bExistTextTexture = Instance.m_TextMeshOriginal.ContainsKey(effect);

        if (bExistTextTexture)
        {

            GameObject mainObject_Text = new GameObject("effect " + effect);
            
            Material material01 = new Material(Instance.m_TextMeshOriginal[effect].GetComponent<Renderer>().sharedMaterial);
            material01.color = color;

            GameObject newMeshObject = (GameObject)GameObject.Instantiate(Instance.m_TextMeshOriginal[effect]);

            newMeshObject.GetComponent<Renderer>().sharedMaterial = material01;

            newMeshObject.name = effect;
            // The template's offset from its own parent becomes the clone's offset from the new
            // root, which still sits at the origin.
            newMeshObject.transform.localPosition = Instance.m_TextMeshOriginal[effect].transform.localPosition;
            newMeshObject.transform.localScale = Vector3.one;
            newMeshObject.transform.parent = mainObject_Text.transform;

            mainObject_Text.transform.rotation = Quaternion.LookRotation(forward, Vector3.up);
            mainObject_Text.transform.position = worldpos;
            // The root is shown at 0.4 times scale, while item.scale keeps the full value.
            mainObject_Text.transform.localScale = scale * 0.4f;

            MeshText item = new MeshText();
            item.timeStart = Time.time;
            item.duration = duration;
			item.speed = 0.0f * _up;
            item.scale = scale;
            item.text = effect;
            item.isIcon = true;
            item.color = color;
            item.material = material01;
            item.material2 = null;
            item.meshObject = mainObject_Text;

            Instance.m_ListMeshText.Add(item);
        }

        bool bExistTextIcon = Instance.m_TextMeshOriginal.ContainsKey(effect + "_icon");

        Material material02 = bExistTextIcon ? new Material(Instance.m_TextMeshOriginal[effect + "_icon"].GetComponent<Renderer>().sharedMaterial) : null;
        if (bExistTextIcon)
        {
            
            GameObject mainObject_Icon = new GameObject("effect_icon " + effect);
            material02.color = Color.black;
            GameObject newMeshObjectTwo = (GameObject)GameObject.Instantiate(Instance.m_TextMeshOriginal[effect + "_icon"]);

            newMeshObjectTwo.GetComponent<Renderer>().sharedMaterial = material02;

            newMeshObjectTwo.name = effect + "_icon";
            newMeshObjectTwo.transform.localPosition = Instance.m_TextMeshOriginal[effect + "_icon"].transform.localPosition;
            newMeshObjectTwo.transform.localScale = Vector3.one;
            newMeshObjectTwo.transform.parent = mainObject_Icon.transform;

            mainObject_Icon.transform.rotation = Quaternion.LookRotation(forward, Vector3.up);
            mainObject_Icon.transform.position = worldpos;
            mainObject_Icon.transform.localScale = scale;

            MeshText item = new MeshText();
            item.timeStart = Time.time;
            item.duration = duration;
            item.speed = icon_speed * _up;
            item.scale = scale;
            item.text = effect;
            item.isIcon = true;
            item.color = color;
            item.material = material02;
            item.material2 = null;
            item.meshObject = mainObject_Icon;

            Instance.m_ListMeshText.Add(item);
        }
    }

    /// <summary>
    /// Uses zero offset from trans and caps duration at 0.7 s: a 2 s request lasts 0.7 s, while 0.3
    /// s stays 0.3 s.
    /// </summary>
    public static void AddTextPanelEffect(string text, float timeStart, float duration, Transform trans)
    {
        AddTextPanelEffect(text, timeStart, Mathf.Min(duration, 0.7f), new Vector3(), trans);
    }


    public static void AddTextPanelEffect(string _text, float timeStart, float duration, Vector3 pos, Transform trans = null)
    {
        Get(); // Check
        if (ARPGTextMesh.Instance == null) return;

        string key = "mh2statustext/" + _text;
        
        // The request is silently dropped when no texture was loaded for the key.
        if (!Instance.m_TextureForStatus.ContainsKey(key)) return;

        TextPanel item = new TextPanel();
        item.text = key;
        item.timeStart = timeStart;
        item.duration = duration;
        item.position = pos;
        item.attachbone = trans;

        Instance.m_ListTextPanel.Add(item);
    }

    void Awake()
    {
        // Instance must be set first, because SetTextMeshOriginal returns early while it is null.
        Instance = this;
        SetTextMeshOriginal(ARResource.Load("gui/meshnumber01", typeof(GameObject)) as GameObject);
        ARGUIUtil.LoadGUIPSD(ARPGTextMesh.Instance.m_TextureForStatus, "GUI/_ui/", "mh2statustext", 512, 512);
    }

    void OnDestroy()
    {
        foreach (MeshText item in m_ListMeshText)
        {
            if (item.material != null) Destroy(item.material);
            if (item.material2 != null) Destroy(item.material2);
            if (item.meshObject != null) Destroy(item.meshObject);
        }

        m_ListMeshText.Clear();
    }

    // Update is called once per frame
    void LateUpdate()
    {
        // Exception Mesh Data
        if (m_TextMeshOriginal == null) 
        {
            Debug.Log("ARPGTextMesh.LateUpdate : No mesh number data!!!");
            return;
        }

        // FindIndex restarts from the front after each removal, so the loop ends only once no
        // entry is past timeStart + duration.
        int index = -1;
        while ( (index = m_ListMeshText.FindIndex(arg1 => arg1.timeStart + arg1.duration < Time.time)) >= 0 )
        {
            if (m_ListMeshText[index].material != null) Destroy(m_ListMeshText[index].material);
            if (m_ListMeshText[index].material2 != null) Destroy(m_ListMeshText[index].material2);
            Destroy(m_ListMeshText[index].meshObject);
            m_ListMeshText.RemoveAt(index);
        }

        foreach (MeshText item in m_ListMeshText)
        {
            item.meshObject.transform.position += item.speed * Time.deltaTime * 100.0f;

            // t falls from 1 at 0.5 s before the end to 0 at the end. At 0.25 s before, t is 0.5,
            // giving x about 1.29 and y about 0.71 times the base. At the end, x is doubled and y
            // is 0.
            if (!item.isIcon && item.timeStart + item.duration < Time.time + 0.5f)
            {
                float t = Mathf.Clamp01(1.0f - ((Time.time + 0.5f) - (item.timeStart + item.duration)) * 2.0f);
                item.meshObject.transform.localScale = new Vector3(Mathf.Max(item.scale.x, item.scale.x * 2.0f * (1.0f - Mathf.Pow(t, 1.5f))), item.scale.y * Mathf.Pow(t, 0.5f), item.scale.z);
            }
        }


        while ((index = m_ListTextPanel.FindIndex(arg1 => arg1.timeStart + arg1.duration < Time.time)) >= 0)
        {
            m_ListTextPanel.RemoveAt(index);
        }
    }

    void OnGUI()
    {
        // Panels are projected through Camera.current, and nothing is drawn while it is null.
        if (ShowImages && Event.current.type.Equals(EventType.repaint))
        {
            foreach (TextPanel item in m_ListTextPanel)
            {
                if (item.timeStart > Time.time) continue;

                Vector3 _position;
                if(item.attachbone != null)
                    _position = item.attachbone.position + item.position;
                else
                    _position = item.position;

                if (Camera.current != null)
                {
                    Vector3 screenPosition = Camera.current.WorldToScreenPoint(_position);
                    // WorldToScreenPoint counts y from the bottom of the screen, while GUI counts
                    // it from the top, hence the flip.
                    ARUtil.DrawImage(new Vector2(screenPosition.x, Screen.height - screenPosition.y), m_TextureForStatus[item.text], true);
                }
            }
        }
    }
}
