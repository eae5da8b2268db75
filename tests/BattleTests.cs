/*
 * Runs a recorded battle through BattlePlayer on a field scene, with a one-clip hit timeline
 * registered as a resource, and checks the events, loading progress, acting roles and HUD state
 * that battle leaves. The constructor records every player event into lists and then runs frames
 * until battle_end, so each test starts from a finished battle. xUnit builds a new instance, and
 * so runs a new battle, for every test.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Timeline;
using War.Battle;
using Xunit;

/// <summary>The battle test scene: a field with BattlePlayer, BattleAssistant and BattlePlayerTest.</summary>
public class BattleTests : FieldScene
{
    readonly BattlePlayer player;
    readonly BattlePlayerTest battleTest;
    readonly ShrinkTrack hitTrack;
    readonly List<string> events = new List<string>();
    readonly List<float> progress = new List<float>();
    readonly List<uint> played = new List<uint>();

    public BattleTests()
    {
        var hit = ScriptableObject.CreateInstance<TimelineAsset>();
        hitTrack = hit.CreateTrack<ShrinkTrack>(null, "hit");
        // The hit timeline holds one suffer-type shrink clip from 0 to 0.25 seconds and is
        // registered before the player is added, so that loading can find it.
        Clip<ShrinkClip>(hitTrack, 0, 0.25).template.shrink = ShrinkBehaviour.ShrinkType.suffer;
        Resources.Register("art/skill/common/common_hit.playable", hit);
        var go = Field(12).gameObject;
        player = go.AddComponent<BattlePlayer>();
        go.AddComponent<BattleAssistant>();
        // Handlers are attached before BattlePlayerTest is added, because AddComponent sends its
        // Awake and OnEnable at once and its Start comes on the next frame.
        player.OnLoadingBegin += () => events.Add("loading");
        player.OnLoadingProgressChanged += p => progress.Add(p);
        player.OnLoadingCompleted += () => events.Add("loaded");
        player.OnBattleEvent += e => events.Add(e);
        player.OnRoundActionBind += (director, timeline, action) => played.Add(action.role.id);
        battleTest = go.AddComponent<BattlePlayerTest>();
        // Gives up after the default 20000 frames if battle_end never comes; the result is not
        // checked, so in that case the asserts fail instead.
        EngineLoop.RunUntil(() => events.Contains("battle_end"));
    }

    Role Role(uint id) { return player.GetRole(id); }

    [Fact]
    public void RecordedBattleLoadsThenPlaysEachSkillInOrderUntilActor7Dies()
    {
        Assert.Equal(new[] { "loading", "loaded", "battle_begin", "battle_end" }, events);
        Assert.Equal(7, progress.Count);
        Assert.Equal(1f, progress.Last());
        // One role id per bound action, 12 in all, which is the sequence the replay test expects
        // to see twice.
        Assert.Equal(new uint[] { 1, 7, 2, 7, 7, 7, 7, 1, 7, 2, 7, 7 }, played);
        Assert.Contains(log, l => l.Contains("no actor 5 registered"));
        var hud = Role(7).node.Hud;
        Assert.Equal(new[] { 0, 80 }, new[] { hud.hp, hud.sp });
        Assert.Equal(8, hud.floatTexts.Count);
        Assert.False(Role(7).node.card.gameObject.activeSelf);
        Assert.False(hud.gameObject.activeSelf);
        Assert.Equal(100, Role(1).node.Hud.sp);
        Assert.True(Role(1).node.card.gameObject.activeSelf);
    }

    [Fact]
    public void BattleAssistantBindsEachActionAndRewindsItsDirector()
    {
        var role = Role(7);
        // The hit track stays bound to the role's node after its last action, and the director has
        // been rewound to 0.
        Assert.Same(role.node, role.director.GetGenericBinding(hitTrack));
        Assert.Equal(0, role.director.time);
        Assert.Equal(Vector3.one, role.node.transform.localScale);
    }

    [Fact]
    public void ReplayShowsAndResetsTheDeadThenPlaysToTheSameEnd()
    {
        battleTest.Replay();
        Assert.True(Role(7).node.card.gameObject.activeSelf);
        Assert.Equal(100, Role(7).node.Hud.hp);
        EngineLoop.RunUntil(() => events.Count(e => e == "battle_end") == 2);
        Assert.Equal(0, Role(7).node.Hud.hp);
        Assert.False(Role(7).node.Hud.gameObject.activeSelf);
        Assert.Equal(24, played.Count);
    }

    [Fact]
    public void UnloadAndClearBattleForgetTheActors()
    {
        var actor = Role(1).roleGO;
        player.Unload();
        player.ClearBattle();
        Assert.Null(player.GetRole(1));
        // A destroyed GameObject converts to false through Object's bool operator.
        Assert.False(actor);
        Assert.Null(Object.FindObjectOfType<Card>());
    }
}
