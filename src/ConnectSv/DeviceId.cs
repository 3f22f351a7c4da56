/*
 * Gives the device a lasting identifier. The first read stores a new GUID in PlayerPrefs and saves
 * it, and later reads return that stored value.
 */
using UnityEngine;

namespace ConnectSv
{
    // Ma thiet bi: tao 1 lan, luu trong PlayerPrefs.
    public static class DeviceId
    {
        const string Key = "DeviceId";

        public static string Value
        {
            get
            {
                string v = PlayerPrefs.GetString(Key, "");
                if (v.Length == 0)
                {
                    // Format "N" gives 32 hex digits with no hyphens.
                    v = System.Guid.NewGuid().ToString("N");
                    PlayerPrefs.SetString(Key, v);
                    PlayerPrefs.Save();
                }
                return v;
            }
        }
    }
}
