using BeldeVex.Autoload;

namespace BeldeVex.Network;

/// <summary>Login result texts (kept apart from the wire rules, which the stand-in server shares).</summary>
public static partial class WireProtocol
{
    public static string GetLoginResultMessage(int code) => GameLocale.TranslateLoginResult(code);

    /// <summary>Appended directly to a message, so it brings its own separator.</summary>
    public static string GetLoginStuckHint() => " " + GameLocale.Tr("LOGIN_STUCK_HINT");
}
