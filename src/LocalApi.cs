using UnityEngine;

/// <summary>
/// Both mapping methods currently return the URL unchanged, so the local addresses and key are not
/// applied here.
/// </summary>
public static class LocalApi
{
    const string NinjaUrl = "http://127.0.0.1:5260";
    const string Ninja1Url = "http://127.0.0.1:5261";
    const string WebUrl = "http://127.0.0.1:5000";
    /// <summary>
    /// Key name under which the local API toggle is stored.
    /// </summary>
    public const string EditorKey = "Ninja_UseLocalApi";

    public static string MapWeb(string url) { return url; }
    public static string Map(string url) { return url; }
}
