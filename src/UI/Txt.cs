/*
 * Caches formatted text: integer strings in the invariant culture, and stored text that is rebuilt
 * only when its key or the language version changes.
 */
using System.Collections.Generic;
using System.Globalization;

namespace Gnomes.UI;

internal static class Txt
{
    private static readonly Dictionary<int, string> Ints = new();

    public static string Int(int value)
    {
        if (Ints.TryGetValue(value, out var cached)) return cached;
        // Once the cache passes 4096 entries, all of it is emptied rather than trimmed.
        if (Ints.Count > 4096) Ints.Clear();
        cached = value.ToString(CultureInfo.InvariantCulture);
        Ints[value] = cached;
        return cached;
    }
}

internal struct CachedText
{
    private long _key;
    private int _lang;
    private string? _text;

    private static int LangVersion
    {
        get
        {
            _ = Catedral.Lang.Pt;
            return Catedral.Lang.Version;
        }
    }

    public bool Needs(long key)
        => _text == null || key != _key || _lang != LangVersion;

    public string Set(long key, string text)
    {
        _key = key;
        _lang = LangVersion;
        return _text = text;
    }

    public string? Text => _text;

    /// <summary>
    /// The uint cast keeps a negative b from sign-extending over a: Key(1, -1) is 0x1FFFFFFFF.
    /// </summary>
    public static long Key(int a, int b) => ((long)a << 32) | (uint)b;

    public static long Key(int a, int b, int c) => ((long)a << 42) ^ ((long)b << 21) ^ (uint)c;
}
