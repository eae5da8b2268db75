/*
 * Sets or resets one Animator trigger once per playable instance: on the first OnBehaviourPlay,
 * or, if the clip never started playing, when the graph stops.
 */
using UnityEngine;
using UnityEngine.Playables;

[System.Serializable]
public class AnimationTriggerBehaviour : PlayableBehaviour
{
    public string trigger;
    public bool setOrReset = true;

    private bool executed = false;
    public Animator animator;

    public override void OnGraphStop(Playable playable)
    {
        if (!executed)
        {
            ExeEvent();
        }
    }

    public override void OnBehaviourPlay(Playable playable, FrameData info)
    {
        if (!executed)
        {
            ExeEvent();
            executed = true;
        }
    }

    private void ExeEvent()
    {
        if (animator)
        {
            // True calls SetTrigger and false calls ResetTrigger; nothing happens without an
            // Animator.
            if (setOrReset)
            {
                animator.SetTrigger(trigger);
            }
            else
            {
                animator.ResetTrigger(trigger);
            }
        }
    }
}
