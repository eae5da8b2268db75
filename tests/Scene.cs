using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Each test starts from an empty scene, with the engine's log kept for it to read.</summary>
public abstract class Scene : IDisposable
{
    protected readonly List<string> log = new List<string>();

    protected Scene()
    {
        EngineLoop.Reset();
        Application.echoLog = false;
        Application.logMessageReceived = (text, stack, type) => { lock (log) log.Add(type + ": " + text); };
    }

    public virtual void Dispose()
    {
        EngineLoop.Reset();
        Application.logMessageReceived = null;
    }
}
