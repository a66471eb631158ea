/*
 * Holds the one selected compose channel, General by default. Changed is raised only when the
 * selection actually moves.
 */
namespace BeldeVex.Domain;

/// <summary>Authoritative compose channel for the live chat row — reset after successful send.</summary>
public sealed class ChatComposeSelection
{
    public ChatComposeChannel Channel { get; private set; } = ChatComposeChannel.General;

    public event Action? Changed;

    public void Select(ChatComposeChannel channel)
    {
        if (Channel == channel)
            return;
        Channel = channel;
        Changed?.Invoke();
    }

    /// <summary>
    /// Falls back to General once the player can no longer use the chosen channel, for example
    /// after leaving a group.
    /// </summary>
    public void Clamp(TPlayerInfo player, ClanRegistry clans)
    {
        if (ChatComposeChannels.IsAvailable(Channel, player, clans))
            return;
        Channel = ChatComposeChannel.General;
        Changed?.Invoke();
    }

    public void Reset()
    {
        if (Channel == ChatComposeChannel.General)
            return;
        Channel = ChatComposeChannel.General;
        Changed?.Invoke();
    }
}
