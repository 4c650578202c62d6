/*
 * Checks the module and slot lists: AddNewOnly returns the existing index for a duplicate, and
 * removing a node returns the new count while the remaining nodes stay linked through Next.
 */
using Xunit;

namespace Styx.Token.UserManager.Tests
{
    public class RegistryTests
    {
        [Fact]
        public void ModuleListAddsOnceFindsAndUnlinks()
        {
            var module = SoftHsm.Module;
            var modules = new ModuleDataList();
            Assert.Equal(0, modules.AddNewOnly(module, 0));
            // Module ids 0, 2 and 4 take indexes 0, 1 and 2 in the order they are added.
            Assert.Equal(1, modules.AddNewOnly(module, 2));
            Assert.Equal(2, modules.AddNewOnly(module, 4));
            // A repeat id returns index 1 and adds nothing, so Count stays 3.
            Assert.Equal(1, modules.AddNewOnly(module, 2));
            Assert.Equal(3, modules.Count);
            Assert.Equal("ePass", modules[1].ModuleName);
            Assert.Equal(2, modules.IndexOfModuleData(module, 4));

            // Removing the middle module leaves 2 and links the head straight to id 4's node.
            Assert.Equal(2, modules.RemoveModule(module, 2));
            Assert.Equal("OpenSC", modules[0].Next.ModuleName);
            Assert.Equal(1, modules.RemoveModule(module, 4));
            Assert.Null(modules[0].Next);
            // A module added after removals is appended, taking index 1 behind the head.
            Assert.Equal(1, modules.AddNewOnly(module, 3));
            Assert.Equal("mToken", modules[0].Next.ModuleName);
            Assert.Equal(1, modules.RemoveModule(module, 0));
            Assert.Equal("mToken", modules[0].ModuleName);
        }

        [Fact]
        public void SlotListAddsOnceFindsAndUnlinks()
        {
            var modules = new ModuleDataList();
            var node = modules[modules.AddNewOnly(SoftHsm.Module, SoftHsm.EPassModuleId)];
            var all = SoftHsm.Module.GetSlotList(false);
            Assert.Equal(3, all.Count);

            var slots = new SlotDataList();
            Assert.Equal(0, slots.AddNewOnly(node, all[0]));
            Assert.Equal(1, slots.AddNewOnly(node, all[1]));
            // A slot can be given as a Slot or by its id, and both forms find the same entry.
            Assert.Equal(2, slots.AddNewOnly(node, (uint)all[2].SlotId));
            Assert.Equal(1, slots.AddNewOnly(node, (uint)all[1].SlotId));
            Assert.Equal(1, slots.AddNewOnly(node, all[1]));
            Assert.Equal(3, slots.Count);
            Assert.Equal(all[2].SlotId, slots[2].Slot.SlotId);

            Assert.Equal(2, slots.IndexOfSlotData(node, all[2]));
            Assert.Equal(1, slots.IndexOfSlotData(node, (uint)all[1].SlotId));
            var serial = slots[1].TokenSerial;
            Assert.Equal(all[1].GetTokenInfo().SerialNumber, serial);
            // GetIndex matches module name and serial together; the same serial under another
            // module name gives -1.
            Assert.Equal(1, slots.GetIndex("ePass", serial));
            Assert.Equal(-1, slots.GetIndex("eToken", serial));

            // Middle, then tail, then head; the rest stays linked.
            Assert.Equal(2, slots.RemoveSlot(node, all[1]));
            Assert.Equal(all[2].SlotId, slots[0].Next.Slot.SlotId);
            Assert.Equal(1, slots.RemoveSlot(node, (uint)all[2].SlotId));
            Assert.Null(slots[0].Next);
            Assert.Equal(1, slots.AddNewOnly(node, all[1]));
            Assert.Equal(all[1].SlotId, slots[0].Next.Slot.SlotId);
            // Removing the head makes the next node index 0.
            Assert.Equal(1, slots.RemoveSlot(node, all[0]));
            Assert.Equal(all[1].SlotId, slots[0].Slot.SlotId);
            Assert.Equal(0, slots.IndexOfSlotData(node, all[1]));
        }
    }
}
