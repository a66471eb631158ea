namespace BeldeVex.Domain;

/// <summary>Detects quoted <c>\command "…"</c> messages; body is CP1251.</summary>
public static class ChatCommands
{
    public const char Prefix = '\\';

    public static bool IsSlashCommand(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;
        return text.TrimStart()[0] == Prefix;
    }

    /// <summary>Matches Pascal tail scan in <c>TLongMessege.AddChar</c> (command name must be one word).</summary>
    public static int FindCommandEnd(string text, int slashIndex)
    {
        if (slashIndex < 0 || slashIndex >= text.Length || text[slashIndex] != Prefix)
            return slashIndex;

        for (var tail = slashIndex + 1; tail < text.Length; tail++)
        {
            if (text[tail] != ' ')
                continue;
            if (tail + 1 < text.Length && text[tail + 1] == '"')
                continue;
            return tail;
        }

        return text.Length;
    }
}
