using UnityEngine;
using UnityEngine.UI;

namespace War.Battle
{
    /// <summary>
    /// Shows the talking bubbles of a battle under this object.
    /// </summary>
    public class BattleTalkingBubbleManager : MonoBehaviour
    {
        /// <summary>
        /// A copy of the bubble at the position, holding the text.
        /// </summary>
        public GameObject Show(GameObject bubble, string text, Vector3 position)
        {
            var copy = Instantiate(bubble);
            copy.transform.SetParent(transform, false);
            copy.transform.localPosition = position;
            var label = copy.GetComponentInChildren<Text>();
            if (label)
            {
                label.text = text;
            }
            return copy;
        }
    }
}
