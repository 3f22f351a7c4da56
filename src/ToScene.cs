using UnityEngine.SceneManagement;
using UnityEngine;

public class ToScene : MonoBehaviour
{
    public void LoadScene(string scene)
    {
        if(scene == "SceneMain")
        {
            if(GetComponent<ScrMain>() != null)
            {
                bool isMainScene = SceneManager.GetActiveScene().name == "SceneMain";
                // Non-short-circuit & always runs CloseHousePanels, even outside SceneMain; the
                // load is skipped only when both hold.
                if(ScrMain.CloseHousePanels() & isMainScene)
                {
                    return;
                }
            }
        }
        SceneManager.LoadScene(scene);
    }
}
