/*
 * Downloads PNG textures for queued ARGUITexture entries with one WWW request at a time, driven by
 * calling Update each frame. Requests always target the head of the queue. When a request
 * completes, the texture and size are filled in and the entry leaves the queue.
 */
using UnityEngine;
using System.Collections.Generic;

// GUI用の画像保持クラス
public class ARGUITextureLoader
{
    private WWW www = null;
    /// <summary>
    /// Asset name of the request in flight; empty means none is pending, so a new request starts.
    /// </summary>
    private string assetname = string.Empty;
    private string url = string.Empty;
    private List<ARGUITexture> list = new List<ARGUITexture>();

    public ARGUITextureLoader()
    {
    }

    // 新たに読み込みリクエストを追加
    public void Add(ARGUITexture obj)
    {
        list.Add(obj);
    }

    // 毎フレーム呼び出し
    public void Update()
    {
        // 失敗していたら次に挑戦
        if (www != null && www.error != null && list.Count > 0)
        {
            // On error the head entry moves to the back, so the next request targets another entry
            // and the failed one is retried later.
            assetname = string.Empty;
            ARGUITexture obj = list[0];
            list.Remove(obj);
            list.Add(obj);
        }

        // 既存の情報を更新
        bool done = (www != null && www.progress >= 1.0f && www.isDone);
        foreach (var obj in list)
        {
            if (www == null) break;
            if (assetname.Length <= 0) break;
            if (obj.assetname != assetname) continue;

            obj.progress = www.progress;

            // 読み込み完了
            if (done)
            {
                obj.image = www.texture;
                // サイズはユーザー指定を元に変化する
                obj.width = (obj.width != 1.0f) ? obj.width : obj.image.width;
                obj.height = (obj.height != 1.0f) ? obj.height : obj.image.height;
                list.Remove(obj);
                break;
            }
        }

        // リスト中に読み込み対象が無ければリクエストを
        if (done || assetname.Length <= 0)
        {
            // リクエスト発行
            if (list.Count > 0)
            {
                ARGUITexture obj = list[0];
                assetname = obj.assetname;
                url = obj.baseurl + obj.assetname + ".png";
                if (www != null) www.Dispose();
                www = new WWW(url);
            }
        }
    }
};
