/*
 * Scripted battle test that drives a BattlePlayer through its build, load and play sequence. Awake
 * resolves the player and subscribes to its loading and battle events. Start builds a battle with
 * RandomTest, which opens it with BattleBegin, registers actors, records skills as BeginSkill,
 * Append calls and EndSkill blocks, closes with BattleEnd and calls Load; the loading-complete
 * handler then calls Play. Actor prefab and skill timeline paths come from the ActorData table
 * keyed by model id, and Replay and Unload run the battle again or tear it down.
 */
using UnityEngine;
using System.Collections.Generic;

using War.Battle;

namespace War.Battle
{
    public class BattlePlayerTest : MonoBehaviour
    {
        /// <summary>
        /// Asset paths for one character, derived from its model id, hero id and name.
        /// </summary>
        public class ActorData
        {
            public int modelId;
            public int heroId;
            public string name;
            public string res;
            public string attack;
            public string skill;

            public ActorData(int modelId, int heroId, string name)
            {
                this.modelId = modelId;
                this.heroId = heroId;
                this.name = name;
                // The model id is padded to two digits and the hero id is not: ActorData(2, 96,
                // "tiankongzhishen") gives res
                // animations/characters/02_tiankongzhishen/02_tiankongzhishen.prefab.
                this.res = string.Format("animations/characters/{0:D2}_{1:D2}/{0:D2}_{1:D2}.prefab", modelId, name);

                // The same hero gives attack
                // art/skill/96_tiankongzhishen/96_tiankongzhishen_attack.playable; the skill path
                // differs only in its _skill suffix.
                this.attack = string.Format("art/skill/{0}_{1}/{0}_{1}_attack.playable", heroId, name);
                this.skill = string.Format("art/skill/{0}_{1}/{0}_{1}_skill.playable", heroId, name);
            }
        }

        /// <summary>
        /// Can be set in the inspector; Awake fills it if left empty.
        /// </summary>
        public BattlePlayer player;
        /// <summary>
        /// Points at BattleAssistant's static binding after Awake, replacing any inspector value.
        /// </summary>
        public BattleTracksBinding binding;
        /// <summary>
        /// Built in Awake from InitializeActorData and keyed by model id.
        /// </summary>
        private Dictionary<int, ActorData> data;
        /// <summary>
        /// Shared timelines not tied to a hero; RandomTest uses common_hit as the target's action.
        /// </summary>
        private string common_atk = "art/skill/common/common_atk.playable";
        private string common_hit = "art/skill/common/common_hit.playable";
        private string common_die = "art/skill/common/common_die.playable";




        void Awake()
        {
            // The table is built before Start so RandomTest can index it.
            data = InitializeActorData();

            // Fallback order: the inspector value, then a BattlePlayer on this GameObject, then
            // any BattlePlayer in the scene.
            if (player == null)
            {
                player = GetComponent<BattlePlayer>();
            }

            if (player == null)
            {
                player = FindObjectOfType<BattlePlayer>();
            }

            binding = BattleAssistant.trackbinding;
            // Subscribed before Start, so the loading begun by RandomTest's Load call is observed.
            player.OnLoadingBegin += OnLoadingBegin;
            player.OnLoadingCompleted += OnLoadingComplete;
            player.OnLoadingProgressChanged += OnLoadingProgressChanged;

            player.OnBattleEvent += OnBattleEvent;
        }

        /// <summary>
        /// Builds and loads the test battle as soon as the scene starts; playback begins from
        /// OnLoadingComplete.
        /// </summary>
        void Start()
        {
            RandomTest(5);
        }

        /// <summary>
        /// Subscribed in Awake; these handlers take no action.
        /// </summary>
        void OnLoadingBegin()
        {
        }

        void OnLoadingProgressChanged(float progress)
        {
        }

        /// <summary>
        /// Playback starts only once loading has finished, never directly from RandomTest.
        /// </summary>
        void OnLoadingComplete()
        {
            player.Play();
        }

        private void OnBattleEvent(string evt)
        {
        }

