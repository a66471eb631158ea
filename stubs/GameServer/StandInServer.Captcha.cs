using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using BeldeVex.Network;

namespace BeldeVex.StandIn;

/// <summary>
/// Feature "Captcha": the server asks a character (<see cref="AskSlideCaptcha"/>, <see cref="AskFishCaptcha"/>), checks
/// the answer against what it asked and says so in a system message; a wrong answer gets a new puzzle of the same kind.
/// Slide: <c>cap</c> carries the hole's x (25..250) encrypted with the session key (sti field 43), the answer
/// <c>capr</c> the piece's x encrypted the same way. Fish: <c>fcap</c> names five fish (marks 1..9), the answer
/// <c>fcap</c> is md5hex(md5hex(sum of the marks picked) + "dscaptcha").
/// </summary>
public sealed partial class StandInServer
{
    /// <summary>How many pixels a slide answer may lie beside the hole.</summary>
    public const int SlideTolerance = 4;

    private const string FishSalt = "dscaptcha";

    partial void RegisterCaptcha()
    {
        _commands["capr"] = AnswerSlideCaptcha;
        _commands["fcap"] = AnswerFishCaptcha;
    }

    /// <summary>Asks the online character of <paramref name="login"/> to fit the slide captcha's piece; false when offline.</summary>
    public bool AskSlideCaptcha(string login) => Ask(login, AskSlide);

    /// <summary>Asks the online character of <paramref name="login"/> to pick the fish; false when offline.</summary>
    public bool AskFishCaptcha(string login) => Ask(login, AskFish);

    private bool Ask(string login, Action<Session, StandInWorld.Character> ask)
    {
        lock (_sync)
        {
            var s = _sessions.FirstOrDefault(o =>
                string.Equals(o.Character?.Login, login, StringComparison.OrdinalIgnoreCase));
            if (s == null)
            {
                return false;
            }

            ask(s, s.Character!);
            return true;
        }
    }

    private static void AskSlide(Session s, StandInWorld.Character c)
    {
        var x = Random.Shared.Next(25, 251);
        c.SlideCaptchaX = x;
        s.Send("cap", EncryptPersId(c.PersIdKey, x.ToString(CultureInfo.InvariantCulture)));
    }

    private static void AskFish(Session s, StandInWorld.Character c)
    {
        var fish = Enumerable.Range(1, 9).OrderBy(_ => Random.Shared.Next()).Take(5).ToArray();
        c.FishCaptcha = fish;
        s.Send(new[] { "fcap" }.Concat(fish.Select(f => f.ToString(CultureInfo.InvariantCulture))).ToArray());
    }

    private void AnswerSlideCaptcha(Session s, StandInWorld.Character c, string[] f)
    {
        if (c.SlideCaptchaX is not { } target)
        {
            Log?.Invoke($"{c.Name}: capr without a captcha");
            return;
        }

        var plain = f.Length > 1 ? DecryptPersId(c.PersIdKey, f[1]) : null;
        var solved = int.TryParse(plain, NumberStyles.Integer, CultureInfo.InvariantCulture, out var x) &&
                     Math.Abs(x - target) <= SlideTolerance;
        c.SlideCaptchaX = null;
        Judge(s, c, solved, AskSlide);
    }

    private void AnswerFishCaptcha(Session s, StandInWorld.Character c, string[] f)
    {
        if (c.FishCaptcha is not { } fish)
        {
            Log?.Invoke($"{c.Name}: fcap without a captcha");
            return;
        }

        var expected = WireProtocol.ComputeMd5Hex(
            WireProtocol.ComputeMd5Hex(fish.Sum().ToString(CultureInfo.InvariantCulture)) + FishSalt);
        var solved = f.Length > 1 && string.Equals(f[1], expected, StringComparison.OrdinalIgnoreCase);
        c.FishCaptcha = null;
        Judge(s, c, solved, AskFish);
    }

    private void Judge(Session s, StandInWorld.Character c, bool solved, Action<Session, StandInWorld.Character> askAgain)
    {
        Log?.Invoke($"{c.Name}: captcha {(solved ? "solved" : "failed")}");
        if (solved)
        {
            s.Send("msg", "\u0002BCaptcha solved, thank you.");
            return;
        }

        s.Send("msg", "\u0002BWrong captcha answer, try again.");
        askAgain(s, c);
    }

    // The client's PersIdCrypto contract: key = SHA-256 of the key material, text = base64(16-byte IV + AES-256-CBC).
    private static string EncryptPersId(string material, string plain)
    {
        using var aes = Aes.Create();
        aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(material));
        var iv = RandomNumberGenerator.GetBytes(16);
        return Convert.ToBase64String(iv.Concat(aes.EncryptCbc(Encoding.UTF8.GetBytes(plain), iv)).ToArray());
    }

    private static string? DecryptPersId(string material, string text)
    {
        try
        {
            var data = Convert.FromBase64String(text);
            using var aes = Aes.Create();
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(material));
            return Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16)));
        }
        catch (Exception e) when (e is FormatException or CryptographicException or ArgumentException)
        {
            return null;
        }
    }
}
