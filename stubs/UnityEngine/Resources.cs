// Stand-in for Unity's Resources, AssetBundle and Caching (UnityEngine): assets are files in the `Resources` folder
// beside the program (or entries of a bundle's zip laid out the same way), found by path without extension,
// case-insensitively. Text files give a TextAsset, .png/.jpg a Texture2D sized from its header, .wav/.ogg an
// AudioClip, .prefab a GameObject template built from a plain JSON description:
// {"name", "active", "position":[x,y,z], "rotation":[euler x,y,z], "scale":[x,y,z],
//  "components":[{"type":"TypeName", "<field or property>": value, ...}], "children":[...]}.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        public byte[] bytes { get; internal set; }
        public string text { get { return Encoding.UTF8.GetString(bytes); } }
    }

    public class AssetBundle : Object
    {
        internal byte[] m_Bytes;

        public Object LoadAsset(string name, Type type)
        {
            using (var zip = new ZipArchive(new MemoryStream(m_Bytes)))
                foreach (var e in zip.Entries)
                {
                    var assetType = Resources.AssetType(e.FullName);
                    if (assetType == null || (type != null && !type.IsAssignableFrom(assetType)) ||
                        !string.Equals(Path.ChangeExtension(e.FullName, null), name, StringComparison.OrdinalIgnoreCase)) continue;
                    var data = new MemoryStream();
                    using (var s = e.Open()) s.CopyTo(data);
                    // Each call builds a new object from the zip entry, while Unity returns the
                    // same asset again once it has been loaded from the bundle.
                    return Resources.LoadFile(Path.GetFileNameWithoutExtension(e.Name), data.ToArray(), assetType);
                }
            return null;
        }
        /// <summary>
        /// The argument is ignored, so assets already built from the bundle stay usable, whereas
        /// Unity with true also destroys them.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects) { m_Bytes = null; DestroyImmediate(this); }
    }

    public static class Caching
    {
        internal static readonly ConcurrentDictionary<string, bool> s_Cached = new ConcurrentDictionary<string, bool>();
        public static bool IsVersionCached(string url, int version) { return s_Cached.ContainsKey(url + "#" + version); }
    }

    public static class Resources
    {
        static Dictionary<string, List<string>> s_Files;
        static readonly Dictionary<string, Object> s_Loaded = new Dictionary<string, Object>();

        public static Object Load(string path) { return Load(path, null); }
        public static T Load<T>(string path) where T : Object { return (T)Load(path, typeof(T)); }
        public static Object Load(string path, Type type)
        {
            List<string> files;
            if (!Index().TryGetValue(path.Replace('\\', '/').ToLowerInvariant(), out files)) return null;
            foreach (var file in files)
            {
                var assetType = AssetType(file);
                if (assetType == null || (type != null && !type.IsAssignableFrom(assetType))) continue;
                Object asset;
                if (!s_Loaded.TryGetValue(file, out asset) || asset == null)
                    s_Loaded[file] = asset = LoadFile(Path.GetFileNameWithoutExtension(file), File.ReadAllBytes(file), assetType);
                return asset;
            }
            return null;
        }

        public static void UnloadAsset(Object assetToUnload)
        {
            foreach (var key in s_Loaded.Where(p => p.Value == (object)assetToUnload).Select(p => p.Key).ToList()) s_Loaded.Remove(key);
        }

        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            // Only assets cached by Load and objects registered in the scene are listed.
            // Components inside a loaded prefab template and assets taken from bundles are left
            // out, unlike Unity, which returns every loaded object of the type.
            var list = s_Loaded.Values.Where(o => type.IsInstanceOfType(o)).ToList();
            foreach (var go in PlayerLoop.SceneObjects())
                list.AddRange(type == typeof(GameObject) ? new Object[] { go } : go.GetComponents(type));
            return list.ToArray();
        }

        static Dictionary<string, List<string>> Index()
        {
            if (s_Files != null) return s_Files;
            s_Files = new Dictionary<string, List<string>>();
            var root = Path.Combine(AppContext.BaseDirectory, "Resources");
            if (!Directory.Exists(root)) return s_Files;
            foreach (var file in Directory.GetFiles(root, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                var rel = Path.GetRelativePath(root, file).Replace('\\', '/');
                var key = (Path.GetDirectoryName(rel).Replace('\\', '/') + "/" + Path.GetFileNameWithoutExtension(rel)).TrimStart('/').ToLowerInvariant();
                if (!s_Files.ContainsKey(key)) s_Files[key] = new List<string>();
                s_Files[key].Add(file);
            }
            return s_Files;
        }

        internal static Type AssetType(string file)
        {
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".txt": case ".json": case ".xml": case ".bytes": case ".csv": return typeof(TextAsset);
                case ".png": case ".jpg": case ".jpeg": return typeof(Texture2D);
                case ".wav": case ".ogg": return typeof(AudioClip);
                case ".prefab": return typeof(GameObject);
            }
            return null;
        }

        internal static Object LoadFile(string name, byte[] data, Type type)
        {
            if (type == typeof(TextAsset)) return new TextAsset { name = name, bytes = data };
            if (type == typeof(Texture2D))
            {
                var tex = new Texture2D(0, 0) { name = name };
                tex.LoadImage(data);
                return tex;
            }
            if (type == typeof(AudioClip))
            {
                // RIFF WAVE: the byte rate at offset 28, the data size in the "data" chunk.
                int rate = data.Length > 32 ? BitConverter.ToInt32(data, 28) : 0;
                return new AudioClip { name = name, length = rate > 0 ? (data.Length - 44) / (float)rate : 0 };
            }
            using (var doc = JsonDocument.Parse(data))
                return BuildObject(doc.RootElement, null);
        }

        static GameObject BuildObject(JsonElement e, Transform parent)
        {
            JsonElement v;
            var comps = e.TryGetProperty("components", out v) ? v.EnumerateArray().ToList() : new List<JsonElement>();
            bool rect = comps.Any(c => c.GetProperty("type").GetString() == "RectTransform");
            var go = new GameObject(e.TryGetProperty("name", out v) ? v.GetString() : "GameObject", rect, true);
            if (e.TryGetProperty("active", out v)) go.m_ActiveSelf = v.GetBoolean();
            if (parent != null) go.transform.SetParent(parent, false);
            if (e.TryGetProperty("position", out v)) go.transform.localPosition = (Vector3)Convert(v, typeof(Vector3));
            if (e.TryGetProperty("rotation", out v)) go.transform.localRotation = Quaternion.Euler((Vector3)Convert(v, typeof(Vector3)));
            if (e.TryGetProperty("scale", out v)) go.transform.localScale = (Vector3)Convert(v, typeof(Vector3));
            foreach (var c in comps)
            {
                var type = FindType(c.GetProperty("type").GetString());
                var comp = typeof(Transform).IsAssignableFrom(type) ? go.transform : go.AddComponent(type);
                Apply(comp, c);
            }
            if (e.TryGetProperty("children", out v))
                foreach (var child in v.EnumerateArray()) BuildObject(child, go.transform);
            return go;
        }

        static readonly Dictionary<string, Type> s_Types = new Dictionary<string, Type>();
        static Type FindType(string name)
        {
            Type t;
            if (s_Types.TryGetValue(name, out t)) return t;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                foreach (var candidate in asm.GetTypes())
                    if (typeof(Component).IsAssignableFrom(candidate) && (candidate.Name == name || candidate.FullName == name)) t = candidate;
            if (t == null) throw new InvalidOperationException("Resources: no component type " + name);
            return s_Types[name] = t;
        }

        // Sets each member named in the JSON object on the target: a field or a settable property, public or not.
        static void Apply(object target, JsonElement e)
        {
            foreach (var p in e.EnumerateObject())
            {
                if (p.Name == "type") continue;
                for (var t = target.GetType(); t != null; t = t.BaseType)
                {
                    const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                    var f = t.GetField(p.Name, flags);
                    if (f != null) { f.SetValue(target, Convert(p.Value, f.FieldType)); break; }
                    var prop = t.GetProperty(p.Name, flags);
                    if (prop != null && prop.CanWrite) { prop.SetValue(target, Convert(p.Value, prop.PropertyType)); break; }
                }
            }
        }

        // JSON to a member's type: numbers, strings, enums by name, Unity structs as arrays of their fields, arrays and
        // lists, shaders by name, other assets by Resources path, and objects member by member.
        static object Convert(JsonElement v, Type type)
        {
            if (v.ValueKind == JsonValueKind.Null) return null;
            if (type == typeof(string)) return v.GetString();
            if (type == typeof(bool)) return v.GetBoolean();
            if (type.IsEnum) return Enum.Parse(type, v.GetString());
            if (type.IsPrimitive) return System.Convert.ChangeType(v.GetDouble(), type);
            if (type == typeof(Shader)) return Shader.Find(v.GetString());
            if (type.IsArray || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)))
            {
                var elem = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                var items = v.EnumerateArray().Select(x => Convert(x, elem)).ToList();
                var array = Array.CreateInstance(elem, items.Count);
                for (int i = 0; i < items.Count; i++) array.SetValue(items[i], i);
                return type.IsArray ? array : Activator.CreateInstance(type, array);
            }
            if (type.IsValueType && v.ValueKind == JsonValueKind.Array)
            {
                object s = Activator.CreateInstance(type);
                var fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                int i = 0;
                foreach (var x in v.EnumerateArray()) fields[i++].SetValue(s, System.Convert.ToSingle(x.GetDouble()));
                return s;
            }
            if (typeof(Object).IsAssignableFrom(type) && v.ValueKind == JsonValueKind.String) return Load(v.GetString(), type);
            var obj = Activator.CreateInstance(type, true);
            Apply(obj, v);
            return obj;
        }
    }
}
