using System.Collections.Generic;
using Godot;

namespace BeldeVex.Network;

/// <summary>Reads a known number of bytes from a Godot stream peer.</summary>
public static class StreamPeerRead
{
    /// <summary>Appends exactly <paramref name="count"/> bytes to <paramref name="into"/>; false on a read error.</summary>
    public static bool TryRead(StreamPeer peer, int count, List<byte> into)
    {
        var result = peer.GetData(count);
        if (result.Count < 2 || (Error)result[0].AsInt32() != Error.Ok)
        {
            return false;
        }

        var data = result[1].As<byte[]>();
        if (data == null || data.Length != count)
        {
            return false;
        }

        into.AddRange(data);
        return true;
    }
}
