/*
 * A timeline track that scales a bound BattleActorNode along a curve over each clip. ShrinkClip
 * builds a ShrinkBehaviour playable from its template. At graph start the behaviour rejects
 * zero-length clips and, for the attack or suffer types, swaps in a shared preset curve. Each
 * frame it sets the node's scale from the curve at progress time/duration. A playback pause that
 * is not a scrub, or a graph stop, puts the scale back to 1.
 */
using System;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;
using War.Battle;

[Serializable]
public class ShrinkBehaviour : PlayableBehaviour
{
	public enum ShrinkType { custom, attack, suffer };

	public ShrinkType shrink;
	public AnimationCurve animation;
	private BattleActorNode node;

	/// <summary>
	/// Keys lie on normalised progress from 0 to 1, because ProcessFrame evaluates the curve at
	/// time/duration; both presets start and end at scale 1.
	/// </summary>
	public static AnimationCurve attackCurve = new AnimationCurve(
		new Keyframe(0.0f, 1, 0, 0),
		new Keyframe(0.078125f, 0.8925696f, 0, 0),
		new Keyframe(0.15625f, 1, 0, 0),
		new Keyframe(0.234375f, 0.8925696f, 0, 0),
		new Keyframe(0.3125f, 1, 0, 0),
		new Keyframe(0.6875f, 1, 0, 0),
		new Keyframe(0.734375f, 0.862918f, 0, 0),
		new Keyframe(1.0f, 1, 0, 0));

	public static AnimationCurve sufferCurve = new AnimationCurve(
		new Keyframe(0, 1, 0, 0),
		new Keyframe(0.12820514f, 0.77472f, 0, 0),
		new Keyframe(0.33333334f, 1.08878f, 0, 0),
		new Keyframe(0.5641026f, 0.85357f, 0, 0),
		new Keyframe(1, 1, 0, 0));

	public override void OnGraphStart(Playable playable)
	{
		var duration = playable.GetDuration();
		// Rejecting zero length here keeps the time/duration division in ProcessFrame from
		// producing infinities or NaN.
		if (Mathf.Approximately((float)duration, 0.0f)) {
			throw new UnityException("A TransformTween cannot have a duration of zero.");
		}

		switch (shrink) {
		// Unknown values fall through to custom, which keeps whatever curve was set on the
		// template.
		default:
		case ShrinkType.custom:
			break;
		case ShrinkType.attack:
			animation = attackCurve;
			break;
		case ShrinkType.suffer:
			animation = sufferCurve;
			break;
		}
	}

	public override void OnBehaviourPause(Playable playable, FrameData info)
	{
		switch (info.evaluationType) {
		case FrameData.EvaluationType.Evaluate:
			if (info.weight == 0) {
				// Rewind
			} else {
				// Forward
			}
			break;
		case FrameData.EvaluationType.Playback:
			if (info.deltaTime == 0) {
				// Set time from scrubbing
			} else {
				// The reset to scale 1 happens only during real playback; a scrub, with deltaTime
				// 0, leaves the current scale in place.
				if (node) {
					node.SetScale(1.0f);
				}
			}
			break;
		}
	}

	public override void OnGraphStop(Playable playable)
	{
		if (node) {
			node.SetScale(1.0f);
		}
	}

	public override void ProcessFrame(Playable playable, FrameData info, object playerData)
	{
		// The node comes from playerData, the object bound to the track, and is cached after the
		// first frame that supplies one.
		if (node == null) {
			node = playerData as BattleActorNode;
		}

		if (node != null) {
			float time = (float)playable.GetTime();
			float duration = (float)playable.GetDuration();
			// For example, at time 0.5 of a 2-second clip, progress is 0.25, and the curve value
			// at 0.25 becomes the scale.
			float progress = time / duration;
			float scale = animation.Evaluate(progress);

			node.SetScale(scale);
		}
	}
}

[Serializable]
public class ShrinkClip : PlayableAsset, ITimelineClipAsset
{
	public ShrinkBehaviour template = new ShrinkBehaviour();

	/// <summary>
	/// None means no blending, looping, extrapolation or speed changes for these clips.
	/// </summary>
	public ClipCaps clipCaps {
		get { return ClipCaps.None; }
	}

	public override Playable CreatePlayable(PlayableGraph graph, GameObject owner)
	{
		return ScriptPlayable<ShrinkBehaviour>.Create(graph, template);
	}
}

[TrackColor(0.393f, 0.887f, 0.524f)]
[TrackClipType(typeof(ShrinkClip))]
[TrackBindingType(typeof(BattleActorNode))]
public class ShrinkTrack : TrackAsset
{
	public override Playable CreateTrackMixer(PlayableGraph graph, GameObject go, int inputCount)
	{
		return ScriptPlayable<DefaultMixerBehaviour>.Create(graph, inputCount);
	}

	public override void GatherProperties(PlayableDirector director, IPropertyCollector driver)
	{
		base.GatherProperties(director, driver);
	}
}
