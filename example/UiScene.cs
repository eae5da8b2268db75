// The ui scene: UIAssistant with a director, a unit whose actor has an Animator and a SpriteRenderer, and a
// timeline built in code with a clip of each of the game's own tracks.
using System;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;
using War.Battle;

static class UiScene
{
    public static void Run()
    {
        // Card.Initialize runs before AttachActor, which reads the Card into node.card.
        var node = BattleScene.Node("Unit");
        var actor = BattleScene.Actor("Actor");
        var animator = actor.GetComponent<Animator>();
        var sprite = actor.GetComponent<SpriteRenderer>();
        actor.AddComponent<Card>().Initialize();
        node.AttachActor(actor);

        var timeline = ScriptableObject.CreateInstance<TimelineAsset>();
        var trigger = (AnimationTriggerClip)timeline.CreateTrack<AnimationTriggerTrack>(null, "Trigger").CreateClip<AnimationTriggerClip>().asset;
        trigger.template.trigger = "attack";
        // Two seconds long, with a speed curve easing from 1 to 3 over curve time 0 to 1.
        var speed = timeline.CreateTrack<AnimationSpeedTrack>(null, "Speed").CreateClip<AnimationSpeedClip>();
        speed.duration = 2;
        ((AnimationSpeedClip)speed.asset).template.speedCurve = AnimationCurve.EaseInOut(0, 1, 1, 3);
        ((ShrinkClip)timeline.CreateTrack<ShrinkTrack>(null, "Shrink").CreateClip<ShrinkClip>().asset).template.shrink = ShrinkBehaviour.ShrinkType.suffer;
        ((SpriteColorClip)timeline.CreateTrack<SpriteColorTrack>(null, "Color").CreateClip<SpriteColorClip>().asset).template.destColor = new Color(1, 0, 0, 1);
        // Moves localPosition.x from 0 to 2 over one second, in a clip placed at 1 s on the
        // timeline.
        var move = new AnimationClip();
        move.SetCurve("", typeof(Transform), "localPosition.x", AnimationCurve.EaseInOut(0, 0, 1, 2));
        var transformClip = timeline.CreateTrack<TransformAnimationTrack>(null, "Move").CreateClip<TransformAnimationClip>();
        transformClip.start = 1;
        ((TransformAnimationClip)transformClip.asset).template.clip = move;

        var go = new GameObject("UIAssistant");
        var assistant = go.AddComponent<UIAssistant>();
        assistant.director = go.AddComponent<PlayableDirector>();
        assistant.node = node;
        bool ended = false;
        // ended becomes true on PlayEnd and stays true, which ends the loop below.
        assistant.onEvent = e => { Console.WriteLine("event: " + e); ended |= e == "PlayEnd"; };

        assistant.Play(timeline);
        double next = 0;
        // Prints once per 0.25 s threshold of director time. If a step skips ahead, say to 0.6
        // while next is 0.25, it prints and next becomes 0.5, so the missing thresholds are
        // printed on the following steps.
        EngineLoop.RunUntil(() => {
            if (assistant.director.time >= next) {
                Print("t=" + assistant.director.time.ToString("F2"), node, animator, sprite);
                next += 0.25;
            }
            return ended;
        });
        Print("after", node, animator, sprite);
    }

    static void Print(string when, BattleActorNode node, Animator animator, SpriteRenderer sprite)
    {
        // Shows the node, mask and HUD positions side by side, so it is visible which of them the
        // move track changed.
        Console.WriteLine(when + ": trigger attack " + animator.GetBool("attack") + ", speed " + animator.speed.ToString("F2") + ", scale "
            + node.transform.localScale + ", colour " + sprite.color + ", node " + node.transform.localPosition
            + ", mask " + node.Mask.transform.localPosition + ", hud " + node.Hud.transform.localPosition);
    }
}
