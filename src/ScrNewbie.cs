using UnityEngine;
using UnityEngine.SceneManagement;

// Scene hướng dẫn tân thủ (SceneNewbie): sau khi tạo nhân vật, hoặc mở chồng lên màn chính.
public class ScrNewbie : MonoBehaviour
{
    // Khác null khi hướng dẫn đang chạy.
    public static ScrNewbie Instance;
    // "<Tên>:<Lv>" lần kiểm tra gần nhất của ScrMain.
    public static string LastChecked;
    public static bool FromMain;

    bool fromMain;

    // The flag is taken at start, so a guide left by any other way than Close doesn't pass it on.
    void Awake()
    {
        Instance = this;
        fromMain = FromMain;
        FromMain = false;
    }

    void OnDestroy() { if (Instance == this) Instance = null; }

    // Nút đóng của hướng dẫn.
    public void Close()
    {
        if (fromMain)
        {
            // Opened over the main screen: drop this additive scene and let the main screen look
            // for the next chapter once Instance is cleared.
            SceneManager.UnloadSceneAsync(gameObject.scene);
            foreach (ScrMain m in FindObjectsByType<ScrMain>()) m.RecheckNewbie();
        }
        else SceneManager.LoadScene("SceneMain");
    }
}
