// The host's part of the example: one scene per argument, as Unity would load it.
using System;
using UnityEngine;

static class Program
{
    static int Main(string[] args)
    {
        string scene = args.Length > 0 ? args[0] : "";
        EngineLoop.Reset();
        switch (scene) {
        case "renderer": RendererScene.Run(); return 0;
        case "ui": UiScene.Run(); return 0;
        case "skill": SkillScene.Run(); return 0;
        case "battle": BattleScene.Run(); return 0;
        case "update": UpdateScene.Run(args.Length > 1 ? args[1] : System.IO.Path.Combine(Application.dataPath, "cdn")); return 0;
        default:
            Console.WriteLine("usage: dotnet run --project example -- renderer|update [cdn folder]|ui|skill|battle");
            return 2;
        }
    }
}
