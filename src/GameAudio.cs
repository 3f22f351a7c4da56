using UnityEngine;
using ConnectSv;

// Music and SFX read this once instead of each caller hard-coding 1f, so the
// Settings volume sliders take effect everywhere the next time a sound starts.
public static class GameAudio
{
    const string MusicKey = "musicVol";
    const string SoundKey = "soundVol";

    public static float MusicVolume { get { return read(MusicKey, "music"); } }
    public static float SoundVolume { get { return read(SoundKey, "sound"); } }

    // Prefs had no volume key before, only the old 0/1 mute toggles - honour
    // those so an existing "Music off" (value 1) still boots muted.
    static float read(string key, string legacyOffKey)
    {
        // A stored volume wins and is clamped into 0..1 in case prefs hold an out-of-range value.
        if (PlayerPrefs.HasKey(key)) return Mathf.Clamp01(PlayerPrefs.GetFloat(key));
        return PlayerPrefs.GetInt(legacyOffKey) == 1 ? 0f : 1f;
    }

    public static void SetMusicVolume(float v)
    {
        v = Mathf.Clamp01(v);
        // Checked before the new value is saved, since afterwards MusicVolume already reports v.
        bool wasMuted = MusicVolume <= 0f;
        PlayerPrefs.SetFloat(MusicKey, v);
        // Writes 1 at zero volume so AudioPlayerManager.Start, which reads only this key, still
        // boots muted.
        PlayerPrefs.SetInt("music", v <= 0f ? 1 : 0); // keep the legacy toggle readable in sync
        PlayerPrefs.Save();
        ApplyMusic();
        // bgAudio2 is Stop()ed when music is off; .volume = x alone never
        // restarts it, so raising from zero must actually play again.
        if (wasMuted && v > 0f && AudioPlayerManager.bgAudio2 != null)
            AudioPlayerManager.bgAudio2.Play();
    }

    public static void SetSoundVolume(float v)
    {
        v = Mathf.Clamp01(v);
        PlayerPrefs.SetFloat(SoundKey, v);
        PlayerPrefs.SetInt("sound", v <= 0f ? 1 : 0);
        PlayerPrefs.Save();
    }

    // Called by AudioPlayerManager.Start and after a slider change.
    public static void ApplyMusic()
    {
        float v = MusicVolume;
        if (AudioPlayerManager.bgAudio != null) AudioPlayerManager.bgAudio.volume = v;
        if (AudioPlayerManager.bgAudio2 != null)
        {
            AudioPlayerManager.bgAudio2.volume = v;
            // Stopping at zero is what makes the Play call in SetMusicVolume necessary when volume
            // comes back.
            if (v <= 0f) AudioPlayerManager.bgAudio2.Stop();
        }
    }
}
