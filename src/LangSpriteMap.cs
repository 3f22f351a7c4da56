using System.Collections.Generic;
using UnityEngine;

// bảng trỏ mỗi ảnh gắn sẵn trên scene (bản en) sang bản vi
public class LangSpriteMap : ScriptableObject
{
    /// <summary>
    /// Serialized so entries can be edited in the inspector.
    /// </summary>
    [System.Serializable]
    public class Entry
    {
        /// <summary>
        /// Resources path of a sprite loaded by code; empty means the entry is matched only by
        /// sprite instance.
        /// </summary>
        public string path;
        public Sprite en, vi;
    }

    public List<Entry> entries = new List<Entry>();
}
