/*
 * Drives SkillEditHelper on a seven-node field, with node 0 as the attacker's place and node 6 as
 * the defender's, and checks the track-binding rules it depends on. All tests share one GameObject
 * whose director plays a timeline that each test fills first. The helper component is added only
 * when a test calls Helper, so tracks already exist by then. The last test calls
 * BattleTracksBinding directly with a hand-built action.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;
using UnityEngine.UI;
using War.Battle;
using Xunit;

/// <summary>SkillEditHelper beside a field and a bubble manager, and the binding rules it uses.</summary>
public class SkillTests : FieldScene
{
    readonly BattleActorManager field;
    readonly GameObject go;
    readonly TimelineAsset timeline = ScriptableObject.CreateInstance<TimelineAsset>();
    readonly PlayableDirector director;
    SkillEditHelper helper;

    public SkillTests()
    {
        field = Field(7);
        go = new GameObject("helper");
        director = go.AddComponent<PlayableDirector>();
        director.playableAsset = timeline;
    }

    SkillEditHelper Helper(bool withDefender = true)
    {
        // The object is deactivated while the component is added, so the prefabs are assigned
        // before Unity runs its Awake and OnEnable. Reactivating it and running one frame then
        // lets Start see both prefabs.
        go.SetActive(false);
        helper = go.AddComponent<SkillEditHelper>();
        helper.attacker = Actor("attacker");
        helper.defender = withDefender ? Actor("defender") : null;
        go.SetActive(true);
        EngineLoop.Frame();
        return helper;
    }

    BattleActorNode Attacker { get { return field.nodeList[0]; } }
    BattleActorNode Defender { get { return field.nodeList[6]; } }

    [Fact]
    public void LoadPutsCopiesOnTheNodesAndUnloadTakesThemAway()
    {
        Helper();
        Assert.Equal("attacker(Clone)", Attacker.card.name);
        Assert.NotNull(Defender.card.animator);
        Assert.Equal(new[] { -600, -599 }, Defender.card.GetComponentsInChildren<Renderer>(true).Select(r => r.sortingOrder));
        var first = Attacker.card;
        helper.Load();
        // A destroyed Unity object compares as false, so this checks that reloading destroyed the
        // earlier copy.
        Assert.False(first);
        // Leaving out the mask and HUD children, exactly one actor copy remains after the second
        // load.
        Assert.Equal(1, Attacker.transform.childCount - 2);
        Assert.Equal(2u, Defender.role.id);

        helper.Unload();
        Assert.Null(Attacker.card);
        Assert.Null(Defender.role);
        Assert.Equal(2, Defender.transform.childCount);

        helper.Load();
        // Destroying the helper's object also removes the copies from every node.
        Object.Destroy(go);
        Assert.Null(Defender.card);
        Assert.DoesNotContain(field.nodeList, n => n.card);
    }

    [Fact]
    public void StartLoadsNothingWithAPrefabMissing()
    {
        // Without a defender prefab, Start places no copy on any node, not even the attacker's.
        Helper(false);
        Assert.All(field.nodeList, n => Assert.Null(n.card));
    }

    [Fact]
    public void BindTiesTheCastersTracksToTheAttackerAndDestTracksToTheDefender()
    {
        Clip<ShrinkClip>(timeline.CreateTrack<ShrinkTrack>(null, "shrink"), 0, 1).template.animation = AnimationCurve.EaseInOut(0, 1, 1, 0.5f);
        var colour = timeline.CreateTrack<SpriteColorTrack>(null, "colour");
        colour.bindingStamp = TrackBindingStamp.BIND_DEST;
        Clip<SpriteColorClip>(colour, 0, 1);
        Helper().Bind();
        Assert.Same(Attacker, director.GetGenericBinding(timeline.GetOutputTracks().First()));
        Assert.Same(Defender, director.GetGenericBinding(colour));

        director.Play();
        RunTo(director, 0.5);
        // The shrink track has no stamp and is bound to the attacker. Its EaseInOut curve from 1
        // to 0.5 is at its midpoint at 0.5 s, which gives a scale of 0.75.
        Assert.Equal(0.75f, Attacker.transform.localScale.x, 4);
        Assert.Equal(0.5f, Defender.card.GetComponent<SpriteRenderer>().color.a, 4);
        // The colour track bound to the defender leaves the defender's scale alone.
        Assert.Equal(Vector3.one, Defender.transform.localScale);
    }

    [Fact]
    public void BubbleShowsACopyHoldingTheText()
    {
        var manager = new GameObject("bubbles").AddComponent<BattleTalkingBubbleManager>();
        Helper().Bubble();
        // With no bubble prefab set, Bubble adds nothing under the manager.
        Assert.Equal(0, manager.transform.childCount);
        helper.bubble = new GameObject("bubble");
        new GameObject("label").AddComponent<Text>().transform.SetParent(helper.bubble.transform);
        helper.bubbleText = "hello";
        helper.Bubble();
        Assert.Equal("hello", manager.transform.GetChild(0).GetComponentInChildren<Text>().text);
    }

    [Fact]
    public void BindingRulesByStamp()
    {
        // Role ids 1, 2 and 3 are placed on nodes 0, 3 and 5.
        var roles = new[] { 0, 3, 5 }.Select((pos, i) => new Role(null) { id = (uint)(i + 1), node = field.nodeList[pos] }).ToArray();
        var tracks = new[] { TrackBindingStamp.BIND_SELF, TrackBindingStamp.BIND_SOURCE, TrackBindingStamp.BIND_DEST, TrackBindingStamp.BIND_MIDDLE }
            .Select(stamp => { var t = timeline.CreateTrack<FlashTrack>(null, stamp.ToString()); t.bindingStamp = stamp; return (TrackAsset)t; }).ToList();
        var spawn = timeline.CreateTrack<ParticleSpawnTrack>(null, "spawn");
        spawn.bindingStamp = TrackBindingStamp.BIND_DEST;
        var attack = timeline.CreateTrack<ParticleAttackTrack>(null, "attack");
        tracks.Add(spawn);
        tracks.Add(attack);
        tracks.Add(timeline.CreateTrack<TrackAsset>(null, "unknown"));
        var binding = new BattleTracksBinding();
        var action = new EpisodeAction { caster = 2, targets = { 3 }, role = roles[0] };
        foreach (var output in timeline.outputs) binding.Bind(director, output, action);

        var nodes = roles.Select(r => r.node).ToArray();
        // Track by track: SELF binds the node of the action's own role, SOURCE the caster id 2,
        // DEST the target id 3, and MIDDLE nothing. The spawn track gets the target's transform,
        // the attack track gets the director's transform, and the plain track gets nothing.
        Assert.Equal(new Object[] { nodes[0], nodes[1], nodes[2], null, nodes[2].transform, director.transform, null }, tracks.Select(t => director.GetGenericBinding(t)));
        Assert.Same(nodes[1], attack.source);
        Assert.Same(nodes[2], attack.dest);

        action.targets[0] = 9;
        foreach (var output in timeline.outputs) binding.Bind(director, output, action);
        // Target 9 matches no role, so the attack track's dest is cleared. The flash DEST binding
        // from the first pass is left as it was.
        Assert.Null(attack.dest);
        Assert.Same(nodes[2], director.GetGenericBinding(tracks[2]));
    }
}
