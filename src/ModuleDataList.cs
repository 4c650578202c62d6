/*
 * Keeps a singly linked list of loaded PKCS#11 modules, where each node pairs a Pkcs11 instance
 * with a numeric module id and its native library handle. An entry is keyed by its library handle
 * and module id together. AddNewOnly appends only when that pair is absent and returns the entry's
 * position. RemoveModule unlinks by the same key and returns the remaining count, and the indexer
 * walks from the head to a position. Every list instance shares one static lock, and since .NET
 * monitors are reentrant, add and remove can call the lookup and indexer while already holding it.
 */
using System;
using Styx.Cryptoki;

namespace Styx.Token.UserManager
{
    /// <summary>
    /// One list entry, holding the module, its id, the module's library handle and a link to the
    /// following node.
    /// </summary>
    public class ModuleDataNode
    {
        private ModuleDataNode m_next;

        private UInt32 m_ModuleId;
        private Pkcs11 m_Module;
        private IntPtr m_LibraryHandle;

        public ModuleDataNode()
        {
            m_next = null;

            m_Module = null;
            m_ModuleId = 0;
            m_LibraryHandle = IntPtr.Zero;
        }

        public void SetNextNode(ModuleDataNode _nextNode)
        {
            m_next = _nextNode;
        }

        public String ModuleName
        {
            get { return SxUtils.GetModuleNameById(m_ModuleId); }
        }

        public UInt32 TokenTypeId
        {
            get { return m_ModuleId; }
        }

        public Pkcs11 Module
        {
            get { return m_Module; }
            // Takes the id from the current thread's name and the handle from the module, so value
            // must not be null. Callers that want a specific id set ModuleId afterwards, because
            // this setter overwrites it.
            set
            {
                m_Module = value;
                m_ModuleId = SxUtils.GetModuleIdByName(System.Threading.Thread.CurrentThread.Name);
                m_LibraryHandle = m_Module.LowLevelPkcs11.LibraryHandle;
            }
        }

        public IntPtr LibId
        {
            get { return m_LibraryHandle; }
        }

        internal UInt32 ModuleId
        {
            get { return m_ModuleId; }
            set { m_ModuleId = value; }
        }

        /// <summary>
        /// Resets the payload to its constructed state but leaves the next link in place.
        /// </summary>
        public void Clear()
        {
            m_Module = null;
            m_ModuleId = 0;
            m_LibraryHandle = IntPtr.Zero;
        }

        #region properties

        public ModuleDataNode Next
        {
            get { return m_next; }
        }

        #endregion //properties
    }

    public class ModuleDataList
    {
        private ModuleDataNode m_headNode;
        private ModuleDataNode m_tailNode;

        private int m_count;
        /// <summary>
        /// Static, so one lock serialises all ModuleDataList instances, not only this one.
        /// </summary>
        private static readonly object m_lckList = new Object();

        #region properties

        public int Count
        {
            get
            {
                lock (m_lckList)
                {
                    return m_count;
                }
            }
        }

        #endregion //properties

        public ModuleDataList()
        {
            lock (m_lckList)
            {
                m_headNode = null;
                m_tailNode = m_headNode;
                m_count = 0;
            }
        }

        /// <summary>
        /// Walks from the head comparing each node's live library handle and then its id, so the
        /// same library under two ids gives two entries. Any exception during the walk yields -1,
        /// as does a miss.
        /// </summary>
        public int IndexOfModuleData(Pkcs11 _module, UInt32 _moduleId)
        {
            if (_module == null)
                return -1;

            lock (m_lckList)
            {
                int index = 0;
                try
                {
                    ModuleDataNode t = m_headNode;

                    while (t != null)
                    {
                        if (t.Module.LowLevelPkcs11.LibraryHandle == _module.LowLevelPkcs11.LibraryHandle)
                        {
                            if (t.ModuleId == _moduleId)
                                return index;
                        }

                        t = t.Next;
                        index++;
                    }
                }
                catch
                {
                    return -1;
                }

                return -1;
            }
        }

        /// <summary>
        /// Returns the position of the entry for this pair, whether it already existed or was just
        /// appended. For example, with two entries a new pair becomes index 2 and the count becomes
        /// 3.
        /// </summary>
        public int AddNewOnly(Pkcs11 _module, UInt32 _moduleId)
        {
            if (_module == null)
                return -1;

            lock (m_lckList)
            {
                // An empty list cannot hold a duplicate, so the lookup is skipped here.
                if (m_headNode == null)
                {
                    m_headNode = new ModuleDataNode();
                    m_tailNode = m_headNode;
                    m_headNode.SetNextNode(null);
                    // ModuleId is assigned after Module because the Module setter replaces the id
                    // with one derived from the thread name.
                    m_headNode.Module = _module;
                    m_headNode.ModuleId = _moduleId;
                }
                else
                {
                    var index = IndexOfModuleData(_module, _moduleId);
                    if (index >= 0)
                    {
                        return index;
                    }

                    var t = new ModuleDataNode();
                    t.SetNextNode(null);
                    t.Module = _module;
                    t.ModuleId = _moduleId;
                    m_tailNode.SetNextNode(t);
                    m_tailNode = t;
                }

                m_count++;
                return m_count - 1;
            }
        }

        /// <summary>
        /// Returns the count after the call, which is unchanged when the module is null or the pair
        /// is not found.
        /// </summary>
        public int RemoveModule(Pkcs11 _module, UInt32 _moduleId)
        {
            if (_module == null)
                return Count;

            lock (m_lckList)
            {
                if (m_headNode == null)
                    return m_count;

                var index = IndexOfModuleData(_module, _moduleId);
                if (index < 0)
                {
                    return m_count;
                }

                // Looks the node up again by position; the preceding node is found the same way,
                // since nodes only link forwards.
                var prev = this[index];

                // head node
                if (m_headNode == prev)
                {
                    m_headNode = prev.Next;
                    prev.Clear();

                    m_count--;
                    return m_count;
                }

                // tail node
                if (m_tailNode == prev)
                {
                    // The head case has already returned, so index is at least 1 here and index -
                    // 1 is a valid predecessor.
                    m_tailNode = this[index - 1];
                    m_tailNode.SetNextNode(null);
                    prev.Clear();

                    m_count--;
                    return m_count;
                }

                // A middle node: its predecessor is linked straight to its successor.
                this[index - 1].SetNextNode(prev.Next);
                prev.Clear();

                m_count--;
            }

            return m_count;
        }

        public ModuleDataNode this[int _position]
        {
            get
            {
                lock (m_lckList)
                {
                    // Position 0 returns the head before the range checks, so it yields null on an
                    // empty list rather than throwing.
                    if (_position == 0)
                        return m_headNode;

                    if (_position < 0)
                    {
                        throw new Exception("Index of ModuleList out of range.");
                    }

                    if (_position > (m_count - 1))
                    {
                        throw new Exception("Index of ModuleList out of range.");
                    }

                    ModuleDataNode t = m_headNode;
                    // Lookup is linear, following position links from the head.
                    for (int i = 0; i < _position; i++)
                    {
                        t = t.Next;
                    }

                    return t;
                }
            }
        }
    }
}
