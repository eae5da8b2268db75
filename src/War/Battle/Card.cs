using System.Collections.Generic;
using UnityEngine;

namespace War.Battle
{
    /// <summary>
    /// What a timeline clip changed on a card, for Clear to put back.
    /// </summary>
    public enum CardResetting
    {
        Speed,
    }

    /// <summary>
    /// The actor standing on a node: its animator and sprites.
    /// </summary>
    public class Card : MonoBehaviour
    {
        public Animator animator;
        private readonly HashSet<CardResetting> resetting = new HashSet<CardResetting>();

        public void Initialize()
        {
            animator = GetComponentInChildren<Animator>();
        }

        public void MarkResetting(CardResetting what)
        {
            resetting.Add(what);
        }

        public void Clear()
        {
            if (resetting.Contains(CardResetting.Speed) && animator)
            {
                animator.speed = 1;
            }
            resetting.Clear();
        }

        /// <summary>
        /// Colours the card's sprites whose layer is in the mask.
        /// </summary>
        public void SetSpriteColor(Color color, LayerMask mask)
        {
            foreach (var sprite in GetComponentsInChildren<SpriteRenderer>(true))
            {
                if ((mask.value & (1 << sprite.gameObject.layer)) != 0)
                {
                    sprite.color = color;
                }
            }
        }
    }
}
