// Stand-in for BepInEx 5, the plug-in loader: the plug-in attribute and base class, and a
// log source that writes to the console.
using System;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.Name = Name; }
        public string Name { get; private set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin() { Logger = new Logging.ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name); }

        protected Logging.ManualLogSource Logger { get; private set; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName) { _sourceName = sourceName; }

        public void LogInfo(object data) { Console.WriteLine("[Info:" + _sourceName + "] " + data); }
    }
}
