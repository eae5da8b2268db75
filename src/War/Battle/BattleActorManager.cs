using System.Collections.Generic;
using UnityEngine;

namespace War.Battle
{
    /// <summary>
    /// The battle field: its nodes, indexed by position.
    /// </summary>
    public class BattleActorManager : MonoBehaviour
    {
        public List<BattleActorNode> nodeList = new List<BattleActorNode>();

        /// <summary>
        /// Empties every node: no actor, scale 1.
        /// </summary>
        public void InitializeAfterLoad()
        {
            foreach (var node in nodeList)
            {
                node.DettachActor();
                node.SetScale(1.0f);
            }
        }
    }
}
