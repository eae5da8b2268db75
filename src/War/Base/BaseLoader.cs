using UnityEngine;

namespace War.Base
{
    /// <summary>
    /// Where the game's assets are read from: the persistent folder that updates are written to, and
    /// the streaming assets shipped with the build.
    /// </summary>
    public static class BaseLoader
    {
        public static string GetBasePersistentUrl()
        {
            return "file://" + Application.persistentDataPath + "/";
        }

        public static string GetStreamingAssetsPath()
        {
            return "file://" + Application.streamingAssetsPath + "/";
        }

        /// <summary>
        /// The folder of the platform's asset bundles on the update server, put in place of $platform.
        /// </summary>
        public static string GetPlatformFolderForAssetBundles()
        {
            switch (Application.platform)
            {
                case RuntimePlatform.Android:
                    return "Android";
                case RuntimePlatform.IPhonePlayer:
                    return "iOS";
                case RuntimePlatform.WindowsPlayer:
                case RuntimePlatform.WindowsEditor:
                    return "Windows";
                case RuntimePlatform.OSXPlayer:
                case RuntimePlatform.OSXEditor:
                    return "OSX";
                default:
                    return "Linux";
            }
        }
    }

    public static class Utility
    {
        /// <summary>
        /// Compares dotted versions part by part, as numbers: 1.0.10 is higher than 1.0.9, and a
        /// missing part counts as 0.
        /// </summary>
        public static bool VersionIsHigher(string version, string than)
        {
            var a = version.Split('.');
            var b = than.Split('.');
            for (int i = 0; i < a.Length || i < b.Length; i++)
            {
                long x = i < a.Length ? long.Parse(a[i]) : 0;
                long y = i < b.Length ? long.Parse(b[i]) : 0;
                if (x != y)
                    return x > y;
            }
            return false;
        }
    }
}
