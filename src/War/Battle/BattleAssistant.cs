/*
 * Hooks a BattlePlayer's events so that each round action's timeline outputs are bound through one
 * static BattleTracksBinding shared with other scripts. It also rewinds a role's director on a
 * "recyle" event.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;


namespace War.Battle
{
    public class BattleAssistant : MonoBehaviour
    {
        private BattlePlayer player;

        /// <summary>
        /// Static, so every BattleAssistant and BattlePlayerTest use the same binding object.
        /// </summary>
        public static BattleTracksBinding trackbinding = new BattleTracksBinding();

        void Awake()
        {
            player = GetComponent<BattlePlayer>();
        }

        void OnEnable()
        {
            player.OnBattleEventAction -= OnBattleEventAction; // 保证只有一个
            player.OnBattleEventAction += OnBattleEventAction;

            player.OnRoundActionBind -= OnActionBind;
            player.OnRoundActionBind += OnActionBind;
        }

        void OnBattleEventAction(string eventName, string res, Episode episode)
        {
            var action = episode as EpisodeAction;
            var role = action.role;

            if (eventName == "recyle" && role != null && role.director != null)
            {
                // Rewinds to the start so the director can be played again from time 0.
                role.director.time = 0;
            }
        }

        void OnActionBind(PlayableDirector director, TimelineAsset timeline, EpisodeAction e)
        {
            foreach (var bind in timeline.outputs)
            {
                trackbinding.Bind(director, bind, e);
            }
        }
    }
}
