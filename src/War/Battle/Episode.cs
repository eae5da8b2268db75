using System.Collections.Generic;
using UnityEngine.Timeline;

namespace War.Battle
{
    /// <summary>
    /// A step of a battle's playback.
    /// </summary>
    public class Episode
    {
    }

    /// <summary>
    /// A step that plays a timeline: the skill of a caster on its targets, played by one role.
    /// </summary>
    public class EpisodeAction : Episode
    {
        public string res;
        public TimelineAsset skill;
        public uint caster;
        public List<uint> targets = new List<uint>();
        public Role role;
    }
}
