/*
 * Timeline track bound to an Animator. While building its mixer, it pushes the director's binding
 * for this track into every AnimationTriggerClip, so each clip's playable targets that Animator.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

[TrackColor(0.1f, 0.0f, 1f)]
[TrackClipType(typeof(AnimationTriggerClip))]
[TrackBindingType(typeof(Animator))]
public class AnimationTriggerTrack : TrackAsset
{
    public override Playable CreateTrackMixer(PlayableGraph graph, GameObject go, int inputCount)
    {

        // The owner GameObject is expected to carry the PlayableDirector that holds this track's
        // binding.
        var director = go.GetComponent<PlayableDirector>();
        var trackTarget = director.GetGenericBinding(this) as Animator;

        foreach (var clip in GetClips())
        {
            AnimationTriggerClip triggerClip = clip.asset as AnimationTriggerClip;
            // With no bound Animator, clips get none, so no trigger fires on another director's actor.
            if (triggerClip)
            {
                triggerClip.animator = trackTarget;
            }
        }

        return ScriptPlayable<DefaultMixerBehaviour>.Create(graph, inputCount);
    }
}
