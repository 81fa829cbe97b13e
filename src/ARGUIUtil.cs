/*
 * Builds dictionaries of ARGUITexture entries from resources. The sources are a space-separated
 * layout text, a PSD-export JSON with optional keyframe JSON, or a single image swapped in by name
 * from resources or a URL. One component on the GameObject named SystemGUIUtil, found or created
 * by GetManager, owns a path-to-texture cache shared by these loaders. It also owns an
 * ARGUITextureLoader that its Update pumps each frame. The static methods fill the caller's
 * dictionary through that manager, so URL images only finish while the manager object is in the
 * scene and updating.
 */
using UnityEngine;
using System.Collections.Generic;
using System.IO;
using System;
using MiniJSON;

// GUITextureで画像を管理するためのデータを読み込む
public class ARGUIUtil : MonoBehaviour {
    // 外来の画像はリソースを複数重複することがあるため、重複プールを作成
    private Dictionary<string, Texture> g_DupPool = new Dictionary<string, Texture>();
    /// <summary>
    /// Queue for URL images added by ReloadImageWWW.
    /// </summary>
    private ARGUITextureLoader g_Loader = new ARGUITextureLoader();

    //****************************************************************
    // 追従式オブジェクトのマネージャを取得する
    //****************************************************************
    public static ARGUIUtil GetManager()
    {
        // The manager is looked up by object name on each call, so callers share one instance
        // without keeping a reference.
        GameObject gobj = GameObject.Find("SystemGUIUtil");
        ARGUIUtil up = null;
        if (gobj != null)
        {
            up = gobj.GetComponent<ARGUIUtil>();
        }
        if (gobj != null && up != null)
        {
            return up;
        }
        // オブジェクトがあるのにコンポーネントが無い場合は作り直す
        if (gobj != null)
        {
            GameObject.Destroy(gobj);
        }

        // オブジェクト作成
        gobj = new GameObject("SystemGUIUtil");
        gobj.AddComponent<ARGUIUtil>();
        up = gobj.GetComponent<ARGUIUtil>();
        return up;
    }

    // 毎フレーム呼び出し
    private void Update()
    {
        // 画像読み込みキューを処理
        g_Loader.Update();
    }

    //****************************************************************
    // GUI画像を削除
    //****************************************************************
    static public void ResetGUITexture()
    {
        var mgr = GetManager();
        // Only the cache is cleared. Entries already handed out keep their textures, and the next
        // GetTexture call loads from resources again.
        mgr.g_DupPool.Clear();
    }

    //****************************************************************
    // 重複プールを使って、画像を取得
    //****************************************************************
    private Texture GetTexture(string _filename)
    {
        // A cached path returns the same Texture instance, so images that share a file share one
        // texture.
        if (g_DupPool.ContainsKey(_filename)) return g_DupPool[_filename];

        // 画像を登録
        Texture _tex = ARResource.Load(_filename, typeof(Texture)) as Texture;
        // A failed load is not cached, so the same path is tried again on the next call.
        if (_tex != null)
        {
            g_DupPool.Add(_filename, _tex);
        }

        return _tex;
    }

    //****************************************************************
    // 文字数調整（設定ファイルを作成したツールの問題で、スペースが２つ以上はいるおそれがある）
    //****************************************************************
    static private string[] AdjustColumns(string[] _column)
    {
        // Splitting on single spaces turns a run of spaces into empty entries: "a  b" gives a,
        // empty, b, and dropping the empties leaves a and b.
        List<string> _result = new List<string>();
        _result.Clear();
        for (int i = 0; i < _column.Length; ++i)
        {
            // 空っぽだった場合は無視
            if (_column[i].Length <= 0) continue;

            // 先頭がスペースだったら無視
            if (_column[i][0] == ' ') continue;

            _result.Add(_column[i]);
        }
        return _result.ToArray();
    }

