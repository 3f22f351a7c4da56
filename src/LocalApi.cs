using UnityEngine;

/// <summary>
/// With the local API toggle on (PlayerPrefs int under EditorKey set to 1) both mapping methods
/// return the local addresses; otherwise they return the URL unchanged.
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

    public static string MapWeb(string url) { return PlayerPrefs.GetInt(EditorKey, 0) == 1 ? WebUrl : url; }
    public static string Map(string url) { return PlayerPrefs.GetInt(EditorKey, 0) == 1 ? NinjaUrl : url; }
}