        /// <summary>
        /// Records a fixed battle that uses data[25]'s prefab for every registered actor and
        /// targets actor 7 with each skill, then loads it.
        /// </summary>
        void RandomTest(int round)
        {

            // Opens the battle record; RegisterActor and skill calls follow, then BattleEnd and
            // Load, in that order.
            player.BattleBegin(1);

            // All four registrations load the same prefab, data[25].res.
            player.RegisterActor(1, 0, data[25].res, 100, 50, 100, 100, 100, "youan", false, 1);
            player.RegisterActor(2, 1, data[25].res, 100, 50, 100, 100, 100, "youan", false, 1);
            player.RegisterActor(6, 5, data[25].res, 100, 50, 100, 100, 100, "youan", false, 1);
            player.RegisterActor(7, 6, data[25].res, 100, 0, 100, 100, 100, "youan", false, 5);

            // Five skills: caster i uses model i's attack timeline, and target 7 gets the common
            // hit action, a "-50" float text and HUD updates for both sides.
            for (uint i = 1; i <= 5; i++)
            {
                player.BeginSkill(i, data[(int)i].attack);
                player.AppendAction(7, common_hit,0);
                player.AppendFloatText(7, "normal", "-50", 0, 0, 0);
                player.AppendHud(7 ,-5, 10);
                player.AppendHud(i, 0, 50);

                // Each BeginSkill is closed by EndSkill before the next one starts.
                player.EndSkill();
            }

            // Three more skills of the same shape, with a different first HUD value for actor 7
            // (-25 instead of -5).
            for (uint i = 1; i <= 3; i++)
            {
                player.BeginSkill(i, data[(int)i].attack);
                player.AppendAction(7, common_hit,0);
                player.AppendFloatText(7, "normal", "-50", 0, 0, 0);
                player.AppendHud(7, -25, 10);
                player.AppendHud(i, 0, 50);

                player.EndSkill();
            }

            player.BattleEnd();
            // Starts loading the recorded battle; OnLoadingComplete then plays it.
            player.Load();

        }


        /// <summary>
        /// Alternative scripted battle: ten actors with ids 1 to 10 on positions 0 to 9 share one
        /// prefab, a prelude timeline is set, and seven skills all use the timeline in path.
        /// </summary>
        void Test1()
        {

            player.BattleBegin();
            string path1 = "animations/characters/02_tiankongzhishen/02_tiankongzhishen.prefab";
            string path2 = "animations/characters/09_shenghualangren/09_shenghualangren.prefab";


            string path3 = "animations/characters/11_kongjubenyuan/11_kongjubenyuan.prefab";
            string path4 = "animations/characters/05_hundun/05_hundun.prefab";
            string path5 = "animations/characters/16_saibojianxin/16_saibojianxin.prefab";
            string path6 = "animations/characters/12_baolongwushi/12_baolongwushi.prefab";
            string path7 = "animations/characters/08_zhixu/08_zhixu.prefab";
            string path8 = "animations/characters/17_shikongzhizhe/17_shikongzhizhe.prefab";

            string[] paths = new string[12]
            {
                path3,path3,path3,path3,path3,path3,path3,path3,path3,path3,path3,path3
            };

            player.RegisterActor(1, 0, path8, 100, 50, 100, 100, 100, "youan", false, 1);
            player.RegisterActor(2, 1, path8, 100, 50, 100, 100, 100, "youan", false, 1);
            player.RegisterActor(3, 2, path8, 100, 50, 100, 100, 100, "youan", false, 1);
            player.RegisterActor(4, 3, path8, 100, 50, 100, 100, 100, "youan", false, 1);
            player.RegisterActor(5, 4, path8, 100, 50, 100, 100, 100, "youan", false, 1);
            player.RegisterActor(6, 5, path8, 100, 50, 100, 100, 100, "youan", false, 1);
            player.RegisterActor(7, 6, path8, 100, 50, 100, 100, 100, "youan", false, 1);
            player.RegisterActor(8, 7, path8, 100, 50, 100, 100, 100, "youan", false, 1);
            player.RegisterActor(9, 8, path8, 100, 50, 100, 100, 100, "youan", false, 1);
            player.RegisterActor(10, 9, path8, 100, 50, 100, 100, 100, "youan", false, 1);
            player.SetupPrelude("art/skill/common/common_prelude.playable");

            string path9 = "art/skill/common/common_atk.playable";
            string path10 = "art/skill/common/common_hit.playable";
            string path11 = "art/skill/common/common_die.playable";
            string path12 = "art/skill/3_shenghualangren/3_shenghualangren_skill.playable";
            string path13 = "art/skill/66_xueyueluying/66_xueyueluying_skill.playable";
            string path14 = "art/skill/common/test.playable";
            string path15 = "art/skill/7_kongjubenyuan/7_kongjubenyuan_skill.playable";
            string path16 = "art/skill/59_saibojianxin/59_saibojianxin_skill.playable";
            string path17 = "art/skill/84_hundun/84_hundun_skill.playable";
            string path18 = "art/skill/60_jijiabawanglong/60_jijiabawanglong_skill.playable";
            string path19 = "art/skill/83_zhixu/83_zhixu_skill.playable";

            string path20 = "art/skill/17_eyuntuzhu/17_eyuntuzhu_skill.playable";

            string path = path14;

            player.BeginSkill(4, path);
            player.AppendAction(7, path10,0);
            player.AppendFloatText(7, "normal", "-50", 0, 0, 0);
            player.AppendHud(7, -50,0);
            player.AppendHud(4, 0, 50);

            // This skill appends results for a second target (actor 8) before EndSkill, so one
            // skill can affect several actors.
            player.AppendAction(8, path10, 1);
            player.AppendFloatText(8, "normal", "-50", 0, 0, 0, 1);
            player.AppendHud(8, -50, 0, 1);
            player.AppendHud(1, 0, 10, 1);
            player.EndSkill();

            player.BeginSkill(3, path);
            player.AppendAction(8, path10,0);
            player.AppendFloatText(8, "normal", "-50", 0, 0, 0);
            player.AppendHud(8, -50, 0);
            player.AppendHud(3, 0, 10);
            player.EndSkill();

            player.BeginSkill(2, path);
            player.AppendAction(9, path10,0);
            player.AppendFloatText(9, "normal", "-50", 0, 0, 0);
            player.AppendFloatText(2, "heal", "+50", 0, 0, 0);
            player.AppendHud(9, -50, 0,0);
            player.AppendHud(2, 0, 10, 0);
            player.EndSkill();

            player.BeginSkill(7, path);
            player.AppendAction(2, path10,0);
            player.AppendFloatText(2, "normal", "-50", 0, 0, 0);
            player.AppendHud(2, -50, 0, 0);
            player.AppendHud(7, 0, 10, 0);
            player.EndSkill();

            player.BeginSkill(10, path);
            // These three skills append the common death timeline (path11) to their target instead
            // of the hit timeline.
            player.AppendAction(5, path11);
            player.AppendFloatText(5, "critical", "-100", 0, 0, 0);
            player.AppendHud(5, -100, 0, 0);
            player.AppendHud(10, 0, 10, 0);
            player.EndSkill();

            player.BeginSkill(8, path);
            player.AppendAction(3, path11);
            player.AppendFloatText(3, "critical", "-100", 0, 0, 0);
            player.AppendHud(3, -100, 0, 0);
            player.AppendHud(8, 0, 10, 0);
            player.EndSkill();

            player.BeginSkill(9, path);
            player.AppendAction(2, path11);
            player.AppendFloatText(2, "critical", "-100", 0, 0, 0);
            player.AppendHud(2, -100, 0, 0);
            player.AppendHud(9, 0, -100, 0);
            player.EndSkill();

            player.Load();

        }

