/*
 * Keeps one persistent music manager: the first instance survives scene loads and publishes its
 * two AudioSources statically, and any later copy destroys itself.
 */
using UnityEngine;

// Keeps the two background music sources alive across scenes.
public class AudioPlayerManager : MonoBehaviour
{
    static AudioPlayerManager instance;

    public GameObject bgSound;
    public GameObject bgSound2;

    public static AudioSource bgAudio;
    public static AudioSource bgAudio2;

    void Awake()
    {
        if (instance == null)
        {
            instance = this;
            DontDestroyOnLoad(gameObject);
            return;
        }
        if (instance == this) return;
        enabled = false;
        Destroy(gameObject);
    }

    void Start()
    {
        bgAudio = bgSound.GetComponent<AudioSource>();
        bgAudio2 = bgSound2.GetComponent<AudioSource>();
        bgAudio2.Stop();
        GameAudio.ApplyMusic();
        // Volume is applied first; a legacy "music" value of 1 means off, and only then does the
        // main track stay stopped.
        if (PlayerPrefs.GetInt("music") != 1) bgAudio.Play();
        else bgAudio.Stop();
    }
}
