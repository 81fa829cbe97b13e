/*
 * Holds one GUI image (texture, on-screen size, UV region, opacity and load progress) with a
 * time-sorted list of keyframes for position, scale, rotation and opacity. The AddMotion methods
 * write channel values into a keyframe that AllocKey finds or inserts, so channels keyed at the
 * same time share one entry. SampleMotionInfo calls GetMotion once per channel. GetMotion picks
 * the keyframes around the sample time that carry that channel's flag and passes them to
 * Motion.Lerp. Lerp blends them along a power curve whose exponent flips between neighbouring
 * segments.
 */
using UnityEngine;
using System.Collections.Generic;

// GUI用の画像保持クラス
public class ARGUITexture {
    public Texture image;
    public string assetname;
    public string pathname;
    /// <summary>
    /// Top-left position in pixels; the x and y properties below return it truncated toward zero,
    /// so 12.7 gives 12.
    /// </summary>
    public Vector2 pos;
    public float width;
    public float height;
    /// <summary>
    /// Normalized texture coordinates of the part to draw; the loaders set (0,0,1,1) for the whole
    /// texture.
    /// </summary>
    public Rect region;
    public float opacity;
    /// <summary>
    /// Load progress from 0 to 1. Entries loaded directly are set to 1, while URL entries start at
    /// 0 and are raised by ARGUITextureLoader.
    /// </summary>
    public float progress;

    public string baseurl;		//URL指定の場合に使う
    /// <summary>
    /// Set from the motion file's MotionDuration value by ARGUIUtil.LoadGUIPSD.
    /// </summary>
    public float motionDuration;

    /// <summary>
    /// Keyframes kept in ascending _time order by AllocKey; both scans in GetMotion depend on that
    /// order.
    /// </summary>
    private List<Motion> motion = new List<Motion>();
    /// <summary>
    /// Exponent handed to Motion.Lerp; 1 gives a plain linear blend, and GetMotion uses its
    /// reciprocal on alternate segments.
    /// </summary>
    public float motionCurve = 1f;

    public float x
    {
        get { return (int)pos.x; }
    }

    public float y
    {
        get { return (int)pos.y; }
    }

    //****************************************************************
    // モーション情報登録
    //****************************************************************
    private Motion AllocKey(float time)
    {
        // Returns the keyframe for exactly this time, creating one if needed. The scan stops at
        // the first later key and inserts before it, or reuses a key with an equal time, so the
        // list stays sorted with no two keys at one time. If every key is earlier, or the list is
        // empty, the new key is appended. A new key's _time is still 0 here, and each caller sets
        // it right after.
        Motion ret = null;
        for (int i = 0; i < motion.Count; ++i)
        {
            if (motion[i]._time > time)
            {
                ret = new Motion();
                motion.Insert(i, ret);

                break;
            }
            else if (motion[i]._time == time)
            {
                ret = motion[i];
                break;
            }
        }
        if (ret == null)
        {
            ret = new Motion();
            motion.Add(ret);
        }
        return ret;
    }
    //****************************************************************
    // モーション情報登録
    //****************************************************************
    public void AddMotionPosition(float time, float x, float y)
    {
        Motion key = AllocKey(time);
        // OR-ing the flag keeps channels already set on a shared keyframe, so a position key and
        // an opacity key at the same time become one entry with both flags.
        key._type |= Motion.TYPE.POSITION;
        key._time = time;
        key._posX = x;
        key._posY = y;
    }
    //****************************************************************
    // モーション情報登録
    //****************************************************************
    public void AddMotionScale(float time, float wScale, float hScale)
    {
        Motion key = AllocKey(time);
        key._type |= Motion.TYPE.SCALE;
        key._time = time;
        key._wscale = wScale;
        key._hscale = hScale;
    }
    //****************************************************************
    // モーション情報登録
    //****************************************************************
    public void AddMotionRotation(float time, float rot)
    {
        Motion key = AllocKey(time);
        key._type |= Motion.TYPE.ROTATION;
        key._time = time;
        key._rotation = rot;
    }
    //****************************************************************
    // モーション情報登録
    //****************************************************************
    public void AddMotionOpacity(float time, float opa)
    {
        Motion key = AllocKey(time);
        key._type |= Motion.TYPE.OPACITY;
        key._time = time;
        key._opacity = opa;
    }

