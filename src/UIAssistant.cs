/*
 * Plays a TimelineAsset on its director for one node and reports the start and end through
 * onEvent. Play stops any current run, assigns the timeline and binds each output track. Binding
 * looks up the track's concrete type in a static table of handlers, which bind to the node, its
 * card's animator, the audio source or a transform. Then a coroutine raises "PlayBegin", plays the
 * director, checks once per frame until it leaves the Playing state, and raises "PlayEnd". Output
 * types missing from the table are left unbound.
 */
using System.Collections.Generic;
using UnityEngine;
using War.Battle;

using Playable = UnityEngine.Playables.Playable;
using PlayableAsset = UnityEngine.Playables.PlayableAsset;
using PlayableBinding = UnityEngine.Playables.PlayableBinding;
using PlayableDirector = UnityEngine.Playables.PlayableDirector;
using PlayableGraph = UnityEngine.Playables.PlayableGraph;
using PlayState = UnityEngine.Playables.PlayState;
using TimelineAsset = UnityEngine.Timeline.TimelineAsset;

using AnimationTrack = UnityEngine.Timeline.AnimationTrack;
using AudioTrack = UnityEngine.Timeline.AudioTrack;

public class UIAssistant : MonoBehaviour
{
	public delegate void EventHandler(string eventName);
	private delegate void BindingHandler(PlayableBinding binding, UIAssistant assistant);

	public PlayableDirector director;
	public BattleActorNode node;
	public AudioSource audioSource;
	public EventHandler onEvent;

	/// <summary>
	/// Keyed on the exact runtime type, so a subclass of one of these tracks finds no handler.
	/// </summary>
	private static Dictionary<System.Type, BindingHandler> bindings;
	private Coroutine routine;

	/// <summary>
	/// Runs once before first use; a type added twice would make Dictionary.Add throw.
	/// </summary>
	static UIAssistant()
	{
		bindings = new Dictionary<System.Type, BindingHandler>();
		bindings.Add(typeof(AnimationSpeedTrack),		BindingToNode);
		bindings.Add(typeof(AnimationTrack), 			BindingToAnimator);
		bindings.Add(typeof(AnimationTriggerTrack),		BindingToAnimator);

		bindings.Add(typeof(AudioTrack),				BindingAudioTrack);

		bindings.Add(typeof(CardDissolveTrack),			BindingToNode);
		bindings.Add(typeof(FlashTrack),				BindingFlashTrack);
		bindings.Add(typeof(GraynessTrack),				BindingToNode);
		bindings.Add(typeof(JumpoutTrack),				BindingToNode);
		bindings.Add(typeof(ParticleSpawnTrack),		BindingParticleSpawnTrack);
		bindings.Add(typeof(ParticleAttackTrack),		BindingParticleAttackTrack);
		bindings.Add(typeof(ShrinkTrack),				BindingToNode);
		bindings.Add(typeof(SpriteColorTrack),			BindingToNode);
		bindings.Add(typeof(TransformAnimationTrack),	BindingToNode);
	}

	public void Play(TimelineAsset timeline)
	{
		// A run still playing is stopped first, so that its coroutine does not raise "PlayEnd" too.
		Stop();
		director.playableAsset = timeline;
		// Bindings are in place before the coroutine calls director.Play.
		Bind(director, timeline);

		routine = StartCoroutine(PlayWork());
	}

	public void Stop()
	{
		if (routine != null) {
			StopCoroutine(routine);
			routine = null;
		}

		// Only a director in the Playing state is stopped and cleared; in any other state it is
		// left as it is.
		if (IsPlaying()) {
			director.Stop();
			director.playableAsset = null;
		}
	}

	public void RegisterHandler(EventHandler handler)
	{
		// Delegates combine, so a handler registered twice is called twice per event.
		onEvent += handler;
	}

	private System.Collections.IEnumerator PlayWork()
	{
		if (onEvent != null) {
			onEvent("PlayBegin");
		}

		director.Play();
		// Checks once per frame and ends when the director is no longer Playing, whatever stopped
		// it.
		while (IsPlaying()) {
			yield return null;
		}

		if (onEvent != null) {
			onEvent("PlayEnd");
		}
	}

	public bool IsPlaying()
	{
		return director.state == PlayState.Playing;
	}

	public void Bind(PlayableDirector director, TimelineAsset timeline)
	{
		foreach (PlayableBinding binding in timeline.outputs) {
			System.Type type = binding.sourceObject.GetType();
			BindingHandler handler = null;
			if (bindings.TryGetValue(type, out handler)) {
				handler(binding, this);
			}
		}
	}

	private static void BindingToAnimator(PlayableBinding binding, UIAssistant assistant)
	{
		// Requires node and node.card to be set.
		assistant.director.SetGenericBinding(binding.sourceObject, assistant.node.card.animator);
	}

	private static void BindingToNode(PlayableBinding binding, UIAssistant assistant)
	{
		assistant.director.SetGenericBinding(binding.sourceObject, assistant.node);
	}

	private static void BindingAudioTrack(PlayableBinding binding, UIAssistant assistant)
	{
		assistant.director.SetGenericBinding(binding.sourceObject, assistant.audioSource);
	}

	private static void BindingFlashTrack(PlayableBinding binding, UIAssistant assistant)
	{
		FlashTrack track = (FlashTrack)binding.sourceObject;
		// Only the source and dest stamps are bound to the node; any other stamp leaves the track
		// unbound.
		switch (track.bindingStamp) {
		case TrackBindingStamp.BIND_SOURCE:
		case TrackBindingStamp.BIND_DEST:
			assistant.director.SetGenericBinding(binding.sourceObject, assistant.node);
			break;
		}
	}

	private static void BindingParticleSpawnTrack(PlayableBinding binding, UIAssistant assistant)
	{
		ParticleSpawnTrack track = (ParticleSpawnTrack)binding.sourceObject;
		switch (track.bindingStamp) {
		case TrackBindingStamp.BIND_SELF:
		case TrackBindingStamp.BIND_DEST:
			// Binds the node's transform, not the node itself; the middle stamp below is left
			// unbound.
			assistant.director.SetGenericBinding(binding.sourceObject, assistant.node.transform);
			break;

		case TrackBindingStamp.BIND_MIDDLE:
			break;
		}
	}

	private static void BindingParticleAttackTrack(PlayableBinding binding, UIAssistant assistant)
	{
		ParticleAttackTrack track = (ParticleAttackTrack)binding.sourceObject;

		// The node is written straight onto the track asset and dest is cleared; the track is then
		// bound to the director's own transform.
		track.source = assistant.node;
		track.dest = null;

		assistant.director.SetGenericBinding(binding.sourceObject, assistant.director.transform);
	}
}
