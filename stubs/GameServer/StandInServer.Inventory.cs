using System.Globalization;

namespace BeldeVex.StandIn;

/// <summary>
/// The inventory: use, drop, move/equip (<c>rpl</c>), smelt/evaporate/discard all, ground pick-up (one, all), with
/// <c>inu</c>/<c>inv</c>/<c>eq</c>/<c>wg</c>/<c>tl</c>/<c>pr</c> as the state changes. Cells: 0-11 equipment, 12+n bag n.
/// A refused action resends the cells it named, as the client may already have moved them on screen.
/// </summary>
public sealed partial class StandInServer
{
    partial void RegisterInventory()
    {
        _commands["use"] = UseItem;
        _commands["drop"] = DropItem;
        _commands["rpl"] = ReplaceItems;
        _commands["take"] = (s, c, f) => TakeFromGround(s, c, Int(f, 1), Int(f, 2), (uint)Math.Max(0, Int(f, 3)));
        _commands["takeall"] = (s, c, _) => TakeAllFromGround(s, c);
        _commands["smelt"] = (s, c, _) => SmeltAll(s, c, withBonuses: true);
        _commands["smeltnb"] = (s, c, _) => SmeltAll(s, c, withBonuses: false);
        _commands["evap"] = EvaporateAll;
        _commands["discard"] = DiscardAll;
    }

    partial void LoggedInInventory(Session s, StandInWorld.Character c)
    {
        s.Send(World.PresentsPacket(c));
        s.Send(World.PresentBonus(c));
    }

