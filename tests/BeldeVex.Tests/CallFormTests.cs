/*
 * Reads sample server lines with the protocol readers and checks the fields the game's code later
 * uses under other names.
 */
using BeldeVex.Domain;
using BeldeVex.Items;
using BeldeVex.Protocol;

namespace BeldeVex.Tests;

/// <summary>Values the callers read under other names, checked where the jobs use them.</summary>
public class CallFormTests
{
    [Fact]
    public void A_chest_item_info_is_read_as_a_chest_with_its_state_and_contents()
    {
        // The test expects the reader to mark this item as a chest and to join its contents' names
        // with a newline, in the order they appear in the line.
        string[] buffer = "ii 900 0 Chest 5 12 1 10 0 0 100 1 - 1 501 Apple - 3 502 Pear - 1".Split(' ');

        Assert.True(ItemInfoReader.TryRead(buffer, out var info));

        Assert.Equal(1, info.Sunduk);
        Assert.Equal("Apple\nPear", info.SundukItems);
    }

    [Fact]
    public void The_ground_list_puts_the_own_corpse_first_and_knows_both_corpses_from_the_item()
    {
        var entries = GroundPacketReader.Read("gr 3 500 0 100 2 7 npc Wolf 9 user Hero".Split(' '));
        var ground = new LocationGround();

        // The player's own nick is passed so the reader can recognise his corpse; the expected
        // order has it first, then an empty-captioned entry that is not a corpse, then the Wolf
        // corpse.
        ground.ApplyPacket(entries, "Hero");

        Assert.Equal(new[] { "Hero", "", "Wolf" }, ground.Entries.Select(e => e.Caption));
        Assert.Equal(new[] { true, false, true }, ground.Entries.Select(e => e.IsCorpse));
    }

    [Theory]
    [InlineData("\u00021[Alice]: hello", "/r <Main> ")]
    [InlineData("\u00022[Alice]: [Bob]: hi", "/r <Private> ")]
    [InlineData("\u0002C[Alice]: selling", "/r <Trade> ")]
    public void A_chat_report_names_the_channel_of_the_reported_line(string raw, string expectedStart)
    {
        Assert.True(ServerChatMessageParser.TryParse(raw, out var message));

        string command = ChatReport.BuildCommandText("/r", message.Text, message.ColorCode);

        Assert.StartsWith(expectedStart, command);
    }
}
