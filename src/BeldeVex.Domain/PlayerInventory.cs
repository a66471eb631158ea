/*
 * Mirrors the player's twelve equipment slots and bag slots from server packets, filling existing
 * ItemStack objects in place. Inventory and equipment packets overwrite slots field by field, and
 * cell updates patch one slot. A weight packet switches the weight display to server values until
 * Reset. Each mutation ends by raising Changed, and parse failures read as 0.
 */
using BeldeVex.Items;

namespace BeldeVex.Domain;

public sealed class PlayerInventory
{
    public const int EquipmentSlotCount = 12;
    /// <summary>
    /// Equipment slot fields are id, modif, durability, count and custom image; bag slots have no
    /// custom image.
    /// </summary>
    public const int EquipmentFieldsPerSlot = 5;
    public const int EquipmentReadStride = 5;
    public const int InventoryFieldsPerSlot = 4;

    public ItemStack[] Equipment { get; } = new ItemStack[EquipmentSlotCount];

    /// <summary>
    /// Grows to the largest slot count seen and only shrinks on Reset; SlotCount says how many
    /// slots are live.
    /// </summary>
    public List<ItemStack> Bags { get; } = [];

    public int ExtraRows { get; private set; }
    public string CostRow { get; private set; } = "";
    public int SlotCount { get; private set; }
    public uint ServerCurrentWeight { get; private set; }
    public uint ServerMaxWeight { get; private set; }
    public bool UseServerWeight { get; private set; }

    public event Action? Changed;

    public PlayerInventory()
    {
        for (var i = 0; i < Equipment.Length; i++)
            Equipment[i] = new ItemStack();
    }

    public void Reset()
    {
        ExtraRows = 0;
        CostRow = "";
        SlotCount = 0;
        foreach (var stack in Equipment)
            stack.Clear();
        Bags.Clear();
        UseServerWeight = false;
        ServerCurrentWeight = 0;
        ServerMaxWeight = 0;
        RaiseChanged();
    }

    public void ApplyWeightPacket(string[] buffer)
    {
        if (buffer.Length < 3)
            return;

        ServerCurrentWeight = ParseUInt(buffer[1]);
        ServerMaxWeight = ParseUInt(buffer[2]);
        UseServerWeight = true;
        RaiseChanged();
    }

    public void ApplyInventoryPacket(string[] buffer)
    {
        if (buffer.Length < 4)
            return;

        // Extra rows are 25 plus the server value. Bag slot i starts at 4 + 4i, so slot 2 reads
        // fields 12 to 15. A truncated packet stops early, and later slots keep their previous
        // contents.
        ExtraRows = 25 + ParseInt(buffer[1]);
        CostRow = buffer[2];
        SlotCount = ParseInt(buffer[3]);
        EnsureBagSize(SlotCount);
        for (var i = 0; i < SlotCount; i++)
        {
            var offset = 4 + i * InventoryFieldsPerSlot;
            if (offset + 3 >= buffer.Length)
                break;

            Bags[i].Set(
                ParseUInt(buffer[offset]),
                ParseInt(buffer[offset + 1]),
                ParseUInt(buffer[offset + 2]),
                ParseUInt(buffer[offset + 3]),
                ItemMagLevel.Calculate(ParseInt(buffer[offset + 1])),
                0);
        }

        RaiseChanged();
    }