    private static int Int(string[] f, int i) =>
        i < f.Length && int.TryParse(f[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : -1;

    private static void Refuse(Session s, string why) => s.Send("msg", "\u0002B" + why);

    /// <summary>The changed cells (<c>inu</c> each, <c>eq</c> once when equipment changed) and the weight.</summary>
    private void SendCells(Session s, StandInWorld.Character c, params int[] cells)
    {
        foreach (var cell in cells.Distinct().Where(cell => cell >= 12))
            s.Send(World.CellPacket(c, cell));
        if (cells.Any(cell => cell is >= 0 and < 12))
            s.Send(World.EquipmentPacket(c));
        s.Send(World.Weight(c));
    }

    private void SendBag(Session s, StandInWorld.Character c)
    {
        s.Send(World.InventoryPacket(c));
        s.Send(World.Weight(c));
    }

    private void SendGround(int locationId)
    {
        foreach (var here in SessionsAt(locationId).ToList())
            here.Send(World.GroundList(locationId));
    }

    /// <summary><c>use cell target choice</c>: a potion is drunk, a flower joins the presents, a chest gives the
    /// reward chosen among its own (choice = the reward's item id), equipment is put on.</summary>
    private void UseItem(Session s, StandInWorld.Character c, string[] f)
    {
        var cell = Int(f, 1);
        var choice = Int(f, 3);
        var stack = cell >= 12 && StandInWorld.IsCell(c, cell) ? StandInWorld.GetCell(c, cell) : null;
        if (stack == null || !World.Items.TryGetValue(stack.Id, out var kind))
        {
            Refuse(s, "There is nothing to use.");
            if (StandInWorld.IsCell(c, cell))
                SendCells(s, c, cell);
            return;
        }

        var used = stack with { Count = stack.Count - 1 };
        switch (kind.Type)
        {
            case StandInWorld.TypePotion:
                StandInWorld.SetCell(c, cell, used);
                SendCells(s, c, cell);
                break;
            case StandInWorld.TypeFlower:
                var (paramId, percent) = World.FlowerBonus.GetValueOrDefault(kind.Id);
                c.Presents.Add(new StandInWorld.Present(kind.Id, kind.Caption, "", c.Name, paramId, percent, 0, 0, 0));
                StandInWorld.SetCell(c, cell, used);
                SendCells(s, c, cell);
                s.Send(World.PresentsPacket(c));
                s.Send(World.PresentBonus(c));
                break;
            case StandInWorld.TypeChest:
                var reward = World.ChestRewards.GetValueOrDefault(kind.Id)?.FirstOrDefault(r => r.Id == (uint)choice);
                if (reward == null)
                {
                    Refuse(s, "Choose one of the chest's rewards.");
                    SendCells(s, c, cell);
                    return;
                }

                StandInWorld.SetCell(c, cell, used);
                var to = World.AddToBag(c, reward);
                if (to < 0)
                {
                    StandInWorld.SetCell(c, cell, stack);
                    Refuse(s, "There is no room in the bag.");
                    SendCells(s, c, cell);
                    return;
                }

                SendCells(s, c, cell, to);
                break;
            case >= 1 and <= 11:
                // Worn: into its slot, a free one first; what was there comes into the bag.
                var slots = Enumerable.Range(0, 12).Where(slot => World.FitsSlot(c, stack.Id, slot)).ToList();
                var slotTo = slots.FirstOrDefault(slot => c.Equipment[slot] == null, slots.FirstOrDefault(-1));
                if (slotTo < 0 || !TryReplace(c, cell, slotTo, (int)stack.Count, out var why))
                {
                    Refuse(s, kind.Caption + " cannot be worn.");
                    SendCells(s, c, cell);
                    return;
                }

                SendCells(s, c, cell, slotTo);
                break;
            default:
                Refuse(s, kind.Caption + " cannot be used.");
                SendCells(s, c, cell);
                break;
        }
    }

    /// <summary><c>drop cell count</c>: that many of the cell's stack onto the ground here.</summary>
    private void DropItem(Session s, StandInWorld.Character c, string[] f)
    {
        var cell = Int(f, 1);
        var count = Int(f, 2);
        var stack = StandInWorld.IsCell(c, cell) ? StandInWorld.GetCell(c, cell) : null;
        if (stack == null || count < 1 || count > stack.Count)
        {
            Refuse(s, $"Cannot drop {count} from cell {cell}.");
            if (StandInWorld.IsCell(c, cell))
                SendCells(s, c, cell);
            return;
        }

        StandInWorld.SetCell(c, cell, stack with { Count = stack.Count - (uint)count });
        World.AddToGround(c.LocationId, stack with { Count = (uint)count });
        SendCells(s, c, cell);
        SendGround(c.LocationId);
    }

    /// <summary><c>rpl src dst count</c>: equip, unequip, move, split, merge or swap; onto a furnace, smelt.</summary>
    private void ReplaceItems(Session s, StandInWorld.Character c, string[] f)
    {
        int src = Int(f, 1), dst = Int(f, 2), count = Int(f, 3);
        if (!StandInWorld.IsCell(c, src) || !StandInWorld.IsCell(c, dst) || src == dst)
        {
            Refuse(s, "No such cell.");
            return;
        }

        if (!TryReplace(c, src, dst, count, out var why))
            Refuse(s, why);
        SendCells(s, c, src, dst);
    }

    private bool TryReplace(StandInWorld.Character c, int src, int dst, int count, out string why)
    {
        why = "";
        var moving = StandInWorld.GetCell(c, src);
        var target = StandInWorld.GetCell(c, dst);
        if (moving == null || count < 1 || count > moving.Count)
        {
            why = "Nothing to move.";
            return false;
        }

        var whole = count == moving.Count;
        if (target != null && dst >= 12 && src >= 12 && StandInWorld.FurnaceIds.Contains(target.Id)
            && !StandInWorld.FurnaceIds.Contains(moving.Id))
        {
            StandInWorld.SetCell(c, src, moving with { Count = moving.Count - (uint)count });
            c.Gold += World.Items[moving.Id].Cost * count;
            return true;
        }

        if (dst < 12 && (!whole || !World.FitsSlot(c, moving.Id, dst)))
        {
            why = "That does not go there.";
            return false;
        }

        if (target == null)
        {
            StandInWorld.SetCell(c, dst, moving with { Count = (uint)count });
            StandInWorld.SetCell(c, src, moving with { Count = moving.Count - (uint)count });
            return true;
        }

        if (target.Id == moving.Id && target.Modif == moving.Modif && target.Durability == moving.Durability && World.IsGrouped(moving.Id))
        {
            StandInWorld.SetCell(c, dst, target with { Count = target.Count + (uint)count });
            StandInWorld.SetCell(c, src, moving with { Count = moving.Count - (uint)count });
            return true;
        }

        if (!whole || (src < 12 && !World.FitsSlot(c, target.Id, src)))
        {
            why = "The two cannot change places.";
            return false;
        }

        StandInWorld.SetCell(c, dst, moving);
        StandInWorld.SetCell(c, src, target);
        return true;
    }

    private bool IsEquipment(uint id) => World.Items.TryGetValue(id, out var k) && k.Type is >= 1 and <= 11;

    /// <summary><c>take id modif durability</c>: that ground stack into the bag; a corpse (negative id) has nothing.</summary>
    private void TakeFromGround(Session s, StandInWorld.Character c, int id, int modif, uint durability)
    {
        var stacks = World.Ground.GetValueOrDefault(c.LocationId);
        var at = id <= 0 || stacks == null
            ? -1
            : stacks.FindIndex(g => g.Id == (uint)id && g.Modif == modif && g.Durability == durability);
        if (at < 0)
        {
            Refuse(s, "There is nothing like that here.");
            return;
        }

        var cell = World.AddToBag(c, stacks![at]);
        if (cell < 0)
        {
            Refuse(s, "There is no room in the bag.");
            return;
        }

        stacks.RemoveAt(at);
        SendCells(s, c, cell);
        SendGround(c.LocationId);
    }

    private void TakeAllFromGround(Session s, StandInWorld.Character c)
    {
        var stacks = World.Ground.GetValueOrDefault(c.LocationId);
        if (stacks == null || stacks.Count == 0)
        {
            Refuse(s, "There is nothing here.");
            return;
        }

        var taken = stacks.RemoveAll(g => World.AddToBag(c, g) >= 0);
        if (stacks.Count > 0)
            Refuse(s, "There is no room in the bag.");
        if (taken == 0)
            return;
        SendBag(s, c);
        SendGround(c.LocationId);
    }

    /// <summary>With a furnace in the bag, the bag's equipment melts into gold (its cost); without bonuses, only the
    /// pieces that have no modifier.</summary>
    private void SmeltAll(Session s, StandInWorld.Character c, bool withBonuses)
    {
        if (!c.Bag.Any(b => b != null && StandInWorld.FurnaceIds.Contains(b.Id)))
        {
            Refuse(s, "You need a furnace.");
            return;
        }

        MeltInto(s, c, b => IsEquipment(b.Id) && (withBonuses || b.Modif == 0));
    }

    /// <summary>With an evaporator in the bag, the bag's potions evaporate into gold.</summary>
    private void EvaporateAll(Session s, StandInWorld.Character c, string[] f)
    {
        if (!c.Bag.Any(b => b != null && StandInWorld.EvaporatorIds.Contains(b.Id)))
        {
            Refuse(s, "You need an evaporator.");
            return;
        }

        MeltInto(s, c, b => World.Items.TryGetValue(b.Id, out var k) && k.Type == StandInWorld.TypePotion);
    }

    private void MeltInto(Session s, StandInWorld.Character c, Func<StandInWorld.Stack, bool> melts)
    {
        for (var i = 0; i < c.Bag.Length; i++)
        {
            if (c.Bag[i] is { } b && melts(b))
            {
                c.Gold += World.Items[b.Id].Cost * b.Count;
                c.Bag[i] = null;
            }
        }

        SendBag(s, c);
        s.Send(World.CurrencyValues(c));
    }

    /// <summary><c>discard</c>: everything in the bag is thrown away (the equipment stays).</summary>
    private void DiscardAll(Session s, StandInWorld.Character c, string[] f)
    {
        Array.Fill(c.Bag, null);
        SendBag(s, c);
    }
}
