/*
 * Timeline clip asset whose CreatePlayable builds an AnimationSpeedBehaviour playable from the
 * inspector-edited template and reports blending support to Timeline.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

[System.Serializable]
public class AnimationSpeedClip : PlayableAsset, ITimelineClipAsset
{
    public AnimationSpeedBehaviour template = new AnimationSpeedBehaviour();

    public ClipCaps clipCaps
    {
        get { return ClipCaps.Blending; }
    }
    
    public override Playable CreatePlayable(PlayableGraph graph, GameObject owner)
    {
        return ScriptPlayable<AnimationSpeedBehaviour>.Create(graph, template);
    }
}
