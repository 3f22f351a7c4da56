using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

// The Stone screen's way back: its back button.
public class UiStoneNav : MonoBehaviour
{
    // Where the Stone screen was opened from: SceneTeam while it lies over the team screen,
    // otherwise SceneMain.
    public static string Origin = "SceneMain";

    public Button btnBack;

    void Awake()
    {
        // Over the team the overlay is unloaded, so the team's callback reloads it.
        btnBack.onClick.AddListener(delegate
        {
            if (Origin == "SceneTeam") ScrStone.CloseAdditive();
            else SceneManager.LoadScene(Origin);
        });
    }
}
