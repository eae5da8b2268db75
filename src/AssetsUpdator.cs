/*
 * Brings the game's downloadable content up to date when it starts. Start reads the bundled
 * update.json and any copy in persistent storage, picks the baseline version and update URL, then
 * fetches the server's update.json. From that response it does one of three things: it refreshes
 * only the server list for a reviewing build, it downloads and installs a newer APK, or it
 * downloads each numbered patch's zips in version order. Zips are queued to a background thread
 * that extracts them into the persistent folder and reports back through callbacks and counters
 * that the coroutine polls. On completion, file hash lists from the server, streaming assets and
 * persistent storage are merged and saved, and ms_IsReady is set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MiniJSON;
using UnityEngine;
using System.IO;
using War.Base;
using ICSharpCode.SharpZipLib.Zip;
using System.Threading;
using System.Text.RegularExpressions;
using System.Text;
using War.Script;

/// <summary>
/// Must live on a GameObject so that its Start coroutine runs the whole update. Outside code
/// follows progress through the static delegates and properties.
/// </summary>
public class AssetsUpdator : MonoBehaviour
{
    /// <summary>
    /// During downloads this receives (percent, 100), and after all patch zips are fetched it
    /// receives (0, 0).
    /// </summary>
    public delegate void UpdateProgress(int current,int total);
    public delegate void ErrorCallback (ErrCode code,string message = null);
    public delegate void UpdateCompleteCallback ();
    public delegate void StatusChangedCallback(Status curr);

    /// <summary>
    /// Each code marks the stage that failed. EReinstall is raised when the APK download runs out
    /// of retries, and EUpdateServerInfo when a reviewing build cannot get valid server info.
    /// </summary>
    public enum ErrCode
    {
        ELoadStreamAssetsVersion,
        ERequestRemoteAssetVersion,
        ERequestPatchList,
        EDownloadPatch,
        EReinstall,
        EUpdateServerInfo,
    }

    /// <summary>
    /// Values are assigned through CurrStatus as each stage begins. It stays None until Start loads
    /// the local update.json.
    /// </summary>
    public enum Status
    {
        None,
        LoadingLocalVersionInfo,
        RequestingRemoteVersionInfo,
        RequestingPatchInfo,
        DownloadingPatch,
        WaitingForExtraction,
        UpdateServerInfo,
    }

    /// <summary>
    /// Holds one downloaded zip and the action the extraction thread runs after writing all of the
    /// zip's entries.
    /// </summary>
    private class ZipData
    {
        public byte[] Data;
        public Action callBack;
    }

    /// <summary>
    /// Stays false from Awake until OnUpdateCompleted, and OnDestroy clears it again. The
    /// extraction thread checks it before it takes each next zip.
    /// </summary>
    static bool ms_IsReady = false;
    /// <summary>
    /// Set from CHANNEL_ID in game_config during Awake, then substituted for $CHANNEL_ID in the APK
    /// URL.
    /// </summary>
    private string ChannelStr = "0";
    public const string UPDATE_CONFIG = "update.json";

    /// <summary>
    /// Buffer size used when copying each zip entry to disk.
    /// </summary>
    protected const int TRUNK_SIZE              = 2048;
    /// <summary>
    /// Applies to patch zips and to the APK. In both cases a download gets the first attempt plus 3
    /// retries, so 4 attempts in all before an error is raised.
    /// </summary>
    protected const int DOWNLOAD_RETRY_TIMES    = 3;
    protected const float DOWNLOAD_RETRY_INTERVAL = 3f;

    /// <summary>
    /// Shared by the main thread, which enqueues, and the extraction thread, which dequeues. All
    /// access holds SyncRoot, and Pulse wakes the worker when it is blocked in Monitor.Wait.
    /// </summary>
    protected Queue m_QueueToUnpack = new Queue();
    protected Thread m_ThreadUnpack;
    static Status currStatus;
    public static UpdateProgress OnProgress = null;
    public static Action<string> StartDownloadApk = null;
    public static UpdateProgress OnDownload = null;
    public static Action<bool> IsUpdateDll = null;
    public static ErrorCallback OnError = null;
    public static UpdateCompleteCallback OnCompleted = null;
    public static StatusChangedCallback OnStatusChanged = null;
    public static Dictionary<string,object> UpdateConfig = null;
    /// <summary>
    /// Filled by PrepareHashCheck. hashPersistent is also changed by extraction callbacks on the
    /// worker thread and by CombineHashCheck, and CheckUpdateFileTxt hands it to AssetsSync every
    /// frame.
    /// </summary>
    hashCheck hashRemote = null;
    hashCheck hashStreamingAssets = null;
    hashCheck hashPersistent = null;

    /// <summary>
    /// totalZip grows on the main thread as each zip is queued, and unpackedZip grows in the
    /// worker's callback. HandlePatchsFromServer waits until they are equal, and PrepareHashCheck
    /// resets both.
    /// </summary>
    int totalZip = 0;
    int unpackedZip = 0;
    /// <summary>
    /// Not reset anywhere, so it counts failures across the recursive DownloadApk calls.
    /// </summary>
    int downloadTryTimes = 0;
    /// <summary>
    /// Written by the worker thread and polled by the main thread's WaitUntil, which is why it is
    /// volatile.
    /// </summary>
    volatile string unpackError = null;

    public static bool IsReady
    {
        get
        {
            return ms_IsReady;
        }
    }

    public static Status CurrStatus
    {
        get { return currStatus; }
        // Raises OnStatusChanged on every assignment, even when the value does not change.
        private set
        {
            currStatus = value;
            if (OnStatusChanged != null)
                OnStatusChanged(value);
        }
    }

    /// <summary>
    /// Needs a game_config text asset that contains CHANNEL_ID. It seeds Random with the current
    /// millisecond (0–999), and WWWFromServer uses that Random.
    /// </summary>
    void Awake()
    {
        TextAsset json = Resources.Load<TextAsset>("game_config");
        Dictionary<string, object> configs = (Dictionary<string, object>)MiniJSON.Json.Deserialize(json.text);
        ChannelStr = Convert.ToString(configs["CHANNEL_ID"]);
        ms_IsReady = false;
        UnityEngine.Random.InitState(DateTime.Now.Millisecond);
    }

    /// <summary>
    /// Runs once per frame until StopAllCoroutines at the end of Start, or until the object is
    /// destroyed.
    /// </summary>
    IEnumerator CheckUpdateFileTxt()
    {
        while (true)
        {
            AssetsSync.Instance.UpdateFileTxt(hashPersistent);
            yield return null;
        }
    }

    private IEnumerator Start()
    {
        StartCoroutine(CheckUpdateFileTxt());

        Debug.Log("Starting update");

        string basePersistentUrl = BaseLoader.GetBasePersistentUrl();
        string basePersistentPath = basePersistentUrl.Replace("file://", string.Empty);

        // Started before any download and blocked until the first zip is queued. Any exception
        // ends the thread, and its message is stored in unpackError for HandlePatchsFromServer to
        // report.
        m_ThreadUnpack = new Thread(param => { try { StartUnpackToPersistent(param); } catch (Exception e) { unpackError = e.Message; } });
        m_ThreadUnpack.Start(basePersistentPath);

        Dictionary<string, object> assetsUpdateInfo = null;
        using (WWW assetsUpdateWWW = new WWW(BaseLoader.GetStreamingAssetsPath() + UPDATE_CONFIG))
        {
            CurrStatus = Status.LoadingLocalVersionInfo;

            yield return assetsUpdateWWW;

            if (assetsUpdateWWW.error != null)
            {
                RaiseError(ErrCode.ELoadStreamAssetsVersion, assetsUpdateWWW.error);
                yield break;
            }
            print("streaming assets update.json:" + assetsUpdateWWW.text);

            assetsUpdateInfo = (Dictionary<string, object>)Json.Deserialize(Encoding.ASCII.GetString(assetsUpdateWWW.bytes));
        }

        // Check online version.
        string serverConfigUrl = GetUrlByPlatform((string)assetsUpdateInfo["update_url"],0);
        // Version 0 is passed, so a $version placeholder in update_url becomes "0".
        long assetsVersion = (Int64)assetsUpdateInfo["version"];

        Dictionary<string, object> localUpdateInfo = ReadLocalUpdateInfo(basePersistentPath);
        if (localUpdateInfo != null)
        {
            long localVersion = (Int64)localUpdateInfo["version"];
            // A persistent copy older than the bundled one means a newer build was installed, so
            // all downloaded content is wiped. A newer copy means patches were already applied.
            // For example, bundled 5 and persistent 7 makes 7 the baseline, so patches start at 8.
            if (localVersion < assetsVersion)
                Directory.Delete(basePersistentPath, true);
            else if (localVersion > assetsVersion)
            {
                serverConfigUrl = GetUrlByPlatform((string)localUpdateInfo["update_url"],0);
                assetsVersion = localVersion;
            }
        }

        // Recreates the folder after a wipe or on first run, so that later writes have a target.
        if (!Directory.Exists(basePersistentPath))
            Directory.CreateDirectory(basePersistentPath);

        Dictionary<string, object> serverUpdateInfo = null;
        using (WWW serverConfigWWW = WWWFromServer(serverConfigUrl))
        {
            CurrStatus = Status.RequestingRemoteVersionInfo;
            Debug.Log("Requesting remote asset version..." + serverConfigUrl);
            yield return serverConfigWWW;

            // Even on failure the update is completed. The hash lists are still null at this
            // point, so CombineHashCheck exits at once and the game continues with local content
            // after the error callback.
            if (serverConfigWWW.error != null)
            {
                RaiseError(ErrCode.ERequestRemoteAssetVersion, serverConfigWWW.error);
                Debug.LogFormat("Read server {0} file failed!", serverConfigUrl);
                serverConfigWWW.Dispose();
                yield return OnUpdateCompleted();
                yield break;
            }

            serverUpdateInfo = (Dictionary<string, object>)Json.Deserialize(Encoding.ASCII.GetString(serverConfigWWW.bytes));
            UpdateConfig = serverUpdateInfo;

        }

        // -1 marks an absent reviewing_version on either side.
        var remoteReviewingVersion = -1L;
        if (serverUpdateInfo.ContainsKey("reviewing_version"))
            remoteReviewingVersion = (Int64)serverUpdateInfo["reviewing_version"];
        var localReviewingVersion = -1L;
        if (assetsUpdateInfo.ContainsKey("reviewing_version"))
            localReviewingVersion = (Int64) assetsUpdateInfo["reviewing_version"];

        // When both sides name the same reviewing version, patches and APK checks are skipped. A
        // missing reviewing_server_info_url or invalid server info raises an error and never
        // completes.
        if (localReviewingVersion == remoteReviewingVersion && remoteReviewingVersion != -1)
        {
            UnityEngine.Debug.Log("***REVIEWING APP***");
            bool success = false;
            if (serverUpdateInfo.ContainsKey("reviewing_server_info_url"))
            {
                var serverInfoUrl = (string)serverUpdateInfo["reviewing_server_info_url"];
                yield return UpdateServerInfo(serverInfoUrl);
                success = ServerInfo.Instance.IsValid();
            }
            if (!success)
            {
                RaiseError(ErrCode.EUpdateServerInfo,"Failed to update server info");
                yield break;
            }
            yield return OnUpdateCompleted();
            yield break;
        }

        // Runs before server info and patches, because patch callbacks write into the
        // hashPersistent that it creates.
        yield return PrepareHashCheck((string)serverUpdateInfo["files_url"]);
        if (serverUpdateInfo.ContainsKey("server_info_url"))
        {
            // download server info
            var serverInfoUrl = (string)serverUpdateInfo["server_info_url"];
            yield return UpdateServerInfo(serverInfoUrl);
        }
        
        // Check apk update
        object url;
        if (serverUpdateInfo.TryGetValue("downdload_url", out url))
        {
            // Captures the version just before .apk or .ipa at the URL's end. For example,
            // ".../game_1.2.3.apk" gives group 1 = "1.2.3".
            Match match = Regex.Match((string)url, @"[^/\\]+?(\d+[\d.]+)\.(apk|ipa)$");
            if (match.Success)
            {
                // Only a version above the installed one triggers this. It clears downloaded dlls,
                // downloads the package and ends Start without calling OnUpdateCompleted.
                if (Utility.VersionIsHigher(match.Groups[1].Value, Application.version))
                {
                    if (Directory.Exists(Path.Combine(basePersistentPath, "dlls"))) {
                        Directory.Delete(Path.Combine(basePersistentPath, "dlls"), true);
                    }
                    if (StartDownloadApk != null)
                        StartDownloadApk(match.Groups[1].Value);
                    string channel_url =(string)url;
                    yield return DownloadApk(channel_url.Replace("$CHANNEL_ID",ChannelStr), (val,total)=> { if(OnDownload != null) OnDownload(val,total); });
                    yield break;
                }
            }

        }

        // Check patch update
        Int64 serverVersion = (Int64)serverUpdateInfo["version"];
        // Patch versions between the baseline and the server version are fetched; otherwise the
        // update completes straight away.
        if (serverVersion > assetsVersion)
        {
            yield return StartCoroutine(HandlePatchsFromServer((string)serverUpdateInfo["patch_url"],assetsVersion,serverVersion));
        }else {
            yield return OnUpdateCompleted();
        }
        // Stops CheckUpdateFileTxt, which would otherwise keep running every frame.
        StopAllCoroutines();
    }

    /// <summary>
    /// Substitutes both placeholders. For example, "$platform/p$version.json" with version 8
    /// becomes "&lt;platform folder&gt;/p8.json".
    /// </summary>
    protected string GetUrlByPlatform(string url,long version = 0)
    {
        string new_url = url.Replace("$platform", BaseLoader.GetPlatformFolderForAssetBundles());
        return new_url.Replace("$version",version.ToString());
    }

    /// <summary>
    /// Reconciles the three hash lists for every remote entry. If streaming assets hold the same
    /// hash as the server, the bundled file is current: the persistent entry takes that hash, and a
    /// persistent copy with a different hash is queued for deletion. Otherwise a persistent entry
    /// whose file is gone from disk is dropped. The result is saved through AssetsSync.
    /// </summary>
    IEnumerator CombineHashCheck(hashCheck remote,hashCheck persistent,hashCheck stream)
    {

        // Also covers the early-error path in Start, where the lists were never loaded. When
        // stream is non-null, PrepareHashCheck has already made persistent non-null.
        if (stream == null || remote == null)
            yield break;
        
        var basePersistentUrl = BaseLoader.GetBasePersistentUrl();
        var basePersistentPath = basePersistentUrl.Replace("file://", string.Empty);
        AssetsSync.Instance.m_BaseDownloadingPath = basePersistentPath;
        var ab2Remove = new List<string>();
        foreach (var item in remote.list)
        {
            var key = item.Key;
            var file = Path.Combine(basePersistentPath, key);
            // SequenceEqual compares the hash arrays element by element, not by reference.
            if (stream.list.ContainsKey(key) && stream.list[key].SequenceEqual(remote.list[key]))
            {
                if(persistent.list.ContainsKey(key) && !stream.list[key].SequenceEqual(persistent.list[key]))
                {
                    ab2Remove.Add(key);
                }
                persistent.Update(key, stream.list[key]);
            }
            else if (persistent.list.ContainsKey(key))
            {
                if (!File.Exists(file))
                {
                    persistent.list.Remove(key);
                }
            }
        }
        // Waits one frame between scanning the list and deleting files.
        yield return null;

        foreach (var key in ab2Remove)
        {
            var file = Path.Combine(basePersistentPath, key);
            if (File.Exists(file))
            {
                File.Delete(file);
            }
        }
        AssetsSync.Instance.UpdateFileTxt(persistent);
    }

    /// <summary>
    /// Loads the three hash lists. The remote list is optional, and a failed fetch only logs and
    /// leaves it null. A missing persistent files.txt becomes an empty list. The lists are then
    /// published to AssetBundleManager.
    /// </summary>
    IEnumerator PrepareHashCheck(string fileUrl)
    {
        hashRemote = null;
        hashStreamingAssets = null;
        hashPersistent = null;

        var basePersistentUrl = BaseLoader.GetBasePersistentUrl();
        var basePersistentPath = basePersistentUrl.Replace("file://", string.Empty);
        AssetsSync.Instance.m_BaseDownloadingPath = basePersistentPath;

        // Counters are reset here, so they only cover zips queued by the HandlePatchsFromServer
        // that follows.
        totalZip = 0;
        unpackedZip = 0;
        string currentPatchUrl = fileUrl;
        if (!string.IsNullOrEmpty(fileUrl))
        {
            using (WWW patchInfoWWW = WWWFromServer(currentPatchUrl))
            {

                yield return patchInfoWWW;

                if (patchInfoWWW.error != null)
                {
                    Debug.LogFormat("Download fileUrl list {0} failed!", currentPatchUrl);
                }
                else
                {
                    hashRemote = hashCheck.Parse(patchInfoWWW.text);
                }
            }
        }

        // Plain concatenation, so basePersistentPath must already end with a separator.
        currentPatchUrl = basePersistentPath + "files.txt";
        print("basePersistentPath:" + currentPatchUrl);
        var persistentContent = ReadLocalFile(currentPatchUrl);
        if (!string.IsNullOrEmpty(persistentContent))
        {
            hashPersistent = hashCheck.Parse(persistentContent);
            print("hashPersistent:" + AssetsSync.ToJson(hashPersistent));
        }
        else
        {
            Debug.LogFormat("Download basePersistentPath filetxt {0} failed!", currentPatchUrl);
        }
        // Guarantees a non-null list for the patch callbacks and CombineHashCheck. isDirty starts
        // false because the list matches what is on disk.
        hashPersistent = hashPersistent == null ? new hashCheck() { list = new Dictionary<string, string[]>() } : hashPersistent;
        hashPersistent.isDirty = false;

        currentPatchUrl = BaseLoader.GetStreamingAssetsPath() + "files.txt";
        print("GetStreamingAssetsPath:"+currentPatchUrl);
        using (WWW patchInfoWWW = new WWW(currentPatchUrl))
        {
            yield return patchInfoWWW;

            if (patchInfoWWW.error != null)
            {
                Debug.LogFormat("Download fileUrl list {0} failed!", currentPatchUrl);
            }
            else
            {
                hashStreamingAssets = hashCheck.Parse(patchInfoWWW.text);
            }
        }
        AssetBundleManager.hashRemote = hashRemote;
        AssetBundleManager.hashStreamingAssets = hashStreamingAssets;
        AssetBundleManager.hashPersistent = hashPersistent;
    }

    /// <summary>
    /// Walks versions minVersion+1 through maxVersion; for example, min 5 and max 7 fetch the patch
    /// descriptions for 6 and 7. Each description's text is scanned for DLL paths, read as JSON for
    /// patch_list, and also parsed as a hash list.
    /// </summary>
    protected IEnumerator HandlePatchsFromServer (string patchUrl,Int64 minVersion,Int64 maxVersion)
    {
        List<string> unzipFiles = new List<string>();

        var dllUpdate = false;

        for (Int64 i = minVersion + 1; i <= maxVersion; i++)
        {
            hashCheck patchHash = null;
            string currentPatchUrl = GetUrlByPlatform(patchUrl,i);
            List<object> patchList = null;
            using (WWW patchInfoWWW = WWWFromServer(currentPatchUrl))
            {
                CurrStatus = Status.RequestingPatchInfo;

                yield return patchInfoWWW;

                if (patchInfoWWW.error != null)
                {
                    RaiseError(ErrCode.ERequestPatchList, patchInfoWWW.error);
                    yield break;
                }

                var patchStr = Encoding.ASCII.GetString(patchInfoWWW.bytes);

                if (!dllUpdate)
                {
                    // Matches paths such as "dlls/Game.Logic.dll". Once true it stays true, so
                    // IsUpdateDll fires at most once.
                    dllUpdate = Regex.IsMatch(patchStr, @"dlls/[\w.-]+\.dll");
                    if (dllUpdate && IsUpdateDll != null)
                        IsUpdateDll(dllUpdate);
                }
                var patchInfo = (Dictionary<string, object>)Json.Deserialize(patchStr);
                patchList = (List<object>)patchInfo["patch_list"];
                patchHash = hashCheck.Parse(patchInfoWWW.text);
                print(AssetsSync.ToJson(patchHash));
            }
            foreach (string url in patchList)
            {
                if (StartDownloadApk != null)
                    StartDownloadApk(Regex.Match(url, @"(\d+/[^/]*)\.zip$").Groups[1].Value);
                CurrStatus = Status.DownloadingPatch;
                int retryTimes = DOWNLOAD_RETRY_TIMES;

                WWW patchZip = null;
                string realUrl = GetUrlByPlatform(url, i);
                // The first pass only logs. Each later pass disposes the failed request, spends
                // one retry and waits 3 seconds, and the error is raised when retryTimes drops
                // below 0.
                do
                {
                    if (patchZip != null)
                    {
                        patchZip.Dispose();
                        retryTimes--;
                        if (retryTimes < 0)
                        {
                            string message = string.Format("Retry download path from [{0}] failed", realUrl);
                            RaiseError(ErrCode.EDownloadPatch, message);
                            yield break;
                        }
                        Debug.LogFormat("Retry downloading patch from [{0}]", realUrl);
                        yield return new WaitForSeconds(DOWNLOAD_RETRY_INTERVAL);     
                    }
                    else
                    {
                        Debug.LogFormat("Downloading patch from [{0}]", realUrl);
                    }

                    patchZip = WWWFromServer(realUrl);

                    // Polls every 0.1 seconds and reports progress as a percent of 100.
                    while (!patchZip.isDone && patchZip.error == null)
                    {
                        yield return new WaitForSeconds(0.1f);
                        if (OnProgress != null && patchZip.progress > 0)
                        {
                            OnProgress((int)(patchZip.progress * 100), 100);
                        }                       
                    }
                }
                while (!patchZip.isDone || patchZip.error != null);

                Debug.LogFormat("Download url[{0}] success!", patchZip.url);
                // Counted before queuing, so WaitUntil cannot see the counts as equal until this
                // zip's callback has run.
                totalZip++;
                // Runs on the extraction thread. Every file in this version's patch hash is
                // recorded, once per zip of that version, and the duplicates are removed after all
                // zips are extracted.
                UnpackResToPersistentDataPath(patchZip.bytes, () => {
                    foreach (var key in patchHash.list)
                    {
                        unzipFiles.Add(key.Key);
                        hashPersistent.Update(key.Key, key.Value);
                    }
                    unpackedZip++;
                });
                patchZip.Dispose();
            }
        }

        if (OnProgress != null)
        {
            // (0, 0) signals that all downloads have finished.
            OnProgress(0, 0);
        }
        CurrStatus = Status.WaitingForExtraction;
        // Resumes once every queued zip has called back, or as soon as the worker stores an error.
        yield return new WaitUntil(() =>  { return unpackedZip >= totalZip || unpackError != null; });
        if (unpackError != null)
        {
            RaiseError(ErrCode.EDownloadPatch, unpackError);
            yield break;
        }

        // Sorting puts duplicates next to each other, and the loop removes each earlier copy. For
        // example, ["a","a","b"] becomes ["a","b"]. The list is only logged.
        unzipFiles.Sort();
        int index = 0;
        while (index < unzipFiles.Count-1)
        {
            if (unzipFiles[index] == unzipFiles[index+1])
            {
                unzipFiles.RemoveAt(index);
            }else
            {
                index++;
            }
        }

        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        unzipFiles.ForEach(str => {
            sb.Append(str + " ");
        });
        print("extracting files:"+sb.ToString());

        // When any patch carried a DLL, shows a toast and asks the Android activity to reboot.
        // OnUpdateCompleted is still awaited afterwards.
        if (dllUpdate)
        {
            var unityClass = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
            var activity = unityClass.GetStatic<AndroidJavaObject>("currentActivity");
            activity.Call("toastMessage",I18NManager.GetText("reboot_app"));
            activity.Call("reboot");
            activity.Dispose();
            unityClass.Dispose();
        }
        yield return OnUpdateCompleted();
    }

    /// <summary>
    /// Downloads the package and, on failure, waits 1.6 seconds and retries by calling itself, with
    /// downloadTryTimes shared across the calls. The outer call's own downloader still holds its
    /// error, so only a successful call writes the file.
    /// </summary>
    protected IEnumerator DownloadApk (string url,UpdateProgress downloadProgress)
    {
        WWW downloader = new WWW(url);
        while (!downloader.isDone && downloader.error == null)
        {
            yield return new WaitForSeconds(0.1f);
            if (downloadProgress != null && downloader.progress > 0)
            {
                downloadProgress((int)(downloader.progress * 100), 100);
            }
        }

        if (downloader.error != null)
        {
            if (++downloadTryTimes <= AssetsUpdator.DOWNLOAD_RETRY_TIMES)
            {
                yield return new WaitForSeconds(1.6f);
                Debug.Log(downloader.error);
                yield return DownloadApk(url, downloadProgress);
            }
            else
            {
                RaiseError(ErrCode.EReinstall, downloader.error);
            }
        }

        if (downloader.error == null)
        {
            // Only URLs ending in .apk are saved and installed; any other URL stops here.
            Match match = Regex.Match(url, @"([^/\\]+\.apk)$");
            if (!match.Success)
                yield break;

            
            var basePersistentUrl = BaseLoader.GetBasePersistentUrl();
            var basePersistentPath = basePersistentUrl.Replace("file://", string.Empty);
            string filepath = Path.Combine(basePersistentPath, match.Value);
            Debug.Log("Save Apk: " + filepath);
            // Earlier .apk files in the persistent folder are deleted before the new one is
            // written.
            var oldApkFiles = Directory.GetFiles(basePersistentPath, "*.apk", SearchOption.TopDirectoryOnly);
            foreach (var path in oldApkFiles)
            {
                Debug.Log("delete exist apk "+path);
                File.Delete(path);
            }
            using (FileStream writer = new FileStream(filepath, FileMode.Create, FileAccess.Write))
            {
                // Writes exactly bytesDownloaded bytes.
                writer.Write(downloader.bytes, 0, downloader.bytesDownloaded);
            }

            var unityClass = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
            var activity = unityClass.GetStatic<AndroidJavaObject>("currentActivity");
            // Passes the saved file path to installApk on the current Android activity.
            activity.CallStatic("installApk", filepath);

            activity.Dispose();
            unityClass.Dispose();
        }
        downloader.Dispose();
    }

    /// <summary>
    /// Returns null when the file is missing or unreadable, so Start then keeps the bundled
    /// version. Like files.txt, the path relies on basePersistentPath ending in a separator.
    /// </summary>
    private Dictionary<string,object> ReadLocalUpdateInfo(string basePersistentPath)
    {
        var filepath = basePersistentPath + UPDATE_CONFIG;
        if (!File.Exists(filepath))
            return null;

        try
        {
            var text = File.ReadAllText(filepath);
            return (Dictionary<string, object>)Json.Deserialize(text);
        }
        catch (Exception e)
        {
           
            Debug.LogErrorFormat("Read [{0}] failed! error: {1}", filepath, e.Message);
            return null;
        }
    }

    private string ReadLocalFile(string path)
    {
        if (!File.Exists(path))
            return null;
        
        try
        {
            return File.ReadAllText(path);
        }
        catch (Exception e)
        {
            Debug.LogErrorFormat("Read [{0}] failed! error: {1}", path, e.Message);
            return null;
        }
    }

    private WWW WWWFromServer(string path)
    {
        // Adds "?t=" with the current millisecond and a random value (for example "?t=4170.3254"),
        // so repeated requests for the same path use different URLs.
        var requestUrl = string.Format("{0}?t={1}{2}", path, DateTime.Now.Millisecond,UnityEngine.Random.value);
        requestUrl = Uri.EscapeUriString(requestUrl);
        return new WWW(requestUrl);
    }

    /// <summary>
    /// Producer side of the queue. Pulse is sent while the lock is held, so a worker waiting in
    /// Monitor.Wait wakes after the lock is released.
    /// </summary>
    private void UnpackResToPersistentDataPath (byte[] data,Action callBack)
    {
        ZipData zipdata = new ZipData();
        zipdata.Data = data;
        zipdata.callBack = callBack;
        lock (m_QueueToUnpack.SyncRoot)
        {
            m_QueueToUnpack.Enqueue(zipdata);
            Monitor.Pulse(m_QueueToUnpack.SyncRoot);
        }
    }

    /// <summary>
    /// Worker loop. It takes one zip under the lock, then extracts it without holding the lock, so
    /// the main thread can keep queuing. ms_IsReady is checked only between zips.
    /// </summary>
    private void StartUnpackToPersistent(object param)
    {
        var basePersistentPath = param as string;
        
        while (!ms_IsReady)
        {
            ZipData zip;
            lock (m_QueueToUnpack.SyncRoot)
            {
                while (m_QueueToUnpack.Count <= 0)
                {
                    Monitor.Wait(m_QueueToUnpack.SyncRoot);
                }
                zip = (ZipData)m_QueueToUnpack.Dequeue();
            }

            ZipInputStream zipStream = new ZipInputStream(new MemoryStream(zip.Data));
            for (var zipEntry = zipStream.GetNextEntry(); zipEntry != null; zipEntry = zipStream.GetNextEntry())
            {
                if (zipEntry.IsDirectory)
                    continue;
                // Entries whose resolved path leaves the base folder, such as "../x", are skipped.
                if (!IsInsideFolder(basePersistentPath, Path.Combine(basePersistentPath, zipEntry.Name)))
                {
                    Debug.LogWarningFormat("Skip zip entry [{0}] outside of [{1}]", zipEntry.Name, basePersistentPath);
                    continue;
                }
                // An entry with no folder part yields an empty string, and then no folder is
                // created.
                var dirPath = Path.GetDirectoryName(zipEntry.Name);
                if (dirPath.Length > 0)
                {
                    dirPath = Path.Combine(basePersistentPath, dirPath);
                    if (!Directory.Exists(dirPath))
                        Directory.CreateDirectory(dirPath);
                }
                string filepath = Path.Combine(basePersistentPath, zipEntry.Name);
                using (FileStream writer = new FileStream(filepath, FileMode.Create, FileAccess.Write))
                {
                    byte[] buffData = new byte[TRUNK_SIZE];
                    int size = 0;
                    while (true)
                    {
                        size = zipStream.Read(buffData, 0, TRUNK_SIZE);

                        if (size <= 0)
                            break;

                        writer.Write(buffData, 0, size);
                    }
                }
            }
            zipStream.Close();
            // Called only after every entry is written and the stream closed, so the counters in
            // HandlePatchsFromServer reflect finished files.
            if (zip.callBack != null)
            {
                zip.callBack();
            }
        }
    }

    private static bool IsInsideFolder(string baseFolder, string path)
    {
        // A trailing separator is added so that "/data/game2/x" does not count as inside
        // "/data/game". The comparison is ordinal, so case matters.
        string root = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
        if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()) && !root.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
            root += Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(root, StringComparison.Ordinal);
    }

    private void OnDestroy()
    {
        if (m_ThreadUnpack != null)
        {
            // Abort is needed because the worker may be blocked in Monitor.Wait with nothing
            // queued.
            m_ThreadUnpack.Abort();
            m_ThreadUnpack = null;
        }
        ms_IsReady = false;
    }

    private void RaiseError(ErrCode code,string message = null)
    {
        if (OnError != null)
            OnError(code, message);
    }

    /// <summary>
    /// Merges the hash lists first, so the persistent list is saved before listeners hear of
    /// completion. ms_IsReady is set last.
    /// </summary>
    IEnumerator OnUpdateCompleted()
    {
        yield return CombineHashCheck(hashRemote, hashPersistent, hashStreamingAssets);
        if (OnCompleted != null) {
            OnCompleted();
        }
        ms_IsReady = true;
    }

    /// <summary>
    /// Clears ServerInfo first, so an empty URL, a failed request or bad JSON all leave it empty.
    /// Each server_list entry must have server_id, tcp_ip_port, udp_ip_port, server_name, is_new
    /// and region_id; a missing key makes the dictionary lookup throw.
    /// </summary>
    private IEnumerator UpdateServerInfo(string url)
    {
        ServerInfo.Instance.Clear();

        if (url == null || url == string.Empty)
            yield break;

        Dictionary<string, object> serverInfo;
        using (var www = WWWFromServer(url))
        {
            Debug.LogFormat("Requesting server info from [{0}]", url);

            CurrStatus = Status.UpdateServerInfo;

            yield return www;

            if (www.error != null)
            {
                Debug.LogFormat("WWW error [{0}]!", url);
                yield break;
            }

            serverInfo = (Dictionary<string, object>)MiniJSON.Json.Deserialize(Encoding.UTF8.GetString(www.bytes));    
        }


        if (serverInfo == null)
        {
            Debug.LogFormat("Failed to parse server info [{0}]!", url);
            yield break;
        }

        object list;
        if (serverInfo.TryGetValue("server_list", out list))
        {
            var serverList = (List<object>)list;
            foreach(var obj in serverList )
            {
                var info = obj as Dictionary<string, object>;
                var id = Convert.ToInt32(info["server_id"]);
                var tcpIpPort = (List<object>)info["tcp_ip_port"];
                List<string> ipPortList = new List<string>();
                foreach (string item in tcpIpPort)
                {
                    ipPortList.Add(item);
                }
                ServerInfo.Instance.AddTcpIpPort(ipPortList,id, (string)info["server_name"], (bool)info["is_new"],Convert.ToInt32(info["region_id"]));
                var udpIpPort = (List<object>)info["udp_ip_port"];
                ipPortList = new List<string>();
                foreach (string item in udpIpPort)
                {
                    ipPortList.Add(item);
                }
                ServerInfo.Instance.AddUdpIpPort(ipPortList, id, (string)info["server_name"], (bool)info["is_new"], Convert.ToInt32(info["region_id"]));
            }
        }
    }

}
