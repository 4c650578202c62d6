using Styx.Cryptoki;
using System;

namespace Styx.Token.UserManager
{
    /// <summary>
    /// Linked List để lưu trữ API.
    /// </summary>
    public class SlotDataList
    {
        public int Count
        {
            get
            {
                // m_lckList is static, so every SlotDataList instance shares this one lock, and
                // calls on separate lists wait on each other.
                lock (m_lckList)
                {
                    return m_count;
                }
            }
        }
        /// <summary>
        /// Tạo mới Linked List.
        /// </summary>
        public SlotDataList()
        {
            // Empty state: head and tail are null and the count is zero. AddNewOnly takes its
            // first-node branch while the head is null.
            lock (m_lckList)
            {
                m_headNode = null;
                m_tailNode = m_headNode;
                m_count = 0;
            }
        }

        /// <summary>
        /// Tìm vị trí Slot trong danh sách.
        /// </summary>
        /// <param name="_moduleNode">Module của slot</param>
        /// <param name="_slot">Slot cần tìm</param>
        /// <returns>Vị trí của Slot trong danh sách Slot quản lý</returns>
        public int IndexOfSlotData(ModuleDataNode _moduleNode, Slot _slot)
        {
            // Null arguments are reported as not found instead of throwing.
            if (_moduleNode == null || _slot == null)
            {
                return -1;
            }

            lock (m_lckList)
            {
                int iIndex = 0;
                try
                {
                    // Trường hợp bắt đầu, (Cái API đầu tiên)
                    SlotDataNode temp = this.m_headNode;
                    // A slot matches only when the SlotId and the module's LibId both agree, so
                    // the same slot id under another library is a separate entry. The first match
                    // wins, and positions count from the head at 0.
                    while (temp != null)
                    {
                        // Kiểm tra Module Name + SlotId api đã tồn tại
                        if ((temp.Slot.SlotId == _slot.SlotId)
                            && (temp.ModuleNode.LibId == _moduleNode.LibId))
                        {
                            // Tìm thấy MODULE + SLOTID, trả lại vị trí
                            return iIndex;
                        }
                        // Dò đến Module tiếp theo
                        temp = temp.Next;
                        iIndex++;
                    }
                }
                catch
                {
                    // Any exception while walking the nodes gives -1, the same value as not found.
                    return -1;
                }
                // Không tồn tại
                return -1;
            }
        }

        /// <summary>
        /// Tìm vị trí Slot trong danh sách
        /// </summary>
        /// <param name="_moduleNode">Module của slot</param>
        /// <param name="_slotId">Id slot</param>
        /// <returns>Vị trí slot trong danh sách</returns>
        public int IndexOfSlotData(ModuleDataNode _moduleNode, uint _slotId)
        {
            if (_moduleNode == null)
            {
                return -1;
            }

            lock (m_lckList)
            {
                int iIndex = 0;
                try
                {
                    // Trường hợp bắt đầu, (Cái API đầu tiên)
                    SlotDataNode temp = this.m_headNode;
                    // Same match rule as the Slot overload, but keyed on a raw id, so no Slot
                    // object is needed to search.
                    while (temp != null)
                    {
                        // Kiểm tra Module Name + SlotId api đã tồn tại
                        if ((temp.Slot.SlotId == _slotId)
                            && (temp.ModuleNode.LibId == _moduleNode.LibId))
                        {
                            // Tìm thấy MODULE + SLOTID, trả lại vị trí
                            return iIndex;
                        }
                        // Dò đến Module tiếp theo
                        temp = temp.Next;
                        iIndex++;
                    }
                }
                catch
                {
                    return -1;
                }
                // Không tồn tại
                return -1;
            }
        }

        /// <summary>
        /// Tìm vị trí Slot dựa vào tên thư viện & serial
        /// </summary>
        /// <param name="_moduleName">Tên thư viện</param>
        /// <param name="_tokenSerial">Serial Token</param>
        /// <returns>Vị trí trong danh sách</returns>
        public int GetIndex(string _moduleName, string _tokenSerial)
        {
            lock (m_lckList)
            {
                int iIndex = 0;
                try
                {
                    // Trường hợp bắt đầu, (Cái API đầu tiên)
                    SlotDataNode temp = this.m_headNode;
                    // String == compares by value and is case-sensitive. There is no null check
                    // here, so a null name or serial matches only nodes whose property is also
                    // null.
                    while (temp != null)
                    {
                        // Kiểm tra Module Name + Token Serial tồn tại
                        if ((temp.ModuleName == _moduleName) && (temp.TokenSerial == _tokenSerial))
                        {
                            // Tìm thấy MODULE + SERIAL trả lại vị trí
                            return iIndex;
                        }
                        // Dò đến Module tiếp theo
                        temp = temp.Next;
                        iIndex++;
                    }
                }
                catch
                {
                    return -1;
                }
                // Không tồn tại
                return -1;
            }
        }

