using UnityEngine;

namespace War.Battle
{
    /// <summary>
    /// A place on the battle field: the actor standing there, its mask and HUD, and its role.
    /// </summary>
    public class BattleActorNode : MonoBehaviour
    {
        public Card card;
        public GameObject Mask;
        public Hud Hud;
        /// <summary>
        /// Kept in step by Role.node.
        /// </summary>
        public Role role;

        public void AttachActor(GameObject actor)
        {
            actor.transform.SetParent(transform, false);
            card = actor.GetComponent<Card>();
        }

        public void DettachActor()
        {
            if (card)
            {
                card.transform.SetParent(null);
            }
            card = null;
        }

        /// <summary>
        /// Orders the actor's renderers by the node's height, so that an actor lower on the field,
        /// in front, draws over those behind it.
        /// </summary>
        public void AutoAssignRenderOrder()
        {
            if (card == null)
            {
                return;
            }
            int order = -(int)System.Math.Round(transform.localPosition.y * 100);
            var renderers = card.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                renderers[i].sortingOrder = order + i;
            }
        }

        public void SetScale(float scale)
        {
            transform.localScale = new Vector3(scale, scale, scale);
        }
    }
}
