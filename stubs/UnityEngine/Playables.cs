// Stand-in for Unity's Playables (not Unity itself): behaviours, playables and a PlayableDirector that plays
// a TimelineAsset frame by frame, with the callbacks in the order Unity gives them.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Timeline;

namespace UnityEngine.Playables
{
    public enum PlayState { Paused, Playing }

    public struct FrameData
    {
        public enum EvaluationType { Evaluate, Playback }
        public EvaluationType evaluationType { get; internal set; }
        public float weight { get; internal set; }
        public double deltaTime { get; internal set; }
    }

    public interface IPropertyCollector { }

    internal class PlayableNode
    {
        public PlayableBehaviour behaviour;
        public double time;
        public double duration;
    }

    public struct PlayableGraph
    {
        internal List<PlayableNode> nodes;

        internal Playable Add(PlayableBehaviour behaviour)
        {
            var node = new PlayableNode { behaviour = behaviour };
            nodes.Add(node);
            return new Playable { node = node };
        }
    }

    public struct Playable
    {
        internal PlayableNode node;
        public double GetTime() { return node.time; }
        public double GetDuration() { return node.duration; }
    }

    public struct ScriptPlayable<T> where T : PlayableBehaviour, new()
    {
        private Playable playable;

        /// <summary>
        /// inputCount is ignored and nodes here have no inputs, unlike Unity, where the playable
        /// gets that many input ports.
        /// </summary>
        public static ScriptPlayable<T> Create(PlayableGraph graph, int inputCount = 0) { return Create(graph, new T(), inputCount); }

        /// <summary>The behaviour is a copy of the template.</summary>
        public static ScriptPlayable<T> Create(PlayableGraph graph, T template, int inputCount = 0)
        {
            return new ScriptPlayable<T> { playable = graph.Add(template.Clone()) };
        }

        public T GetBehaviour() { return (T)playable.node.behaviour; }
        public static implicit operator Playable(ScriptPlayable<T> script) { return script.playable; }
    }

    public abstract class PlayableBehaviour
    {
        public virtual void OnGraphStart(Playable playable) { }
        public virtual void OnGraphStop(Playable playable) { }
        public virtual void OnBehaviourPlay(Playable playable, FrameData info) { }
        public virtual void OnBehaviourPause(Playable playable, FrameData info) { }
        public virtual void ProcessFrame(Playable playable, FrameData info, object playerData) { }
        internal PlayableBehaviour Clone() { return (PlayableBehaviour)MemberwiseClone(); }
    }

    public abstract class PlayableAsset : ScriptableObject
    {
        public abstract Playable CreatePlayable(PlayableGraph graph, GameObject owner);
    }

    public struct PlayableBinding
    {
        public Object sourceObject { get; internal set; }
        public string streamName { get; internal set; }
    }

    public class PlayableDirector : Behaviour
    {
        private class ClipState
        {
            public TrackAsset track;
            public TimelineClip clip;
            public Playable playable;
            public bool playing;
        }

        private PlayableAsset m_Asset;
        private Dictionary<Object, Object> bindings = new Dictionary<Object, Object>();
        private PlayableGraph? graph;
        private List<ClipState> clips;
        private bool started;

        public double time { get; set; }
        public PlayState state { get; private set; }

        /// <summary>Setting the asset stops it and rewinds.</summary>
        public PlayableAsset playableAsset
        {
            get { return m_Asset; }
            set { Stop(); m_Asset = value; }
        }

        public void SetGenericBinding(Object key, Object value) { bindings[key] = value; }
        public Object GetGenericBinding(Object key)
        {
            Object value;
            return key != null && bindings.TryGetValue(key, out value) ? value : null;
        }

        public void Play()
        {
            var timeline = m_Asset as TimelineAsset;
            if (state == PlayState.Playing || timeline == null) return;
            var built = new PlayableGraph { nodes = new List<PlayableNode>() };
            clips = new List<ClipState>();
            foreach (var track in timeline.GetOutputTracks()) {
                var mixer = Guard(() => track.CreateTrackMixer(built, gameObject, track.clips.Count));
                if (mixer.node != null) mixer.node.duration = timeline.duration;
                foreach (var clip in track.clips) {
                    var playable = Guard(() => ((PlayableAsset)clip.asset).CreatePlayable(built, gameObject));
                    if (playable.node == null) continue;
                    playable.node.duration = clip.duration;
                    clips.Add(new ClipState { track = track, clip = clip, playable = playable });
                }
            }
            graph = built;
            state = PlayState.Playing;
            started = false;
            foreach (var node in built.nodes) Call(node, b => b.OnGraphStart(new Playable { node = node }));
            EngineLoop.Playing(this);
        }

        public void Stop()
        {
            Finish();
            time = 0;
        }

        internal void Tick(float deltaTime)
        {
            if (state != PlayState.Playing) return;
            if (started) time += deltaTime;
            started = true;
            double duration = ((TimelineAsset)m_Asset).duration;
            bool end = time >= duration;
            var info = new FrameData { evaluationType = FrameData.EvaluationType.Playback, weight = 1, deltaTime = deltaTime };
            // Only clip behaviours get ProcessFrame; the track mixer's behaviour gets OnGraphStart
            // and OnGraphStop but no ProcessFrame, unlike Unity, where the mixer is evaluated
            // every frame with the track's binding.
            foreach (var clipState in clips) {
                var node = clipState.playable.node;
                bool inside = !end && time >= clipState.clip.start && time < clipState.clip.end;
                if (inside) {
                    node.time = time - clipState.clip.start;
                    if (!clipState.playing) {
                        clipState.playing = true;
                        Call(node, b => b.OnBehaviourPlay(clipState.playable, info));
                    }
                    var binding = GetGenericBinding(clipState.track);
                    Call(node, b => b.ProcessFrame(clipState.playable, info, binding));
                } else if (clipState.playing) {
                    clipState.playing = false;
                    Call(node, b => b.OnBehaviourPause(clipState.playable, info));
                }
            }
            // Reaching the end always stops the graph and holds time at the duration, unlike
            // Unity, where the director's extrapolationMode can also loop or hold the last frame.
            if (end) {
                time = duration;
                Finish();
            }
        }

        private void Finish()
        {
            if (graph == null) return;
            var nodes = graph.Value.nodes;
            graph = null;
            state = PlayState.Paused;
            foreach (var node in nodes) Call(node, b => b.OnGraphStop(new Playable { node = node }));
        }

        private static Playable Guard(Func<Playable> create)
        {
            try {
                return create();
            } catch (Exception e) {
                Debug.LogException(e);
                return default(Playable);
            }
        }

        private static void Call(PlayableNode node, Action<PlayableBehaviour> callback)
        {
            if (node.behaviour == null) return;
            try {
                callback(node.behaviour);
            } catch (Exception e) {
                Debug.LogException(e);
            }
        }

        internal override Component CloneShallow()
        {
            var copy = (PlayableDirector)base.CloneShallow();
            copy.bindings = new Dictionary<Object, Object>(bindings);
            copy.graph = null;
            copy.state = PlayState.Paused;
            return copy;
        }
    }
}
