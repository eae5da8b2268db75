using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

namespace War.Battle
{
    /// <summary>
    /// Binds each output of an action's timeline by its exact track type, as UIAssistant does: to the
    /// role playing it, or by the track's stamp to the caster or the first target. Roles are looked up
    /// among those standing on the field's nodes.
    /// </summary>
    public class BattleTracksBinding
    {
        private delegate void BindingHandler(PlayableDirector director, PlayableBinding binding, EpisodeAction action);

        /// <summary>
        /// Handlers are looked up by exact runtime type, so a subclass of a listed track gets no
        /// handler.
        /// </summary>
        private static readonly Dictionary<System.Type, BindingHandler> bindings = new Dictionary<System.Type, BindingHandler>
        {
            { typeof(AnimationTrack), BindingToAnimator },
            { typeof(AnimationTriggerTrack), BindingToAnimator },
            { typeof(AnimationSpeedTrack), BindingToNode },
            { typeof(ShrinkTrack), BindingToNode },
            { typeof(TransformAnimationTrack), BindingToNode },
            { typeof(CardDissolveTrack), BindingToNode },
            { typeof(GraynessTrack), BindingToNode },
            { typeof(JumpoutTrack), BindingToNode },
            { typeof(AudioTrack), (director, binding, action) => director.SetGenericBinding(binding.sourceObject, action.role.audio) },
            { typeof(FlashTrack), (director, binding, action) => BindingByStamp(director, binding, action, ((FlashTrack)binding.sourceObject).bindingStamp, false) },
            { typeof(SpriteColorTrack), (director, binding, action) => BindingByStamp(director, binding, action, ((SpriteColorTrack)binding.sourceObject).bindingStamp, false) },
            { typeof(ParticleSpawnTrack), (director, binding, action) => BindingByStamp(director, binding, action, ((ParticleSpawnTrack)binding.sourceObject).bindingStamp, true) },
            { typeof(ParticleAttackTrack), BindingParticleAttackTrack },
        };

        /// <summary>
        /// A track type that is not listed is left as it is.
        /// </summary>
        public void Bind(PlayableDirector director, PlayableBinding binding, EpisodeAction action)
        {
            BindingHandler handler;
            // An output without a source track is skipped.
            if (binding.sourceObject != null && bindings.TryGetValue(binding.sourceObject.GetType(), out handler))
            {
                handler(director, binding, action);
            }
        }

        private static void BindingToAnimator(PlayableDirector director, PlayableBinding binding, EpisodeAction action)
        {
            var node = action.role.node;
            // A node without an actor leaves the track unbound.
            if (node && node.card)
            {
                director.SetGenericBinding(binding.sourceObject, node.card.animator);
            }
        }

        private static void BindingToNode(PlayableDirector director, PlayableBinding binding, EpisodeAction action)
        {
            director.SetGenericBinding(binding.sourceObject, action.role.node);
        }

        /// <summary>
        /// BIND_MIDDLE, and a caster or target that no role on the field has, leave the track unbound.
        /// </summary>
        private static void BindingByStamp(PlayableDirector director, PlayableBinding binding, EpisodeAction action, TrackBindingStamp stamp, bool toTransform)
        {
            BattleActorNode node = null;
            switch (stamp)
            {
                case TrackBindingStamp.BIND_SELF:
                    node = action.role.node;
                    break;
                case TrackBindingStamp.BIND_SOURCE:
                    node = FindNode(action.caster);
                    break;
                case TrackBindingStamp.BIND_DEST:
                    node = FindTargetNode(action);
                    break;
            }
            if (node)
            {
                // The cast to Object lets both branches share a type. A particle spawn track gets
                // the node's Transform; the other tracks get the node.
                director.SetGenericBinding(binding.sourceObject, toTransform ? (Object)node.transform : node);
            }
        }

        private static void BindingParticleAttackTrack(PlayableDirector director, PlayableBinding binding, EpisodeAction action)
        {
            // source and dest are written onto the track asset itself, so every director playing
            // it shares them, and the next Bind overwrites them.
            var track = (ParticleAttackTrack)binding.sourceObject;
            track.source = FindNode(action.caster);
            track.dest = FindTargetNode(action);
            director.SetGenericBinding(binding.sourceObject, director.transform);
        }

        private static BattleActorNode FindTargetNode(EpisodeAction action)
        {
            // Only the first target counts. A null or empty list gives null.
            return action.targets != null && action.targets.Count > 0 ? FindNode(action.targets[0]) : null;
        }

        private static BattleActorNode FindNode(uint id)
        {
            // Searches the scene on every call.
            var field = Object.FindObjectOfType<BattleActorManager>();
            if (field != null)
            {
                foreach (var node in field.nodeList)
                {
                    // Empty nodes have no role; the first node with a matching id wins.
                    if (node && node.role != null && node.role.id == id)
                    {
                        return node;
                    }
                }
            }
            return null;
        }
    }
}
