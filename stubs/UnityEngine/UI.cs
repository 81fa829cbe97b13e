// Stand-in for Unity's UI (UnityEngine, UnityEngine.UI, UnityEngine.EventSystems): widgets keep their values and
// draw nothing; the host clicks a button by selecting it in the EventSystem and calling the lobby's handler.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Canvas : Behaviour
    {
        public float scaleFactor = 1;
        public Camera worldCamera;
    }

    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            return cam == null ? new Vector2(worldPoint.x, worldPoint.y) : (Vector2)cam.WorldToScreenPoint(worldPoint);
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = Color.white;
        public RectTransform rectTransform { get { return transform as RectTransform; } }
    }
    public class Text : Graphic { public string text = string.Empty; }
    public class RawImage : Graphic { public Texture texture; }
    public class Image : Graphic { }
    public class Toggle : Behaviour { public bool isOn; }
    public class Slider : Behaviour { public float value; }
    public class Outline : Behaviour { public Color effectColor = new Color(0, 0, 0, 0.5f); }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : Behaviour
    {
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject selected) { currentSelectedGameObject = selected; }
    }
}
