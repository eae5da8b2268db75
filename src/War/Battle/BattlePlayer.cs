/*
 * Records a battle through a fixed call order and then plays it back as coroutines. BattleBegin
 * clears the recording, RegisterActor and SetupPrelude store their data, and each skill is
 * bracketed by BeginSkill and EndSkill with Append calls in between. LoadWork loads every distinct
 * prefab and timeline path into an asset cache, then rebuilds the roles dictionary by
 * instantiating each recorded actor onto its field node. PlayWork plays the prelude, then for each
 * skill the caster's timeline, and for each segment all target actions together before applying
 * float texts and HUD changes. Play reads both the cache and the roles, so a Load must have
 * completed first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

namespace War.Battle
{
    /// <summary>
    /// Records a battle (its actors, prelude and skills), loads it onto the field beside it and plays
    /// it back: each skill's caster timeline, then per segment the targets' actions, float texts and
    /// HUD changes.
    /// </summary>
    public class BattlePlayer : MonoBehaviour
    {
        /// <summary>
        /// One stage of a skill: three lists keyed by target id, with text entries holding style
        /// then text, and HUD entries holding the hp delta then the sp delta.
        /// </summary>
        private class Segment
        {
            public List<KeyValuePair<uint, string>> actions = new List<KeyValuePair<uint, string>>();
            public List<KeyValuePair<uint, string[]>> floatTexts = new List<KeyValuePair<uint, string[]>>();
            public List<KeyValuePair<uint, int[]>> huds = new List<KeyValuePair<uint, int[]>>();
        }

        private class Skill
        {
            public uint caster;
            public string timeline;
            public List<Segment> segments = new List<Segment>();
        }

        public event Action OnLoadingBegin;
        public event Action<float> OnLoadingProgressChanged;
        public event Action OnLoadingCompleted;
        public event Action<string> OnBattleEvent;
        /// <summary>
        /// Raised with "recyle" and the action's timeline path once that action's director has
        /// stopped.
        /// </summary>
        public event Action<string, string, Episode> OnBattleEventAction;
        public event Action<PlayableDirector, TimelineAsset, EpisodeAction> OnRoundActionBind;

        /// <summary>
        /// Cleared by ClearBattle, while roles survive until Unload.
        /// </summary>
        private List<ActorRecord> actors = new List<ActorRecord>();
        private List<Skill> skills = new List<Skill>();
        private string prelude;
        private Skill current;
        /// <summary>
        /// Nothing shown removes entries, so a path loaded once is reused by every later Load.
        /// </summary>
        private Dictionary<string, UnityEngine.Object> assets = new Dictionary<string, UnityEngine.Object>();
        private Dictionary<uint, Role> roles = new Dictionary<uint, Role>();

        /// <summary>
        /// The battle argument is not read; only the recording is cleared, not the roles on the
        /// field.
        /// </summary>
        public void BattleBegin(int battle = 0)
        {
            ClearBattle();
        }

        /// <summary>
        /// The last four values are accepted and not used.
        /// </summary>
        public void RegisterActor(uint id, int pos, string res, int hp, int sp, int maxHp, int maxSp, int reserved1, string reserved2, bool reserved3, int reserved4)
        {
            actors.Add(new ActorRecord { id = id, pos = pos, res = res, hp = hp, sp = sp, maxHp = maxHp, maxSp = maxSp });
        }

        public void SetupPrelude(string timeline)
        {
            prelude = timeline;
        }

        public void BeginSkill(uint caster, string timeline)
        {
            // Replaces any skill still open, so a skill without a matching EndSkill is dropped.
            current = new Skill { caster = caster, timeline = timeline };
        }

        public void AppendAction(uint target, string timeline, int segment = 0)
        {
            // Every Append call goes through GetSegment, which reads current, so it is only valid
            // between BeginSkill and EndSkill.
            GetSegment(segment).actions.Add(new KeyValuePair<uint, string>(target, timeline));
        }

        public void AppendFloatText(uint target, string style, string text, float x, float y, float z, int segment = 0)
        {
            // The x, y and z position is accepted but not stored.
            GetSegment(segment).floatTexts.Add(new KeyValuePair<uint, string[]>(target, new[] { style, text }));
        }

        public void AppendHud(uint target, int hpDelta, int spDelta, int segment = 0)
        {
            GetSegment(segment).huds.Add(new KeyValuePair<uint, int[]>(target, new[] { hpDelta, spDelta }));
        }

        public void EndSkill()
        {
            skills.Add(current);
            current = null;
        }

        public void BattleEnd()
        {
        }

        public Coroutine Load()
        {
            return StartCoroutine(LoadWork());
        }

        public Coroutine Play()
        {
            return StartCoroutine(PlayWork());
        }

        /// <summary>
        /// Plays the same recording again on the roles already placed; nothing is reloaded.
        /// </summary>
        public Coroutine Replay()
        {
            return Play();
        }

        public Role GetRole(uint id)
        {
            Role role;
            return roles.TryGetValue(id, out role) ? role : null;
        }

        /// <summary>
        /// Each actor is detached from its node before its object is destroyed; the recording and
        /// the asset cache are kept.
        /// </summary>
        public void Unload()
        {
            foreach (var role in roles.Values)
            {
                if (role.node)
                {
                    role.node.DettachActor();
                    role.node = null;
                }
                Destroy(role.roleGO);
            }
            roles.Clear();
        }

        public void ClearBattle()
        {
            actors.Clear();
            skills.Clear();
            prelude = null;
            current = null;
        }

        /// <summary>
        /// Pads with empty segments up to the index: appending to segment 2 of a skill with none
        /// adds segments 0, 1 and 2, and the two empty ones play nothing.
        /// </summary>
        private Segment GetSegment(int index)
        {
            while (current.segments.Count <= index)
            {
                current.segments.Add(new Segment());
            }
            return current.segments[index];
        }

        private IEnumerator LoadWork()
        {
            Raise(OnLoadingBegin);
            // Prefabs come first in the loop below, which is how loaded < prefabs.Count picks the
            // asset type: with 2 prefabs and 3 timelines, paths 0 and 1 load as GameObject and
            // paths 2 to 4 as TimelineAsset, reporting progress 0.2, 0.4 and so on up to 1.
            var prefabs = actors.Select(a => a.res).Distinct().ToList();
            // Takes caster timelines, target action timelines and the prelude, then drops nulls,
            // because the prelude is null when none was set.
            var timelines = skills.SelectMany(s => new[] { s.timeline }.Concat(s.segments.SelectMany(g => g.actions.Select(a => a.Value))))
                .Concat(new[] { prelude }).Where(t => t != null).Distinct().ToList();
            int total = prefabs.Count + timelines.Count, loaded = 0;
            foreach (var path in prefabs.Concat(timelines))
            {
                if (!assets.ContainsKey(path))
                {
                    assets[path] = loaded < prefabs.Count ? (UnityEngine.Object)Resources.Load<GameObject>(path) : Resources.Load<TimelineAsset>(path);
                }
                loaded++;
                if (OnLoadingProgressChanged != null)
                {
                    OnLoadingProgressChanged((float)loaded / total);
                }
                // Loads one path per frame.
                yield return null;
            }

            // Clears the previous roles first, so loading again does not leave earlier actors on
            // their nodes.
            Unload();
            var field = GetComponent<BattleActorManager>() ?? FindObjectOfType<BattleActorManager>();
            foreach (var actor in actors)
            {
                // The recorded pos indexes nodeList directly, so it must lie between 0 and the
                // node count minus one.
                var node = field.nodeList[actor.pos];
                var go = Instantiate((GameObject)assets[actor.res]);
                // Adds a Card when the prefab has none, because AttachActor reads the Card into
                // node.card.
                var card = go.GetComponent<Card>() ?? go.AddComponent<Card>();
                card.Initialize();
                node.AttachActor(go);
                // Must run after AttachActor, since it orders the renderers of node.card.
                node.AutoAssignRenderOrder();
                // Keyed by actor id, so a repeated id replaces the earlier entry.
                roles[actor.id] = new Role(actor)
                {
                    id = actor.id,
                    roleGO = go,
                    node = node,
                    director = go.AddComponent<PlayableDirector>(),
                    audio = node.GetComponent<AudioSource>()
                };
                if (node.Hud)
                {
                    node.Hud.Setup(actor.hp, actor.sp, actor.maxHp, actor.maxSp);
                }
            }
            Raise(OnLoadingCompleted);
        }

        private IEnumerator PlayWork()
        {
            if (OnBattleEvent != null)
            {
                OnBattleEvent("battle_begin");
            }
            if (prelude != null)
            {
                // The prelude plays on the player's own object, not on a role's director.
                var director = GetComponent<PlayableDirector>() ?? gameObject.AddComponent<PlayableDirector>();
                director.playableAsset = (TimelineAsset)assets[prelude];
                director.Play();
                yield return new WaitUntil(() => director.state != PlayState.Playing);
            }

            foreach (var skill in skills)
            {
                // Every distinct target across all segments, handed to the caster's action as its
                // target list.
                var targets = skill.segments.SelectMany(s => s.actions.Select(a => a.Key)).Distinct().ToList();
                // Null when the caster has no role; the caster's part is then skipped with a
                // warning, and the segments still play.
                var caster = PlayAction(skill.caster, skill.timeline, skill.caster, targets);
                if (caster != null)
                {
                    yield return caster;
                }
                foreach (var segment in skill.segments)
                {
                    // ToList starts every action of the segment before any is awaited, so they
                    // play together, and the loop below waits until the last of them ends.
                    var playing = segment.actions.Select(a => PlayAction(a.Key, a.Value, skill.caster, new List<uint> { a.Key })).Where(c => c != null).ToList();
                    foreach (var action in playing)
                    {
                        yield return action;
                    }
                    // Float texts and HUD changes are applied only after all of the segment's
                    // actions have finished.
                    foreach (var text in segment.floatTexts)
                    {
                        var role = Find(text.Key);
                        if (role != null && role.node.Hud)
                        {
                            role.node.Hud.ShowFloatText(text.Value[0], text.Value[1]);
                        }
                    }
                    foreach (var hud in segment.huds)
                    {
                        var role = Find(hud.Key);
                        if (role != null && role.node.Hud)
                        {
                            role.node.Hud.Change(hud.Value[0], hud.Value[1]);
                            // A role at 0 hp or less has both its actor and its HUD hidden.
                            if (role.node.Hud.hp <= 0)
                            {
                                role.node.card.gameObject.SetActive(false);
                                role.node.Hud.gameObject.SetActive(false);
                            }
                        }
                    }
                }
            }

            if (OnBattleEvent != null)
            {
                OnBattleEvent("battle_end");
            }
        }

        /// <summary>
        /// Plays a timeline on a role's director, handing the action to OnRoundActionBind before it
        /// plays; null for an unregistered role.
        /// </summary>
        private Coroutine PlayAction(uint id, string timeline, uint caster, List<uint> targets)
        {
            var role = Find(id);
            if (role == null)
            {
                return null;
            }
            // Indexing assets throws if Load has not loaded this timeline, which is why Play
            // requires a completed Load.
            var action = new EpisodeAction { res = timeline, skill = (TimelineAsset)assets[timeline], caster = caster, targets = targets, role = role };
            return StartCoroutine(PlayActionWork(action));
        }

        private IEnumerator PlayActionWork(EpisodeAction action)
        {
            var director = action.role.director;
            director.playableAsset = action.skill;
            // Handlers see the director after its asset is set and before it plays, so they can
            // change bindings.
            if (OnRoundActionBind != null)
            {
                OnRoundActionBind(director, action.skill, action);
            }
            director.Play();
            yield return new WaitUntil(() => director.state != PlayState.Playing);
            if (OnBattleEventAction != null)
            {
                OnBattleEventAction("recyle", action.res, action);
            }
        }

        /// <summary>
        /// Like GetRole, but logs a warning when the id has no role; play callers use it to skip
        /// such entries.
        /// </summary>
        private Role Find(uint id)
        {
            var role = GetRole(id);
            if (role == null)
            {
                Debug.LogWarningFormat("Battle: no actor {0} registered, its entry is skipped", id);
            }
            return role;
        }

        private static void Raise(Action callback)
        {
            if (callback != null)
            {
                callback();
            }
        }
    }
}
