/*
 * Tints the sprites of a bound node's card by lerping between two colours along a curve. When the
 * track's mixer is created, it reads the director's binding and pushes the node and the track's
 * layer mask into every SpriteColorClip. Each clip then copies them into the behaviour it creates,
 * so a clip only carries a node if the track set one before the clip's playable was made. Each
 * frame the behaviour applies the colour at the current progress; a non-scrub playback pause or a
 * graph stop applies the colour for the curve's end.
 */
using System;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;
using War.Battle;

[Serializable]
public class SpriteColorBehaviour : PlayableBehaviour
{
	/// <summary>
	/// Not stored in the asset; set at runtime through the clip.
	/// </summary>
	[NonSerialized]
	public BattleActorNode node;
	public Color sourceColor = Color.white;
	/// <summary>
	/// The default end colour is white with alpha 0.
	/// </summary>
	public Color destColor = new Color(1.0f, 1.0f, 1.0f, 0.0f);
	public AnimationCurve curve = AnimationCurve.EaseInOut(0.0f, 0.0f, 1.0f, 1.0f);
	[NonSerialized]
	public LayerMask mask = -1;

	public override void ProcessFrame(Playable playable, FrameData info, object playerData)
	{
		if (node && node.card) {
			float progress = (float)playable.GetTime() / (float)playable.GetDuration();
			Color color = Color.Lerp(sourceColor, destColor, curve.Evaluate(progress));

			node.card.SetSpriteColor(color, mask);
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
				Cleanup();
			}
			break;
		}
	}

	public override void OnGraphStop(Playable playable)
	{
		Cleanup();
	}

	public void Cleanup()
	{
		if (node && node.card) {
			// Cleanup uses the curve at time 1, not the source colour, so the clip is left at its
			// final colour; with the default ease curve that is destColor.
			Color color = Color.Lerp(sourceColor, destColor, curve.Evaluate(1.0f));
			node.card.SetSpriteColor(color, mask);
		}
	}
}

public class SpriteColorClip : PlayableAsset, ITimelineClipAsset
{
	[NonSerialized]
	public BattleActorNode node;
	public SpriteColorBehaviour template = new SpriteColorBehaviour();
	[NonSerialized]
	public LayerMask mask = -1;

	public ClipCaps clipCaps {
		// Blending allows clips on this track to overlap on the timeline.
		get { return ClipCaps.Blending; }
	}

	public override Playable CreatePlayable(PlayableGraph graph, GameObject owner)
	{
		var playable = ScriptPlayable<SpriteColorBehaviour>.Create(graph, template);
		var behaviour = playable.GetBehaviour();
		behaviour.node = node;
		behaviour.mask = mask;

		return playable;
	}
}

[TrackColor(1.0f, 0.75f, 0.75f)]
[TrackClipType(typeof(SpriteColorClip))]
[TrackBindingType(typeof(BattleActorNode))]
public class SpriteColorTrack : TrackAsset
{
    public TrackBindingStamp bindingStamp;
	public LayerMask mask = -1;

	public override Playable CreateTrackMixer(PlayableGraph graph, GameObject go, int inputCount)
	{
		// go must carry the PlayableDirector holding this track's binding; an unbound track gives
		// a null node, and the clips' behaviours then do nothing.
		var director = go.GetComponent<PlayableDirector>();
		var node = director.GetGenericBinding(this) as BattleActorNode;
		foreach (var clip in GetClips()) {
			var asset = clip.asset as SpriteColorClip;
			if (asset) {
				asset.node = node;
				asset.mask = mask;
			}
		}

		return ScriptPlayable<DefaultMixerBehaviour>.Create(graph, inputCount);
	}

	public override void GatherProperties(PlayableDirector director, IPropertyCollector driver)
	{
		base.GatherProperties(director, driver);
	}
}
