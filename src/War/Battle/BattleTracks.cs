using UnityEngine.Timeline;

namespace War.Battle
{
    /// <summary>
    /// Whom a track is bound to: the caster, the first target, the role playing it, or nobody.
    /// </summary>
    public enum TrackBindingStamp
    {
        BIND_SOURCE,
        BIND_DEST,
        BIND_SELF,
        BIND_MIDDLE,
    }

    // The battle's effect tracks. Their clips are not part of these scripts; the tracks hold only what
    // their binding needs.

    public class CardDissolveTrack : TrackAsset
    {
    }

    public class GraynessTrack : TrackAsset
    {
    }

    public class JumpoutTrack : TrackAsset
    {
    }

    public class FlashTrack : TrackAsset
    {
        public TrackBindingStamp bindingStamp;
    }

    public class ParticleSpawnTrack : TrackAsset
    {
        public TrackBindingStamp bindingStamp;
    }

    public class ParticleAttackTrack : TrackAsset
    {
        public BattleActorNode source;
        public BattleActorNode dest;
    }
}
