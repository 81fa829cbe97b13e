// Stand-in for Unity's WWW and WWWForm (UnityEngine): real HTTP GET, or POST of the form's fields, through
// HttpClient in the background; the game polls isDone or yields the WWW in a coroutine. LoadFromCacheOrDownload
// records (url, version) in Caching once downloaded; assetBundle reads the bytes as a zip laid out as in Resources/.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class WWWForm
    {
        internal readonly List<KeyValuePair<string, string>> m_Fields = new List<KeyValuePair<string, string>>();
        public void AddField(string fieldName, string value) { m_Fields.Add(new KeyValuePair<string, string>(fieldName, value ?? string.Empty)); }
        public void AddField(string fieldName, int i) { AddField(fieldName, i.ToString()); }
    }

    public class WWW : IDisposable
    {
        static readonly HttpClient s_Client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        volatile bool m_Done;
        byte[] m_Bytes = new byte[0];
        string m_Error;

        public string url { get; private set; }
        public WWW(string url) : this(url, (WWWForm)null) { }
        public WWW(string url, WWWForm form) : this(url, form, -1) { }
        WWW(string url, WWWForm form, int cacheVersion)
        {
            this.url = url;
            Task.Run(async () =>
            {
                try
                {
                    var response = form == null ? await s_Client.GetAsync(url) : await s_Client.PostAsync(url, new FormUrlEncodedContent(form.m_Fields));
                    m_Bytes = await response.Content.ReadAsByteArrayAsync();
                    if (!response.IsSuccessStatusCode) m_Error = (int)response.StatusCode + " " + response.ReasonPhrase;
                }
                catch (Exception e) { m_Error = e.Message; }
                if (m_Error == null && cacheVersion >= 0) Caching.s_Cached.TryAdd(url + "#" + cacheVersion, true);
                m_Done = true;
            });
        }
        /// <summary>
        /// This always downloads, even when Caching already holds this url and version, unlike
        /// Unity, which loads a cached bundle without fetching it again.
        /// </summary>
        public static WWW LoadFromCacheOrDownload(string url, int version) { return new WWW(url, null, version); }

        public bool isDone { get { return m_Done; } }
        /// <summary>
        /// Progress is only ever 0 or 1 here, with nothing partial during the download, unlike
        /// Unity's WWW, which reports the fraction received.
        /// </summary>
        public float progress { get { return m_Done ? 1f : 0f; } }
        public string error { get { return m_Done ? m_Error : null; } }
        public byte[] bytes { get { return m_Bytes; } }
        public string text { get { return Encoding.UTF8.GetString(m_Bytes); } }
        public Texture2D texture
        {
            get
            {
                var tex = new Texture2D(0, 0);
                tex.LoadImage(m_Bytes);
                return tex;
            }
        }
        public AssetBundle assetBundle { get { return m_Done && m_Error == null ? new AssetBundle { name = url, m_Bytes = m_Bytes } : null; } }
        public void Dispose() { }
    }
}
