// Stand-in for Unity's application, device and logging classes (UnityEngine): a desktop player that draws nothing,
// or the platform named by the setting UNITY_PLATFORM (such as `Android`); the host presses keys through Input,
// PlayerPrefs live in memory.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RuntimePlatform { IPhonePlayer = 8, Android = 11, LinuxPlayer = 13 }
    public enum NetworkReachability { NotReachable, ReachableViaLocalAreaNetwork = 2 }
    public enum SystemLanguage { English = 10, Japanese = 22, Korean = 23, Unknown = 42 }
    public enum AndroidActivityIndicatorStyle { Large = 0 }
    public enum KeyCode { Escape = 27 }
    public enum EventType { Repaint = 7, repaint = 7, Layout = 8 }

    public static class Application
    {
        public static bool isEditor { get { return false; } }
        public static bool isPlaying { get { return true; } }
        public static RuntimePlatform platform
        {
            get
            {
                var name = Environment.GetEnvironmentVariable("UNITY_PLATFORM");
                return string.IsNullOrEmpty(name) ? RuntimePlatform.LinuxPlayer : (RuntimePlatform)Enum.Parse(typeof(RuntimePlatform), name);
            }
        }
        /// <summary>
        /// Always reports a LAN connection. Unity reports the device's real connection, including
        /// NotReachable when it is offline.
        /// </summary>
        public static NetworkReachability internetReachability { get { return NetworkReachability.ReachableViaLocalAreaNetwork; } }
        public static SystemLanguage systemLanguage { get { return SystemLanguage.English; } }
        public static void Quit() { PlayerLoop.QuitRequested = true; }
        public static void OpenURL(string url) { Debug.Log("Application.OpenURL : " + url); }
        /// <summary>
        /// Only logs the index, so the current objects stay as they are. Unity loads the scene with
        /// that build index and destroys the current scene's objects.
        /// </summary>
        public static void LoadLevel(int index) { Debug.Log("Application.LoadLevel : " + index); }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogWarning(object message) { Console.WriteLine(message); }
        public static void LogError(object message) { Console.Error.WriteLine(message); }
        public static void LogException(Exception exception) { Console.Error.WriteLine(exception); }
    }

    public static class Screen
    {
        public static int width { get; private set; } = 960;
        public static int height { get; private set; } = 640;
        /// <summary>
        /// The size changes at once and fullscreen is ignored; Unity switches the resolution at the
        /// end of the frame.
        /// </summary>
        public static void SetResolution(int w, int h, bool fullscreen) { width = w; height = h; }
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> s_Released = new HashSet<KeyCode>();
        // The host releases a key: GetKeyUp answers true for it during the next frame.
        public static void ReleaseKey(KeyCode key) { s_Released.Add(key); }
        public static bool GetKeyUp(KeyCode key) { return s_Released.Contains(key); }
        internal static void EndFrame() { s_Released.Clear(); }
    }

    public class Event
    {
        public static Event current { get; internal set; } = new Event();
        public EventType type = EventType.Layout;
    }

    public static class SystemInfo
    {
        public static string deviceName { get { return Environment.MachineName; } }
        public static string deviceUniqueIdentifier { get { return Environment.MachineName + "-" + Environment.UserName; } }
    }

    public static class Handheld
    {
        public static void SetActivityIndicatorStyle(AndroidActivityIndicatorStyle style) { }
        public static void StartActivityIndicator() { }
        public static void StopActivityIndicator() { }
    }

    public static class PlayerPrefs
    {
        /// <summary>
        /// Values live only as long as the process, so nothing carries over to the next run; Unity
        /// keeps them on disk between runs.
        /// </summary>
        static readonly Dictionary<string, object> s_Values = new Dictionary<string, object>();
        public static bool HasKey(string key) { return s_Values.ContainsKey(key); }
        public static void DeleteKey(string key) { s_Values.Remove(key); }
        public static void SetInt(string key, int value) { s_Values[key] = value; }
        public static void SetString(string key, string value) { s_Values[key] = value; }
        public static int GetInt(string key, int defaultValue = 0) { object v; return s_Values.TryGetValue(key, out v) && v is int i ? i : defaultValue; }
        public static string GetString(string key, string defaultValue = "") { object v; return s_Values.TryGetValue(key, out v) && v is string s ? s : defaultValue; }
    }
}
