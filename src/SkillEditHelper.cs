/*
 * Editing harness that stages one attacker and one defender in a scene so a skill timeline on this
 * object's PlayableDirector can be previewed. Load instantiates the two prefabs onto
 * BattleActorManager nodes, wraps them in temporary Role objects with ids 1 and 2, and builds an
 * EpisodeAction with caster 1 targeting 2 around the director's timeline. Bind then hands each
 * timeline output to BattleTracksBinding with that action, so Load must run before Bind. Unload
 * detaches and destroys the instances.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;
using UnityEngine.UI;

using War;
using War.Battle;

public class SkillEditHelper:MonoBehaviour
{
    public int attackerPos;
    public GameObject attacker;
    /// <summary>
    /// Both positions index nodeList directly, so each must be within its range.
    /// </summary>
    public int defenderPos = 6;   
    public GameObject defender;
    private BattleActorNode attackNode;
    private BattleActorNode defenderNode;
    private PlayableDirector director;
    private Role source;
    private Role dest;
    private EpisodeAction action;
    private BattleTracksBinding trackBinding = new BattleTracksBinding();
    
    public GameObject bubble;
    public string bubbleText = "a quick brown fox jump over the lazy dog";

    void Start()
    {
        // Loads automatically only when both prefabs are assigned; otherwise Load can be called
        // later.
        if (attacker != null && defender != null)
        {
            Load();
        }
    }

    void OnDestroy()
    {
        Unload();
    }

    public void Load()
    {
        // Clears any roles from an earlier Load first, so repeated calls do not leave extra
        // instances attached.
        Unload();

        var top = GameObject.FindObjectOfType<BattleActorManager>();

        attackNode = top.nodeList[attackerPos];
        defenderNode = top.nodeList[defenderPos];

        top.InitializeAfterLoad();

        var go1 = GameObject.Instantiate(attacker);
        var go2 = GameObject.Instantiate(defender);

        InitializeCard(go1);
        InitializeCard(go2);

        attackNode.AttachActor(go1);
        attackNode.AutoAssignRenderOrder(); 

        defenderNode.AttachActor(go2);
        defenderNode.AutoAssignRenderOrder();

        director = GetComponent<PlayableDirector>();
        source = CreateTempRole(1,go1, attackNode, director);
        dest = CreateTempRole(2,go2, defenderNode, director);
        // The action's caster and target ids (1 and 2) match the role ids given just above.
        action = CreateTempAction(director, source);
        
    }

    public void Unload()
    {
        DestroyTempRole(source);
        DestroyTempRole(dest);
        source = null;
        dest = null;
    }

    public void Bind()
    {
        var timeline = director.playableAsset as TimelineAsset;
        foreach (var bind in timeline.outputs)
        {
            trackBinding.Bind(director, bind, action);
        }
    }

    /// <summary>
    /// Shows the bubble text at the world origin through the scene's BattleTalkingBubbleManager;
    /// does nothing without a bubble prefab.
    /// </summary>
    public void Bubble()
    {
        if (bubble)
        {
            var mgr = GameObject.FindObjectOfType<BattleTalkingBubbleManager>();
            mgr.Show(bubble, bubbleText, Vector3.zero);
        }
    }

    Role CreateTempRole(int id,GameObject go, BattleActorNode node, PlayableDirector director)
    {
        var role = new Role(null)
        {
            id = (uint)id,
            roleGO = go,
            node = node,
            director = director,
            audio = node.GetComponent<AudioSource>()
        };
        return role;
    }

    void DestroyTempRole(Role role)
    {
        if (role != null)
        {
            if (role.node)
            {
                // Detaches from the node first, then clears the Card and destroys the instance at
                // once with DestroyImmediate.
                role.node.DettachActor();
                role.node = null;
            }

            if (role.roleGO)
            {
                ClearCard(role.roleGO);
                DestroyImmediate(role.roleGO);
            }

            role = null;
        }
    }

    EpisodeAction CreateTempAction(PlayableDirector director, Role role)
    {
        var action = new EpisodeAction();
        action.res = null;
        action.skill = director.playableAsset as TimelineAsset;
        action.caster = 1;
        action.targets = new List<uint>() { 2 };
        action.role = role;
        return action;
    }

    void InitializeCard(GameObject actor)
    {
        var card = actor.GetComponent<Card>();
        // An existing Card is kept as it is; only a newly added one is initialized.
        if (card == null)
        {
            card = actor.AddComponent<Card>();
            card.Initialize();
        }
    }

    void ClearCard(GameObject actor)
    {
        if (actor)
        {
            var card = actor.GetComponent<Card>();
            if (card != null)
            {
                card.Clear();
            }
        }
    }
}