    //****************************************************************
    // GUI画像を作成
    //****************************************************************
    static public void LoadGUIImages(Dictionary<string, ARGUITexture> _result, string _filename)
    {
        var mgr = GetManager();

        // ディレクトリのパスを切り出し
        string dirname = Path.GetDirectoryName(_filename);

        // カンマ区切り情報を生成
        TextAsset _csv = ARResource.Load(_filename, typeof(TextAsset)) as TextAsset;
        // The text asset must exist. Each line holds a name and a file, then an optional width and
        // height, then optional left top right bottom pixel coordinates, all separated by spaces.
        StringReader sr = new StringReader(_csv.text);
        string line = string.Empty;
        while (true)
        {
            line = sr.ReadLine();
            if (line == null) break;

            string[] clmn = AdjustColumns(line.Split((char.Parse(" "))));
            // Lines with fewer than two columns, such as blank lines, are skipped.
            if (clmn.Length < 2) continue;
            if (clmn[0].Contains("//"))
            {
                // コメント行なので、スキップ
                continue;
            }

            //--------------------------------------------------
            // インスタンス
            string imagename = clmn[0];
            ARGUITexture _image = new ARGUITexture();
            // The entry is added before the texture is checked, so a name whose file fails to load
            // is still present with a null image; a repeated name makes Dictionary.Add throw.
            _result.Add(imagename, _image);
            //--------------------------------------------------
            // テクスチャ
            // 拡張子要らない
            string filename = Path.GetFileNameWithoutExtension(clmn[1]);
            // The texture is a resource next to the layout file, without its extension: a file
            // column btn.png in gui/menu.txt loads gui/btn.
            _image.image = mgr.GetTexture(dirname + "/" + filename);
            // assetname keeps the column exactly as written.
            _image.assetname = clmn[1];
            if (_image.image == null) continue;
            _image.width = _image.image.width;
            _image.height = _image.image.height;
            _image.region = new Rect(0.0f, 0.0f, 1.0f, 1.0f);
            _image.progress = 1.0f;
            _image.pos = Vector2.zero;
            _image.opacity = 1.0f;
            // Without size columns the entry keeps the texture's pixel size and the whole texture
            // as its region.
            if (clmn.Length <= 2) continue;

            //--------------------------------------------------
            // 画像の大きさをX Y Width Heightで指定
            if (Convert.ToSingle(clmn[2]) > 0.0f) _image.width = Convert.ToSingle(clmn[2]);
            if (Convert.ToSingle(clmn[3]) > 0.0f) _image.height = Convert.ToSingle(clmn[3]);

            //--------------------------------------------------
            // テクスチャから画像を切り出し
            if (clmn.Length <= 4) continue;
            // Pixel coordinates count from the top-left, while UV y runs from the bottom, so y is
            // flipped. On a 256x256 texture, 0 0 128 64 gives x 0 to 0.5 and y 0.75 to 1. All four
            // crop columns are expected together.
            _image.region = Rect.MinMaxRect(
                Convert.ToSingle(clmn[4]) / (float)_image.image.width,
                1.0f - Convert.ToSingle(clmn[7]) / (float)_image.image.height,
                Convert.ToSingle(clmn[6]) / (float)_image.image.width,
                1.0f - Convert.ToSingle(clmn[5]) / (float)_image.image.height
            );

            // A size column of 0 or less takes the crop box's pixel size instead, 128 by 64 in the
            // example above.
            if (Convert.ToSingle(clmn[2]) <= 0.0f) _image.width = Convert.ToSingle(clmn[6]) - Convert.ToSingle(clmn[4]);
            if (Convert.ToSingle(clmn[3]) <= 0.0f) _image.height = Convert.ToSingle(clmn[7]) - Convert.ToSingle(clmn[5]);
        }
    }

    static private float GetNumber(object o)
    {

        // MiniJSON returns whole numbers as Int64 and others as Double; any other value, such as a
        // string, gives 0.
        if (o.GetType() == typeof(System.Int64))
        {
            // 3.4.x から大きい型の数値を扱うようになった
            return (System.Int64)o;
        }
        else if (o.GetType() == typeof(System.Double))
        {
            // PSDToSpriteの形式では、モーション情報の浮動小数点情報はdoubleで保存される。
            // 不要なファイルサイズの増大を招くので、floatで指定すること
            return (float)(System.Double)o;
        }
        return 0.0f;
    }

