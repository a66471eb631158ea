/*
 * Checks how ServerChatMessageParser splits a raw chat line and which lines it refuses.
 */
using BeldeVex.Domain;
using BeldeVex.Protocol;

namespace BeldeVex.Tests;

public class ChatParserTests
{
    [Fact]
    public void A_private_message_keeps_both_nicks_and_its_text()
    {
        Assert.True(ServerChatMessageParser.TryParse("\u00022[Alice]: [Bob]: hi there", out var message));

        Assert.Equal("Alice", message.SourceNick);
        Assert.Equal("Bob", message.DestinationNick);
        Assert.Equal("hi there", message.Text);
        Assert.Equal(50, message.ColorCode);
    }

    [Theory]
    [InlineData("")]
    [InlineData("plain text without the marker")]
    [InlineData("\u0002")]
    public void A_line_without_the_chat_marker_is_not_a_chat_message(string raw)
    {
        Assert.False(ServerChatMessageParser.TryParse(raw, out _));
    }
}
