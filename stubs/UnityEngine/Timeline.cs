// Stand-in for Unity's Timeline package (not Unity itself): timelines, tracks, clips and the attributes
// that the game's tracks carry.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Playables;

namespace UnityEngine.Timeline
{
    [Flags]
    public enum ClipCaps { None = 0, Looping = 1, Extrapolation = 2, ClipIn = 4, SpeedMultiplier = 8, Blending = 16, All = 31 }

    public interface ITimelineClipAsset
    {
        ClipCaps clipCaps { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class TrackColorAttribute : Attribute
    {
        public TrackColorAttribute(float r, float g, float b) { }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class TrackClipTypeAttribute : Attribute
    {
        public TrackClipTypeAttribute(Type clipClass) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class TrackBindingTypeAttribute : Attribute
    {
        public TrackBindingTypeAttribute(Type type) { }
    }

    public class TimelineClip
    {
        public double start { get; set; }
        public double duration { get; set; }
        public double end { get { return start + duration; } }
        public Object asset { get; set; }
    }

    public class TrackAsset : PlayableAsset
    {
        internal readonly List<TimelineClip> clips = new List<TimelineClip>();

        public IEnumerable<TimelineClip> GetClips() { return clips; }

        /// <summary>A new clip of one second after the last one.</summary>
        public TimelineClip CreateClip<T>() where T : PlayableAsset, new()
        {
            var clip = new TimelineClip { asset = CreateInstance<T>(), start = clips.Count > 0 ? clips.Max(c => c.end) : 0, duration = 1 };
            clips.Add(clip);
            return clip;
        }

        public virtual Playable CreateTrackMixer(PlayableGraph graph, GameObject go, int inputCount)
        {
            return graph.Add(null);
        }

        public virtual void GatherProperties(PlayableDirector director, IPropertyCollector driver) { }

        public override Playable CreatePlayable(PlayableGraph graph, GameObject owner)
        {
            return CreateTrackMixer(graph, owner, clips.Count);
        }
    }

    public class AnimationTrack : TrackAsset { }

    public class AudioTrack : TrackAsset { }

    public class TimelineAsset : PlayableAsset
    {
        private readonly List<TrackAsset> tracks = new List<TrackAsset>();

        /// <summary>
        /// parent is ignored and every track becomes a top-level output, unlike Unity, which nests
        /// the track under the given group.
        /// </summary>
        public T CreateTrack<T>(TrackAsset parent, string name) where T : TrackAsset, new()
        {
            var track = CreateInstance<T>();
            track.name = name ?? typeof(T).Name;
            tracks.Add(track);
            return track;
        }

        public IEnumerable<TrackAsset> GetOutputTracks() { return tracks; }

        public IEnumerable<PlayableBinding> outputs
        {
            get { return tracks.Select(t => new PlayableBinding { sourceObject = t, streamName = t.name }).ToList(); }
        }

        public double duration { get { return tracks.SelectMany(t => t.clips).Select(c => c.end).DefaultIfEmpty(0).Max(); } }

        /// <summary>
        /// Returns a bare node, unlike Unity, which builds the whole timeline's playable from its
        /// tracks.
        /// </summary>
        public override Playable CreatePlayable(PlayableGraph graph, GameObject owner) { return graph.Add(null); }
    }
}
