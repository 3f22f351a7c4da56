/*
 * Caches animation rows from a DataTable fetched from one of two sources, keyed by their AniCode
 * column, and answers lookups by code. Load and LoadCentral differ only in the fetch coroutine
 * they hand to loadFrom, which fills the shared dictionary and sets Loaded. Get falls back to a
 * built row for two-letter beast codes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using ConnectSv;

// Animation rows keyed by code, loaded from the game server or the central one.
public static class AniTable
{
    public static bool Loaded { get; private set; }

    static readonly Dictionary<string, Row> rows = new Dictionary<string, Row>();

    public class Row
    {
        public string code;
        public string img1;
        public string img2;
        public int frame1;
        public int frame2;
        public int element;
    }

    public static IEnumerator Load(bool force = false)
    {
        yield return loadFrom(Connect.Animation, force);
    }

    public static IEnumerator LoadCentral(bool force = false)
    {
        yield return loadFrom(Connect0.Animation, force);
    }

    static IEnumerator loadFrom(Func<Action<DataTable>, IEnumerator> fetch, bool force)
    {
        // A finished load is skipped unless force is set, and a forced reload replaces the cache
        // only once a table arrives.
        if (Loaded && !force) yield break;
        DataTable dt = null;
        yield return fetch(t => dt = t);
        // A missing table leaves the existing rows and Loaded untouched.
        if (dt == null) yield break;
        rows.Clear();
        foreach (DataRow r in dt.Rows)
        {
            string code = str(r, "AniCode");
            if (string.IsNullOrEmpty(code)) continue;
            // A later row with the same code overwrites an earlier one.
            rows[code] = new Row
            {
                code = code,
                img1 = str(r, "AniImg1"), frame1 = num(r, "AniFrame1"),
                img2 = str(r, "AniImg2"), frame2 = num(r, "AniFrame2"),
                element = num(r, "Element")
            };
        }
        Loaded = true;
    }

    public static Row Get(string code)
    {
        if (string.IsNullOrEmpty(code)) return null;
        Row r;
        if (rows.TryGetValue(code, out r)) return r;
        return legacy(code);
    }

    // Old two-letter beast codes: "B1".."B9" and "BT" for the tenth.
    static Row legacy(string code)
    {
        if (code.Length != 2 || code[0] != 'B') return null;
        char c = code[1];
        // For example "B7" gives 7 and "BT" gives 10, while "B0" or "BX" give 0 and so return
        // null.
        int n = c == 'T' ? 10 : (c >= '1' && c <= '9') ? c - '0' : 0;
        if (n <= 0) return null;
        // Built fresh on each call and not cached; only img1 is set, so frames and element stay 0.
        return new Row { code = code, img1 = "Images/beast/" + n + "_big" };
    }

    static string str(DataRow r, string col)
    {
        object v = r[col];
        return v != DBNull.Value && v != null ? v.ToString().Trim() : null;
    }

    static int num(DataRow r, string col)
    {
        object v = r[col];
        return v != DBNull.Value && v != null ? Convert.ToInt32(v) : 0;
    }
}
