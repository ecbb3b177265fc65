// Stand-in for the BepInEx plugin loader's API (BepInEx, BepInEx.Logging): the plugin attribute, the plugin
// base class and its logger, which writes to the engine's log. The loader itself is not here: the host example
// does its part.
using System;
using System.Reflection;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        protected BaseUnityPlugin() => Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public void LogInfo(object data) => UnityEngine.Debug.Log($"[Info   :{SourceName}] {data}");
        public void LogWarning(object data) => UnityEngine.Debug.Log($"[Warning:{SourceName}] {data}");
    }
}
