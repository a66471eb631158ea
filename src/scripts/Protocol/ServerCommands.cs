/*
 * Maps server command names to numeric identifiers: a command's number is its index in All, and
 * IndexOf turns a name back into that number. For example, "hp" maps to 2 and "rgd" maps to 154. A
 * name that is not in the table gives -1.
 */
namespace BeldeVex.Protocol;

/// <summary>
/// Identyfikatory komend serwera; indeks w tablicy jest numerem komendy (155 pozycji),
/// wartość `-1` z <see cref="IndexOf"/> oznacza brak odpowiednika.
/// </summary>
public static class ServerCommands
{
    /// <summary>
    /// Kept equal to the number of entries in All, whose indices run from 0 to 154.
    /// </summary>
    public const int MaxCommandCount = 155;

    /// <summary>
    /// Order is significant: each entry's position is its command number, so inserting or removing
    /// a name shifts the number of every entry after it.
    /// </summary>
    public static readonly string[] All =
    [
        "sti",      //  0
        "loc",      //  1
        "hp",       //  2
        "pss",      //  3
        "tl",       //  4
        "ii",       //  5
        "l$",       //  6
        "gcr",      //  7
        "msg",      //  8
        "w$",       //  9
        "gcurl",    // 10
        "lvl",      // 11
        "gtr",      // 12
        "ginf",     // 13
        "rcity",    // 14
        "sinf",     // 15
        "glvl",     // 16
        "inn",      // 17
        "lre",      // 18
        "lbr",      // 19
        "rc",       // 20
        "arr",      // 21
        "kinf",     // 22
        "kinn",     // 23
        "lf",       // 24
        "la",       // 25
        "lu",       // 26
        "ld",       // 27
        "exp",      // 28
        "change",   // 29
        "ch_res",   // 30
        "get_ch",   // 31
        "get_mc",   // 32
        "invt",     // 33
        "mi",       // 34
        "cm",       // 35
        "vp",       // 36
        "pr",       // 37
        "ms",       // 38
        "cms",      // 39
        "r0",       // 40
        "r1",       // 41
        "si",       // 42
        "cs",       // 43
        "a",        // 44
        "d",        // 45
        "s0",       // 46
        "s1",       // 47
        "mb",       // 48
        "li",       // 49
        "war",      // 50
        "msl",      // 51
        "mes",      // 52
        "eq",       // 53
        "inv",      // 54
        "$",        // 55
        "ng",       // 56
        "prot1",    // 57
        "prot2",    // 58
        "sq",       // 59
        "q",        // 60
        "lq",       // 61
        "cq",       // 62
        "ds",       // 63
        "tc",       // 64
        "lh0",      // 65
        "lh1",      // 66
        "fl",       // 67
        "mem",      // 68
        "ml",       // 69
        "qlr",      // 70
        "hs",       // 71
        "dn",       // 72
        "t",        // 73
        "omg",      // 74
        "fb",       // 75
        "zzz",      // 76
        "im",       // 77
        "mmy",      // 78
        "madd",     // 79
        "mqu",      // 80
        "mdel",     // 81
        "mrem",     // 82
        "psi",      // 83
        "evnt",     // 84
        "lce",      // 85
        "dw",       // 86
        "conf",     // 87
        "inu",      // 88
        "qli",      // 89
        "fci",      // 90
        "fcl",      // 91
        "fcr",      // 92
        "fcw",      // 93
        "fct",      // 94
        "fex",      // 95
        "call",     // 96
        "shl",      // 97
        "prof",     // 98
        "hb",       // 99
        "gps",      // 100
        "wg",       // 101
        "fgl",      // 102
        "hoi",      // 103
        "html",     // 104
        "acl",      // 105
        "acu",      // 106
        "tut",      // 107
        "qas",      // 108
        "qft",      // 109
        "bqr",      // 110
        "ski",      // 111
        "fpi",      // 112
        "swf",      // 113
        "fee",      // 114
        "shf",      // 115
        "snd",      // 116
        "wav",      // 117
        "r",        // 118
        "pl",       // 119
        "pll",      // 120
        "bbl",      // 121
        "lrn",      // 122
        "gni",      // 123
        "lni",      // 124
        "lrv",      // 125
        "lri",      // 126
        "gi",       // 127
        "ci",       // 128
        "dice",     // 129
        "dicer",    // 130
        "fca",      // 131
        "jin",      // 132
        "cmms",     // 133
        "pli",      // 134
        "qmob",     // 135
        "rbs",      // 136
        "lti",      // 137
        "rsp",      // 138
        "rou",      // 139
        "rbl",      // 140
        "tch",      // 141
        "1v1",      // 142
        "trgt",     // 143
        "stg",      // 144
        "pcap",     // 145
        "fcap",     // 146
        "ri",       // 147
        "refl",     // 148
        "ha",       // 149
        "har",      // 150
        "hal",      // 151
        "sts",      // 152
        "cap",      // 153
        "rgd",      // 154
    ];

    /// <summary>
    /// A linear, case-sensitive search that returns the first matching position, or -1 if there is
    /// none. For example, "HP" returns -1, not 2.
    /// </summary>
    public static int IndexOf(string command)
    {
        return System.Array.IndexOf(All, command);
    }
}
