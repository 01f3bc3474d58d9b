// Stand-in for the Unity engine: Resources and AssetBundle (no bundle format is readable here, so none ever loads).
using System.Linq;

namespace UnityEngine
{
    public static partial class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live<T>().ToArray();
    }

    public partial class AssetBundle : Object
    {
        AssetBundle() { }
        public static AssetBundle LoadFromMemory(byte[] binary) => null;
        public T LoadAsset<T>(string name) where T : Object => null;
        public string[] GetAllAssetNames() => new string[0];
    }
}
