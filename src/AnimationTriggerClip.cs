/*
 * Clip asset that hands its trigger settings and the Animator it was given to a new
 * AnimationTriggerBehaviour playable.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

[System.Serializable]
public class AnimationTriggerClip : PlayableAsset, ITimelineClipAsset
{
    public AnimationTriggerBehaviour template = new AnimationTriggerBehaviour();

    public ClipCaps clipCaps
    {
        get { return ClipCaps.None; }
    }


    /// <summary>
    /// This property is not serialized; it holds whatever AnimationTriggerTrack.CreateTrackMixer
    /// last assigned, and CreatePlayable copies it onto the behaviour.
    /// </summary>
    public Animator animator { get; set; }

    public override Playable CreatePlayable(PlayableGraph graph, GameObject owner)
    {
        var playable = ScriptPlayable<AnimationTriggerBehaviour>.Create(graph, template);
        var behaviour = playable.GetBehaviour();
        behaviour.animator = this.animator;
        return playable;
    }
}
