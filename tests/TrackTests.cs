/*
 * Plays timelines on a single unit through UIAssistant and checks what each of the game's tracks
 * does to the unit's node, card animator, sprites and transforms. It also checks that values are
 * put back when a clip or playback ends. The constructor wires the assistant to a director, the
 * unit and its audio source, and records every event the assistant raises. Each test fills the
 * shared timeline, starts it with Play, then steps the engine to set times with RunTo or until the
 * assistant stops.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;
using War.Battle;
using Xunit;

/// <summary>The game's own tracks, played through UIAssistant on one unit.</summary>
public class TrackTests : FieldScene
{
    /// <summary>
    /// Used to show that binding goes by exact type: this subclass is not bound as a shrink track.
    /// </summary>
    class OtherTrack : ShrinkTrack { }

    readonly BattleActorNode unit;
    readonly UIAssistant assistant;
    readonly TimelineAsset timeline = ScriptableObject.CreateInstance<TimelineAsset>();
    readonly List<string> events = new List<string>();

    public TrackTests()
    {
        unit = Unit("unit");
        var go = new GameObject("assistant");
        assistant = go.AddComponent<UIAssistant>();
        assistant.director = go.AddComponent<PlayableDirector>();
        assistant.node = unit;
        assistant.audioSource = unit.GetComponent<AudioSource>();
        assistant.onEvent = e => events.Add(e);
    }

    T Track<T>() where T : TrackAsset, new() { return timeline.CreateTrack<T>(null, typeof(T).Name); }
    PlayableDirector Play() { assistant.Play(timeline); return assistant.director; }
    Card card { get { return unit.card; } }

    [Fact]
    public void UIAssistantBindsEachTrackByItsExactTypeAndRaisesItsEvents()
    {
        var tracks = new TrackAsset[] { Track<AnimationTrack>(), Track<AnimationTriggerTrack>(), Track<AnimationSpeedTrack>(), Track<ShrinkTrack>(), Track<AudioTrack>(),
            Track<FlashTrack>(), Track<FlashTrack>(), Track<ParticleSpawnTrack>(), Track<ParticleSpawnTrack>(), Track<ParticleAttackTrack>(), Track<OtherTrack>() };
        ((FlashTrack)tracks[5]).bindingStamp = TrackBindingStamp.BIND_DEST;
        ((FlashTrack)tracks[6]).bindingStamp = TrackBindingStamp.BIND_SELF;
        ((ParticleSpawnTrack)tracks[7]).bindingStamp = TrackBindingStamp.BIND_SELF;
        ((ParticleSpawnTrack)tracks[8]).bindingStamp = TrackBindingStamp.BIND_MIDDLE;
        Clip<ShrinkClip>(tracks[3], 0, 0.5).template.shrink = ShrinkBehaviour.ShrinkType.attack;
        var director = assistant.director;
        var kept = new GameObject("kept");
        // This binding is set before Play on a type UIAssistant does not match, and it should
        // survive unchanged.
        director.SetGenericBinding(tracks[10], kept);
        assistant.RegisterHandler(e => events.Add("handler " + e));

        Play();
        Assert.Equal(new[] { "PlayBegin", "handler PlayBegin" }, events);
        // In track order: the animation and trigger tracks get the card's animator, speed and
        // shrink get the node, audio gets the assistant's source, and the DEST flash gets the node
        // while the SELF flash gets nothing. The SELF spawn gets the node's transform, the MIDDLE
        // spawn gets nothing, and the attack track gets the director's transform.
        var expected = new Object[] { card.animator, card.animator, unit, unit, assistant.audioSource, unit, null, unit.transform, null, director.transform, kept };
        Assert.Equal(expected, tracks.Select(t => director.GetGenericBinding(t)));
        Assert.Same(unit, ((ParticleAttackTrack)tracks[9]).source);

        // The only clip ends at 0.5 s, so PlayEnd follows once playback passes that point.
        EngineLoop.RunUntil(() => events.Count > 2);
        Assert.Equal(new[] { "PlayBegin", "handler PlayBegin", "PlayEnd", "handler PlayEnd" }, events);
        Assert.True(director.time >= 0.5);

        events.Clear();
        Play();
        EngineLoop.RunFrames(3);
        // A stop before the end raises no PlayEnd.
        assistant.Stop();
        EngineLoop.RunFrames(3);
        Assert.Equal(new[] { "PlayBegin", "handler PlayBegin" }, events);
        Assert.False(assistant.IsPlaying());
    }

    [Fact]
    public void SpeedTrackDrivesTheAnimatorAndRevertsIt()
    {
        var track = Track<AnimationSpeedTrack>();
        var fixedSpeed = Clip<AnimationSpeedClip>(track, 0, 1).template;
        fixedSpeed.speed = 2;
        fixedSpeed.speedCurve = new AnimationCurve();
        var curved = Clip<AnimationSpeedClip>(track, 1, 1).template;
        curved.speedCurve = AnimationCurve.EaseInOut(0, 1, 1, 3);
        curved.revertWhenEnd = false;
        card.animator.speed = 0.5f;

        var director = Play();
        RunTo(director, 0.5);
        Assert.Equal(2, card.animator.speed);
        RunTo(director, 1.5);
        // At 1.5 s the second clip is halfway through an EaseInOut from 1 to 3, which gives 2.
        Assert.Equal(2, card.animator.speed, 3);
        EngineLoop.RunUntil(() => !assistant.IsPlaying());
        // After playback the animator is back at its earlier 0.5, and clearing the card resets it
        // to 1.
        Assert.Equal(0.5f, card.animator.speed);

        card.Clear();
        Assert.Equal(1, card.animator.speed);
    }

    [Fact]
    public void ShrinkTrackScalesTheNodeByItsCurveAndRestoresIt()
    {
        var track = Track<ShrinkTrack>();
        Clip<ShrinkClip>(track, 0, 1).template.animation = AnimationCurve.EaseInOut(0, 1, 1, 0.5f);
        Clip<ShrinkClip>(track, 1, 2).template.shrink = ShrinkBehaviour.ShrinkType.attack;
        var director = Play();
        RunTo(director, 0.5);
        Assert.Equal(0.75f, unit.transform.localScale.x, 4);
        RunTo(director, 1.15625);
        Assert.Equal(0.8925696f, unit.transform.localScale.y, 4);
        EngineLoop.RunUntil(() => !assistant.IsPlaying());
        Assert.Equal(1, unit.transform.localScale.z);

        var empty = ScriptableObject.CreateInstance<TimelineAsset>();
        // A zero-length shrink clip makes the tween throw, and the exception reaches the log that
        // the base class collects.
        Clip<ShrinkClip>(empty.CreateTrack<ShrinkTrack>(null, "zero"), 0, 0);
        assistant.Play(empty);
        EngineLoop.RunFrames(2);
        Assert.Contains("Exception: UnityException: A TransformTween cannot have a duration of zero.", log);
    }

    [Fact]
    public void SpriteColorTrackColoursTheMaskedSpritesAndKeepsTheEndColour()
    {
        var track = Track<SpriteColorTrack>();
        // With mask 1 only the layer-0 sprite is coloured; the layer-3 child stays white.
        track.mask = 1;
        Clip<SpriteColorClip>(track, 0, 1).template.destColor = new Color(1, 0, 0, 1);
        var sprites = card.GetComponentsInChildren<SpriteRenderer>(true);
        var director = Play();
        RunTo(director, 0.5);
        // Halfway from white to red, the green and blue channels are at 0.5.
        Assert.Equal(new Color(1, 0.5f, 0.5f, 1), sprites[0].color);
        Assert.Equal(Color.white, sprites[1].color);
        EngineLoop.RunUntil(() => !assistant.IsPlaying());
        // The end colour is kept after playback instead of being restored.
        Assert.Equal(new Color(1, 0, 0, 1), sprites[0].color);
    }

    [Fact]
    public void TransformAnimationMovesNodeMaskAndHudThenPutsThemBack()
    {
        var animation = new AnimationClip();
        animation.SetCurve("", typeof(Transform), "localPosition.x", AnimationCurve.EaseInOut(0, 0, 1, 2));
        animation.SetCurve("", typeof(Transform), "localScale.x", AnimationCurve.EaseInOut(0, 1, 1, 3));
        var track = Track<TransformAnimationTrack>();
        Clip<TransformAnimationClip>(track, 0, 1).template.clip = animation;
        Clip<TransformAnimationClip>(track, 1.5, 0.5).template.clip = animation;
        unit.transform.localPosition = new Vector3(5, 1, 0);
        unit.Hud.transform.localPosition = new Vector3(0, 2, 0);
        var director = Play();
        RunTo(director, 0.5);
        // The x curve goes from 0 to 2 and reaches 1 at 0.5 s, which is added to the node's
        // starting x of 5. The mask moves the opposite way, the HUD follows the node, and the
        // scale curve's midpoint of 2 lands on the HUD's x scale.
        Assert.Equal(new Vector3(6, 1, 0), unit.transform.localPosition);
        Assert.Equal(new Vector3(-1, 0, 0), unit.Mask.transform.localPosition);
        Assert.Equal(new Vector3(1, 2, 0), unit.Hud.transform.localPosition);
        Assert.Equal(new Vector3(2, 1, 1), unit.Hud.transform.localScale);
        RunTo(director, 1.25);
        Assert.Equal(new Vector3(5, 1, 0), unit.transform.localPosition);
        // Seeking back to just before 0.5 s and running one frame shows the first clip applies
        // again after a backward jump.
        director.time = 0.5 - EngineLoop.DeltaTime;
        EngineLoop.RunFrames(1);
        Assert.Equal(new Vector3(6, 1, 0), unit.transform.localPosition);
        EngineLoop.RunUntil(() => !assistant.IsPlaying());
        Assert.Equal(new Vector3(5, 1, 0), unit.transform.localPosition);
        Assert.Equal(Vector3.zero, unit.Mask.transform.localPosition);
        Assert.Equal(Vector3.one, unit.Hud.transform.localScale);
    }
}