        /// <summary>
        /// Thêm mới Node vào sau cùng, nếu đã có Name&SlotId thì trả lại vị trí cũ
        /// </summary>
        /// <param name="_moduleNode">Module của Slot</param>
        /// <param name="_slot">Đối tượng Slot</param>
        /// <returns>Vị trí vừa thêm</returns>
        public int AddNewOnly(ModuleDataNode _moduleNode, Slot _slot)
        {
            if (_moduleNode == null
                || _slot == null)
            {
                return -1;
            }
            // Monitor locks are re-entrant for the owning thread. The IndexOfSlotData and indexer
            // calls made inside this lock take m_lckList again without blocking.
            lock (m_lckList)
            {
                // Empty list: the first node becomes both head and tail, and no duplicate check is
                // needed.
                if (m_headNode == null)
                {
                    m_headNode = new SlotDataNode();
                    m_tailNode = m_headNode;
                    m_headNode.SetNextNode(null);
                    m_headNode.ModuleNode = _moduleNode;
                    m_headNode.Slot = _slot;
                }
                else
                {
                    // Kiểm tra có tồn tại không
                    int iIndex = this.IndexOfSlotData(_moduleNode, _slot);
                    // Duplicate: the existing position is returned and the count is unchanged, so
                    // the result does not show whether a node was added.
                    if (iIndex >= 0)
                    {
                        return iIndex;
                    }

                    SlotDataNode newNode = new SlotDataNode();
                    newNode.SetNextNode(null);
                    newNode.ModuleNode = _moduleNode;
                    newNode.Slot = _slot;
                    m_tailNode.SetNextNode(newNode);
                    m_tailNode = newNode;
                }
                m_count++;
                // The node was appended at the tail, so its position is the new count minus one.
                // For example, a list of 3 grows to 4 and 3 is returned.
                return m_count - 1;
            }
        }

        /// <summary>
        /// Thêm mới Node vào sau cùng, nếu đã có Name&SlotId thì trả lại vị trí cũ
        /// </summary>
        /// <param name="_moduleNode">Thư viện của slot</param>
        /// <param name="_slotId">Id Slot</param>
        /// <returns>Vị trí vừa thêm</returns>
        public int AddNewOnly(ModuleDataNode _moduleNode, uint _slotId)
        {
            if (_moduleNode == null)
            {
                return -1;
            }
            lock (m_lckList)
            {
                if (m_headNode == null)
                {
                    m_headNode = new SlotDataNode();
                    m_tailNode = m_headNode;
                    m_headNode.SetNextNode(null);
                    m_headNode.ModuleNode = _moduleNode;
                    m_headNode.Slot = _moduleNode.Module.GetSlotById(_slotId);
                }
                else
                {
                    // Kiểm tra có tồn tại không
                    int iIndex = this.IndexOfSlotData(_moduleNode, _slotId);
                    // Checking by id first means GetSlotById runs only when a node is actually
                    // added.
                    if (iIndex >= 0)
                    {
                        return iIndex;
                    }

                    SlotDataNode newNode = new SlotDataNode();
                    newNode.SetNextNode(null);
                    newNode.ModuleNode = _moduleNode;
                    newNode.Slot = _moduleNode.Module.GetSlotById(_slotId);
                    m_tailNode.SetNextNode(newNode);
                    m_tailNode = newNode;
                }
                m_count++;
                return m_count - 1;
            }
        }

        /// <summary>
        /// Xóa Slot khỏi danh sách.
        /// </summary>
        /// <param name="_moduleNode">Module của Slot</param>
        /// <param name="_slot">Đối tượng Slot cần xóa</param>
        /// <returns>Tổng số phần tử hiện tại</returns>
        public int RemoveSlot(ModuleDataNode _moduleNode, Slot _slot)
        {
            if (_moduleNode == null || _slot == null)
            {
                // Null arguments leave the list unchanged and return the current count.
                return this.m_count;
            }

            lock (m_lckList)
            {
                if (m_headNode == null)
                {
                    return m_count;
                }

                // Tìm vị trí Slot
                int iIndex = this.IndexOfSlotData(_moduleNode, _slot);
                // Not found: nothing is removed and the count is returned unchanged.
                if (iIndex < 0)
                {
                    return m_count;
                }

                // Lấy SlotDataNode
                SlotDataNode temp = this[iIndex];

                // Kiểm tra SlotData cần xóa là Head
                if (m_headNode == temp)
                {
                    // Cập nhật lại Head Node mới
                    m_headNode = temp.Next;

                    // Xóa temp
                    temp.Clear();

                    // Giảm count
                    m_count--;

                    // Returning here limits the later branches to iIndex of 1 or more, so
                    // this[iIndex - 1] names a real predecessor. In every branch, temp.Next is
                    // read before temp.Clear() runs on the node.
                    return m_count;
                }

                // Kiểm tra Slot cần xóa là Tail
                if (m_tailNode == temp)
                {
                    // Cập nhật tail mới
                    m_tailNode = this[iIndex - 1];
                    // Ko có Next
                    m_tailNode.SetNextNode(null);

                    // Xóa temp
                    temp.Clear();
                    // Giảm Count
                    m_count--;
                    // Returns the count after removal; for example, 4 nodes become 3.
                    return m_count;
                }

                // Slot cần xóa nằm ở giữa
                // Gắn nối Node trước temp vào Node temp.Next
                this[iIndex - 1].SetNextNode(temp.Next);
                // Xóa temp
                temp.Clear();
                // Giảm count
                m_count--;
            }
            // The middle case is reached only when the node was neither head nor tail. Removal
            // walks the list three times: to find the index, to fetch the node and to fetch its
            // predecessor.
            return m_count;
        }

