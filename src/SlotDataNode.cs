/*
 * Holds one slot's state as a node in a singly linked list: the next node, its module, slot,
 * session and PIN. Setting Slot caches the token serial, ModuleName and TokenTypeID are read from
 * ModuleNode, and Clear empties everything except the link.
 */
using System;
using Styx.Cryptoki;

namespace Styx.Token.UserManager
{
    /// <summary>
    /// Một Slot trong SlotDataList: module của nó, slot, phiên làm việc và PIN (dạng hash).
    /// </summary>
    public class SlotDataNode
    {
        /// <summary>
        /// Only SetNextNode changes this link and Clear leaves it alone, so a cleared node stays in
        /// its list.
        /// </summary>
        private SlotDataNode m_next;

        private Slot m_Slot;
        private string m_TokenSerial;

        public SlotDataNode()
        {
            m_next = null;
            Clear();
        }

        public void SetNextNode(SlotDataNode _nextNode)
        {
            m_next = _nextNode;
        }

        public ModuleDataNode ModuleNode { get; set; }

        /// <summary>
        /// Setting the slot reads the token's serial number from its token info.
        /// </summary>
        public Slot Slot
        {
            get { return m_Slot; }
            set
            {
                m_Slot = value;
                // Each assignment reads token info again, so the serial matches the token at
                // assignment time; null clears it.
                m_TokenSerial = m_Slot?.GetTokenInfo().SerialNumber;
            }
        }

        public Session Session { get; set; }

        public String PIN { get; set; }

        public String TokenSerial
        {
            get { return m_TokenSerial; }
        }

        public String ModuleName
        {
            get { return ModuleNode?.ModuleName; }
        }

        public UInt32 TokenTypeID
        {
            // Without a module node this gives 0.
            get { return ModuleNode == null ? 0 : ModuleNode.TokenTypeId; }
        }

        public void Clear()
        {
            ModuleNode = null;
            // Writes the field directly so that clearing never reads token info.
            m_Slot = null;
            m_TokenSerial = null;
            Session = null;
            PIN = null;
        }

        #region properties

        public SlotDataNode Next
        {
            get { return m_next; }
        }

        #endregion //properties
    }
}
