// The skill scene: SkillEditHelper with attacker, defender and bubble prefabs, beside a field of twelve nodes
// and a bubble manager: Load, Bind, play, Bubble, Unload.
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;
using UnityEngine.UI;
using War.Battle;

static class SkillScene
{
    public static void Run()
    {
        // Print later reads nodes 0 and 6, the first node of the upper half at (0, 2) and the
        // first of the lower half at (0, -1).
        var field = BattleScene.Field();
        var bubbles = new GameObject("Bubbles").AddComponent<BattleTalkingBubbleManager>();

        // Five tracks: trigger, attacker shrink, defender colour bound to the destination, flash
        // bound to the source, and particles.
        var timeline = ScriptableObject.CreateInstance<TimelineAsset>();
        ((AnimationTriggerClip)timeline.CreateTrack<AnimationTriggerTrack>(null, "Attack trigger").CreateClip<AnimationTriggerClip>().asset).template.trigger = "attack";
        ((ShrinkClip)timeline.CreateTrack<ShrinkTrack>(null, "Attacker shrink").CreateClip<ShrinkClip>().asset).template.shrink = ShrinkBehaviour.ShrinkType.attack;
        var colour = timeline.CreateTrack<SpriteColorTrack>(null, "Defender colour");
        colour.bindingStamp = TrackBindingStamp.BIND_DEST;
        ((SpriteColorClip)colour.CreateClip<SpriteColorClip>().asset).template.destColor = new Color(1, 0, 0, 1);
        timeline.CreateTrack<FlashTrack>(null, "Flash on caster").bindingStamp = TrackBindingStamp.BIND_SOURCE;
        timeline.CreateTrack<ParticleAttackTrack>(null, "Particles");

        // The object stays inactive until the attacker, defender and bubble are assigned, then is
        // activated.
        var go = new GameObject("SkillEditHelper");
        go.SetActive(false);
        var director = go.AddComponent<PlayableDirector>();
        director.playableAsset = timeline;
        var helper = go.AddComponent<SkillEditHelper>();
        helper.attacker = BattleScene.Actor("Attacker");
        helper.defender = BattleScene.Actor("Defender");
        helper.bubble = new GameObject("Bubble");
        new GameObject("Label").AddComponent<Text>().transform.SetParent(helper.bubble.transform);
        go.SetActive(true);
        EngineLoop.Frame();
        // The Unity bool conversion of card skips nodes that hold no actor.
        foreach (var node in field.nodeList.Where(n => n.card))
            Console.WriteLine(node.card.name + " stands on " + node.name + " (role " + node.role.id + "), render orders "
                + string.Join(",", node.card.GetComponentsInChildren<Renderer>(true).Select(r => r.sortingOrder)));

        // Bindings are printed only after Bind has run.
        helper.Bind();
        foreach (var track in timeline.GetOutputTracks())
            Console.WriteLine("binding: " + track.name + " -> " + director.GetGenericBinding(track));
        // The cast relies on the particles track being the last one created.
        var particles = (ParticleAttackTrack)timeline.GetOutputTracks().Last();
        Console.WriteLine("particles: source " + particles.source + ", dest " + particles.dest);

        director.Play();
        // Samples mid-play at 0.25 s, then runs until the director stops.
        EngineLoop.RunUntil(() => director.time >= 0.25);
        Print("at 0.25s", field);
        EngineLoop.RunUntil(() => director.state != PlayState.Playing);
        Print("after", field);

        helper.Bubble();
        // Reads the first Text found under the bubble manager.
        Console.WriteLine("bubble: " + bubbles.GetComponentInChildren<Text>().text);

        helper.Unload();
        // Counts the nodes that still hold an actor once Unload has run.
        Console.WriteLine("after Unload, nodes with an actor: " + field.nodeList.Count(n => n.card));
    }

    static void Print(string when, BattleActorManager field)
    {
        // Both nodes must hold an actor whenever Print runs, since card is read without a check.
        foreach (var node in new[] { field.nodeList[0], field.nodeList[6] })
            Console.WriteLine(when + ": " + node.card.name + " trigger attack " + node.card.animator.GetBool("attack")
                + ", scale " + node.transform.localScale + ", colour " + node.card.GetComponent<SpriteRenderer>().color);
    }
}
