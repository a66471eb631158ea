using System;
using System.Collections.Generic;
using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Сборка <see cref="HintDocument"/> из типовых игровых подсказок с конвенцией
/// «первая строка — заголовок».
/// </summary>
public static class HintText
{
    /// <summary>
    /// Обычная подсказка. Разделитель «заголовок ↩ тело» — первый перенос строки;
    /// без переноса вся строка идёт заголовком. При <paramref name="nick"/> = true заголовок рисуется
    /// кеглем 20 в стиле никнейма. Тело — абзац цветом описания.
    /// </summary>
    public static HintDocument Plain(string text, bool nick = false)
    {
        var content = new HintDocument();
        if (string.IsNullOrWhiteSpace(text))
        {
            content.Seal();
            return content;
        }

        Split(text, out var title, out var body);
        if (nick)
        {
            content.AddText(title, null, 20, true, true, HintAlign.Center, 0f);
        }
        else
        {
            content.AddText(title, null, 16, false, true, HintAlign.Center, 0f);
        }

        if (body.Length > 0)
        {
            content.AddGap(6f);
            content.AddText(body, HintPalette.Description, 16, false, true, HintAlign.Left, 0f);
        }

        content.Seal();
        return content;
    }

    /// <summary>
    /// Подсказка о принадлежности к цели: «[TAG]Alliance» — тег жирным, название обычным.
    /// Без тега в квадратных скобках строка выводится целиком.
    /// </summary>
    public static HintDocument Alliance(string fullName)
    {
        var content = new HintDocument();
        if (string.IsNullOrWhiteSpace(fullName))
        {
            content.Seal();
            return content;
        }

        int close = fullName.IndexOf(']');
        if (fullName[0] == '[' && close > 0)
        {
            content.AddSpans(new List<HintSpan>
            {
                new() { Text = fullName.Substring(0, close + 1), Bold = true },
                new() { Text = fullName.Substring(close + 1), Bold = false },
            }, HintAlign.Center, 16);
        }
        else
        {
            content.AddText(fullName, null, 16, false, false, HintAlign.Center, 0f);
        }

        content.Seal();
        return content;
    }

    /// <summary>
    /// Подсказка слота валюты: заголовок с иконкой, под ним — абзац описания.
    /// Без иконки заголовок выводится простым текстом.
    /// </summary>
    public static HintDocument Currency(string name, string body, Texture2D icon)
    {
        var content = new HintDocument();
        if (icon != null)
        {
            content.AddIconText(icon, icon.GetWidth(), icon.GetHeight(), 4f, name, 16, false, null, HintAlign.Center, false);
        }
        else if (!string.IsNullOrEmpty(name))
        {
            content.AddText(name, null, 16, false, false, HintAlign.Center, 0f);
        }

        if (!string.IsNullOrEmpty(body))
        {
            content.AddGap(6f);
            content.AddText(body, HintPalette.Description, 16, false, true, HintAlign.Left, 0f);
        }

        content.Seal();
        return content;
    }

    private static void Split(string text, out string title, out string body)
    {
        int nl = -1;
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] == '\n' || text[i] == '\r')
            {
                nl = i;
                break;
            }
        }

        if (nl < 0)
        {
            title = text;
            body = "";
            return;
        }

        title = text.Substring(0, nl);
        int skip = nl + 1;
        if (text[nl] == '\r' && skip < text.Length && text[skip] == '\n')
        {
            skip++;
        }

        body = text.Substring(skip).TrimStart('\r', '\n');
    }
}