        /// <summary>
        /// Unloads the player's loaded content before clearing the battle record.
        /// </summary>
        void Unload()
        {
            player.Unload();
            player.ClearBattle();
        }

        /// <summary>
        /// Reactivates each role's card and HUD and resets the HUD before replaying, whatever state
        /// the last playback left them in.
        /// </summary>
        public void Replay()
        {
            // Checks ids 1 to 12; ids without a role (null) are skipped.
            for (int i = 0; i < 12; i++)
            {
                var role = player.GetRole((uint)(i + 1));
                if (role != null)
                {
                    role.node.card.gameObject.SetActive(true);

                    if (role.node.Hud)
                    {
                        role.node.Hud.ResetHud();
                        role.node.Hud.gameObject.SetActive(true);
                    }
                }
            }
            player.Replay();
        }

        /// <summary>
        /// Keys equal each entry's model id and are not contiguous (for example, 12, 14, 15 and 18
        /// to 24 are absent); indexing a missing key throws KeyNotFoundException.
        /// </summary>
        public Dictionary<int, ActorData> InitializeActorData()
        {
            return new Dictionary<int, ActorData>{
            {1, 	new ActorData(1, 	6, 		"xingqiwuxiansheng")	},
            {2, 	new ActorData(2, 	96, 	"tiankongzhishen")	},
            {3, 	new ActorData(3, 	79, 	"chuziyingxiong")	},
            {4, 	new ActorData(4, 	55, 	"t-2080")	},
            {5, 	new ActorData(5, 	84, 	"hundun")	},
            {6, 	new ActorData(6, 	62, 	"pikemao")	},
            {7, 	new ActorData(7, 	63, 	"cibaozhanxiong")	},
            {8, 	new ActorData(8, 	83, 	"zhixu")	},
            {9, 	new ActorData(9, 	3, 		"shenghualangren")	},
            {10, 	new ActorData(10, 	54, 	"lingshi")	},
            {11, 	new ActorData(11, 	7, 		"kongjubenyuan")	},
            {13, 	new ActorData(13, 	50, 	"xingjiyouxia")	},
            {16, 	new ActorData(16, 	59, 	"saibojianxin")	},
            {17,	new ActorData(17, 	34, 	"shikongzhizhe")	},
            {25,    new ActorData(25, 	33, 	"meiguoxiaojie")	},
            {35,    new ActorData(35, 	2, 	"baozoushaonv")	},
            {71,    new ActorData(71, 	0, 	"71_haiyangzhishen")	}
        };
        }
    }
}
