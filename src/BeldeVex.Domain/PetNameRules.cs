/*
 * Checks a pet name against fixed rules in a set order and reports only the first failure, as a
 * locale key. The name must be 3 to 24 characters with no leading or trailing space. Apart from
 * spaces it may use only ASCII letters or basic Cyrillic letters, and it may contain at most one
 * space.
 */
namespace BeldeVex.Domain;

/// <summary>Validates a pet's user-chosen call name (form RenameForm.pas).</summary>
public static class PetNameRules
{
    /// <summary>On failure <paramref name="errorLocaleKey"/> is an i18n key for UI display.</summary>
    public static bool TryValidate(string name, out string errorLocaleKey)
    {
        errorLocaleKey = "";
        var n = name.Length;
        // name must not be null. Lengths 2 and 25 fail, while "Rex" passes.
        if (n <= 2)
        {
            errorLocaleKey = "PETS_NAME_TOO_SHORT";
            return false;
        }
        if (n >= 25)
        {
            errorLocaleKey = "PETS_NAME_TOO_LONG";
            return false;
        }
        if (name[0] == ' ' || name[n - 1] == ' ')
        {
            errorLocaleKey = "PETS_NAME_EDGE_SPACE";
            return false;
        }
        var spaces = 0;
        for (var i = 0; i < n; i++)
        {
            var ch = name[i];
            if (ch == ' ')
            {
                spaces++;
                continue;
            }
            // Digits, hyphens and accented Latin letters all fail here.
            if (!IsEnglish(ch) && !IsCyrillic(ch))
            {
                errorLocaleKey = "PETS_NAME_BAD_CHARS";
                return false;
            }
        }
        if (spaces > 1)
        {
            errorLocaleKey = "PETS_NAME_TOO_MANY_SPACES";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Case-insensitive ordinal equality, where two nulls count as equal.
    /// </summary>
    public static bool SameAsType(string name, string typeName)
    {
        return string.Equals(name, typeName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Cyrillic U+0401 and U+0451 lie outside the U+0410..U+044F range, which is why IsCyrillic
    /// tests them separately.
    /// </summary>
    private static bool IsEnglish(char ch) => ch is >= 'a' and <= 'z' || ch is >= 'A' and <= 'Z';

    /// <summary>Cyrillic letters ''А''..''я'', ''Ё'' and ''ё''.</summary>
    private static bool IsCyrillic(char ch) => ch is >= '\u0410' and <= '\u044F' || ch == '\u0401' || ch == '\u0451';
}
