/*
 * Captures one camera frame into a screen-sized render texture and draws it over the screen as a
 * timed fade with optional rotation and scale. Grab renders the camera once into the texture.
 * SetFadeTime sets the time window and interpolation ranges and activates the object. OnGUI then
 * draws the frame on each repaint until the window ends and deactivates the object. Grab must come
 * before the fade so the texture holds the frame to show.
 */
using UnityEngine;
public class ARFadeScreen : MonoBehaviour
{
    static ARFadeScreen Instance = null;
    public static ARFadeScreen GetManager()
    {
        if (Instance != null) return Instance;
        GameObject g = GameObject.Find("SystemFadeScreenManager");
        ARFadeScreen j = null;

        if (g != null)
            j = g.GetComponent<ARFadeScreen>();

        if (g != null && j != null)
            return j;

        if (g != null)
            Destroy(g);

        g = new GameObject("SystemFadeScreenManager");
        g.AddComponent<ARFadeScreen>();

        // Marked DontDestroyOnLoad, so a fade can span a scene load.
        DontDestroyOnLoad(g);


        j = g.GetComponent<ARFadeScreen>();

        Instance = j;
        return j;
    }

    public RenderTexture m_RenderTexture = null;
    bool m_OnGrabRender = false;
    float m_FadeStart;
    float m_FadeEnd;
    float m_FadeMin;
    float m_FadeMax = 1;
    float m_FadeScaleStart = 1;
    float m_FadeScaleEnd = 1;
    float m_FadeRotationStart;
    float m_FadeRotationEnd;
    

    public static void Grab(GameObject _cam)
    {
        ARFadeScreen g = GetManager();
        Camera cam = _cam.GetComponent<Camera>();

        if (cam == null) return;
        Rect origin = cam.rect;
        RenderTexture originRT = cam.targetTexture;
        LayerMask originLayerMask = cam.cullingMask;

        cam.targetTexture = g.m_RenderTexture;
        // Camera rects are normalized to the target size, so the rect is rescaled from screen to
        // texture size. With a 640-wide screen and a 1280-wide texture, a full viewport covers 0.5
        // of the texture, matching the 640/1280 UV width OnDraw reads.
        cam.rect = new Rect(origin.x * Screen.width / g.m_RenderTexture.width, origin.y * Screen.height / g.m_RenderTexture.height, 
            origin.width * Screen.width / g.m_RenderTexture.width, origin.height * Screen.height / g.m_RenderTexture.height);

        // While this render runs, the flag stops OnDraw from drawing the overlay; camera settings
        // are restored afterwards.
        g.m_OnGrabRender = true;

        cam.Render();

        g.m_OnGrabRender = false;
        cam.targetTexture = originRT;
        cam.rect = origin;
        cam.cullingMask = originLayerMask;

    }
    public static void SetFadeTime(float _start, float _duration)
    {
        // The default fade runs alpha from 1 to 0 with no scale or rotation change; _start is in
        // Time.time seconds.
        SetFadeTime(_start, _duration, 1, 0, 1, 1, 0, 0);
    }
    public static void SetFadeTime(float _start, float _duration, float _min, float _max, float _startscale, float _endscale, float _startrot, float _endrot)
    {
        ARFadeScreen g = GetManager();
        g.m_FadeStart = _start;
        g.m_FadeEnd = _start + _duration;
        g.m_FadeMin = _min;
        g.m_FadeMax = _max;
        g.m_FadeScaleStart = _startscale;
        g.m_FadeScaleEnd = _endscale;
        g.m_FadeRotationStart = _startrot;
        g.m_FadeRotationEnd = _endrot;
        g.gameObject.SetActive(true);
    }

    static void OnDraw()
    {
        ARFadeScreen g = GetManager();

        if (Time.time > g.m_FadeEnd) return;
        if (Time.time < g.m_FadeStart) return;
        if (g.m_OnGrabRender) return;
        // _tempVal goes from 1 at the start to 0 at the end. Halfway through the default fade
        // alpha is 0.5, and scale and rotation move linearly from their start values to their end
        // values.
        float _tempVal = 1 - (Time.time - g.m_FadeStart) / (g.m_FadeEnd - g.m_FadeStart);
        float _alpha = (1 - _tempVal) * g.m_FadeMax + _tempVal * g.m_FadeMin;
        float _scale = (1 - _tempVal) * g.m_FadeScaleEnd + _tempVal * g.m_FadeScaleStart;
        float _rot = (1 - _tempVal) * g.m_FadeRotationEnd + _tempVal * g.m_FadeRotationStart;

        ARUtil.DrawImage(new Rect(0, 0, Screen.width, Screen.height), g.m_RenderTexture, 
            new Rect(0, 0, 1f*Screen.width / g.m_RenderTexture.width, 1f*Screen.height / g.m_RenderTexture.height),
            new Color(1, 1, 1, _alpha), _rot, _scale, Vector2.zero);
    }
    void Awake()
    {
        int _frameWidth = Screen.width;
        int _frameHeight = Screen.height;

        // Sized to the screen at creation, with a 24-bit depth buffer.
        m_RenderTexture = new RenderTexture(_frameWidth, _frameHeight, 24, RenderTextureFormat.Default);
    }
    void OnDestroy()
    {
        Destroy(m_RenderTexture);
        Instance = null;
    }
    void OnGUI()
    {
        if (!(Event.current.type.Equals(EventType.Repaint))) return;
        OnDraw();

        // Drawing happens only on repaint events. Once the window has passed, the object
        // deactivates and OnGUI stops until SetFadeTime reactivates it.
        if (Time.time > m_FadeEnd) gameObject.SetActive(false);
    }
}