        /// <summary>
        /// Xóa Slot khỏi danh sách.
        /// </summary>
        /// <param name="_moduleNode">Module của Slot</param>
        /// <param name="_slotId">Slot Id</param>
        /// <returns>Tổng số phần tử hiện tại</returns>
        public int RemoveSlot(ModuleDataNode _moduleNode, uint _slotId)
        {
            // Same removal steps as the Slot overload, keyed on the raw slot id.
            if (_moduleNode == null)
            {
                return m_count;
            }

            lock (m_lckList)
            {
                if (m_headNode == null)
                {
                    return m_count;
                }

                // Tìm vị trí Slot
                int iIndex = this.IndexOfSlotData(_moduleNode, _slotId);
                if (iIndex < 0)
                {
                    return m_count;
                }

                // Lấy SlotDataNode
                SlotDataNode temp = this[iIndex];

                // Kiểm tra SlotData cần xóa là Head
                if (m_headNode == temp)
                {
                    // Cập nhật lại Head Node mới
                    m_headNode = temp.Next;

                    // Xóa temp
                    temp.Clear();

                    // Giảm count
                    m_count--;

                    return m_count;
                }

                // Kiểm tra Slot cần xóa là Tail
                if (m_tailNode == temp)
                {
                    // Cập nhật tail mới
                    m_tailNode = this[iIndex - 1];
                    // Ko có Next
                    m_tailNode.SetNextNode(null);

                    // Xóa temp
                    temp.Clear();
                    // Giảm Count
                    m_count--;
                    return m_count;
                }

                // Slot cần xóa nằm ở giữa
                // Gắn nối Node trước temp vào Node temp.Next
                this[iIndex - 1].SetNextNode(temp.Next);
                // Xóa temp
                temp.Clear();
                // Giảm count
                m_count--;
            }
            return m_count;
        }

        /// <summary>
        /// Lấy SlotDataNode tương xứng tại vị trí có sẵn trong DataList.
        /// </summary>
        /// <param name="_position">Vị trí muốn truy xuất</param>
        /// <returns>Phần tử cần lấy</returns>
        public SlotDataNode this[int _position]
        {
            get
            {
                lock (m_lckList)
                {
                    // Nếu vị trí bằng 0: trả lại head
                    if (_position == 0)
                    {
                        // Position 0 returns the head without a range check, so an empty list
                        // gives null here instead of throwing.
                        return this.m_headNode;
                    }
                    // Nếu vị trí < 0 || > giới hạn: thông báo
                    if (_position < 0)
                    {
                        throw new System.Exception("Index of SlotDataList out of range.");
                    }
                    // Valid positions run from 0 to m_count - 1. Anything else raises a plain
                    // System.Exception, not IndexOutOfRangeException.
                    if (_position > (m_count - 1))
                    {
                        throw new System.Exception("Index of SlotDataList out of range.");
                    }
                    // Bắt đầu truy xuất
                    SlotDataNode temp = this.m_headNode;
                    // Each access walks from the head, so position n costs n steps, and a loop
                    // over all positions is quadratic.
                    for (int i = 0; i < _position; i++)
                    {
                        temp = temp.Next;
                    }
                    return temp;
                }
            }
        }

        // Object dùng để LOCK mỗi khi xử lý trên Linked List.
        // Sử dụng Singlethread để xử lý cho an toàn.
        private static readonly object m_lckList = new object();
        //-------------------------------------------
        private SlotDataNode m_headNode;
        private SlotDataNode m_tailNode;
        /// <summary>
        /// m_count must match the number of linked nodes, because the indexer bounds positions by
        /// it and AddNewOnly returns m_count - 1 as the new position.
        /// </summary>
        private int m_count;
    }
}
