using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace War.Base
{
    /// <summary>
    /// A files list: each file's path with its hash fields, as files.txt and a patch list hold them
    /// under "list".
    /// </summary>
    public class hashCheck
    {
        public Dictionary<string, string[]> list = new Dictionary<string, string[]>();
        public bool isDirty;

        public static hashCheck Parse(string text)
        {
            var json = (Dictionary<string, object>)MiniJSON.Json.Deserialize(text);
            var hash = new hashCheck();
            object files;
            if (json != null && json.TryGetValue("list", out files))
            {
                foreach (var item in (Dictionary<string, object>)files)
                {
                    hash.list[item.Key] = ((List<object>)item.Value).Select(v => System.Convert.ToString(v)).ToArray();
                }
            }
            return hash;
        }

        /// <summary>
        /// Called from the unpack thread too.
        /// </summary>
        public void Update(string key, string[] value)
        {
            lock (this)
            {
                list[key] = value;
                isDirty = true;
            }
        }
    }

    /// <summary>
    /// Keeps files.txt in the downloading folder in step with the persistent files list.
    /// </summary>
    public class AssetsSync
    {
        public static readonly AssetsSync Instance = new AssetsSync();

        public string m_BaseDownloadingPath;

        public void UpdateFileTxt(hashCheck hash)
        {
            if (hash == null || !hash.isDirty)
                return;
            string text;
            lock (hash)
            {
                text = ToJson(hash);
                hash.isDirty = false;
            }
            File.WriteAllText(Path.Combine(m_BaseDownloadingPath, "files.txt"), text);
        }

        public static string ToJson(hashCheck hash)
        {
            lock (hash)
            {
                var files = hash.list.ToDictionary(item => item.Key, item => (object)item.Value);
                return MiniJSON.Json.Serialize(new Dictionary<string, object> { { "list", files } });
            }
        }
    }

    /// <summary>
    /// The files lists of the last update: the server's, the streaming assets' and the persistent
    /// folder's.
    /// </summary>
    public static class AssetBundleManager
    {
        public static hashCheck hashRemote;
        public static hashCheck hashStreamingAssets;
        public static hashCheck hashPersistent;
    }
}
