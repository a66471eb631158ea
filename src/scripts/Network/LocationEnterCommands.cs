using System.Globalization;

namespace BeldeVex.Network;

/// <summary>
/// The "enter building" button.
/// </summary>
public static class LocationEnterCommands
{
    /// <summary>`enter`: enters the building of the current location, of the given type; false when nothing is sent.</summary>
    public static bool TrySend(GameClient client, int locType)
    {
        if (locType <= 0)
        {
            return false;
        }

        return client.AddCommand("enter", locType.ToString(CultureInfo.InvariantCulture));
    }
}
