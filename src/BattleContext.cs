/*
 * Static battle values shared between callers: game id, close callback, skip flag, names, and a
 * preset team, log and round; Is9vs9 is fixed to true.
 */
using System;

public static class BattleContext
{
    public const string ReplayScene = "SceneReplay_9vs9";

    public static int IdGame;
    public static Action OnClose;
    public static bool SkipAnimation;
    public static string OpponentName;
    public static string EndTitle;
    public static int PresetMeTeam = 1;
    public static string PresetLog;
    public static int PresetRound;

    public static bool Is9vs9 { get { return true; } }
}
