/*
 * Plays an AnimationClip as an offset on top of a bound node's transform and on its Mask and Hud
 * transforms. When the track's mixer is created, it copies the director-bound node into each
 * TransformAnimationClip, which hands it to the behaviour it creates. At graph start the behaviour
 * snapshots each transform's local position, rotation and scale and creates a scratch GameObject.
 * Each frame it samples the clip onto that object and combines the sampled values with the
 * snapshots, mirroring x for the Mask. A non-scrub playback pause or a graph stop restores the
 * snapshots and destroys the scratch object.
 */
using System;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;
using War.Battle;

[Serializable]
internal class TransformAnimationBehaviour : PlayableBehaviour
{
	public AnimationClip clip;
	[NonSerialized]
	public BattleActorNode node;

	private GameObject dummy;
	/// <summary>
	/// Base poses that each frame's offsets start from; because they are taken before any
	/// animation, offsets do not pile up from frame to frame.
	/// </summary>
	private TransformSnapshot node_shot;
	private TransformSnapshot mask_shot;
	private TransformSnapshot hud_shot;

	public override void OnGraphStart(Playable playable)
	{
		if (node) {
			node_shot = TakeSnapshot(node.transform);

			if (node.Mask != null) {
				mask_shot = TakeSnapshot(node.Mask.transform);
			}

			if (node.Hud) {
				hud_shot = TakeSnapshot(node.Hud.transform);
			}

			// Created only when a node is set. ProcessFrame also requires the node before it
			// touches the dummy, and makes it again when a pause destroyed it.
			if (dummy == null) {
				dummy = new GameObject("TransformAnimationDummy");
			}
		}
	}

	public override void ProcessFrame(Playable playable, FrameData info, object playerData)
	{
		if (node && node.card) {
			if (dummy == null) {
				dummy = new GameObject("TransformAnimationDummy");
			}
			// The clip is sampled at the clip-local time in seconds, not at normalised progress,
			// and the values land on the scratch object's transform.
			clip.SampleAnimation(dummy, (float)playable.GetTime());

			// For example, a snapshot position of (1,0,0) plus a sampled (0,2,0) gives (1,2,0); a
			// snapshot scale of (2,2,2) times a sampled (0.5,1,1) gives (1,2,2).
			ApplyAnimation(node.transform, ref node_shot, dummy.transform);

			if (node.Mask) {
				// The Mask gets x mirrored, so a sampled position of (3,1,0) is added as (-3,1,0).
				ApplyAnimationRevert(node.Mask.transform, ref mask_shot, dummy.transform);
			}

			if (node.Hud) {
				ApplyAnimation(node.Hud.transform, ref hud_shot, dummy.transform);
			}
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
				CleanUp();
			}
			break;
		}
	}

	public override void OnGraphStop(Playable playable)
	{
		CleanUp();
	}

	private void CleanUp()
	{
		if (node) {
			Restore(node.transform, ref node_shot);

			if (node.Mask) {
				Restore(node.Mask.transform, ref mask_shot);
			}

			if (node.Hud) {
				Restore(node.Hud.transform, ref hud_shot);
			}

			if (dummy) {
				// Destroy is deferred and meant for play mode, so in editor preview the scratch
				// object is removed with DestroyImmediate.
				if (Application.isPlaying) {
					GameObject.Destroy(dummy);
				} else {
					GameObject.DestroyImmediate(dummy);
				}
			}
		}
	}

	/// <summary>
	/// Holds local values only; it is passed by ref to avoid copying the struct.
	/// </summary>
	private struct TransformSnapshot
	{
		public Vector3 pos;
		public Quaternion rotate;
		public Vector3 scale;
	}

	private TransformSnapshot TakeSnapshot(Transform transform)
	{
		return new TransformSnapshot {
			pos = transform.localPosition,
			rotate = transform.localRotation,
			scale = transform.localScale
		};
	}

	private void Restore(Transform transform, ref TransformSnapshot shot)
	{
		transform.localPosition = shot.pos;
		transform.localRotation = shot.rotate;
		transform.localScale = shot.scale;
	}

	private void ApplyAnimation(Transform transform, ref TransformSnapshot shot, Transform animation)
	{
		transform.localPosition = shot.pos + animation.localPosition;
		// The clip rotation is multiplied on the right, so it turns the transform about its own
		// snapshot axes.
		transform.localRotation = shot.rotate * animation.localRotation;
		transform.localScale = Vector3.Scale(shot.scale, animation.localScale);
	}

	private void ApplyAnimationRevert(Transform transform, ref TransformSnapshot shot, Transform animation)
	{
		Vector3 pos = animation.localPosition;
		pos.x = - pos.x;

		transform.localPosition = shot.pos + pos;
		transform.localRotation = shot.rotate * animation.localRotation;
		transform.localScale = Vector3.Scale(shot.scale, animation.localScale);
	}
}

[Serializable]
internal class TransformAnimationClip : PlayableAsset, ITimelineClipAsset
{
	[NonSerialized]
	public BattleActorNode node;
	public TransformAnimationBehaviour template = new TransformAnimationBehaviour();

	public ClipCaps clipCaps {
		// None means no blending, looping, extrapolation or speed changes for these clips.
		get { return ClipCaps.None; }
	}

	public override Playable CreatePlayable(PlayableGraph graph, GameObject owner)
	{
		var playable = ScriptPlayable<TransformAnimationBehaviour>.Create(graph, template);
		var behaviour = playable.GetBehaviour();
		behaviour.node = node;
		
		return playable;
	}
}

[TrackColor(0.396f, 0.228f, 0.555f)]
[TrackClipType(typeof(TransformAnimationClip))]
[TrackBindingType(typeof(BattleActorNode))]
public class TransformAnimationTrack : TrackAsset
{
	public override Playable CreateTrackMixer(PlayableGraph graph, GameObject go, int inputCount)
	{
		var director = go.GetComponent<PlayableDirector>();
		// With no binding, node is null, and the behaviours then skip the snapshots, the scratch
		// object and all per-frame work.
		var node = director.GetGenericBinding(this) as BattleActorNode;
		foreach (var clip in GetClips()) {
			var asset = clip.asset as TransformAnimationClip;
			if (asset) {
				asset.node = node;
			}
		}

		return ScriptPlayable<DefaultMixerBehaviour>.Create(graph, inputCount);
	}

	public override void GatherProperties(PlayableDirector director, IPropertyCollector driver)
	{
		base.GatherProperties(director, driver);
	}
}
