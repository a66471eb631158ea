using System;
using BeldeVex.Domain;

namespace BeldeVex.Items;

/// <summary>
/// Разбор чанка с информацией о предмете в ItemInfo.
///
/// Базовые индексы:
///   [1]=id [2]=itemmodif [3]=caption [4]=image_id [5]=type [6]=level [7]=cost
///   [8]=платина bool ("1"/"true") [9]=last_time [10]=maxdurability [11]=weight
///   [12]+ — пары {код, знач}; для сундука — своё содержимое.
/// </summary>
public static class ItemInfoReader
{
    /// <summary>Разбор строк одного чанка. false, если кадр короче базовой схемы.</summary>
    public static bool TryRead(string[] buffer, out ItemInfo info)
    {
        info = ItemInfo.Empty;
        if (buffer.Length < 12)
            return false;

        if (!uint.TryParse(buffer[1], out uint id))
            return false;
        if (!int.TryParse(buffer[2], out int modifId))
            return false;

        info = new ItemInfo();
        info.Id = id;
        info.ModifId = modifId;
        info.Caption = buffer[3];
        info.ImageId = ParseUInt(buffer[4]);
        info.ItemType = (byte)ParseInt(buffer[5]);
        info.Level = ParseInt(buffer[6]);
        info.Cost = ParseInt(buffer[7]);
        info.CashPlatinum = buffer[8] == "1" || buffer[8] == "true";
        info.LastTime = ParseUInt(buffer[9]);
        info.MaxDurability = ParseUInt(buffer[10]);
        info.Weight = ParseUInt(buffer[11]);
        info.OldInfo = false;

        int cur = 12;
        Array.Clear(info.Params, 0, info.Params.Length);

        if (info.ItemType == ItemInfo.TYPE_CHEST)
            ParseChestType(buffer, info, ref cur);
        else
            ParseParamPairs(buffer, info, ref cur);

        return true;
    }

    /// <summary>
    /// Сундук: после пропущенного поля идёт состояние сундука, затем записи по четыре поля —
    /// значение, название, ещё одно поле и количество. Названия собираются построчно.
    /// </summary>
    private static void ParseChestType(string[] buffer, ItemInfo info, ref int cur)
    {
        if (cur >= buffer.Length - 1)
            return;
        cur++;
        if (cur >= buffer.Length)
            return;

        info.Params[0] = ParseInt(buffer[cur]);
        info.Sunduk = (sbyte)info.Params[0];
        cur++;

        bool first = true;
        var param = ItemParam.MaxDam;
        while (cur < buffer.Length - 3)
        {
            info.Params[(int)param] = ParseInt(buffer[cur]);
            param++;
            if ((int)param >= 32)
                break;
            info.Params[(int)param] = ParseInt(buffer[cur + 3]);
            param++;
            if ((int)param >= 32)
                break;
            if (first)
            {
                info.SundukItems = buffer[cur + 1];
                first = false;
            }
            else
                info.SundukItems += "\n" + buffer[cur + 1];
            cur += 4;
        }
    }

    /// <summary>Пары {код ItemParam, значение} до первого некорректного кода.</summary>
    private static void ParseParamPairs(string[] buffer, ItemInfo info, ref int cur)
    {
        while (cur < buffer.Length - 1)
        {
            if (!int.TryParse(buffer[cur], out int code) || code < 0 ||
                code >= 32)
                break;

            info.Params[code] = ParseInt(buffer[cur + 1]);
            cur += 2;
        }
    }

    private static int ParseInt(string value)
    {
        return int.TryParse(value, out int parsed) ? parsed : 0;
    }

    private static uint ParseUInt(string value)
    {
        return uint.TryParse(value, out uint parsed) ? parsed : 0;
    }
}
