using System.Collections.Generic;
using UnityEngine;

namespace War.Battle
{
    /// <summary>
    /// The HP and SP shown over a node, kept between 0 and their maximum, and the float texts shown
    /// there.
    /// </summary>
    public class Hud : MonoBehaviour
    {
        public int hp;
        public int sp;
        public int maxHp;
        public int maxSp;
        public List<string> floatTexts = new List<string>();
        private int loadedHp;
        private int loadedSp;

        /// <summary>
        /// The values of the actor loaded on the node, which ResetHud goes back to.
        /// </summary>
        public void Setup(int hp, int sp, int maxHp, int maxSp)
        {
            this.maxHp = maxHp;
            this.maxSp = maxSp;
            loadedHp = hp;
            loadedSp = sp;
            ResetHud();
        }

        public void Change(int hpDelta, int spDelta)
        {
            hp = System.Math.Max(0, System.Math.Min(maxHp, hp + hpDelta));
            sp = System.Math.Max(0, System.Math.Min(maxSp, sp + spDelta));
        }

        public void ResetHud()
        {
            hp = loadedHp;
            sp = loadedSp;
            floatTexts.Clear();
        }

        public void ShowFloatText(string style, string text)
        {
            floatTexts.Add(style + " " + text);
            Debug.Log(name + " shows " + style + " " + text);
        }
    }
}
