/*
 * Keeps two sets of timed visual effects in static registries, served by one lazily created
 * manager component. Floating numbers are added by name with AddImageEffect. They are drawn as
 * glyph quads from one atlas texture when a drawing pass calls FlushImages, and Update drops them
 * once their duration has passed. Spawned effect objects come from CreateInstance, which reuses a
 * deactivated pooled copy of the same lowercased resource name or instantiates a cached template,
 * then restarts its animations and particles and registers it under a generated object name.
 * Update moves each instance along its optional offset curves and hands expired ones to
 * RemoveInstance, which returns them to the pool.
 */
using System.Collections.Generic;
using UnityEngine;
public class AREffect : MonoBehaviour
{
#region variable	
    /// <summary>
    /// Number atlas: digit cells sit in the top third in ten columns, and other glyphs in 1/9 by
    /// 1/6 cells below; Awake sets it.
    /// </summary>
    private static Texture m_TextureForNumber = null;
#endregion

#region initializator
    
    /// <summary>
    /// Instance
    /// </summary>
    static AREffect Instance = null;
    /// <summary>
    /// Returns the manager component, creating a GameObject named SystemEffectManager when none
    /// exists. A found object that has the component is returned without being stored in Instance;
    /// one without it is destroyed and replaced.
    /// </summary>
    private static AREffect GetManager()
    {
        if (Instance != null) return Instance;
        GameObject g = GameObject.Find("SystemEffectManager");
        AREffect j = null;

        if (g != null)
            j = g.GetComponent<AREffect>();

        if (g != null && j != null)
            return j;

        if (g != null)
            Destroy(g);
        
        g = new GameObject("SystemEffectManager");
        j = g.AddComponent<AREffect>();

        Instance = j;
        return j;
    }

    public static void SetTextureForNumber(Texture _tex)
    {
        // Public entry points call GetManager first so that the manager, and with it the per-frame
        // Update, exists before static state is used.
        GetManager();
        m_TextureForNumber = _tex;
    }

