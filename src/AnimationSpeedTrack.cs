/*
 * Timeline track that holds AnimationSpeedClip clips, binds to a BattleActorNode (the playerData
 * the speed behaviour reads) and mixes its clip inputs with DefaultMixerBehaviour.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;
using War.Battle;

[TrackColor(0.368f, 0.458f, 0.024f)]
[TrackClipType(typeof(AnimationSpeedClip))]
[TrackBindingType(typeof(BattleActorNode))]
public class AnimationSpeedTrack : TrackAsset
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
