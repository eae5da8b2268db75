/*
 * Sets a battle actor's card Animator speed from a Timeline clip, using a curve over normalized
 * clip time when the curve has keys and the fixed speed otherwise. The Animator is picked up from
 * the track binding on the first frame it exists, its earlier speed is saved, and that speed is
 * restored at graph stop when revertWhenEnd is set.
 */
using UnityEngine;
using UnityEngine.Playables;
using War.Battle;


[System.Serializable]
public class AnimationSpeedBehaviour : PlayableBehaviour
{
    public float speed = 1;
    public AnimationCurve speedCurve;
    public bool revertWhenEnd = true;
    private Animator animator;
    private float oldSpeed = 1;

    private float inverseDuration ;
    public override void OnGraphStart(Playable playable)
    {
        inverseDuration = 1.0f / (float)playable.GetDuration() ;
    }

    public override void ProcessFrame(Playable playable, FrameData info, object playerData)
    {
        if (animator == null)
        {
            var actor = playerData as BattleActorNode; 
            if (actor && actor.card)
            {

                animator = actor.card.animator;
                oldSpeed = animator.speed;

                actor.card.MarkResetting(CardResetting.Speed);
            }


        }

        if (animator)
        {
            if (speedCurve.length>0)
            {
                // The cached inverse duration maps clip time to 0..1: at 0.5 s of a 2 s clip the
                // curve is read at 0.25.
                float normalizedTime = (float)playable.GetTime() * inverseDuration;
                float curveValue = speedCurve.Evaluate(normalizedTime);
                animator.speed = curveValue;
            }
            else
            {
                animator.speed = speed;
            }
        }
    }

    public override void OnGraphStop(Playable playable)
    {
        if (revertWhenEnd && animator)
        {
            animator.speed = oldSpeed;
        }
    }
}