    /// <summary>
    /// Clears this instance.
    /// </summary>
    public static void Clear()
    {
        GetManager();
        // Only floating numbers are dropped here; spawned objects are released by ClearInstances.
        m_ImageEffectList.Clear();
    }
    #endregion

#region // imageeffect
	public static void RemoveImageEffect(string _name)
	{
        GetManager();
		// Unknown names are ignored; reusing a name in AddImageEffect replaces the old entry
		// instead.
		if(m_ImageEffectList.ContainsKey(_name))
			m_ImageEffectList.Remove(_name);
	}
    /// <summary>
    /// Selects a floating number's glyph size in AddImageEffect and its scroll, shake and scale
    /// curves in DrawImageEffect.
    /// </summary>
    public enum TYPE
    {
        SMALLHEALNUMBER,
        HEALNUMBER,
        DAMAGENUMBER,
        SUPERIORDAMAGENUMBER,
        CRITICALDAMAGENUMBER
    }
    /// <summary>
    /// Creates or replaces the entry under _name, starting its clock at Time.time. Glyph sizes are
    /// one base size scaled per type: 14.4 by 22.5 for SMALLHEALNUMBER, times 1.5 for HEALNUMBER
    /// (21.6 by 33.75), 1.25 for DAMAGENUMBER, 1.75 for SUPERIORDAMAGENUMBER and 2.475 for
    /// CRITICALDAMAGENUMBER (35.64 by 55.6875). A value outside the enum removes the old entry but
    /// adds nothing.
    /// </summary>
    public static void AddImageEffect(string _name, TYPE _type, string _text, float _duration, float _x, float _y, Color col)
    {
        GetManager();

        if(m_ImageEffectList.ContainsKey(_name))
            m_ImageEffectList.Remove(_name);
        if (_type == TYPE.SMALLHEALNUMBER)
        {
            ARImageEffect newimgeffect = new ARImageEffect();
            newimgeffect._type = _type;
            newimgeffect._text = _text;
            newimgeffect._starttime = Time.time;
            newimgeffect._duration = _duration;
            newimgeffect._x = _x;
            newimgeffect._y = _y;
            newimgeffect._chWidth = 14.400001f;
            newimgeffect._chHeight = 22.5f;
            newimgeffect._useScroll = true;
            newimgeffect._useFlickering = false;
            newimgeffect._alignCenter = true;
			newimgeffect._color = col;
            m_ImageEffectList.Add(_name, newimgeffect);
        }
        else if(_type == TYPE.HEALNUMBER)
        {
            ARImageEffect newimgeffect = new ARImageEffect();
            newimgeffect._type = _type;
            newimgeffect._text = _text;
            newimgeffect._starttime = Time.time;
            newimgeffect._duration = _duration;
            newimgeffect._x = _x;
            newimgeffect._y = _y;
            newimgeffect._chWidth = 21.6f;
            newimgeffect._chHeight = 33.75f;
            newimgeffect._useScroll = true;
            newimgeffect._useFlickering = false;
            newimgeffect._alignCenter = true;
			newimgeffect._color = col;
            m_ImageEffectList.Add(_name, newimgeffect);
        }
        else if (_type == TYPE.DAMAGENUMBER)
        {
            ARImageEffect newimgeffect = new ARImageEffect();
            newimgeffect._type = _type;
            newimgeffect._text = _text;
            newimgeffect._starttime = Time.time;
            newimgeffect._duration = _duration;
            newimgeffect._x = _x;
            newimgeffect._y = _y;
            newimgeffect._chWidth = 18f;
            newimgeffect._chHeight = 28.125f;
            newimgeffect._useScroll = true;
            newimgeffect._useFlickering = false;
            newimgeffect._alignCenter = true;
			newimgeffect._color = col;
            m_ImageEffectList.Add(_name, newimgeffect);
        }
        else if (_type == TYPE.SUPERIORDAMAGENUMBER)
        {
            ARImageEffect newimgeffect = new ARImageEffect();
            newimgeffect._type = _type;
            newimgeffect._text = _text;
            newimgeffect._starttime = Time.time;
            newimgeffect._duration = _duration;
            newimgeffect._x = _x;
            newimgeffect._y = _y;
            newimgeffect._chWidth = 25.199999f;
            newimgeffect._chHeight = 39.375f;
            newimgeffect._useScroll = true;
            newimgeffect._useFlickering = false;
            newimgeffect._alignCenter = true;
			newimgeffect._color = col;
            m_ImageEffectList.Add(_name, newimgeffect);
        }
        else if (_type == TYPE.CRITICALDAMAGENUMBER)
        {
            ARImageEffect newimgeffect = new ARImageEffect();
            newimgeffect._type = _type;
            newimgeffect._text = _text;
            newimgeffect._starttime = Time.time;
            newimgeffect._duration = _duration;
            newimgeffect._x = _x;
            newimgeffect._y = _y;
            newimgeffect._chWidth = 35.64f;
            newimgeffect._chHeight = 55.6875f;
            newimgeffect._useScroll = true;
            newimgeffect._useFlickering = false;
            newimgeffect._alignCenter = true;
			newimgeffect._color = col;
            m_ImageEffectList.Add(_name, newimgeffect);
        }
    }
    /// <summary>
    /// Pushes one quad per drawable character, left to right from the entry's anchor; FlushImages
    /// calls it only while the entry is inside its duration.
    /// </summary>
    static void DrawImageEffect(ARImageEffect _elem)
    {
        // With flickering on, the number is hidden whenever sin(16 t) is negative, which is about
        // half of each 0.39 s period.
        if (_elem._useFlickering && Mathf.Sin(16 * (Time.time - _elem._starttime)) < 0) return;

        float _h = ARUtil.sh;
		float _w = ARUtil.sw;
        float _marginw = ARUtil.marginw;

        float _scale = 1;
        float _offset_y = 0;
		float _offset_x = 0;
		float _prim_alpha=1;
		if(_elem._type==TYPE.SMALLHEALNUMBER){
			_scale = 1;
			_offset_y = Mathf.Max(Time.time - _elem._starttime - _elem._duration * 0, 0) * 0.45f;        //이동
		}else if(_elem._type==TYPE.HEALNUMBER){
			_scale = 1;
			_offset_y = Mathf.Max(Time.time - _elem._starttime - _elem._duration * 0, 0) * 0.45f;        //이동
			// Sideways wobble whose amplitude, 40 * (duration - t), shrinks linearly to zero at
			// the end of the duration.
			_offset_x = Mathf.Sin((Time.time%2.0f) * 3 * Mathf.PI) * 40 * Mathf.Max(_elem._duration * 1 - (Time.time - _elem._starttime), 0);
		}else if(_elem._type==TYPE.CRITICALDAMAGENUMBER){
			// Scale is 0 at spawn, reaches 1 at t = 1/3 s, then holds at sin(0.7π) ≈ 0.81 from t ≈
			// 0.47 s on.
			_scale = Mathf.Sin(Mathf.Clamp((Time.time - _elem._starttime) * 1.5f, 0, 0.7f)* Mathf.PI);            //크리티컬은 도탄처럼 튀어간다.
			_offset_y = Mathf.Max(Time.time - _elem._starttime-_elem._duration*0.35f, 0)*0.75f;
		}else if(_elem._type==TYPE.SUPERIORDAMAGENUMBER){
			_scale = 1;
			_offset_y = Mathf.Max(Time.time - _elem._starttime-_elem._duration*0.25f, 0)*0.75f;
			_offset_x = Mathf.Sin((Time.time-_elem._starttime) * 50 * Mathf.PI)*30* Mathf.Max(_elem._duration*0.25f - (Time.time - _elem._starttime),0);
		}else if(_elem._type==TYPE.DAMAGENUMBER){
			_scale = 1;
			// Shake amplitude 30 * (0.15 d - t) fades to zero at 15% of the duration d, and the
			// upward drift of 0.75 per second starts only after that point. SUPERIORDAMAGENUMBER
			// uses 25% for both, and CRITICALDAMAGENUMBER starts drifting after 35%.
			_offset_y = Mathf.Max(Time.time - _elem._starttime-_elem._duration*0.15f, 0)*0.75f;
			_offset_x = Mathf.Sin((Time.time-_elem._starttime) * 50 * Mathf.PI)*30* Mathf.Max(_elem._duration*0.15f - (Time.time - _elem._starttime),0);
		}

		// With duration 2 s at t = 1 s, the first factor is 1.25 - 0.5 = 0.75 and the second is
		// clamp01(0.75 * 4) = 1, so alpha is 0.75. The number stays fully opaque for the first
		// quarter of its duration.
		_prim_alpha = Mathf.Clamp01(_elem._useScroll ? 1.25f - ((Time.time - _elem._starttime) / _elem._duration) : 1);
		_prim_alpha *= Mathf.Clamp01((1.25f - ((Time.time - _elem._starttime) / _elem._duration))*4);

        float chWidth = _elem._chWidth * _scale;
        float chHeight = _elem._chHeight * _scale;
		
		string _text = _elem._text;
		bool isMinus = false;
        int getLength = (!isMinus) ? (_elem._text.Length) : (_elem._text.Length - 1);
        // _y scaled by _h, minus half a scaled glyph height; postmp below turns it into a top-left
        // y by subtracting from Screen.height.
        float posy = _elem._y * _h - 0.5f * chHeight * (_h);
        // Indices 0-9 are digit cells in the texture's top row, index 10 is a space, and each
        // later index maps to a cell in a 9-column grid of smaller glyphs.
        string listStr = "0123456789 xxaxxAblkxxdxxDCRIxxhxxHxmixtuxTUSMN";
        int usedindex = 0;
        float posx = _marginw + _elem._x * _w + _offset_x;

        if (_elem._alignCenter)
        {
            // Centring shifts left by half of length times scaled glyph width; for example, 3
            // characters of width 18 at _w = 1 start 27 to the left.
            posx -= 0.5f * getLength * chWidth * _w;
        }

        for (int i = 0; i < getLength; i++)
        {
			
            if (_text.Substring(i, 1) == "-")
                isMinus = true;
			
            // Characters missing from the table draw nothing and do not advance the pen.
            if (listStr.Contains(_text.Substring(i, 1)))
            {
                int numIndex = listStr.IndexOf(_text[i]);
                float postmp;
                if (numIndex < 10)
                {
                    usedindex++;
                    // When scrolling, digits rise by 190 * _h times _offset_y / duration.
                    postmp = Screen.height - chHeight * 1 - posy - 190 * _h * ((!_elem._useScroll) ? 0f : (_offset_y / _elem._duration));
                    ARUtil.PushImage(new Rect(posx, postmp, chWidth * (_w), chHeight * (_h)), 
                        m_TextureForNumber, 
                        new Rect(numIndex / 10f, 0.66666f, 0.1f, 0.33333f), 
						new Color(_elem._color.r,_elem._color.g,_elem._color.b,_prim_alpha));
                    // Digits advance 0.8 of a glyph width, so neighbours overlap by a fifth;
                    // usedindex counts digits since the last non-digit glyph.
                    posx += chWidth*0.8f*(_w);
                }
                else if (numIndex == 10)
                { //space
                    posx += chWidth * _w;
                }
                else
                {
                    // After a run of digits, the pen steps back a fifth of the wider glyph width
                    // before a non-digit glyph.
                    if (usedindex > 0) posx -= 0.2f * chWidth * 10 /9 * _w;
					usedindex = 0;
                    // Glyph index n uses column (n - 11) % 9 of width 1/9 and row (n - 11) / 9 of
                    // height 1/6, going down from v = 0.66666. Index 21 gives column 1, row 1, so
                    // the source rect is (0.111, 0.333, 0.111, 0.167).
                    float localx = ((numIndex - 11) % 9) * 0.33333f * 0.33333f;
                    float localy = 0.66666f - ((numIndex - 11) / 9) / 6f;
                    postmp = Screen.height - chHeight * 1 - posy - 190 * _h * ((!_elem._useScroll) ? 1f : (_offset_y / _elem._duration));
                    // Non-digit glyphs are 10/9 as wide and half as tall as a digit, drawn 0.6
                    // glyph heights lower, and use a white tint instead of the entry colour.
                    ARUtil.PushImage(new Rect(posx, postmp + chHeight * 0.6f * _h, chWidth * 10/9 * (_w), chHeight * 0.5f * (_h)), 
                        m_TextureForNumber, 
                        new Rect(localx, localy - 1f / 6, 0.33333f * 0.33333f, 1f / 6),
						new Color(1,1,1,_prim_alpha));
                    posx += chWidth * 10 /9 * (_w);
                }
            }
        }
    }
#endregion

