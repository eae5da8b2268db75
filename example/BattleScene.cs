// The battle scene: a field of twelve nodes (each with a Hud, a Mask and an AudioSource) holding
// BattleActorManager, BattlePlayer, BattleAssistant and BattlePlayerTest; it plays to the end, then replays.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Timeline;
using War.Battle;

static class BattleScene
{
    public static void Run()
    {
        // Builds the common hit timeline in code: one shrink track holding a single 0.25 s clip of
        // type suffer, registered under the hit path.
        var hit = ScriptableObject.CreateInstance<TimelineAsset>();
        var shrink = hit.CreateTrack<ShrinkTrack>(null, "Hit shrink");
        var clip = shrink.CreateClip<ShrinkClip>();
        clip.duration = 0.25;
        ((ShrinkClip)clip.asset).template.shrink = ShrinkBehaviour.ShrinkType.suffer;
        Resources.Register("art/skill/common/common_hit.playable", hit);

        // The player shares the field's object, so LoadWork finds the BattleActorManager through
        // GetComponent.
        var go = Field().gameObject;
        var player = go.AddComponent<BattlePlayer>();
        go.AddComponent<BattleAssistant>();
        // Shared across both runs: the first Watch stops when it reaches 1, and the replay's Watch
        // stops at 2.
        int ends = 0;
        player.OnLoadingProgressChanged += p => Console.WriteLine("loading: " + p.ToString("P0"));
        player.OnLoadingCompleted += () => Console.WriteLine("loading completed");
        player.OnBattleEvent += e => { Console.WriteLine("battle event: " + e); ends += e == "battle_end" ? 1 : 0; };
        // Reference comparison: only actions that play the registered hit timeline also report
        // where the shrink track is bound.
        player.OnRoundActionBind += (director, timeline, action) => Console.WriteLine("action: role " + action.role.id + " plays " + action.res
            + (timeline == hit ? ", " + shrink.name + " bound to " + director.GetGenericBinding(shrink) : ""));
        // Added only after every handler is attached.
        var test = go.AddComponent<BattlePlayerTest>();

        Watch(player, () => ends == 1);
        Console.WriteLine("> Replay");
        test.Replay();
        Watch(player, () => ends == 2);
    }

    /// <summary>
    /// Steps the engine loop, printing a role's line only when its HP, SP or dead state differs
    /// from the last line printed for it; ids without a role are skipped.
    /// </summary>
    static void Watch(BattlePlayer player, Func<bool> done)
    {
        var shown = new Dictionary<uint, string>();
        EngineLoop.RunUntil(() => {
            for (uint id = 1; id <= 12; id++) {
                var role = player.GetRole(id);
                if (role == null) continue;
                // The dead marker follows PlayWork, which deactivates the card when HP reaches 0
                // or less.
                var state = "HP " + role.node.Hud.hp + " SP " + role.node.Hud.sp + (role.node.card.gameObject.activeSelf ? "" : ", dead: card and HUD hidden");
                string last;
                if (!shown.TryGetValue(id, out last) || last != state) Console.WriteLine("role " + id + ": " + state);
                shown[id] = state;
            }
            return done();
        });
    }

    /// <summary>
    /// Lays the twelve nodes out in rows of three: x is i % 3, and y is 2 and 1 for nodes 0 to 5,
    /// then -1 and -2 for nodes 6 to 11. For example, node 7 sits at (1, -1), and
    /// AutoAssignRenderOrder gives a node at y -2 order 200, in front.
    /// </summary>
    public static BattleActorManager Field()
    {
        var field = new GameObject("Field").AddComponent<BattleActorManager>();
        for (int i = 0; i < 12; i++) {
            var node = Node("Node" + i);
            node.transform.SetParent(field.transform);
            node.transform.localPosition = new Vector3(i % 3, i / 6 == 0 ? 2 - i / 3 : -1 - (i - 6) / 3, 0);
            // The list index is the position that RegisterActor's pos refers to.
            field.nodeList.Add(node);
        }
        return field;
    }

    /// <summary>A node with an AudioSource, a Mask and a Hud.</summary>
    public static BattleActorNode Node(string name)
    {
        // LoadWork reads the AudioSource into Role.audio and fills the Hud only when one is
        // present.
        var node = new GameObject(name).AddComponent<BattleActorNode>();
        node.gameObject.AddComponent<AudioSource>();
        node.Mask = new GameObject(name + " mask");
        node.Mask.transform.SetParent(node.transform);
        node.Hud = new GameObject(name + " hud").AddComponent<Hud>();
        node.Hud.transform.SetParent(node.transform);
        return node;
    }

    /// <summary>
    /// The shadow child gives the actor two renderers, so AutoAssignRenderOrder assigns them
    /// consecutive orders.
    /// </summary>
    public static GameObject Actor(string name)
    {
        var actor = new GameObject(name);
        actor.AddComponent<Animator>();
        actor.AddComponent<SpriteRenderer>();
        var shadow = new GameObject(name + " shadow");
        shadow.AddComponent<SpriteRenderer>();
        shadow.transform.SetParent(actor.transform);
        return actor;
    }
}
