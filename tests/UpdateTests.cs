/*
 * Runs the asset updater end to end against a loopback HTTP server that serves a CDN folder built
 * in a temporary directory. The engine's streaming and persistent paths point into that same
 * directory. The constructor writes a local version 1 and a remote version 2 with a file list, a
 * server list and one patch. It then routes the updater's status, error, completion and DLL
 * callbacks into one ordered event list. Each Run adds a fresh updater GameObject, steps the
 * engine until completion or an error code, and destroys it, so a test can change files between
 * runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json;
using Stubs;
using UnityEngine;
using War.Base;
using War.Script;
using Xunit;
using Status = AssetsUpdator.Status;
using ErrCode = AssetsUpdator.ErrCode;

/// <summary>AssetsUpdator as the engine runs it, against its own CDN folder on a free loopback port.</summary>
public class UpdateTests : Scene
{
    readonly string root = Path.Combine(Path.GetTempPath(), "update-test-" + Guid.NewGuid().ToString("N"));
    readonly int port = CdnServer.FreePort();
    readonly CdnServer cdn;
    readonly List<object> events = new List<object>();

    string Url(string path) { return "http://127.0.0.1:" + port + "/" + path; }
    string Persistent(string path) { return Path.Combine(Application.persistentDataPath, path); }
    void Write(string path, object json)
    {
        path = Path.Combine(root, path);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, json as string ?? JsonConvert.SerializeObject(json));
    }
    /// <summary>
    /// Each entry is a name followed by colon-separated values, so a.txt:h1:1 becomes a.txt mapped
    /// to [h1, 1].
    /// </summary>
    static object Files(params string[] entries) { return new { list = entries.ToDictionary(e => e.Split(':')[0], e => e.Split(':').Skip(1)) }; }

    public UpdateTests()
    {
        Application.streamingAssetsPath = Path.Combine(root, "streaming");
        Application.persistentDataPath = Path.Combine(root, "persistent");
        // The CDN files sit under Android/, so the updater is expected to expand $platform to that
        // folder.
        Write("streaming/update.json", new { version = 1, update_url = Url("$platform/update.json") });
        Write("streaming/files.txt", Files("a.txt:h1:1"));
        Write("cdn/Android/files.txt", Files("a.txt:h1:1", "data/b.txt:h2:2"));
        Write("cdn/Android/servers.json", new { server_list = new[] { new { server_id = 7, server_name = "seven", is_new = true, region_id = 2, tcp_ip_port = new[] { "127.0.0.1:1" }, udp_ip_port = new[] { "127.0.0.1:2" } } } });
        Server(new { version = 2, files_url = Url("Android/files.txt"), patch_url = Url("$platform/patch_$version.json"), server_info_url = Url("Android/servers.json") });
        Patch(2, "data/b.txt", "update.json");
        cdn = new CdnServer(Path.Combine(root, "cdn"), port);
        // The Android call log is static and is cleared for each test.
        AndroidJavaObject.calls.Clear();
        AssetsUpdator.OnStatusChanged = s => events.Add(s);
        AssetsUpdator.OnError = (code, message) => events.Add(code);
        AssetsUpdator.OnCompleted = () => events.Add("completed");
        AssetsUpdator.IsUpdateDll = dll => events.Add("dll");
    }

    void Server(object update) { Write("cdn/Android/update.json", update); }

    void Patch(int version, params string[] names)
    {
        // Each name is listed with hash h plus the version and the value 1, matching what the zip
        // below holds.
        Write("cdn/Android/patch_" + version + ".json", new { patch_list = new[] { Url("$platform/$version/p.zip") }, list = names.ToDictionary(n => n, n => new[] { "h" + version, "1" }) });
        Directory.CreateDirectory(Path.Combine(root, "cdn/Android/" + version));
        using (var zip = new ZipOutputStream(File.Create(Path.Combine(root, "cdn/Android/" + version + "/p.zip")))) {
            foreach (var name in names) {
                zip.PutNextEntry(new ZipEntry(name));
                // An update.json entry carries the patch's version, so extracting it raises the
                // local version. Every other entry holds its name and the version as text.
                var data = System.Text.Encoding.UTF8.GetBytes(name == "update.json" ? JsonConvert.SerializeObject(new { version, update_url = Url("$platform/update.json") }) : name + " v" + version);
                zip.Write(data, 0, data.Length);
            }
        }
    }

    void Run(Func<bool> until = null)
    {
        events.Clear();
        var go = new GameObject("launcher");
        go.AddComponent<AssetsUpdator>();
        // By default a run ends at completion or at the first error code. The two extra frames let
        // trailing callbacks arrive before the updater is destroyed.
        EngineLoop.RunUntil(until ?? (() => events.Contains("completed") || events.OfType<ErrCode>().Any()), 4000);
        EngineLoop.RunFrames(2);
        UnityEngine.Object.Destroy(go);
    }

    public override void Dispose()
    {
        cdn.Dispose();
        // The callbacks are static, so they are cleared to keep later tests from writing into this
        // instance's event list.
        AssetsUpdator.OnStatusChanged = null;
        AssetsUpdator.OnError = null;
        AssetsUpdator.OnCompleted = null;
        AssetsUpdator.IsUpdateDll = null;
        base.Dispose();
        Directory.Delete(root, true);
    }

    [Fact]
    public void PatchIsDownloadedAndExtractedOnceThenTheNewVersionIsKept()
    {
        Run(() => AssetsUpdator.IsReady);
        Assert.Equal(new object[] { Status.LoadingLocalVersionInfo, Status.RequestingRemoteVersionInfo, Status.UpdateServerInfo,
            Status.RequestingPatchInfo, Status.DownloadingPatch, Status.WaitingForExtraction, "completed" }, events);
        Assert.Equal("data/b.txt v2", File.ReadAllText(Persistent("data/b.txt")));
        var files = hashCheck.Parse(File.ReadAllText(Persistent("files.txt")));
        Assert.Equal(new[] { "h2", "1" }, files.list["data/b.txt"]);
        Assert.Contains("update.json", files.list.Keys);

        // The second run finds version 2 already kept and skips the download.
        Run();
        Assert.DoesNotContain(Status.DownloadingPatch, events);
        Assert.Contains("completed", events);
    }

    [Fact]
    public void ServerListFillsServerInfo()
    {
        Run();
        var server = ServerInfo.Instance.servers[7];
        Assert.Equal(new object[] { "seven", true, 2 }, new object[] { server.name, server.isNew, server.regionId });
        Assert.Equal(new[] { "127.0.0.1:1" }, server.tcpIpPort);
        Assert.Equal(new[] { "127.0.0.1:2" }, server.udpIpPort);
        Assert.True(ServerInfo.Instance.IsValid());
    }

    [Fact]
    public void ReviewingBuildReadsOnlyTheReviewingServerList()
    {
        Write("streaming/update.json", new { version = 1, reviewing_version = 5, update_url = Url("$platform/update.json") });
        Server(new { version = 2, reviewing_version = 5, reviewing_server_info_url = Url("Android/servers.json") });
        Run();
        // Equal reviewing versions make the updater read only the reviewing server list, skipping
        // the file list and the patch.
        Assert.Equal(new object[] { Status.LoadingLocalVersionInfo, Status.RequestingRemoteVersionInfo, Status.UpdateServerInfo, "completed" }, events);

        Write("cdn/Android/servers.json", new { server_list = new object[0] });
        Run();
        // An empty server list ends the run with this error.
        Assert.Equal(ErrCode.EUpdateServerInfo, events.Last());
    }

    [Fact]
    public void NewerApkIsSavedForItsChannelAndInstalled()
    {
        Directory.CreateDirectory(Application.persistentDataPath);
        File.WriteAllText(Persistent("old_1.0.0.apk"), "old");
        Write("cdn/Android/game_1001_1.2.0.apk", "apk");
        // $CHANNEL_ID in the URL is expected to be filled in, which gives the saved name
        // game_1001_1.2.0.apk.
        Server(new { version = 2, files_url = "", downdload_url = Url("Android/game_$CHANNEL_ID_1.2.0.apk") });
        Run(() => AndroidJavaObject.calls.Any(c => c.Contains("installApk")));
        // The older APK in persistent storage is removed when the new one is saved.
        Assert.False(File.Exists(Persistent("old_1.0.0.apk")));
        Assert.Equal("apk", File.ReadAllText(Persistent("game_1001_1.2.0.apk")));
        Assert.Contains(AndroidJavaObject.calls, c => c.EndsWith("installApk(" + Persistent("game_1001_1.2.0.apk") + ")"));
    }

    [Fact]
    public void DllPatchAsksTheDeviceToReboot()
    {
        Patch(2, "dlls/x.dll");
        Run();
        Assert.Contains("dll", events);
        Assert.True(File.Exists(Persistent("dlls/x.dll")));
        Assert.Contains(AndroidJavaObject.calls, c => c.EndsWith("toastMessage(" + I18NManager.GetText("reboot_app") + ")"));
        Assert.NotEqual("reboot_app", I18NManager.GetText("reboot_app"));
        Assert.Contains(AndroidJavaObject.calls, c => c.EndsWith("reboot()"));
    }

    [Fact]
    public void FileWhoseStreamingHashMatchesTheServerIsDroppedFromPersistent()
    {
        // Persistent a.txt has hash h0, while both streaming and the server have h1. The updater
        // is expected to delete the persistent copy and record h1.
        Write("persistent/a.txt", "stale");
        Write("persistent/files.txt", Files("a.txt:h0:1"));
        Server(new { version = 1, files_url = Url("Android/files.txt") });
        Run();
        Assert.False(File.Exists(Persistent("a.txt")));
        Assert.Equal(new[] { "h1", "1" }, hashCheck.Parse(File.ReadAllText(Persistent("files.txt"))).list["a.txt"]);
    }

    [Fact]
    public void ErrorPaths()
    {
        Patch(2, "../outside.txt", "data/b.txt");
        Run();
        // The entry that climbs out with ../ is not written outside persistent storage, but the
        // other entry is still extracted.
        Assert.False(File.Exists(Path.Combine(root, "outside.txt")));
        Assert.True(File.Exists(Persistent("data/b.txt")));

        // Persistent data is wiped before a run so the updater starts again from version 1 and
        // needs the patch.
        Directory.Delete(Application.persistentDataPath, true);
        Write("cdn/Android/2/p.zip", "not a zip");
        Run();
        Assert.Equal(ErrCode.EDownloadPatch, events.Last());

        Directory.Delete(Application.persistentDataPath, true);
        File.Delete(Path.Combine(root, "cdn/Android/patch_2.json"));
        Run();
        Assert.Equal(ErrCode.ERequestPatchList, events.Last());

        // This APK URL points at no file written to the CDN folder, and the run ends with
        // EReinstall.
        Server(new { version = 2, files_url = "", downdload_url = Url("Android/game_1.2.0.apk") });
        Run();
        Assert.Equal(ErrCode.EReinstall, events.Last());

        // Nothing listens on a newly picked free port, so the remote version request fails. The
        // updater still completes, and Skip(2) drops the two statuses before the error.
        Write("streaming/update.json", new { version = 1, update_url = "http://127.0.0.1:" + CdnServer.FreePort() + "/update.json" });
        Run();
        Assert.Equal(new object[] { ErrCode.ERequestRemoteAssetVersion, "completed" }, events.Skip(2));

        // With no local update.json, the updater stops right after its first status.
        File.Delete(Path.Combine(root, "streaming/update.json"));
        Run();
        Assert.Equal(new object[] { Status.LoadingLocalVersionInfo, ErrCode.ELoadStreamAssetsVersion }, events);
    }

    [Fact]
    public void VersionIsHigherComparesNumbersPartByPart()
    {
        // Parts are compared as numbers, so 10 beats 9.
        Assert.True(Utility.VersionIsHigher("1.0.10", "1.0.9"));
        Assert.False(Utility.VersionIsHigher("1.0.9", "1.0.10"));
        Assert.False(Utility.VersionIsHigher("1.2.0", "1.2.0"));
        // When the shared parts are equal, the longer version counts as higher. Yet 1.2 is not
        // higher than 1.2.0.
        Assert.True(Utility.VersionIsHigher("1.2.1", "1.2"));
        Assert.False(Utility.VersionIsHigher("1.2", "1.2.0"));
    }
}