    public void ApplyEquipmentPacket(string[] buffer)
    {
        if (buffer.Length < 2)
            return;

        var firstSlotIndex = 1;
        // Empty fields after index 0 are skipped before slots are counted.
        while (firstSlotIndex < buffer.Length && string.IsNullOrEmpty(buffer[firstSlotIndex]))
            firstSlotIndex++;

        var availableFields = buffer.Length - firstSlotIndex;
        if (availableFields <= 0)
            return;

        // The slot width is inferred from 12 slots: 60 fields gives 5, 48 gives 4 (no custom
        // image), and anything else falls back to 5. Read positions still step by
        // EquipmentReadStride in every case.
        var fieldsPerSlot = availableFields / EquipmentSlotCount;
        if (fieldsPerSlot is not (EquipmentFieldsPerSlot or 4))
            fieldsPerSlot = EquipmentFieldsPerSlot;

        for (var i = 0; i < EquipmentSlotCount; i++)
        {
            var offset = firstSlotIndex + i * EquipmentReadStride;
            // Stops at the first slot without room for its fields; slots not reached keep their
            // old contents.
            if (offset > buffer.Length - fieldsPerSlot)
                break;

            var customImage = fieldsPerSlot >= EquipmentFieldsPerSlot ? ParseUInt(buffer[offset + 4]) : 0;
            Equipment[i].Set(
                ParseUInt(buffer[offset]),
                ParseInt(buffer[offset + 1]),
                ParseUInt(buffer[offset + 2]),
                ParseUInt(buffer[offset + 3]),
                ItemMagLevel.Calculate(ParseInt(buffer[offset + 1])),
                customImage);
        }

        RaiseChanged();
    }

    /// <summary>Delphi: KAREN/CUSTOM after self equip/drop (cell 0..11 equipment, 12+ ruksak).</summary>
    public bool TryApplyCellUpdate(int cell, uint id, int modif, uint durability, uint count, uint customImage = 0)
    {
        // Cells 0 to 11 address equipment and later cells address bags, so cell 12 is Bags[0].
        // Negative cells and bags not yet allocated return false without raising Changed.
        if (cell >= 0 && cell < EquipmentSlotCount)
        {
            SetStack(Equipment[cell], id, modif, durability, count, customImage);
            NotifyChanged();
            return true;
        }

        var bagIndex = cell - EquipmentSlotCount;
        if (bagIndex < 0 || bagIndex >= Bags.Count)
            return false;

        SetStack(Bags[bagIndex], id, modif, durability, count, customImage);
        NotifyChanged();
        return true;
    }

    private static void SetStack(ItemStack stack, uint id, int modif, uint durability, uint count, uint customImage)
    {
        // An id of 0 with no custom image clears the slot.
        if (id == 0 && customImage == 0)
        {
            stack.Clear();
            return;
        }

        stack.Set(id, modif, durability, count, ItemMagLevel.Calculate(modif), customImage);
    }

    public void GetDisplayWeight(TPlayerInfo player, ItemCatalog items, out uint current, out uint max)
    {
        // Once a server weight has been received, it wins over the local estimate.
        if (UseServerWeight)
        {
            current = ServerCurrentWeight;
            max = ServerMaxWeight;
            return;
        }

        // The local estimate counts bag slots only, as catalog weight times count, with a count of
        // 0 treated as 1.
        current = 0;
        foreach (var stack in OccupiedBagSlots())
        {
            var count = stack.Count > 0 ? stack.Count : 1u;
            current += items.GetWeight(stack.Id, stack.Modif) * count;
        }

        max = player.MaxWeight;
    }

    /// <summary>
    /// Limited to the live SlotCount even when more slots are allocated.
    /// </summary>
    public IEnumerable<ItemStack> OccupiedBagSlots()
    {
        for (var i = 0; i < SlotCount && i < Bags.Count; i++)
        {
            if (!Bags[i].IsEmpty)
                yield return Bags[i];
        }
    }

    /// <summary>
    /// Yields equipment first, then live bag slots.
    /// </summary>
    public IEnumerable<ItemStack> AllOccupiedSlots()
    {
        foreach (var stack in Equipment)
        {
            if (!stack.IsEmpty)
                yield return stack;
        }

        foreach (var stack in OccupiedBagSlots())
            yield return stack;
    }

    private void EnsureBagSize(int count)
    {
        while (Bags.Count < count)
            Bags.Add(new ItemStack());
    }

    /// <summary>Resort/refresh item icon labels after new textures loaded on the main thread.</summary>
    public void NotifyChanged()
    {
        Changed?.Invoke();
    }

    private void RaiseChanged()
    {
        NotifyChanged();
    }

    private static int ParseInt(string value) => int.TryParse(value, out var result) ? result : 0;
    private static uint ParseUInt(string value) => uint.TryParse(value, out var result) ? result : 0;
}
