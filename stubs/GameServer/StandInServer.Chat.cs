namespace BeldeVex.StandIn;

/// <summary>
/// Chat channels beside <c>say</c> (StandInServer.cs), each echoed to whom it reaches, the speaker included; reports
/// about chat lines; the online list kept current (<c>la</c> on a login, <c>lu</c> on a change; <c>ld</c> is sent
/// when a session closes).
/// </summary>
public sealed partial class StandInServer
{
    // The server's chat types: '1' 49 say, ';' 59 group, '<' 60 clan, 'C' 67 trade, 'D' 68 ally, 'F' 70 18+,
    // '4' 52 system, 'B' 66 error.
    partial void RegisterChat()
    {
        _commands["group"] = (s, c, f) => Channel(s, c, f, ';', c.GroupLeaderId == 0 ? "You are not in a group." : null,
            o => o.GroupLeaderId == c.GroupLeaderId);
        _commands["clan"] = (s, c, f) => Channel(s, c, f, '<', c.ClanId == 0 ? "You are not in a clan." : null,
            o => o.ClanId == c.ClanId);
        _commands["ally"] = (s, c, f) => Channel(s, c, f, 'D', c.ClanId == 0 ? "You are not in a clan." : null,
            o => World.Allied(c.ClanId, o.ClanId));
        _commands["trade"] = (s, c, f) => Channel(s, c, f, 'C', null, _ => true);
        _commands["moder"] = (s, c, f) => Channel(s, c, f, '1', null, o => (o.Special & StandInWorld.StaffChat) != 0);
        _commands["say18"] = (s, c, f) => Channel(s, c, f, 'F', null, o => o.LocationId == c.LocationId);
        _commands["rep"] = ReceiveReport;
    }

    /// <summary>Sends <c>[Speaker]: text</c> to the speaker and every online character <paramref name="reaches"/>
    /// picks, or the <paramref name="refusal"/> back to the speaker.</summary>
    private void Channel(Session s, StandInWorld.Character c, string[] f, char type, string? refusal,
        Func<StandInWorld.Character, bool> reaches)
    {
        var text = f.Length > 1 ? f[1].Trim() : "";
        if (text.Length == 0)
        {
            return;
        }

        if (refusal != null)
        {
            s.Send("msg", "\u0002B" + refusal);
            return;
        }

        var line = $"\u0002{type}[{c.Name}]: {text}";
        foreach (var listener in _sessions.Where(o => o.Character is { } other && (other == c || reaches(other))).ToList())
        {
            listener.Send("msg", line);
        }
    }

    /// <summary>Keeps the report for the moderators and acknowledges it with a system line.</summary>
    private void ReceiveReport(Session s, StandInWorld.Character c, string[] f)
    {
        var payload = f.Length > 1 ? f[1].Trim() : "";
        if (payload.Length == 0)
        {
            return;
        }

        var report = new StandInWorld.Report(World.Reports.Count + 1, c.Name, payload);
        World.Reports.Add(report);
        Log?.Invoke($"{c.Name} reported: {payload}");
        s.Send("msg", $"\u00024Report #{report.Number} received. Thank you, the moderators will look into it.");
    }

    /// <summary>The others learn of the newcomer by <c>la</c>; he gets the whole list (<c>lf</c>) last.</summary>
    partial void LoggedInChat(Session s, StandInWorld.Character c)
    {
        var entry = World.OnlineEntry(c, withName: true);
        c.ListedEntry = string.Join(' ', entry);
        foreach (var other in _sessions.Where(o => o.Character != null && o != s))
        {
            other.Send(new[] { "la" }.Concat(entry).ToArray());
        }
    }

    /// <summary>After each command: an online character whose entry changed (level, clan, group) goes to
    /// everyone online as <c>lu</c>.</summary>
    private void SendOnlineChanges()
    {
        foreach (var c in OnlineCharacters().Distinct().ToList())
        {
            var listed = string.Join(' ', World.OnlineEntry(c, withName: true));
            if (listed == c.ListedEntry)
            {
                continue;
            }

            c.ListedEntry = listed;
            var update = new[] { "lu" }.Concat(World.OnlineEntry(c, withName: false)).ToArray();
            foreach (var listener in _sessions.Where(o => o.Character != null))
            {
                listener.Send(update);
            }
        }
    }
}
