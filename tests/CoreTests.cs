/*
 * Tests the animation trigger track, the renderer helper and the two-key dictionary on their own,
 * each in the empty scene the base class provides. The two trigger tests share one builder: it
 * lays trigger clips on a single track, binds the track to an animator and returns a director.
 * Each test then steps the engine loop until a condition holds and reads the animator's parameters
 * to see which clips have fired.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;
using Xunit;

public class CoreTests : Scene
{
    static (PlayableDirector, TimelineAsset) Director(Animator animator, params (string trigger, bool set)[] clips)
    {
        var timeline = ScriptableObject.CreateInstance<TimelineAsset>();
        var track = timeline.CreateTrack<AnimationTriggerTrack>(null, "triggers");
        foreach (var c in clips) {
            // Each clip is configured by writing the trigger name and the set or reset flag into
            // its asset's template behaviour. Timeline places each new clip after the ones already
            // on the track, so the second clip starts only after the first ends, and both tests
            // rely on that.
            var behaviour = ((AnimationTriggerClip)track.CreateClip<AnimationTriggerClip>().asset).template;
            behaviour.trigger = c.trigger;
            behaviour.setOrReset = c.set;
        }
        var director = new GameObject("director").AddComponent<PlayableDirector>();
        director.playableAsset = timeline;
        // The clips can only write parameters on the animator through this binding.
        director.SetGenericBinding(track, animator);
        return (director, timeline);
    }

    [Fact]
    public void TriggerTrackSetsOrResetsItsTriggerWhenTheClipStarts()
    {
        var animator = new GameObject("actor").AddComponent<Animator>();
        animator.SetTrigger("idle");
        // idle was set just above, so the second clip, which resets idle, has something visible to
        // undo.
        var (director, _) = Director(animator, ("attack", true), ("idle", false));
        director.Play();
        EngineLoop.RunUntil(() => animator.GetBool("attack"));
        Assert.True(animator.GetBool("idle"));
        EngineLoop.RunUntil(() => director.state != PlayState.Playing);
        Assert.False(animator.GetBool("idle"));
    }

    [Fact]
    public void TriggerClipThatPlaybackNeverReachedFiresWhenTheGraphStops()
    {
        var animator = new GameObject("actor").AddComponent<Animator>();
        var (director, _) = Director(animator, ("attack", true), ("skill", true));
        director.Play();
        EngineLoop.RunFrames(3);
        // After three frames playback has not reached the second clip. Stopping the director must
        // still fire it.
        Assert.False(animator.GetBool("skill"));
        director.Stop();
        Assert.True(animator.GetBool("skill"));
    }

    [Fact]
    public void RendererHelperListsEditsAndSortsEveryChildRenderer()
    {
        var root = new GameObject("root");
        var helper = root.AddComponent<SkinnedMeshRendererHelper>();
        var renderers = Enumerable.Range(0, 3).Select(i => {
            var child = new GameObject("r" + i);
            child.transform.SetParent(root.transform);
            child.SetActive(i != 2);
            var r = child.AddComponent<SpriteRenderer>();
            r.sortingOrder = i + 1;
            return r;
        }).ToArray();

        helper.FindAllMeshRenderer();
        // The second call is deliberate. The list must still hold exactly three entries
        // afterwards, so a repeated search replaces the list rather than appending to it. The
        // inactive third child is included.
        helper.FindAllMeshRenderer();
        Assert.Equal(new[] { 1, 2, 3 }, helper.list.Select(c => c.order));
        Assert.Equal(renderers, helper.list.Select(c => c.mr));

        // With nothing selected and no earlier edit, Edit stays null.
        helper.ChangeRenderer();
        Assert.Null(helper.Edit);
        helper.select = renderers[1];
        helper.ChangeRenderer();
        Assert.Equal(2, helper.Edit.order);
        // Clearing the selection keeps the previous Edit.
        helper.select = null;
        helper.ChangeRenderer();
        Assert.Same(renderers[1], helper.Edit.mr);
        helper.Edit.order = 9;
        helper.Edit.ChangeOrder();
        Assert.Equal(9, renderers[1].sortingOrder);

        helper.SeqSorter();
        Assert.All(renderers, r => Assert.Equal(200, r.sortingOrder));
    }

    [Fact]
    public void MultiKeyDictionaryIndexerAddsAndContainsKeyDoesNot()
    {
        var dictionary = new MultiKeyDictionary<string, int, string>();
        Assert.False(dictionary.ContainsKey("a", 1));
        Assert.Empty(dictionary);
        dictionary["a"][1] = "x";
        Assert.True(dictionary.ContainsKey("a", 1));
        Assert.False(dictionary.ContainsKey("a", 2));
        // Reading an unknown outer key through the indexer creates an empty inner dictionary,
        // while ContainsKey adds nothing. That is why the count becomes 2 here.
        Assert.Empty(dictionary["b"]);
        Assert.Equal(2, dictionary.Count);
    }
}
