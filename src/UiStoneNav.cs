// Where the Stone screen was opened from: SceneTeam while it lies over the team screen,
// otherwise SceneMain.
public static class UiStoneNav
{
    public static string Origin = "SceneMain";
}