    static public void LoadGUIPSD(Dictionary<string, ARGUITexture> _result, string _basedir, string _filename, float baseW = 960.0f, float baseH = 640.0f)
    {
        var mgr = GetManager();

        // image
        TextAsset _json = ARResource.Load(_basedir + _filename + "/_json", typeof(TextAsset)) as TextAsset;
        var _root = MiniJSON.Json.Deserialize(_json.text) as Dictionary<string, object>;
        // count, w and h, and each layer's x, y, w, h and opacity, must be whole numbers, since
        // they are cast straight to Int64.
        int _count = (int)(System.Int64)_root["count"];
        // Positions and sizes are rescaled from the document size to the base size; a base of 0 or
        // less keeps the original pixels. baseW 960 over a 1920-wide document gives 0.5, so a
        // layer at x 101 with width 33 lands at 50 with width 17. The position is truncated and
        // the size rounded up.
        float _rateW = (baseW > 0.0f) ? (baseW / (System.Int64)_root["w"]) : 1.0f;
        float _rateH = (baseH > 0.0f) ? (baseH / (System.Int64)_root["h"]) : 1.0f;
        for (int i = 0; i < _count; i++)
        {
            // Layers are keyed by their index as a string, "0" up to count minus one.
            var _obj = _root["" + i] as Dictionary<string, object>;
            ARGUITexture _image = new ARGUITexture();
            _image.assetname = (string)_obj["name"];
            _image.pathname = (_obj.ContainsKey("pathname")) ? (string)_obj["pathname"] : (string)_obj["name"];
            _image.pos = new Vector2(
                            (int)((System.Int64)_obj["x"] * _rateW),
                            (int)((System.Int64)_obj["y"] * _rateH));
            _image.width = Mathf.CeilToInt((System.Int64)_obj["w"] * _rateW);
            _image.height = Mathf.CeilToInt((System.Int64)_obj["h"] * _rateH);
            // Opacity is stored as a whole percentage, so 75 becomes 0.75.
            _image.opacity = (int)(System.Int64)_obj["opacity"] * 0.01f;
            _image.region = new Rect(0.0f, 0.0f, 1.0f, 1.0f);
            _image.progress = 1.0f;
            _image.baseurl = string.Empty;
            // 画像を割り当てる
            _image.image = mgr.GetTexture(_basedir + _image.assetname);

            // Only the first layer with a given name is kept; later ones are logged and dropped.
            if (!_result.ContainsKey(_image.assetname))
            {
                // 同じアセットが複数あった場合のため
                _result.Add(_image.assetname, _image);
            }
            else
            {
                Debug.Log("PSD layer name conflict : " + _image.assetname);
            }
        }

        // motion
        _json = ARResource.Load(_basedir + _filename + "/_motion_json", typeof(TextAsset)) as TextAsset;
        // The motion file is optional; without it the layers are returned with no keyframes.
        if (_json == null) return;
        _root = MiniJSON.Json.Deserialize(_json.text) as Dictionary<string, object>;
        _count = (int)(System.Int64)_root["count"];
        // The motion file carries its own document size, so its rates are recomputed and may
        // differ from the layer file's.
        _rateW = (baseW > 0.0f) ? (baseW / (System.Int64)_root["w"]) : 1.0f;
        _rateH = (baseH > 0.0f) ? (baseH / (System.Int64)_root["h"]) : 1.0f;

        for (int i = 0; i < _count; ++i)
        {
            // Missing indices are skipped, so the numbering may have gaps.
            if (!_root.ContainsKey("" + i)) continue;

            var _obj = _root["" + i] as Dictionary<string, object>;
            var name = _obj["Name"] as string;
            // Name must match a layer loaded above, or the dictionary lookup throws.
            var _image = _result[name];
            _image.motionDuration = GetNumber(_obj["MotionDuration"]);
            // MotionCurve becomes the exponent that GetMotion hands to Motion.Lerp.
            _image.motionCurve = GetNumber(_obj["MotionCurve"]);

            var n = (int)((System.Int64)_obj["MotionCount"]);
            for (int j = 0; j < n; j++)
            {
                if (!_obj.ContainsKey("" + j)) continue;

                var _keyframe = _obj["" + j] as Dictionary<string, object>;
                ARGUITexture.Motion.TYPE type;
                if (_keyframe.ContainsKey("Type"))
                {
                    // Type is a bitmask using Motion.TYPE's values, so 9 means position and
                    // opacity.
                    type = (ARGUITexture.Motion.TYPE)((int)((System.Int64)_keyframe["Type"]));
                }
                else
                {
                    // タイプ情報ない場合は、情報で持っているとみなす（古いモーション情報を処理するため）
                    type = ARGUITexture.Motion.TYPE.ALL;
                }

                // Every value field is read whatever the type, so each keyframe object must
                // contain all seven keys. Only positions are rescaled; scales, rotation and
                // opacity are used as stored.
                var _time = GetNumber(_keyframe["Time"]);
                var _posX = GetNumber(_keyframe["PosX"]) * _rateW;
                var _posY = GetNumber(_keyframe["PosY"]) * _rateH;
                var _wScale = GetNumber(_keyframe["wScale"]);
                var _hScale = GetNumber(_keyframe["hScale"]);
                var _rotation = GetNumber(_keyframe["Rotation"]);
                var _opacity = GetNumber(_keyframe["Opacity"]);

                // Each flagged channel becomes a key at the same time, and AllocKey merges them
                // into one keyframe.
                if ((type & ARGUITexture.Motion.TYPE.POSITION) == ARGUITexture.Motion.TYPE.POSITION)
                {
                    _image.AddMotionPosition(_time, _posX, _posY);
                }
                if ((type & ARGUITexture.Motion.TYPE.SCALE) == ARGUITexture.Motion.TYPE.SCALE)
                {
                    _image.AddMotionScale(_time, _wScale, _hScale);
                }
                if ((type & ARGUITexture.Motion.TYPE.ROTATION) == ARGUITexture.Motion.TYPE.ROTATION)
                {
                    _image.AddMotionRotation(_time, _rotation);
                }
                if ((type & ARGUITexture.Motion.TYPE.OPACITY) == ARGUITexture.Motion.TYPE.OPACITY)
                {
                    _image.AddMotionOpacity(_time, _opacity);
                }
            }
        }
    }