    /// <summary>
    /// Clears the instances.
    /// </summary>
    public static void ClearInstances()
    {
        GetManager();

        // Destroys both live and pooled objects and forgets cached templates, so later
        // CreateInstance calls load from ARResource again.
        foreach (AREffectInstance n in m_EffectClips.Values)
        {
            GameObject.Destroy(n._object);
        }
        m_EffectClips.Clear();
        foreach (EffectPoolItem n in m_ObjectPool)
        {
            GameObject.Destroy(n.effect);
        }
        m_ObjectPool.Clear();
        m_ObjectTemplatePool.Clear();
    }
    /// <summary>
    /// Live instances keyed by their generated object name, which is the key RemoveInstance
    /// expects.
    /// </summary>
    private static Dictionary<string, AREffectInstance> m_EffectClips = new Dictionary<string, AREffectInstance>();
    private static int m_EffectCounter = 0;
    /// <summary>
    /// Deactivated objects parented under the manager, waiting for reuse by lowercased effect name.
    /// </summary>
    private static List<EffectPoolItem> m_ObjectPool = new List<EffectPoolItem>();
    /// <summary>
    /// Loaded prefab per lowercased effect name, so each resource is loaded once until
    /// ClearInstances.
    /// </summary>
    private static Dictionary<string, GameObject> m_ObjectTemplatePool = new Dictionary<string, GameObject>();
    /// <summary>
    /// State that Update reads each frame: start time and duration for expiry, base position or
    /// bone, yaw for turning curve offsets, and optional curves evaluated over normalized time.
    /// </summary>
    public class AREffectInstance
    {
        public string _name;
        public GameObject _object;
        public float _timeStart;
        public float _timeDuration;
        public Vector3 _position;
        public Transform _stuckBone;
        public Quaternion _rotation;
        public bool _alignCameraForward;
        public AnimationCurve _offsetX;
        public AnimationCurve _offsetY;
        
    }
    /// <summary>
    /// Restarts every Animation, ParticleEmitter, ParticleSystem and AnimationHelperBase under obj
    /// and returns the longest run time found, which serves as the default lifetime.
    /// </summary>
    private static float ResumeEffectObject(GameObject obj)
    {
        float _maxTime = 0.0f;
        Animation[] ani = obj.GetComponentsInChildren<Animation>();
        
        foreach (Animation j in ani)
        {
            if (j.clip == null) continue;
            j.Rewind();
            j.Play();

            if (_maxTime < j.clip.length) _maxTime = j.clip.length;
        }
        ParticleEmitter[] emitters = obj.GetComponentsInChildren<ParticleEmitter>();
		
        foreach (ParticleEmitter j in emitters)
        {
			j.ClearParticles();
            j.Simulate(j.maxEnergy);
            if (_maxTime < j.maxEnergy) _maxTime = j.maxEnergy;
        }
        ParticleSystem[] emitters2 = obj.GetComponentsInChildren<ParticleSystem>();
        foreach(ParticleSystem j in emitters2)
        {
            j.Stop();
            j.Clear();
            j.Play(false);
			
            // For example, a 1.2 s clip plus a system with duration 1 and start lifetime 0.5 gives
            // 1.5.
            if (_maxTime < j.duration + j.startLifetime) _maxTime = j.duration + j.startLifetime;
        }
        AnimationHelperBase[] animationhelpers = obj.GetComponentsInChildren<AnimationHelperBase>();

        foreach (AnimationHelperBase j in animationhelpers)
        {
            j.Restart(Time.time);
			
        }
        return _maxTime;
    }
    /// <summary>
    /// Spawns at the bone's current position plus position_offset. Afterwards Update follows the
    /// bone and adds only the curve offsets, so position_offset applies to the spawn position only.
    /// </summary>
    public static AREffectInstance CreateInstance(string _name, Transform _stuckbone, Vector3 position_offset, float _rotation, float _duration = 0, bool _alignCameraForward = false, AnimationCurve _offsetX = null, AnimationCurve _offsetY = null)
    {
        return CreateInstance(_name, _stuckbone.position + position_offset, _rotation, _duration, _alignCameraForward, _offsetX, _offsetY, _stuckbone);
    }
    public static AREffectInstance CreateInstance(string _name, Vector3 _position, float _rotation, float _duration = 0, bool _alignCameraForward = false, 
        AnimationCurve _offsetX = null, AnimationCurve _offsetY = null, Transform _stuckbone = null)
    {
        // A float rotation is a yaw about the world Y axis.
        return CreateInstance(_name, _position, Quaternion.Euler(0,_rotation,0), _duration, _alignCameraForward, _offsetX, _offsetY, _stuckbone);
    }
    /// <summary>
    /// The other two overloads end here. _name is lowercased for pool and cache lookups, and the
    /// returned instance's _object.name is the key RemoveInstance takes.
    /// </summary>
    public static AREffectInstance CreateInstance(string _name, Vector3 _position, Quaternion _rotation, float _duration = 0, bool _alignCameraForward = false, AnimationCurve _offsetX = null, AnimationCurve _offsetY = null, Transform _stuckbone = null)
    {
        GetManager();
        int pool_index;
        GameObject gg;

        if ((pool_index = m_ObjectPool.FindIndex((EffectPoolItem a) => { return a.name.Equals(_name.ToLower()); })) >= 0)
        {
            gg = m_ObjectPool[pool_index].effect;
            // Pooled objects sit under the manager (see RemoveInstance), so they are detached
            // before being placed in the world.
            gg.transform.parent = null;
            m_ObjectPool.RemoveAt(pool_index);
        }
        else
        {
            GameObject template;
            if (!m_ObjectTemplatePool.ContainsKey(_name.ToLower()))
            {
                // The first request for a name loads and caches the prefab.
                template = ARResource.Load(_name.ToLower(), typeof(GameObject)) as GameObject;
                m_ObjectTemplatePool.Add(_name.ToLower(), template);
            }
            else template = m_ObjectTemplatePool[_name.ToLower()];

			AREffectProperty prop = template.GetComponent<AREffectProperty>();
            // An AREffectProperty with m_DisableRotation set keeps the prefab's own rotation
            // instead of _rotation; the same check is repeated below for pooled objects.
            gg = GameObject.Instantiate(template, _position, prop == null || !prop.m_DisableRotation ? _rotation : template.transform.rotation) as GameObject;		
        }

		AREffectProperty prop2 = gg.GetComponent<AREffectProperty>();
		
		gg.transform.position = _position;
        gg.transform.rotation = prop2 == null || !prop2.m_DisableRotation ?  _rotation : gg.transform.rotation;
        gg.SetActive(true);
        gg.name = "AR_effect_name_" + m_EffectCounter;
        m_EffectCounter++;
        float m = ResumeEffectObject(gg);

        AREffectInstance instance = new AREffectInstance();
        instance._name = _name.ToLower();
        instance._object = gg;
        instance._timeStart = Time.time;
        // A positive _duration wins; zero or less uses the longest time from ResumeEffectObject.
        instance._timeDuration = (_duration > 0) ? _duration : m;
        instance._position = _position;
        instance._rotation = _rotation;
        instance._alignCameraForward = _alignCameraForward;
        instance._offsetX = _offsetX;
        instance._offsetY = _offsetY;
        instance._stuckBone = _stuckbone;

        m_EffectClips.Add(gg.name, instance);

        return instance;
    }

