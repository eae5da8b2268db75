/*
 * Builders for the battle-field fixtures that test classes derive from. They make a bare node with
 * an audio source and mask and HUD children, an actor prefab, a unit that joins the two through a
 * card, and a field of nodes stacked by height. Two further helpers add a timed clip to a track
 * and run a director up to a time. The builders only create and wire GameObjects; nothing plays
 * until a test steps the engine loop.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;
using War.Battle;

/// <summary>A scene with battle nodes and actors, as the battle field holds them.</summary>
public abstract class FieldScene : Scene
{
    protected static BattleActorNode Node(string name, float y = 0)
    {
        var node = new GameObject(name).AddComponent<BattleActorNode>();
        node.transform.localPosition = new Vector3(0, y, 0);
        node.gameObject.AddComponent<AudioSource>();
        node.Mask = new GameObject(name + " mask");
        node.Hud = new GameObject(name + " hud").AddComponent<Hud>();
        // Mask and Hud become the node's two children here. Other tests subtract this count when
        // they look for the attached actor.
        node.Mask.transform.SetParent(node.transform);
        node.Hud.transform.SetParent(node.transform);
        return node;
    }

    /// <summary>An actor prefab: an Animator, a sprite on layer 0 and one on layer 3.</summary>
    protected static GameObject Actor(string name)
    {
        var actor = new GameObject(name);
        actor.AddComponent<Animator>();
        actor.AddComponent<SpriteRenderer>();
        // The fx child is the sprite on layer 3; the root sprite stays on the default layer 0.
        var other = new GameObject(name + " fx") { layer = 3 };
        other.AddComponent<SpriteRenderer>();
        other.transform.SetParent(actor.transform);
        return actor;
    }

    protected static BattleActorNode Unit(string name, float y = 0)
    {
        var node = Node(name, y);
        var actor = Actor(name + " actor");
        actor.AddComponent<Card>().Initialize();
        node.AttachActor(actor);
        return node;
    }

    /// <summary>A field of nodes, the node at position i standing at height i.</summary>
    protected static BattleActorManager Field(int count)
    {
        var field = new GameObject("field").AddComponent<BattleActorManager>();
        for (int i = 0; i < count; i++) {
            var node = Node("node" + i, i);
            node.transform.SetParent(field.transform);
            field.nodeList.Add(node);
        }
        return field;
    }

    protected static T Clip<T>(TrackAsset track, double start, double duration) where T : PlayableAsset, new()
    {
        var clip = track.CreateClip<T>();
        clip.start = start;
        clip.duration = duration;
        // The typed asset is returned so that callers can set its template in one expression.
        return (T)clip.asset;
    }

    protected static void RunTo(PlayableDirector director, double time)
    {
        // The wait also ends once the director stops playing, so asking for a time past the
        // timeline's end returns instead of waiting for a time that never comes.
        EngineLoop.RunUntil(() => director.time >= time || director.state != PlayState.Playing);
    }
}
