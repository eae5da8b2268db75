// The update scene: the CDN stand-in on update.json's port, a fresh persistent folder, and an object with
// AssetsUpdator, whose callbacks are printed.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using War.Script;

static class UpdateScene
{
    public static void Run(string cdnFolder)
    {
        // Only update_url's port is taken from update.json, and the local server listens on it.
        var config = (Dictionary<string, object>)MiniJSON.Json.Deserialize(File.ReadAllText(Path.Combine(Application.streamingAssetsPath, "update.json")));
        int port = new Uri((string)config["update_url"]).Port;
        // A new GUID folder per run means each update starts with an empty persistent folder.
        Application.persistentDataPath = Path.Combine(Path.GetTempPath(), "update-example-" + Guid.NewGuid().ToString("N"));
        Console.WriteLine("CDN stand-in over " + cdnFolder + " on 127.0.0.1:" + port + "; persistent folder " + Application.persistentDataPath);

        bool failed = false;
        AssetsUpdator.OnStatusChanged = status => Console.WriteLine("status: " + status);
        AssetsUpdator.OnProgress = (current, total) => Console.WriteLine("progress: " + current + "/" + total);
        AssetsUpdator.OnError = (code, message) => {
            Console.WriteLine("error: " + code + " " + message);
            // An ERequestRemoteAssetVersion error is printed but does not end the wait; any other
            // error does.
            failed |= code != AssetsUpdator.ErrCode.ERequestRemoteAssetVersion;
        };
        AssetsUpdator.OnCompleted = () => Console.WriteLine("completed");

        using (new Stubs.CdnServer(cdnFolder, port)) {
            var launcher = new GameObject("Launcher");
            launcher.AddComponent<AssetsUpdator>();
            // Stops on readiness or on a failing error, then runs two more frames before
            // reporting.
            EngineLoop.RunUntil(() => AssetsUpdator.IsReady || failed);
            EngineLoop.RunFrames(2);
            Console.WriteLine("ready: " + AssetsUpdator.IsReady);
            foreach (var file in Directory.GetFiles(Application.persistentDataPath, "*", SearchOption.AllDirectories))
                Console.WriteLine("persistent file: " + file.Substring(Application.persistentDataPath.Length + 1));
            foreach (var server in ServerInfo.Instance.servers.Values)
                Console.WriteLine("server " + server.id + " " + server.name + " tcp " + string.Join(",", server.tcpIpPort) + " udp " + string.Join(",", server.udpIpPort));
            // The launcher is destroyed while the server is still open; the server closes when the
            // using block ends.
            UnityEngine.Object.Destroy(launcher);
        }
    }
}