    /// <summary>
    /// _name is the generated object name, not the resource name, and unknown names are ignored.
    /// The object is deactivated and parked in the pool instead of destroyed.
    /// </summary>
    public static void RemoveInstance(string _name)
    {
        GetManager();
        if (!m_EffectClips.ContainsKey(_name)) return;
        AREffectInstance instance = m_EffectClips[_name];

        EffectPoolItem poolItem = new EffectPoolItem();
        poolItem.name = instance._name;
        poolItem.effect = instance._object;

        // The returned length is discarded here, and CreateInstance restarts the object again on
        // reuse.
        ResumeEffectObject(instance._object);

        instance._object.SetActive(false);
        instance._object.transform.parent = GetManager().transform;
        m_ObjectPool.Add(poolItem);
        m_EffectClips.Remove(_name);
    }


	/// <summary>
	/// Call from a drawing pass each frame; entries past their end are skipped here and removed
	/// later by Update.
	/// </summary>
	public static void FlushImages()
	{
        GetManager();
        foreach (ARImageEffect _elem in m_ImageEffectList.Values)
        {
            if (_elem._starttime + _elem._duration > Time.time) DrawImageEffect(_elem);
        }
	}
	/// <summary>
	/// One floating number; _x and _y are multiplied by ARUtil.sw and ARUtil.sh when drawn.
	/// </summary>
	private class ARImageEffect
	{
		public TYPE _type;
        public string _text;
        public float _starttime;
        public float _duration;
        public float _x;
        public float _y;
        public float _chWidth;
        public float _chHeight;
        public bool _useScroll;
        public bool _useFlickering;
        public bool _alignCenter;
		public Color _color;
	}
    private static Dictionary<string, ARImageEffect> m_ImageEffectList = new Dictionary<string, ARImageEffect>();

