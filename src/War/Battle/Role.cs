using UnityEngine;
using UnityEngine.Playables;

namespace War.Battle
{
    /// <summary>
    /// An actor as BattlePlayer.RegisterActor records it.
    /// </summary>
    public class ActorRecord
    {
        public uint id;
        public int pos;
        public string res;
        public int hp;
        public int sp;
        public int maxHp;
        public int maxSp;
    }

    /// <summary>
    /// An actor in play: its object, the node it stands on, its director and audio.
    /// </summary>
    public class Role
    {
        public readonly ActorRecord record;
        public uint id;
        public GameObject roleGO;
        public PlayableDirector director;
        public AudioSource audio;
        private BattleActorNode m_Node;

        /// <summary>
        /// The record is null for a preview role.
        /// </summary>
        public Role(ActorRecord record)
        {
            this.record = record;
        }

        public BattleActorNode node
        {
            get { return m_Node; }
            set
            {
                if (m_Node && m_Node.role == this)
                {
                    m_Node.role = null;
                }
                m_Node = value;
                if (m_Node)
                {
                    m_Node.role = this;
                }
            }
        }
    }
}