    static public void SaveGUIMotion(Dictionary<string, ARGUITexture> _result, string _basedir, string _filename, float baseW = 640.0f, float baseH = 960.0f)
    {
    }

    //****************************************************************
    // GUI画像を差し替え
    //
    // 別ファイルを差し込む
    //****************************************************************
    static public void ReloadImage(Dictionary<string, ARGUITexture> _result, string name, string _basedir, string assetname, int fixedWidth = 0, int fixedHeight = 0)
    {
        // Nothing changes when name already shows this asset. Otherwise the old entry is removed
        // before loading, so if the new texture fails to load, the name is left absent.
        if (_result.ContainsKey(name))
        {
            var image = _result[name];
            if (image.assetname == assetname)
            {
                // 画像が差し替わってない
                return;
            }
        }
        // 新たに差し込む必要がある
        if (_result.ContainsKey(name))
        {
            var image = _result[name];
            if (image.assetname != assetname)
            {
                // 古い画像を破棄
                _result.Remove(name);
            }
            else
            {
                // 同じアセットはスキップ
                return;
            }
        }

        // The texture is loaded with ARResource.Load directly, not through the manager's shared
        // cache.
        Texture _tex = ARResource.Load(_basedir + assetname, typeof(Texture)) as Texture;
        if (_tex != null)
        {
            ARGUITexture _image = new ARGUITexture();
            _image.assetname = assetname;
            // 画像を割り当てる
            _image.image = _tex;

            _result.Add(name, _image);

            // default setting
            _image.assetname = assetname;
            // A fixed size of 0 or less means the texture's own pixel size.
            _image.width = (fixedWidth <= 0) ? _image.image.width : fixedWidth;
            _image.height = (fixedHeight <= 0) ? _image.image.height : fixedHeight;
            _image.region = new Rect(
                                    0.0f,
                                    0.0f,
                                    1.0f,
                                    1.0f
                                );
            _image.progress = 1.0f;
            _image.pos = Vector2.zero;
            _image.opacity = 1.0f;
        }
    }

    //****************************************************************
    // GUI画像を差し替え（URL指定）
    //****************************************************************
    static public void ReloadImageWWW(Dictionary<string, ARGUITexture> _result, string name, string _baseurl, string assetname, int fixedWidth = 0, int fixedHeight = 0)
    {
        // A null asset name leaves the dictionary untouched.
        if (assetname == null) return;

        var mgr = GetManager();
        // Replacement follows the same rule as ReloadImage, but the new entry is added at once,
        // before any pixels arrive.
        if (_result.ContainsKey(name))
        {
            var image = _result[name];
            if (image.assetname == assetname)
            {
                // 画像が差し替わってない
                return;
            }
        }
        if (_result.ContainsKey(name))
        {
            var image = _result[name];
            if (image.assetname != assetname)
            {
                // 古い画像を破棄
                _result.Remove(name);
            }
            else
            {
                // 同じアセットはスキップ
                return;
            }
        }

        ARGUITexture _image = new ARGUITexture();
        _image.assetname = assetname;
        // 画像を割り当てる
        _image.image = null;

        _result.Add(name, _image);

        // default setting
        _image.assetname = assetname;
        // サイズはリソースを読み込んでから計算
        _image.width = (fixedWidth <= 0) ? 1 : fixedWidth;
        _image.height = (fixedHeight <= 0) ? 1 : fixedHeight;
        _image.region = new Rect(
                                0.0f,
                                0.0f,
                                1.0f,
                                1.0f
                            );
        // Progress starts at 0 and is raised by the loader; image stays null until the download
        // completes.
        _image.progress = 0.0f;
        // The loader requests baseurl + assetname + ".png", so assetname is given without an
        // extension.
        _image.baseurl = _baseurl;
        _image.pos = Vector2.zero;
        _image.opacity = 1.0f;

        // Queued on the shared manager; the download starts on a later manager Update, after
        // earlier queued entries are done.
        mgr.g_Loader.Add(_image);
    }
};