    class EffectPoolItem
    {
        public string name;
        public GameObject effect;
    }
	
	/// <summary>
	/// The collections are static and outlive a destroyed manager, so a new one empties live, image
	/// and pool entries while keeping the template cache.
	/// </summary>
	void Awake()
    {
        m_EffectClips.Clear();
        m_ImageEffectList.Clear();
        m_ObjectPool.Clear();
        SetTextureForNumber(ARResource.Load("GUI/UINumber002", typeof(Texture)) as Texture);
    }
    /// <summary>
    /// Clearing Instance lets the next GetManager call build a fresh manager.
    /// </summary>
    void OnDestroy()
    {
        m_TextureForNumber = null;
        AREffect.Instance = null;
    }

    void Update()
    {
        List<string> _removeQueue = new List<string>();

        foreach (AREffectInstance _elem in m_EffectClips.Values)
        {
            // Normalized age, 0 at spawn and 1 at the end of the duration, used as the curve
            // input.
            float _time = (Time.time - _elem._timeStart) / _elem._timeDuration;
            float _offset_x = (_elem._offsetX == null) ? 0 : _elem._offsetX.Evaluate(_time);
            float _offset_y = (_elem._offsetY == null) ? 0 : _elem._offsetY.Evaluate(_time);

            // Curve X and Y map to world X and Z, turned by the instance's yaw only.
            if(_elem._stuckBone!=null)
            _elem._object.transform.position = _elem._stuckBone.position + (Quaternion.Euler(0,_elem._rotation.eulerAngles.y,0) * new Vector3(_offset_x, 0, _offset_y));
            else _elem._object.transform.position = _elem._position + (Quaternion.Euler(0,_elem._rotation.eulerAngles.y,0) * new Vector3(_offset_x, 0, _offset_y));


            // Camera.current is preferred, with Camera.main as fallback; only the yaw is copied,
            // keeping the effect upright.
            if (_elem._alignCameraForward && Camera.current != null)
            {
                _elem._object.transform.rotation = Quaternion.Euler(0, Camera.current.transform.rotation.eulerAngles.y, 0);
            }
            else if (_elem._alignCameraForward && Camera.main != null)
            {
                _elem._object.transform.rotation = Quaternion.Euler(0, Camera.main.transform.rotation.eulerAngles.y, 0);
            }
            

            if (_elem._timeStart + _elem._timeDuration < Time.time)
            {
                _removeQueue.Add(_elem._object.name);
            }
        }

        // Removal is deferred because RemoveInstance modifies m_EffectClips, which cannot change
        // while being enumerated; the image loop below defers the same way.
        foreach (string _name in _removeQueue) RemoveInstance(_name);
        _removeQueue.Clear();

        foreach (string _elem in m_ImageEffectList.Keys)
        {
            ARImageEffect _img = m_ImageEffectList[_elem];
            if (_img._starttime + _img._duration < Time.time)
            {
                _removeQueue.Add(_elem);
            }
        }
        foreach (string _name in _removeQueue) m_ImageEffectList.Remove(_name);
    }
}
