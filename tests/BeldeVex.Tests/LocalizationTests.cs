using System.Text;
using BeldeVex.Localization;
using Godot;

namespace BeldeVex.Tests;

[Collection("engine")]
public class LocalizationTests
{
    [Fact]
    public void Ui_strings_from_the_csv_are_registered_per_locale()
    {
        using var engine = new Engine();
        // The quoted cell keeps its comma as part of one value. A blank line and a row with an
        // empty key follow, and they must not stop the loading.
        engine.WriteRes("localization/strings.csv", Encoding.UTF8.GetBytes(
            "keys,ru,en,uk\r\nLOGIN_RESULT_1,\"Вход, выполнен\",Logged in,Вхід\r\n\r\n,orphan,line,x\r\n"));

        LocaleCsvLoader.RegisterTranslationsIfNeeded();

        TranslationServer.SetLocale("en");
        Assert.Equal("Logged in", TranslationServer.Translate("LOGIN_RESULT_1").ToString());
        TranslationServer.SetLocale("ru");
        Assert.Equal("Вход, выполнен", TranslationServer.Translate("LOGIN_RESULT_1").ToString());
    }

    [Fact]
    public void Message_files_are_read_as_utf16_with_their_bom_and_split_into_lines()
    {
        using var engine = new Engine();
        byte[] text = Encoding.Unicode.GetBytes("1\t8\tHello %s\r\n2\t8\tBye");
        engine.WriteRes("localization/mes/en.mes.lng", [0xFF, 0xFE, .. text]);

        var lines = LngFileReader.ReadAllLines("res://localization/mes/en.mes.lng");

        Assert.Equal(["1\t8\tHello %s", "2\t8\tBye"], lines.Where(l => l.Length > 0));
    }
}