    // タイミングからキーフレームを取得
    public Motion GetMotion(float time, Motion.TYPE type)
    {
        // now ends as the last flagged key at or before time, and count tallies the flagged keys
        // the forward scan skips, mainly those after time. With keys at 0, 1 and 2, time 0.5 gives
        // count 2 and the exponent motionCurve. Time 1.5 gives count 1 and the exponent
        // 1/motionCurve, so the easing flips on each segment counted back from the last key.
        Motion now = null;
        Motion next = null;
        int count = 0;
        float oldkey = -1;
        for (int i = 0; i < motion.Count; ++i)
        {
            if ((type & motion[i]._type) == 0) continue;

            if (motion[i]._time > time || motion[i]._time <= oldkey)
            {
                ++count;
                continue;
            }

            oldkey = motion[i]._time;
            now = motion[i];
        }

        // Scanning backward, next ends as the earliest flagged key at or after time. If a key sits
        // exactly at time, now and next are that same key and Lerp returns it unchanged.
        oldkey = 1e+10f;
        for (int i = motion.Count - 1; i >= 0; --i)
        {
            if (motion[i]._time < time) continue;
            if (motion[i]._time >= oldkey) continue;
            if ((type & motion[i]._type) == 0) continue;

            oldkey = motion[i]._time;
            next = motion[i];
        }

        // キー情報無い場合
        if (now == null && next == null) return null;

        // キー情報片方しか無い
        if (now == null && next != null) return next;
        // Before the first key the first key is held, and after the last key the last key is held;
        // keys at 0 and 2 sampled at 3 return the key at 2.
        if (now != null && next == null) return now;

        // キー情報間を線形補間で
        return Motion.Lerp(now, next, time,
            ((count % 2) != 0) ? (1.0f / motionCurve) : motionCurve);
    }

    // 情報を出力
    public Rect SampleMotionInfo(float time,
                                    out float _posX, out float _posY, out float _wScale, out float _hScale,
                                    out float _rotation, out float _opacity)
    {
        // デフォルト情報
        _posX = x;
        // Channels with no keyframes keep these defaults: the truncated position, unit scale, no
        // rotation and full opacity.
        _posY = y;
        _wScale = 1.0f;
        _hScale = 1.0f;
        _rotation = 0.0f;
        _opacity = 1.0f;

        // モーション情報を取得
        Motion mot;
        // Each channel is looked up on its own, so channels may have keyframes at different times.
        mot = GetMotion(time, Motion.TYPE.POSITION);
        if (mot != null)
        {
            _posX = mot._posX;
            _posY = mot._posY;
        }
        mot = GetMotion(time, Motion.TYPE.SCALE);
        if (mot != null)
        {
            _wScale = mot._wscale;
            _hScale = mot._hscale;
        }
        mot = GetMotion(time, Motion.TYPE.ROTATION);
        if (mot != null)
        {
            _rotation = mot._rotation;
        }
        mot = GetMotion(time, Motion.TYPE.OPACITY);
        if (mot != null)
        {
            _opacity = mot._opacity;
        }

        // Scaling is about the centre of the unscaled box: with width 100 and _wScale 0.5, the
        // left edge moves right by 25 and the width becomes 50.
        return new Rect(_posX + 0.5f * (1.0f - _wScale) * width,
                        _posY + 0.5f * (1.0f - _hScale) * height,
                        _wScale * width,
                        _hScale * height);
    }

    // 情報を出力（簡易）
    public Rect SampleMotionInfo(float time,
                                    out float _rotation, out float _opacity)
    {
        // The position and size outputs are dropped; the caller still gets them through the
        // returned rectangle.
        float x, y, w, h;
        return SampleMotionInfo(time,
            out x, out y, out w, out h, out _rotation, out _opacity);
    }

    //****************************************************************
    // モーション情報
    //****************************************************************
    public class Motion
    {
        /// <summary>
        /// Flags can be combined; ALL is the four channel bits together, 15.
        /// </summary>
        [System.Flags]
        public enum TYPE
        {
            NONE = 0,
            POSITION =      1 << 0,
            SCALE =         1 << 1,
            ROTATION =      1 << 2,
            OPACITY =       1 << 3,
            ALL =           0
                                | POSITION
                                | SCALE
                                | ROTATION
                                | OPACITY,
        };
        /// <summary>
        /// Which channels this keyframe carries. Fields of unflagged channels stay at their
        /// defaults, and callers never read them because GetMotion filters by flag.
        /// </summary>
        public TYPE _type;
        public float _time;
        public float _posX;
        public float _posY;
        public float _wscale;
        public float _hscale;
        public float _rotation;
        public float _opacity;

        // 線形補間で情報を取得
        public static Motion Lerp(Motion a, Motion b, float time, float curvePow)
        {

            // Equal times would make the ratio below divide by zero; this also covers now and next
            // being the same key.
            if (a._time == b._time)
            {
                return a;
            }

            // r is how far time lies from a to b, 0 at a and 1 at b. With a at 0, b at 2 and time
            // 1, r is 0.5, and a curve of 2 turns it into 0.25. The clamp to 0.01..100 keeps the
            // power finite even when motionCurve is 0 or its reciprocal is infinite.
            float r = (a._time - time) / (a._time - b._time);
            r = Mathf.Pow(r, Mathf.Clamp(curvePow, 0.01f, 100f));

            // Every field is blended although the caller reads one channel; the result's _type
            // stays NONE.
            Motion ret = new Motion();
            ret._time = time;
            ret._posX = Mathf.Lerp(a._posX, b._posX, r);
            ret._posY = Mathf.Lerp(a._posY, b._posY, r);
            ret._wscale = Mathf.Lerp(a._wscale, b._wscale, r);
            ret._hscale = Mathf.Lerp(a._hscale, b._hscale, r);
            ret._rotation = Mathf.Lerp(a._rotation, b._rotation, r);
            ret._opacity = Mathf.Lerp(a._opacity, b._opacity, r);

            return ret;
        }
    };
};
