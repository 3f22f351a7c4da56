/*
 * Translates English UI text into Vietnamese at runtime, using the exact English string as the
 * lookup key. The input comes back untouched whenever the game is in English or no entry matches.
 * Two independent stores back it: Map, a dictionary built into the class and read only by T, and
 * data, per-section tables built from a JSON TextAsset the first time D runs in Vietnamese mode.
 * Ninja and Any are thin layers over D, with Any trying four fixed sections in turn. The language
 * flag is read from PlayerPrefs when the class is first touched, and only SetVietnamese writes it
 * back.
 */
using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Tra cứu bản dịch: Lang.T("chuỗi tiếng Anh") hoặc Lang.D("ngữ cảnh", "chuỗi tiếng Anh").
/// Thiếu bản dịch hoặc đang dùng tiếng Anh thì trả nguyên chuỗi gốc.
/// </summary>
public static class Lang
{
    /// <summary>
    /// Global language switch read by T, D and Any on every call; true selects Vietnamese. It is a
    /// plain public field, so assigning it directly changes the language for the rest of the
    /// session without saving it, while SetVietnamese changes it and also persists the choice.
    /// Nothing in this class re-translates text that was already produced, so any string obtained
    /// under the old value stays as it was until the caller asks for it again.
    /// </summary>
    public static bool IsVietnamese;

    /// <summary>
    /// Runs once, before the first access to any static member of Lang. C# runs the static field
    /// initializers before this body, so the whole Map dictionary is already built when the
    /// preference is read. The first call to T, D, Ninja, Any or SetVietnamese therefore pays for
    /// building Map and reading the saved flag together.
    /// </summary>
    static Lang()
    {
        // PlayerPrefs has no bool type, so the flag is stored as an int under "Lang_IsVietnamese",
        // the same key SetVietnamese writes. The default of 1 means an install with nothing saved
        // starts in Vietnamese. Only a stored value of exactly 1 selects Vietnamese; 0, or any
        // other number such as 2, is read as English.
        IsVietnamese = PlayerPrefs.GetInt("Lang_IsVietnamese", 1) == 1;
    }

    /// <summary>Đổi ngôn ngữ và lưu lại.</summary>
    public static void SetVietnamese(bool value)
    {
        // The in-memory flag changes first, so lookups made straight after this call already use
        // the new language, independent of the preference write that follows.
        IsVietnamese = value;
        // Writes 1 for Vietnamese and 0 for English, which is what the static constructor compares
        // against 1 when it reads the key back on the next launch. The key string here and in the
        // static constructor must stay identical, or the chosen language will not survive a
        // restart.
        PlayerPrefs.SetInt("Lang_IsVietnamese", value ? 1 : 0);
        // By default PlayerPrefs writes to storage when the application quits; calling Save here
        // flushes the choice at once, so a crash or forced close right after switching language
        // does not lose it.
        PlayerPrefs.Save();
    }

    /// <summary>Dịch 1 chuỗi qua bảng tra toàn cục (vd "Fight x3" / "Đánh x3").</summary>
    public static string T(string en)
    {
        // English mode returns before the dictionary is touched, handing back the very same string
        // reference. Because the key itself is what English mode shows, keys carry the exact
        // spacing and punctuation the caller displays; a marker-style key such as "Detail2" or
        // "Ascend2" comes back as "Detail2" or "Ascend2" when IsVietnamese is false.
        if (!IsVietnamese) return en;
        // Declared separately as the out target for TryGetValue; on a miss it is set to null and
        // never used, because the conditional then returns en instead.
        string vi;
        // Lookup is an exact, case-sensitive match on the whole string with the default string
        // comparer. For example T("Gold: ") yields "Vàng: " and T("Gold:") yields "Vàng:", two
        // separate entries, while T("gold: ") matches nothing and returns its input. Values
        // holding {0}-style placeholders or bracket markup are returned exactly as stored; nothing
        // here formats, parses or strips them.
        return Map.TryGetValue(en, out vi) ? vi : en;
    }

    // Dữ liệu ngữ cảnh trong Resources/LangData.json:
    //   { "sections": [ { "name": "ninja", "items": [ {"en":"Ninja","vi":"Ninja"}, ... ] }, ... ] }
    // Đổi/bổ sung bản dịch chỉ cần sửa file này, không cần build lại code.
    [System.Serializable] private class DataFile { public DataSection[] sections; }
    /// <summary>
    /// One named group of translations. Its name is the section key that D, Ninja and Any pass in,
    /// so it must match those strings exactly, including case, for example "ninja" for Ninja. The
    /// fields are public because JsonUtility fills only public or [SerializeField] fields, and each
    /// field name must equal the JSON property name.
    /// </summary>
    [System.Serializable] private class DataSection { public string name; public DataItem[] items; }
    /// <summary>
    /// One English-Vietnamese pair inside a section. An item whose vi is null or empty is ignored
    /// by loadData, so an entry with a blank vi behaves as if absent and the English text is shown
    /// for it.
    /// </summary>
    [System.Serializable] private class DataItem { public string en; public string vi; }
    /// <summary>
    /// Maps a section name to its English-to-Vietnamese table, built by loadData. It stays null
    /// until D first needs it in Vietnamese mode, and once set it is never rebuilt, so the JSON is
    /// read at most once per run even when the asset was absent or empty. T never reads this table,
    /// and D never reads Map.
    /// </summary>
    private static Dictionary<string, Dictionary<string, string>> data;

    /// <summary>
    /// Builds data from the LangData TextAsset. It is called only from D and only while data is
    /// null, so it runs at most once. An absent asset, a null parse result or a file with no
    /// sections array all leave data as an empty dictionary, after which every D lookup falls
    /// through to returning the English text.
    /// </summary>
    private static void loadData()
    {
        // Assigned before anything can return early, so data is non-null on every exit path. That
        // lets D call data.TryGetValue right after loadData without a null check, and keeps D from
        // calling loadData again after a failed load: the failure is remembered as an empty table
        // set.
        data = new Dictionary<string, Dictionary<string, string>>();
        // Resources.Load takes a path relative to a Resources folder, without the file extension,
        // so this finds Resources/LangData.json or a LangData file with another text extension. It
        // returns null rather than throwing when no such asset exists.
        TextAsset asset = Resources.Load<TextAsset>("LangData");
        // An absent file is reported as a warning once, since data is now non-null and this method
        // will not run again; the empty dictionary stays in place and every sectioned lookup
        // returns its English input.
        if (asset == null) { Debug.LogWarning("Lang: thieu Resources/LangData.json"); return; }
        // JsonUtility matches JSON properties to fields by name, so the file must spell
        // "sections", "name", "items", "en" and "vi" exactly and keep an object, not an array, at
        // the top level. Properties with any other name are ignored.
        DataFile file = JsonUtility.FromJson<DataFile>(asset.text);
        // A null parse result or a file without a sections array ends loading here, leaving data
        // empty, so D returns every string unchanged.
        if (file == null || file.sections == null) return;
        // Sections are handled in file order. The order matters only when two sections share a
        // name, because the later one is the one kept.
        foreach (DataSection s in file.sections)
        {
            // Each section gets its own dictionary, so the same English text can carry a different
            // Vietnamese value in "ninja" than in "equip". D only ever looks in the table for the
            // section it was asked about.
            Dictionary<string, string> dict = new Dictionary<string, string>();
            // Entries with a null or empty vi are skipped, so a blank translation falls back to
            // English instead of showing an empty string. The indexer assignment, unlike Add,
            // tolerates duplicates: if a section lists the same en twice, the later non-empty vi
            // replaces the earlier one and no exception is raised.
            foreach (DataItem it in s.items) if (!string.IsNullOrEmpty(it.vi)) dict[it.en] = it.vi;
            // Also an indexer assignment: a repeated section name replaces the whole earlier table
            // instead of merging with it, so entries that appear only in the first copy are
            // dropped.
            data[s.name] = dict;
        }
    }

    /// <summary>Dịch trong ngữ cảnh: Lang.D("ninja", tên).
    /// Tiếng Anh hoặc thiếu bản dịch thì trả nguyên chuỗi gốc.</summary>
    public static string D(string section, string en)
    {
        // English mode and null or empty input return at once, before loadData, so English players
        // never cause the JSON to be read and a null string never reaches the dictionary calls
        // below. Returning en itself on this and every other miss path is what lets Any recognise
        // a miss by reference.
        if (!IsVietnamese || string.IsNullOrEmpty(en)) return en;
        // The tables are built on demand at the first sectioned lookup in Vietnamese mode. If the
        // game starts in English and SetVietnamese(true) is called later, the load simply happens
        // on the next D call after the switch.
        if (data == null) loadData();
        // Receives the table for the requested section. Section names are compared
        // case-sensitively, so D("Ninja", x) does not reach a section stored as "ninja".
        Dictionary<string, string> d;
        // An unknown section counts as a miss, not an error: the English text comes back
        // unchanged.
        if (!data.TryGetValue(section, out d)) return en;
        // Shared by the exact lookup and the tag-wrapped lookup below; after a failed exact lookup
        // it holds null and is set again only by a successful inner match.
        string vi;
        // The whole string is tried first, so an entry whose en already contains tags, stored
        // verbatim, takes priority over the tag-stripping fallback below.
        if (d.TryGetValue(en, out vi)) return vi;
        // Chuỗi bọc thẻ màu/hình (<color=#..>tên</color>): so khớp phần giữa thẻ,
        // bọc lại đúng - bắt được tên ninja/trang bị/nguyên liệu mà không cần ghi nhiều bản.
        if (en.Length > 2 && en[0] == '<')
        {
            // open is the first '>' in the string. For "<color=#ff0000>Jiraiya</color>", open is
            // 14 and close is 22, so the lookup key is Substring(15, 22 - 14 - 1) = Substring(15,
            // 7) = "Jiraiya". Only that inner text is translated; both tags are copied back
            // unchanged around the result.
            int open = en.IndexOf('>');
            // Taking the last '<' means nested wrappers are not peeled one layer at a time. For
            // "<b><color=#ff0000>Jiraiya</color></b>", open is 2 and close is the start of "</b>",
            // so the inner key is "<color=#ff0000>Jiraiya</color>". That key matches only if that
            // exact tagged string is an entry in the section.
            int close = en.LastIndexOf('<');
            // open > 0 rejects a string with no '>' at all, where IndexOf returns -1. close > open
            // rejects text with no tag after the first '>', such as "<b>Jiraiya", where the last
            // '<' is the one at index 0. Strings that do not start with '<', including ones with a
            // leading space, never reach this block. On a match the result is the opening part up
            // to and including open, then vi, then everything from close to the end.
            if (open > 0 && close > open && d.TryGetValue(en.Substring(open + 1, close - open - 1), out vi))
                return en.Substring(0, open + 1) + vi + en.Substring(close);
        }
        // Reached when neither the full string nor its tag-wrapped inner text has a translation in
        // the section; the caller gets its own string back, the same reference it passed.
        return en;
    }

    /// <summary>Tra trong ngữ cảnh ninja: Lang.Ninja("Jiraiya" / "Cealing Chakra")
    /// - không đúng ngữ cảnh thì trả nguyên chuỗi gốc.</summary>
    public static string Ninja(string en) { return D("ninja", en); }

    /// <summary>Tra mọi ngữ cảnh - chuỗi bọc thẻ màu gọi được ở gần bất kỳ đâu (nhiệm vụ,
    /// bảng giá, thông báo...) mà không cần biết nó thuộc ngữ cảnh nào.</summary>
    public static string Any(string en)
    {
        // Same early exit as D, so in English mode no section is searched and the JSON file is not
        // loaded by this call.
        if (!IsVietnamese || string.IsNullOrEmpty(en)) return en;
        // Sections are tried in this fixed order and the first real translation wins, so a name
        // present in both "ninja" and "equip" always resolves through "ninja". A JSON section with
        // any other name is still reachable through D but is never searched here. A new
        // four-element array is created on every call that gets past the guard.
        foreach (string sec in new string[] { "ninja", "equip", "item", "gem" })
        {
            // Each D call also applies the tag-wrapped fallback, so
            // Any("<color=#ff0000>Jiraiya</color>") succeeds through whichever of the four
            // sections holds "Jiraiya", with the colour tags kept around the translated name.
            string vi = D(sec, en);
            // On every miss D returns the same reference it was given, so ReferenceEquals being
            // true means this section had nothing. A hit whose Vietnamese text equals the English
            // text gives ReferenceEquals false but vi != en false, so it is also treated as a miss
            // and the next section is tried. If no later section yields different text, en is
            // returned, which is the same text anyway.
            if (!ReferenceEquals(vi, en) && vi != en) return vi;
        }
        // No section produced a string different from the input, so the input is returned
        // unchanged.
        return en;
    }

    /// <summary>
    /// Global table read only by T, filled through Add calls by the collection initializer during
    /// static initialization. A key that appears twice makes Add throw, which fails the type
    /// initializer and makes every later use of Lang throw TypeInitializationException, so a new
    /// entry must not exactly repeat an existing key. Keys that differ only in case, spacing or
    /// punctuation are separate entries, such as "Upgrade Failed!" and "Upgrade failed!", or "My
    /// Rank", "My Rank:" and "My Rank: ". Values keep the placeholders, "\n" breaks and bracket
    /// markup of their keys as stored.
    /// </summary>
    private static readonly Dictionary<string, string> Map = new Dictionary<string, string>
    {
        // Ngữ cảnh chỉ trang bị (tooltip chúc phúc, chọn trang bị)
        { "From: ", "Từ: " }, { "To: ", "Đến: " }, { "Turn: ", "Lượt: " }, { "Your Diamond: ", "Kim Cương: " },
        // Nhà chiêu mộ - tiêu đề 2 dòng
        { "Recruit Hall", "Nhà Chiêu Mộ" }, { "Training Hall", "Võ Đường" }, { "Forge", "Lò Rèn" },
        { "Sushi House", "Quán Sushi" }, { "Hot Spring", "Suối Nước Nóng" },
        // Tin thế giới
        { "{0} upgraded {1} to Super!", "{0} vừa nâng {1} lên Super!" },
        { "{0} upgraded {1} to Kage!", "{0} vừa nâng {1} lên Kage!" },
        { "{0} opened a very rare ninja: {1}!", "{0} vừa mở được ninja cực hiếm: {1}!" },
        { "{0} opened a very rare equipment: {1}!", "{0} vừa mở được trang bị cực hiếm: {1}!" },
        { "{0} recruited a very rare ninja: {1}!", "{0} vừa chiêu mộ được ninja cực hiếm: {1}!" },

        // Chat server
        { "Too fast, please wait!", "Gửi quá nhanh, chờ chút!" },
        { "Message must be 1-120 characters.", "Tin nhắn phải từ 1 đến 120 ký tự." },
        { "You are banned from chatting.", "Bạn đã bị cấm chat." },
        { "You are banned from chatting for", "Bạn bị cấm chat trong" }, { "min", "phút" },
        { "You are not in a guild.", "Bạn chưa có bang hội." },
        { "Cannot send a private message to this player.", "Không thể nhắn riêng cho người này." },
        { "Do not repeat the same message.", "Đừng gửi lặp lại cùng một tin nhắn." },
        { "Connection error, please try again.", "Lỗi kết nối, hãy thử lại." },
        { "Join a guild to chat with your guild members.", "Hãy gia nhập bang hội để chat với thành viên bang." },
        { "No private messages yet. Tap a player's name in World or Guild chat to message them.", "Chưa có tin nhắn riêng. Chạm vào tên người chơi ở chat Server hoặc Bang để nhắn tin." },
        { "Private", "Riêng" },
        { "Block", "Chặn" }, { "Unblock", "Bỏ chặn" }, { "Player blocked.", "Đã chặn người chơi." }, { "Player unblocked.", "Đã bỏ chặn người chơi." },
        { "Find a guild", "Tìm bang hội" }, { "Private chat", "Chat riêng" },
        { "CHAT", "CHAT" },

        // Thông báo/tooltip trang bị
        { "Skill 2: ", "Kỹ năng 2: " }, { "Skill 1: ", "Kỹ năng 1: " },
        { "Sell ", "Bán " }, { ", receive ", ", nhận " }, { " Gold?", " Vàng?" },
        { "Extract, receive ", "Chiết xuất, nhận " }, { " Ninja Soul?", " Hồn ninja?" }, 
        { "Sell all ninja?", "Bán hết ninja?" }, { "Sell all equip?", "Bán hết trang bị?" },
        { "Use Failed!", "Sử dụng thất bại!" }, { "Invalid quantity!", "Số lượng không hợp lệ!" },
        { "Full slot!", "Số lượng đã đạt giới hạn!" }, { "No unlocked tailed beast yet!", "Chưa mở khoá vĩ thú nào!" }, { "Already in another slot!", "Đang ở ô khác rồi!" }, { "Wrong equip type!", "Sai loại trang bị!" }, { "Slot locked!", "Ô chưa mở khoá!" }, {"Choose a ninja", "Chọn 1 ninja" }, { "No ninja available", "Không còn ninja trống" },
        { "Wrong gem color!", "Sai màu đá!" }, { "Not enough gem!", "Không đủ đá!" }, { "Done", "Xong" },
        { "Extract Failed!", "Chiết xuất thất bại!" }, { "Sell Failed!", "Bán thất bại!" },
        { "Ninja cannot be extracted!", "Ninja không thể chiết xuất!" }, { "Equip cannot be extracted!", "Trang bị không thể chiết xuất!" }, { "Select a ninja first!", "Hãy chọn một ninja trước!" }, { "Select an equip first!", "Hãy chọn một trang bị trước!" }, { "Only unequipped, non-ascended 4-5 star ninja can be extracted!", "Chỉ ninja 4-5 sao, chưa lắp, chưa chuyển sinh mới chiết xuất được!" }, { "Only unequipped 4-5 star equip can be extracted!", "Chỉ trang bị 4-5 sao, chưa lắp mới chiết xuất được!" }, 
        { "Atk: ", "Atk: " }, { "Def: ", "Def: " },
        { "Rank: ", "Hạng: " }, { "Rank: -", "Hạng: -" }, { "Name: ", "Tên: " }, { "Lv: ", "Lv: " }, { "Lv: -", "Lv: -" }, { "Gold: ", "Vàng: " },

        // Thông báo đấu trận (PVP/Beast/Arena)
        { "Not enough BP!", "Không đủ BP!" },
        { "Not enough Energy!", "Không đủ Thể lực!" }, { "Team has no ninja!", "Đội hình chưa có ninja!" }, { "Stage locked!", "Màn này chưa mở khoá!" }, { "Target not available!", "Đối thủ không khả dụng!" },
        { "Already plundered this target's Gold limit today!", "Đã cướp đủ Vàng từ người này hôm nay!" },
        { "Already fought this target 3 times today!", "Đã đánh người này đủ 3 lần hôm nay!" },
        { "Target has no Gold!", "Đối thủ không còn Vàng!" },
        { "Guild Rank: ", "Hạng Bang: " }, { "Guild: ", "Bang hội: " },
        { "Guild:", "Bang hội:" }, { "Battle failed!", "Đấu thất bại!" },

        // Tab đấu trường
        { "Ranking Battle", "Đấu Rank" }, { "Plunder Battle", "Cướp vàng" }, { "Guild Battle", "Bang hội Chiến" },
        { "Ultimate", "Vượt ải" }, { "Traing", "Tu Luyện" },
        { "My Rank:", "Hạng của tôi:" }, { "Rank", "Hạng" }, { "VIP:", "VIP:" }, { "Win rate", "Tỷ lệ thắng" },
        { "Wins", "Thắng" }, { "Losses", "Thua" }, { "Name:", "Tên:" }, { "Lv:", "Cấp:" },
        { "Weekday Noon", "Trưa ngày thường" }, { "Weekday Night", "Tối ngày thường" }, { "Weekend Noon", "Trưa cuối tuần" }, { "Weekend Night", "Tối cuối tuần" },
        { "Window: ", "Khung giờ: " }, { "Opens in ", "Mở sau " }, { "Closes in ", "Đóng sau " }, { "Next fight tomorrow", "Trận kế tiếp vào ngày mai" },

        // Kết trận Vĩ Thú
        { "BEAST SLAIN!", "HẠ GỤC BEAST!" }, { "FINAL BLOW!", "KẾT LIỄU!" },
        { "My Rank: ", "Hạng của tôi: " }, { " (You)", " (Bạn)" }, { "Outside Top 20", "Ngoài Top 20" }, { "Not ranked yet", "Chưa có hạng" }, { "Damage Ranking", "Xếp hạng sát thương" }, { "Gift box sent to your mail!", "Hộp quà đã được gửi về Thư!" }, { "Gift Box: ", "Hộp quà: " },
        { "Hit landed!", "Đánh trúng!" }, { "Fame", "Danh vọng" }, { "Final blow bonus!", "Thưởng đòn kết liễu!" }, { "Server busy, try again!", "Máy chủ đang bận, thử lại sau!" },

        // Boss sự kiện
        { "Current Beast: ", "Vĩ thú hiện tại: " }, { "Current Beast: -", "Vĩ thú hiện tại: -" },
        { "Fame: ", "Danh vọng: " }, { "Dame: ", "Sát thương: " }, { "Top: ", "Top: " },
        { "On Cooldown!", "Đang hồi chiêu!" }, { "Event Closed!", "Sự kiện đã đóng!" }, { "Beast Defeated!", "Vĩ thú đã bị hạ!" }, { "No Team!", "Chưa có đội hình!" },

        // Hành động chung
        { "Collect", "Thu thập" }, { "Recasting ", "Đúc lại " }, { "Diamond: ", "Kim Cương: " },
        { "Recasting Success!", "Đúc lại thành công!" }, { "Not enough Diamond!", "Không đủ Kim Cương!" }, { "Upgrade ", "Nâng cấp " }, { "Page ", "Trang " }, { "Upgrade Failed!", "Nâng cấp thất bại!" }, { "The selected fuel includes rare gear. Upgrade anyway?", "Nguyên liệu đã chọn có trang bị quý. Vẫn tiếp tục nâng cấp?" }, { "Unlock at Level ", "Mở khóa ở Level " }, { "Gift Lv. ", "Quà cấp " }, { "Claimed!", "Đã nhận!" },
        { "Claim failed!", "Nhận thất bại!" }, { "Spend 100 Diamond to make up a missed day?", "Dùng 100 Kim Cương để bù ngày đã lỡ?" }, { "Claimed", "Đã nhận" }, { "Already full", "Đã đầy" }, { "LEVEL UP! Lv.{0}", "LÊN CẤP! Lv.{0}" },
        { "Energy and BP fully restored", "Đã hồi đầy Thể lực và BP" },
        { "Not enough time", "Chưa đủ thời gian" }, { "Locked", "Chưa mở" }, { "Missed", "Đã lỡ" },
        { "Make-up successful!", "Bù ngày thành công!" }, { "Cannot make up (not enough Diamond or nothing missed)", "Không thể bù (không đủ Kim Cương hoặc chưa lỡ ngày nào)" },

        // Quay thưởng
        { "Total x", "Tổng x" }, { "Bronze Key", "CK Đồng" }, { "Silver Key", "CK Bạc" }, { "Gold Key", "CK Vàng" },
        { "Free x", "Miễn phí x" }, { "Top Prize: ", "Giải nhất: " }, { "Reach 1000 Score and rank #1", "Đạt 1000 điểm và đứng hạng 1" },
        { "Your Score", "Điểm của bạn" }, { "Ongoing", "Đang diễn ra" }, { "Ended", "Đã kết thúc" }, { "Ready!", "Sẵn sàng!" }, { "No one has joined yet", "Chưa có ai tham gia" }, { "Not configured", "Chưa cấu hình" },
        { "Current Score: ", "Điểm hiện tại: " }, { "No Free Draw left!", "Đã hết lượt Free Draw!" }, { "Failed!", "Thất bại!" }, { "Tap again", "Bấm lần nữa" }, { "Score Ranking", "Bảng Xếp Hạng Điểm" }, { " Attack", " tấn công" }, { "At: ", "Lúc: " },
        { "You lose", "Bạn thua" }, { "You win", "Bạn thắng" }, { "Sent", "Đã gửi" }, { "Deleted", "Đã xóa" }, { "Received", "Đã nhận" }, { "Next Time At", "Lần tới lúc" },

        // Chuyển sinh / nâng cấp ninja
        { "Ascend ", "Chuyển sinh " }, { "Chance: ", "Tỷ lệ: " }, { "Soul: ", "Hồn ninja: " }, { "Ascend failed!", "Chuyển sinh thất bại!" }, { "Ascend success!", "Chuyển sinh thành công!" }, { "5-Star ninjas at Lv.60 can ascend up to +8 for a big power boost.", "Ninja 5 sao Lv.60 có thể chuyển sinh tới +8 để tăng mạnh sức mạnh." }, { "Choose a 5-Star Lv.60 ninja", "Chọn ninja 5 sao Lv.60" }, { "Next: +{0}", "Kế tiếp: +{0}" }, { "Stats rise right after ascending", "Chỉ số tăng ngay sau khi chuyển sinh" }, { "Max Ascend reached", "Đã chuyển sinh tối đa" },
        { "Very low chance!", "Tỉ lệ rất thấp!" }, { "Auto retry until success", "Thử liên tục đến khi thành công" }, { "Auto: retries until success!", "Tự thử lại đến khi thành công!" }, { "+{0}% from failures (+{1}% per fail)", "+{0}% từ lần thất bại (+{1}%/lần)" },
        { "Each failure adds +{0}% next time", "Mỗi lần thất bại cộng +{0}% cho lần sau" },
        { "Failed {0} times! Next +{1}%", "Thất bại {0} lần! Lần sau +{1}%" }, { "Ascend success after {0} tries!", "Chuyển sinh thành công sau {0} lần!" }, { "Upgrade failed!", "Nâng cấp thất bại!" }, { "Not enough materials!", "Không đủ nguyên liệu!" }, { "Convert ", "Chuyển đổi " },

        // Nâng cấp/Huấn luyện ninja: chú thích cho đúng bản dịch tương ứng
        { "Fuse 3 identical 5-Star ninjas with the same attribute (same Lv/Ascend or lower) to awaken a Super ninja!", "Dung hợp 3 ninja 5 sao giống nhau cùng thuộc tính (Lv/Ascend bằng hoặc thấp hơn) để thức tỉnh thành Super!" },
        { "Fuse 2 Super ninjas, or 5 different 5-Star ninjas covering all attributes, to ascend into a mighty Kage!", "Dung hợp 2 ninja Super, hoặc 5 ninja 5 sao đủ 5 thuộc tính khác nhau, để thăng hoa thành Kage uy lực!" }, { "Not happy with your ninja's attribute? Spend 100 Diamond to reroll it into a new one!", "Chưa ưng thuộc tính của ninja? Tốn 100 Kim Cương để đổi sang thuộc tính mới!" }, { "Conversion Failed!", "Chuyển đổi thất bại!" }, { "The selected fuel includes rare ninjas. Upgrade anyway?", "Nguyên liệu đã chọn có ninja quý. Vẫn tiếp tục nâng cấp?" }, { "Wasted {0} EXP", "Dư {0} EXP (lãng phí)" }, { "Reached Lv.60!", "Đã đạt Lv.60!" }, { "Reached Lv.120!", "Đã đạt Lv.120!" }, { "Ninja level cannot exceed your character level!", "Cấp Ninja không được cao hơn cấp Người chơi!" }, { "Equipment level cannot exceed your character level!", "Cấp Trang bị không được cao hơn cấp Người chơi!" }, { "Need character Lv.{0} to fuse Lv.{1} gems!", "Cần cấp Người chơi Lv.{0} để ghép đá cấp {1}!" }, { "No ninja in this slot!", "Ô này chưa có ninja!" },

        // Khung Vũ Khí/Giáp
        { "This ninja has no Weapon equipped!", "Ninja này chưa mang Vũ khí!" }, { "This ninja has no Armor equipped!", "Ninja này chưa mang Giáp!" },

        // Panel khảm đá / thư
        { "This gear has no gem socket here - Recast to roll new sockets!", "Trang bị này không có lỗ đá ở ô này - Đúc lại để đổi lỗ đá!" }, { "You have no gem of this color!", "Bạn chưa có đá màu này!" }, { "Next reward multiplied!", "Phần thưởng lần sau được nhân!" }, { "Claim all", "Nhận tất cả" }, { "Gifts", "Quà" }, { "Battles", "Chiến đấu" }, { "System mail", "Thư hệ thống" }, { "Has gift", "Có quà" }, { "No mail", "Không có thư" }, { "Delete all", "Xóa tất cả" }, { "Delete all mails without gifts?", "Xóa tất cả thư không có quà?" }, { "Claimed gifts from ", "Đã nhận quà từ " }, { " mails", " thư" }, { "Claimed rewards from ", "Đã nhận thưởng từ " }, { " missions", " nhiệm vụ" }, { "No gifts to claim", "Không có quà để nhận" }, { "Selected fuel is already enough to reach Lv.{0}!", "Nguyên liệu đã chọn đã đủ lên Lv.{0}!" },

        // Bạn bè/Kình địch
        { "Today: ", "Hôm nay: " }, { "Visit", "Thăm" }, { "Plunder:", "Cướp vàng:" }, { "VIP: ", "VIP: " }, { "Chat", "Chat" },
        { "Mail", "Thư" }, { "Accept", "Nhận" }, { "No friends yet. Find ninjas in the Search tab!", "Chưa có bạn bè. Hãy tìm ninja ở tab Tìm!" },
        { "No friend requests", "Chưa có lời mời kết bạn" }, { "No rivals yet", "Chưa có kình địch" }, { "No results", "Không tìm thấy ai" },
        { "Please enter a name!", "Vui lòng nhập tên!" }, { "Added", "Đã thêm" }, { "ID: ", "ID: " },

        // Thi đấu / Thế Chiến
        { "WIN", "THẮNG" }, { "FAIL", "THUA" }, { "You", "Bạn" }, { "Enemy", "Địch" }, { "Revive!", "Hồi sinh!" },
        { "Sealed!", "Phong ấn!" }, { "Immune!", "Miễn nhiễm!" }, { "Reflect!", "Phản đòn!" }, { "ATK Up!", "Tăng ATK!" }, { "ATK Down!", "Giảm ATK!" },
        { "Counter Immune!", "Miễn khắc hệ!" }, { "Kage!", "Hóa Kage!" }, { "Element Clash", "Khắc Hệ" }, { "Beast", "Vĩ Thú" },
        { "Beast's Curse", "Vĩ Thú Báo Oán" }, { "Recovered!", "Hồi Phục!" }, { "Left: ", "Còn " }, { "Speed", "Tốc độ" }, { "Total ATK", "Tổng ATK" }, { "Total DEF", "Tổng DEF" }, { "Total HP", "Tổng HP" }, { "Turns: ", "Lượt: " }, { "Kills: ", "Hạ " },
        // Màn thi đấu xong
        { "Team performance", "Thành tích đội hình" }, { "Result", "Kết quả" }, { "Ninja", "Ninja" },
        { "Become Stronger", "Mạnh lên" },
        { "COUNTER", "KHẮC HỆ" }, { "A well-earned victory!", "Chiến thắng xứng đáng!" }, { "Strengthen your team and fight again!", "Củng cố đội hình rồi chiến tiếp!" },
        { "Knockouts", "Hạ gục" }, { "OUTSTANDING NINJA", "NINJA XUẤT SẮC" }, { "Total damage", "Tổng sát thương" },
        // Đăng ký Thế chiến
        { "World War", "Liên Server" },

        // Dice vòng quay
        { "Congratulations! You won ", "Chúc mừng! Bạn nhận được " }, { " Diamond!", " Kim Cương!" },

        // Thẻ cào
        { "Free turns today: ", "Lượt miễn phí hôm nay: " }, { "Free today: 1 turn", "Miễn phí hôm nay: 1 lượt" }, { "Each scratch: 20 Diamond", "Mỗi lượt cào: 20 Kim Cương" },
        { "Scratched ", "Đã cào " }, { "This will cost 20 Diamond. Continue scratching?", "Sẽ tốn 20 Kim Cương. Tiếp tục cào?" }, { "This will cost {0} Diamond. Continue?", "Sẽ tốn {0} Kim cương. Tiếp tục?" },
        { "Sorry, better luck next time!", "Rất tiếc, chúc may mắn lần sau!" },

        // Cửa hàng
        { "Not enough Gold/Diamond!", "Không đủ Vàng/Kim Cương!" }, { "Not enough Fame!", "Không đủ Danh vọng!" }, { "Buy Failed!", "Mua thất bại!" }, { "VIP ", "VIP " }, { "Requires VIP ", "Cần VIP " },
        { "Claimed this month", "Đã nhận tháng này" }, { "Bought", "Đã mua" }, { "VIP level too low!", "Cấp VIP chưa đủ!" }, { "Daily limit reached (raise VIP for more)", "Hết lượt hôm nay (nâng VIP để mua thêm)" },
        { "Energy is already full!", "Thể lực đã đầy!" }, { "Sushi +60 Energy", "Sushi +60 Thể lực" }, { "BP +3", "BP +3" }, { "Sold out today", "Hết lượt hôm nay" },

        // Khảm đá/Luyện đá/Tái luyện
        { "Stone", "Khảm đá" }, { "Up Stone", "N.Cấp đá" }, { "Slot ", "Vị trí " }, { "Inlay", "Khảm đá" },
        { "Refine", "Luyện đá" }, { "Recast", "Tái luyện" }, { "Select Gem", "Chọn đá" }, { "Select Equip", "Chọn trang bị" }, { "Tap to select a gem", "Chạm để chọn đá" }, { "Tap to select gear", "Chạm để chọn trang bị" },
        { "Success rate", "Tỉ lệ thành công" }, { "Failure loses 2 gems and the Gold", "Thất bại: mất 2 đá và Vàng" },
        { "Sockets may become Empty", "Ô đá có thể thành Trống" }, { "Select a gem first", "Hãy chọn đá trước" }, { "Select a gear first", "Hãy chọn trang bị trước" }, { "Not enough Gold", "Không đủ Vàng" },
        { "Change Gem", "Đổi đá" }, { "Remove Gem", "Gỡ đá" }, { "Equip a weapon in Team first", "Hãy trang bị vũ khí ở Đội hình" }, { "Equip an armor in Team first", "Hãy trang bị giáp ở Đội hình" },
        { "Atk ", "Atk " }, { "Def ", "Def " }, { "Requires ", "Cần " },

        // Vĩ Thú: mở khóa, ghép mảnh, hiệu ứng
        { "Unlock", "Mở khóa" }, { "Get Chips", "Lấy Mảnh" }, { "Effect", "Hiệu ứng" }, { "Unlocked", "Đã mở khóa" },
        { "- Beast 1: character [r]Lv 5[/]", "- Vĩ Thú 1: nhân vật [r]Lv 5[/]" },
        { "- Next Beasts: previous Beast reaches [r]Lv 5[/]", "- Các Vĩ Thú sau: Vĩ Thú trước đạt [r]Lv 5[/]" },
        { "- Steal from players: [r]1 BP[/] per fight", "- Cướp của người chơi: [r]1 BP[/] mỗi trận" },
        { "- Shop and daily gifts: [b]Beast Chip[/] item", "- Shop và quà hằng ngày: vật phẩm [b]Mảnh Vĩ Thú[/]" },
        { "- Beast 10: steal only", "- Vĩ Thú 10: chỉ có thể cướp" },
        { "- Collect [b]1 of every Chip[/], then tap Upgrade", "- Gom [b]đủ mỗi loại 1 Mảnh[/], rồi bấm Nâng cấp" },
        { "- Merging takes [r]1 hour[/], then [g]Lv +1[/]. [b]VIP 1/4/7/10[/] merge [g]10/20/30/50% faster[/]", "- Ghép mất [r]1 giờ[/], xong được [g]Lv +1[/]. [b]VIP 1/4/7/10[/] ghép [g]nhanh hơn 10/20/30/50%[/]" },
        { "- Tap [b]Speed up[/] to finish now for [y]Diamonds[/] (price by time left)", "- Bấm [b]Tăng tốc[/] để ghép xong ngay bằng [y]Kim cương[/] (giá theo thời gian còn lại)" },
        { "- Chips used in a merge [g]cannot be stolen[/]", "- Mảnh đang dùng để ghép [g]không thể bị cướp[/]" },
        { "- Put a Beast ([r]Lv 1+[/]) in 1 of 5 slots", "- Đặt Vĩ Thú ([r]Lv 1+[/]) vào 1 trong 5 slot" },
        { "- [g]Buffs your whole team[/]; locked Beasts give no buff", "- [g]Tăng sức mạnh cả đội[/]; Vĩ Thú khóa không có buff" },
        { "- Stronger with each Beast level (up to Lv 10)", "- Mạnh hơn theo Level Vĩ Thú (tối đa Lv 10)" },
        { "- Earth ninjas: Ninjutsu effect up to [g]+50%[/]", "- Ninja hệ Thổ: hiệu ứng Nhẫn thuật tối đa [g]+50%[/]" },
        { "- Lightning ninjas: Ninjutsu effect up to [g]+50%[/]", "- Ninja hệ Lôi: hiệu ứng Nhẫn thuật tối đa [g]+50%[/]" },
        { "- Water ninjas: Ninjutsu effect up to [g]+50%[/]", "- Ninja hệ Thủy: hiệu ứng Nhẫn thuật tối đa [g]+50%[/]" },
        { "- Fire ninjas: Ninjutsu effect up to [g]+50%[/]", "- Ninja hệ Hỏa: hiệu ứng Nhẫn thuật tối đa [g]+50%[/]" },
        { "- Wind ninjas: Ninjutsu effect up to [g]+50%[/]", "- Ninja hệ Phong: hiệu ứng Nhẫn thuật tối đa [g]+50%[/]" },
        { "- Enemy ATK: up to [g]-20%[/]", "- ATK của địch: tối đa [g]-20%[/]" },
        { "- Enemy Ninjutsu rate: up to [g]-10%[/]", "- Tỉ lệ Nhẫn thuật của địch: tối đa [g]-10%[/]" },
        { "- Team DEF: up to [g]+20%[/]", "- DEF cả đội: tối đa [g]+20%[/]" },
        { "- Team ATK: up to [g]+20%[/]", "- ATK cả đội: tối đa [g]+20%[/]" },
        { "- Beast skill rate: up to [g]+50%[/]", "- Tỉ lệ ra skill Vĩ Thú: tối đa [g]+50%[/]" },
        { "Beast locked!", "Vĩ Thú chưa mở khóa!" }, { "This Beast", "Vĩ Thú này" }, { "Level: ", "Level: " }, { "Finishing...", "Đang hoàn tất..." },
        { "Merging: ", "Đang ghép: " }, { "Merging started!", "Bắt đầu ghép!" }, { "Done in {0}", "Hoàn thành sau {0}" }, { "VIP saved {0} min", "VIP rút ngắn {0} phút" },
        { "Beast Lv {0}", "Vĩ Thú Lv {0}" }, { "Speed up", "Tăng tốc" }, { "Spend {0} Diamond to finish merging now?", "Dùng {0} Kim cương để ghép xong ngay?" },
        { "Merge finished!", "Ghép xong!" }, { "Already merging!", "Đang ghép rồi!" }, { "Not enough chips!", "Không đủ mảnh!" },

        // Đăng nhập/Mở gói
        { "Login failed!", "Đăng nhập thất bại!" }, { "Too many attempts, please wait a minute!", "Thử quá nhiều lần, vui lòng đợi 1 phút!" }, { "Confirm password...", "Nhập lại mật khẩu..." },
        { "Old password...", "Mật khẩu cũ..." }, { "New password...", "Mật khẩu mới..." }, { "Confirm new password...", "Nhập lại mật khẩu mới..." }, { "Forgot Password", "Quên mật khẩu" },
        { "Account security", "Bảo mật tài khoản" }, { "Email", "Email" }, { "Phone number", "Số điện thoại" }, { "Add your Email or Phone number to recover your password later.", "Thêm Email hoặc Số điện thoại để khôi phục Mật khẩu khi cần." },
        { "Enter Email or Phone number!", "Nhập Email hoặc Số điện thoại!" }, { "Invalid Email!", "Email không hợp lệ!" }, { "Invalid phone number!", "Số điện thoại không hợp lệ!" }, { "Already full!", "Đã đầy rồi!" },

        // LTD
        { "Battle {0}", "Trận {0}" }, { "Defeat", "Thua" }, { "Victory", "Thắng" }, { "Eat", "Ăn" }, { "Eaten today: {0}/{1}", "Đã ăn hôm nay: {0}/{1}" }, { "Enough {0} - ready to fight!", "Đủ {0} - sẵn sàng chiến đấu!" }, { "Fight x3", "Đánh x3" }, { "Need {0} {1} to fight", "Cần {0} {1} để đánh" },
        { "No more eats today!", "Hôm nay đã hết lượt ăn!" }, { "Plunder", "Cướp vàng" }, { "View", "Xem" }, { "Won {0}/{1}", "Thắng {0}/{1}" }, { "Server opens at: {0} on {1}.", "Máy chủ sẽ khai mở lúc: {0} ngày {1}." }, { "Server is not open yet!", "Máy chủ chưa khai mở!" }, { "Fighting...", "Đang đánh..." }, { "Team 1 wins!", "Đội 1 thắng!" }, { "Team 2 wins!", "Đội 2 thắng!" }, { "Player A", "Người chơi A" }, { "Player B", "Người chơi B" }, { "Watch next", "Xem tiếp" },

        // Thế chiến / Đội hình
        { "Formation", "Bố trí trận" },
        { "Reserve Ninja", "Ninja dự bị" },
        { "[h]Arrange your 3x3 formation[/h]\n[*] Cells [y]1-9[/] count from bottom to top; row [y]1-2-3[/] fights first\n[*] Drag between cells to [g]swap[/]\n[*] Drag into the list below to [r]rest[/] (no battle)", "[h]Bố trí đội hình 3x3[/h]\n[*] Ô [y]1-9[/] đánh số từ dưới lên; hàng [y]1-2-3[/] ra đòn trước\n[*] Kéo giữa các ô để [g]đổi chỗ[/]\n[*] Kéo xuống danh sách bên dưới để [r]dự bị[/] (không ra trận)" },
        { "Win: 50% steal 1 chip + up to 10,000 Gold", "Thắng: 50% cướp 1 chip + tối đa 10.000 vàng" },
        { "- Win: [g]50%[/] chance to steal 1 chip, plunder up to [g]10,000[/] Gold", "- Thắng: [g]50%[/] cướp được 1 chip, cướp tối đa [g]10.000[/] vàng" },
        { "You lost the battle!", "Bạn đã thua trận!" }, { "Won, but failed to steal the chip!", "Thắng nhưng không cướp được chip!" }, { "Plundered {0} Gold", "Cướp được {0} vàng" },

        // Đăng nhập/Tạo nhân vật/Bảo trì
        { "Select Server", "Chọn máy chủ" }, { "Create Character", "Tạo nhân vật" }, { "Choose your starting ninja", "Chọn ninja khởi đầu" },
        { "Session expired, please login again!", "Phiên đăng nhập hết hạn, vui lòng đăng nhập lại!" }, { "Account is locked!", "Tài khoản đã bị khóa!" }, { "Register failed!", "Đăng ký thất bại!" },
        { "Registered!", "Đăng ký thành công!" }, { "This account name already exists!", "Tên tài khoản này đã tồn tại!" },
        { "Create failed!", "Tạo thất bại!" }, { "Account is being used on this server!", "Tài khoản đang được sử dụng trên server này!" },
        { "Server is overloaded! Please try again later.", "Server đang quá tải! Vui lòng thử lại sau." }, { "Change password failed!", "Đổi mật khẩu thất bại!" }, { "Changed", "Đã đổi" }, { "Password only be changed after 7 days!", "Chỉ được đổi mật khẩu sau 7 ngày!" },
        { "Connect failed!", "Kết nối thất bại!" }, { "Server under maintenance!", "Máy chủ đang bảo trì!" },

        { "Load failed!", "Tải thất bại!" },

        // Mã quà / âm thanh
        { "Previously used code!", "Mã đã được sử dụng trước đó!" }, { "Music turned Off!", "Đã tắt nhạc!" }, { "Music turned On!", "Đã bật nhạc!" }, { "Sound turned Off!", "Đã tắt âm thanh!" }, { "Sound turned On!", "Đã bật âm thanh!" },

        // Guild
        { " Ninja Soul", " Hồn ninja" }, { "Member: ", "Thành viên: " }, { "Please enter Guild name!", "Vui lòng nhập tên Bang!" }, { "Guild name already exists!", "Tên Bang đã tồn tại!" }, { "Use 3000 Diamond to create Guild?", "Dùng 3000 Kim Cương để tạo Bang?" }, { "Remove this member from Guild?", "Xóa thành viên này khỏi Bang?" }, { "Use 1000 Diamond to rename Guild?", "Dùng 1000 Kim Cương để đổi tên Bang?" }, { "Delete Guild? All members will leave.", "Xóa Bang? Tất cả thành viên sẽ rời Bang." }, { "Leave Guild?", "Rời khỏi Bang?" }, { "Guild Name", "Tên Bang" }, { "Create Guild", "Tạo Bang" }, { "Rename Guild", "Đổi tên Bang" },
        { "Guild is full!", "Bang đã đầy!" },
        // Chọn biểu tượng bang
        { "Guild emblem", "Biểu tượng bang" },
        { "In use", "Đang dùng" },
        { "Free at guild Lv.", "Miễn phí khi bang Lv." },
        { "or buy for ", "hoặc mua với " },
        { "Requires guild Lv.", "Cần bang Lv." },
        { "No emblem here yet", "Chưa có biểu tượng nào ở đây" },
        { "Buy emblem", "Mua biểu tượng" },
        { "Buy this emblem for {0} Diamond?", "Mua biểu tượng này với {0} Kim Cương?" },
        { "Emblem purchased!", "Đã mua biểu tượng!" },
        { "Emblem changed!", "Đã đổi biểu tượng!" },
        { "Only the guild leader can do this!", "Chỉ Bang chủ mới làm được!" },
        { "Kick", "Trục xuất" }, { "Kill reward: ", "Thưởng hạ boss: " }, { "Top 1: ", "Top 1: " }, { "No damage dealt yet", "Chưa ai gây sát thương hôm nay" }, { "Hits: ", "Lượt: " }, { "Hits left", "Lượt còn" }, { "My damage", "Sát thương của tôi" }, { "My rank", "Hạng của tôi" }, { "Damage ranking", "Xếp hạng sát thương" }, { "Left today: ", "Còn hôm nay: " }, { "Donate", "Cống hiến" }, { "Daily contribution", "Cống hiến hằng ngày" }, { "Pending", "Đang chờ" }, { "Full", "Đầy" }, { "Requested", "Đã gửi" }, { "Contribution", "Cống hiến" }, { "No guild found", "Không tìm thấy bang" }, { "No pending requests", "Chưa có đơn xin vào" }, { "You have not sent any request", "Bạn chưa gửi đơn xin vào bang nào" }, { "Only the leader and deputies can review requests", "Chỉ Bang chủ và Phó bang mới duyệt được đơn" }, { "Request sent!", "Đã gửi đơn!" }, { "Member accepted!", "Đã duyệt thành viên!" }, { "Request rejected", "Đã từ chối đơn" }, { "Request cancelled", "Đã huỷ đơn" }, { "Member removed", "Đã trục xuất thành viên" }, { "Leadership transferred", "Đã chuyển chức Bang chủ" }, { "No guild yet", "Chưa có bang hội" }, { "My Guild", "Bang" }, { "Find Guild", "Tìm bang" }, { "Join a guild first!", "Hãy gia nhập bang hội trước!" },

        // Guild boss / Guild war
        { "Hits left: ", "Lượt còn: " }, { "My damage: ", "Sát thương: " }, { "Reset in ", "Làm mới sau " }, { "Boss defeated!", "Boss đã bị hạ!" }, { "No hits left today!", "Hôm nay đã hết lượt đánh!" }, { "Damage: ", "Sát thương: " }, { "Contribution: ", "Cống hiến: " }, { "MAX", "TỐI ĐA" }, { "Donated!", "Đã cống hiến!" }, { "Guild level up!", "Bang hội lên cấp!" }, { "Donate limit reached today!", "Hôm nay đã hết lượt cống hiến!" }, { "Too many pending requests!", "Đã gửi quá nhiều yêu cầu!" }, { "Action failed!", "Thao tác thất bại!" }, { "Not enough keys!", "Không đủ Key!" },

        // Thưởng Tài Lộc
        { "[h]Scratch 9 cards to win Diamond[/h]\n[*] [g]1 free scratch[/] every day, then [y]20 Diamond[/] per card\n[*] Find [b]3 of the same ninja[/] to win the Diamond shown on them\n[*] No match: better luck next time", "[h]Cào 9 ô để trúng Kim cương[/h]\n[*] Mỗi ngày [g]1 lượt cào miễn phí[/], sau đó [y]20 Kim cương[/] mỗi lượt\n[*] Lật được [b]3 ninja giống nhau[/] để nhận số Kim cương ghi trên ô\n[*] Không trùng: chúc may mắn lần sau" },

        // Điểm danh
        { "[h]Log in every day this week for a gift[/h]\n[*] Each day you log in unlocks that day's [b]gift box[/] - tap it to claim\n[*] Missed a day? [y]100 Diamond[/] makes it up with [b]Catch Up[/]\n[*] [r]Resets every Monday[/]",
          "[h]Đăng nhập mỗi ngày trong tuần để nhận quà[/h]\n[*] Mỗi ngày đăng nhập mở [b]hộp quà[/] của ngày đó - bấm để nhận\n[*] Lỡ 1 ngày? Bấm [b]Bù ngày[/] với [y]100 Kim cương[/]\n[*] [r]Làm mới vào thứ Hai hằng tuần[/]" },

        // Phần thưởng Lv.
        { "[h]Level-up gifts[/h]\n[*] Gifts unlock at [y]Lv 5, 10, 15... 120[/] (every 5 levels)\n[*] Tap [b]Claim[/] on a milestone, or [b]Claim all[/] to take every ready gift\n[*] Each milestone can be claimed [r]once[/]; big milestones hold [y]5-star and Legend[/] rewards",
          "[h]Quà lên cấp[/h]\n[*] Quà mở ở [y]Lv 5, 10, 15... 120[/] (mỗi 5 cấp)\n[*] Bấm [b]Nhận[/] ở từng mốc, hoặc [b]Nhận tất cả[/] để lấy mọi quà đã mở\n[*] Mỗi mốc nhận [r]1 lần[/]; mốc lớn có quà [y]ninja 5 sao và Huyền Thoại[/]" },
        { "Next: Lv ", "Mốc tiếp: Lv " }, { "Reach Lv ", "Đạt Lv " }, { "gifts ready", "quà chờ nhận" }, { "Big milestone", "Mốc lớn" },
        { "Bronze Chest", "Rương Đồng" }, { "Silver Chest", "Rương Bạc" }, { "Gold Chest", "Rương Vàng" }, { "No keys", "Hết chìa" }, { "Max level", "Cấp tối đa" },

        // Bạn bè/Kình địch
        { "[h]Friends and rivals[/h]\n[*] [b]Search[/] a player by name, then add as Friend or Rival\n[*] [b]Request[/]: accept or reject friend requests\n[*] Tap a player to [g]message, chat or battle[/] them\n[*] Mark [b]Rivals[/] to keep track of players you want to beat",
          "[h]Bạn bè và kình địch[/h]\n[*] [b]Tìm[/] người chơi theo tên rồi kết bạn hoặc thêm kình địch\n[*] [b]Yêu cầu[/]: đồng ý hoặc từ chối lời mời kết bạn\n[*] Bấm vào người chơi để [g]nhắn tin, chat hoặc đấu[/]\n[*] Đánh dấu [b]Kình địch[/] để theo dõi người bạn muốn hạ" },

        // VIP - bấm xem đặc quyền từng cấp
        { "[h]VIP grows with every top-up[/h]\n[*] Each top-up adds [y]VIP EXP[/]; fill the bar to reach the next VIP level\n[*] Higher VIP unlocks [g]more privileges[/] (e.g. [b]Fast battle[/] at VIP 4)\n[*] Tap a level to view its privileges: [y]NEW[/] = newly unlocked, [g]UP[/] = improved",
          "[h]VIP tăng theo mỗi lần nạp[/h]\n[*] Mỗi lần nạp cộng [y]EXP VIP[/]; đầy thanh để lên cấp VIP tiếp theo\n[*] VIP càng cao mở [g]càng nhiều đặc quyền[/] (vd [b]Đánh nhanh[/] từ VIP 4)\n[*] Bấm vào từng cấp để xem đặc quyền: [y]MỚI[/] = vừa mở, [g]NÂNG[/] = được tăng thêm" },
        { "Reached", "Đã đạt" }, { "Current", "Hiện tại" }, { "Next", "Tiếp theo" }, { "NEW", "MỚI" }, { "UP", "NÂNG" }, { "VIP", "VIP" },
        { "Top up <color=#f3c14a><b>{0}</b></color> more VIP EXP to reach VIP {1}", "Nạp thêm <color=#f3c14a><b>{0}</b></color> EXP để lên VIP {1}" },
        { "Max VIP reached!", "Đã đạt VIP tối đa!" },

        // Bang hội
        { "[h]Guild[/h]\n[*] Create a guild for [y]3000 Diamond[/], or send a request to join - [r]the leader must approve[/]\n[*] [b]Donate[/] Gold or Diamond (daily limit) to raise guild EXP and your contribution\n[*] Fight the [b]Guild Boss[/] and guild battles together for [g]rewards[/]\n[*] Chat with members in the Guild channel",
          "[h]Bang hội[/h]\n[*] Tạo bang với [y]3000 Kim cương[/], hoặc gửi yêu cầu gia nhập - [r]cần Bang chủ duyệt[/]\n[*] [b]Quyên góp[/] Vàng hoặc Kim cương (giới hạn mỗi ngày) để tăng EXP bang và điểm cống hiến\n[*] Cùng đánh [b]Boss bang[/] và Bang hội Chiến để nhận [g]thưởng[/]\n[*] Trò chuyện với thành viên ở kênh Bang hội" },
        { "Leader", "Bang chủ" }, { "Deputy", "Phó bang" },
        { "Rejected", "Bị từ chối" },
        { "Make this member Deputy?", "Phong thành viên này làm Phó bang?" }, { "Remove Deputy rank?", "Hạ chức Phó bang?" },
        { "Transfer Leader to this member?", "Chuyển chức Bang chủ cho thành viên này?" },
        { "Make Deputy", "Phong Phó bang" }, { "Remove Deputy", "Hạ Phó bang" }, { "Transfer Leader", "Chuyển Bang chủ" },
        { "Deputy slots are full!", "Số Phó bang đã đạt tối đa!" },
        { "Transfer leadership before leaving!", "Hãy chuyển chức Bang chủ trước khi rời!" },
        { "Try again 24h after rejection", "Có thể gửi lại sau 24 giờ kể từ khi bị từ chối" },

        // Đổi tên
        { "Rename", "Đổi tên" }, { "Name", "Tên" }, { "Please enter your name!", "Vui lòng nhập tên!" },
        { "Use 1000 Diamond to change your name?", "Dùng 1000 Kim Cương để đổi tên?" }, { "Name already exists!", "Tên đã tồn tại!" },
        { "Name changed successfully!", "Đổi tên thành công!" }, { "Rename failed!", "Đổi tên thất bại!" },
        { "me: ", "Tôi: " }, { "Go to Guild", "Đến Bang hội" }, { "Member", "Thành viên" }, { "Setting", "Cài đặt" }, { "Resend", "Gửi lại" }, { "Cancel", "Hủy" }, { "Delete Guild", "Xóa Bang" }, { "Leave Guild", "Rời Bang" },

        // World War
        { "Not registered", "Chưa đăng ký" }, { "Registered", "Đã đăng ký" },
        { "Champion", "Vô địch" }, { "No players registered yet", "Chưa có người chơi nào đăng ký" },
        { "Eliminated round ", "Bị loại vòng " }, { "Round ", "Vòng " }, { "World War is full!", "Thế Chiến đã đầy!" },
        { "Registration is closed!", "Đã đóng đăng ký!" }, { "This server's World War slots are full!", "Server này đã đủ suất Thế Chiến!" },
        { "WorldWar Round: ", "Thế Chiến vòng: " }, { "Win", "Thắng" }, { "Ninja left: ", "Ninja còn lại: " }, { "Runs: ", "Lượt: " }, { "Closed today!", "Hôm nay đóng cửa!" }, { "Tier ", "Bậc " },

        // Huấn luyện
        { "Training", "Luyện tập" },
        { "Training Instance", "Chế Độ Luyện Tập" }, { "Your level is too low!", "Cấp độ của bạn quá thấp!" },
        { "Restore", "K.Phục" }, { "Max level reached!", "Đã đạt cấp tối đa!" }, { "Nothing to restore!", "Không có điểm để hoàn lại!" },
        { "Not enough Chakra Pills!", "Không đủ Viên Chakra!" }, { "Success rate: {0}%", "Tỷ lệ thành công: {0}%" }, { "Restore {0} points and get {0} Chakra Pills back for 1000 Diamond?", "Hoàn lại {0} điểm và nhận lại {0} Viên Chakra, tốn 1000 Kim Cương?" }, { "Got {0} Chakra Pills back!", "Đã nhận lại {0} Viên Chakra!" }, {
            "Sage Lv {0}/{1}", "Tiên thuật Lv {0}/{1}"
        }, {
            "Self +{0}% HP, team +{1}% HP", "Bản thân +{0}% máu, đồng đội +{1}% máu"
        }, {
            "Upgrade {0} to Sage Lv {1}?", "Nâng {0} lên Tiên thuật Lv {1}?"
        }, {
            "[h]Potential Training[/h]\n[*] Use [b]Chakra Pills[/] to raise a ninja's base [y]Atk[/] or [y]Def[/] for good\n[*] Each try costs [b]1 Pill[/] + [y]1,000 Gold[/], success gives [g]+1[/]\n[*] Every [y]1,000[/] points makes success [r]10% lower[/] (min 10%)\n[*] [b]Restore[/] returns all points as Pills for [y]1,000 Diamond[/]\n[*] Earn Pills from the daily [b]Rank[/] reward",
            "[h]Luyện Tiềm năng[/h]\n[*] Dùng [b]Viên Chakra[/] để tăng vĩnh viễn [y]Atk[/] hoặc [y]Def[/] cơ bản của ninja\n[*] Mỗi lần thử tốn [b]1 Viên[/] + [y]1.000 Vàng[/], thành công được [g]+1[/]\n[*] Cứ [y]1.000[/] điểm, tỷ lệ thành công [r]giảm 10%[/] (tối thiểu 10%)\n[*] [b]Hoàn lại[/] trả toàn bộ điểm về Viên Chakra, tốn [y]1.000 Kim Cương[/]\n[*] Nhận Viên Chakra từ phần thưởng [b]Xếp hạng[/] mỗi ngày"
        }, {
            "[h]Senjutsu (Sage Mode)[/h]\n[*] Collect [b]Sage materials[/] in [y]Training[/] mode\n[*] Each level gives the ninja [g]+2% HP[/] and every other ninja in the team [g]+1% HP[/]\n[*] Up to [y]Lv.5[/], higher levels need more materials\n[*] Counted separately from [b]Bonds[/]",
            "[h]Tiên thuật[/h]\n[*] Thu thập [b]nguyên liệu Tiên nhân[/] ở chế độ [y]Luyện tập[/]\n[*] Mỗi cấp tăng [g]+2% máu[/] cho ninja đó và [g]+1% máu[/] cho mỗi ninja khác trong đội hình\n[*] Tối đa [y]Lv.5[/], cấp càng cao càng cần nhiều nguyên liệu\n[*] Tính riêng, không cộng dồn với [b]Kích duyên[/]"
        },

        // Cài đặt
        { "Language: ", "Ngôn ngữ: " }, { "Audio", "Âm thanh" }, { "Music", "Nhạc nền" }, { "Sound effects", "Hiệu ứng" }, { "Language", "Ngôn ngữ" }, { "Gift code", "Mã quà tặng" }, { "Version {0}", "Phiên bản {0}" },

        // Rank/Plot/PVP
        { "My Rank", "Hạng của tôi" }, { "Plundered today", "Đã cướp hôm nay" },
        { "Win to take rank #{0}", "Thắng: lên hạng #{0}" }, { "Win to plunder their Gold!", "Thắng: cướp vàng của đối thủ!" }, { "View Team", "Xem đội hình" },
        { "View Opponent", "Xem đối thủ" }, { "FIGHT", "ĐÁNH" }, { "Top {0} rich", "TOP {0} GIÀU" },

        // Hướng dẫn
        { "[h]Goal[/h]\nAs [b]Kage[/] of your village, recruit legendary Ninjas, lead them through ever-tougher missions and summon [b]Tailed Beasts[/] to fight by your side.\n[*] Recruit Ninjas at [b]House 1[/]\n[*] Set up your team, then clear [b]Missions[/]\n[*] Level up and fuse your Ninjas to climb the rankings",
          "[h]Mục tiêu[/h]\nLà [b]Kage[/] của làng, hãy chiêu mộ Ninja huyền thoại, dẫn dắt họ qua các nhiệm vụ ngày càng khó và triệu hồi [b]Vĩ Thú[/] chiến đấu cùng bạn.\n[*] Chiêu mộ Ninja ở [b]Nhà 1[/]\n[*] Xếp đội hình rồi đánh [b]Nhiệm vụ[/]\n[*] Nâng cấp, ghép Ninja để leo bảng xếp hạng" },
        { "[h]Stats & currencies[/h]\n[*] [b]Atk[/]: damage dealt when attacking; [b]Def[/]: damage dealt when defending\n[*] [b]BP[/]: spent on battles. Builds up at [b]House 5[/], or buy more in the Shop\n[*] [b]Energy[/]: spent on Missions. Builds up at [b]House 4[/], which also gives bonus Gold\n[*] [y]Gold[/]: main currency - recruit Ninjas, upgrade gear. Earned from missions, buildings and plundering\n[*] [y]Diamond[/]: premium currency from top-ups, chests and events - unlocks top-tier Ninjas and gear\n[*] [b]Fame[/]: earned from the Beast Boss, spend it in the Shop",
          "[h]Chỉ số & tiền tệ[/h]\n[*] [b]Atk[/]: sát thương khi tấn công; [b]Def[/]: sát thương khi phòng thủ\n[*] [b]BP[/]: dùng khi đấu trận. Tự tích ở [b]Nhà 5[/], hoặc mua thêm ở Shop\n[*] [b]Thể lực[/]: dùng đánh Nhiệm vụ. Tự tích ở [b]Nhà 4[/], kèm thêm Vàng\n[*] [y]Vàng[/]: tiền chính - chiêu mộ Ninja, nâng cấp trang bị. Nhận từ nhiệm vụ, công trình và cướp vàng\n[*] [y]Kim cương[/]: tiền cao cấp từ nạp, rương báu, sự kiện - mở Ninja và trang bị cấp cao\n[*] [b]Danh vọng[/]: nhận khi đánh Boss Vĩ Thú, đổi thưởng ở Shop" },
        { "[h]Ninja[/h]\n[*] [b]Level[/] [y]Lv 1~60[/]; [b]Star[/] [y]1~5[/] - more Stars mean better stats, growth and Ninjutsu\n[*] [b]Element[/]: Fire, Wind, Lightning, Earth, Water. [g]Fire > Wind > Lightning > Earth > Water > Fire[/] (each beats the next) - countering gives a stat bonus, [r]being countered gives a penalty[/]\n[*] [b]Rank[/]: fuse Ninjas from Normal to [y]Super[/] to [y]Kage[/] - higher ranks counter harder and resist the penalty ([g]Kage ignores it[/])\n[*] [b]Ninjutsu[/]: up to [y]2[/] unique skills with a chance to trigger in battle",
          "[h]Ninja[/h]\n[*] [b]Cấp[/] [y]Lv 1~60[/]; [b]Sao[/] [y]1~5[/] - sao càng cao chỉ số, tăng trưởng và Kỹ năng càng mạnh\n[*] [b]Hệ[/]: Hỏa, Phong, Lôi, Thổ, Thủy. [g]Hỏa > Phong > Lôi > Thổ > Thủy > Hỏa[/] (hệ trước khắc hệ sau) - khắc chế được cộng chỉ số, [r]bị khắc chế bị trừ chỉ số[/]\n[*] [b]Bậc[/]: ghép Ninja từ Thường lên [y]Super[/] rồi [y]Kage[/] - bậc cao khắc chế mạnh hơn và ít bị trừ hơn ([g]Kage miễn nhiễm[/])\n[*] [b]Kỹ năng[/]: tối đa [y]2[/] kỹ năng riêng, có tỷ lệ kích hoạt trong trận" },
        { "[h]Gear & Gems[/h]\n[*] Each Ninja has [y]2[/] gear slots: one [b]Atk[/], one [b]Def[/]\n[*] Gear levels up to [y]Lv 60[/] by feeding it other gear as fuel\n[*] [b]Gems[/] socket into gear for extra stats - [g]matching the slot color unlocks a hidden bonus[/]\n[*] Fuse [y]2[/] same-color Gems into a stronger one with Gold ([r]may fail[/])\n[*] Wrong slot color? [b]Recast[/] the gear for [y]100 Diamond[/]",
          "[h]Trang bị & Đá quý[/h]\n[*] Mỗi Ninja có [y]2[/] ô trang bị: 1 ô [b]Atk[/], 1 ô [b]Def[/]\n[*] Trang bị nâng tới [y]Lv 60[/] bằng cách dùng trang bị khác làm nguyên liệu\n[*] [b]Đá quý[/] khảm vào trang bị để tăng chỉ số - [g]đúng màu ô sẽ mở thêm chỉ số ẩn[/]\n[*] Ghép [y]2[/] đá cùng màu thành đá mạnh hơn bằng Vàng ([r]có thể thất bại[/])\n[*] Sai màu ô? [b]Đúc lại[/] trang bị với [y]100 Kim cương[/]" },
        { "[h]Missions & Battles[/h]\n[*] [b]Missions[/]: clear story stages across many chapters for Gold, items and Ninjas; daily missions give extra rewards\n[*] [b]Rank Battle[/]: challenge nearby players to climb the rankings\n[*] [b]Plunder[/]: steal Gold from other players\n[*] [b]Guild Battle[/]: fight members of rival Guilds\n[*] Each battle costs [y]1 BP[/]\n[*] Your team fights in order - when a Ninja falls, the next steps in. The battle ends when one side has [r]no Ninja left[/]\n[*] Ninjutsu can trigger each round and shift the outcome",
          "[h]Nhiệm vụ & Đấu trận[/h]\n[*] [b]Nhiệm vụ[/]: vượt màn cốt truyện qua nhiều chương để nhận Vàng, vật phẩm, Ninja; nhiệm vụ ngày cho thêm thưởng\n[*] [b]Đấu Rank[/]: thách đấu người chơi gần hạng để leo bảng\n[*] [b]Cướp vàng[/]: cướp Vàng của người chơi khác\n[*] [b]Bang hội Chiến[/]: đấu thành viên Bang đối địch\n[*] Mỗi trận tốn [y]1 BP[/]\n[*] Đội hình vào trận lần lượt - 1 Ninja gục thì Ninja kế tiếp vào thay. Trận kết thúc khi 1 bên [r]hết Ninja[/]\n[*] Kỹ năng có thể kích hoạt mỗi lượt và xoay chuyển trận đấu" },
        { "[h]Tailed Beasts & Boss[/h]\n[*] Summon up to [y]5[/] Tailed Beasts to fight beside your team\n[*] Each Beast is built from numbered [b]Chips[/] - steal Chips in battle, then merge and upgrade them\n[*] [b]Beast Boss[/]: one shared Beast appears daily, flagged for Attack or Defense\n[*] Fight at [y]12:00-13:00[/] and [y]20:00-22:00[/] - free, just a [y]20s[/] cooldown\n[*] Every hit earns [b]Fame[/], the killing blow a big bonus, and the [g]Top 10 damage[/] get extra rewards at day's end",
          "[h]Vĩ Thú & Boss[/h]\n[*] Triệu hồi tối đa [y]5[/] Vĩ Thú chiến đấu cùng đội\n[*] Mỗi Vĩ Thú ghép từ các [b]Mảnh[/] đánh số - cướp Mảnh khi đấu, rồi ghép và nâng cấp\n[*] [b]Boss Vĩ Thú[/]: mỗi ngày 1 Vĩ Thú chung cho cả server, gắn cờ Tấn công hoặc Phòng thủ\n[*] Khung giờ đánh [y]12:00-13:00[/] và [y]20:00-22:00[/] - miễn phí, chỉ hồi chiêu [y]20 giây[/]\n[*] Mỗi lần đánh cộng [b]Danh vọng[/], đòn kết liễu thưởng lớn, [g]Top 10 sát thương[/] nhận thêm quà cuối ngày" },
        { "[h]Buildings[/h]\n[*] [b]House 1[/]: spend Gold to recruit new Ninjas\n[*] [b]House 4[/]: idle here to build up Energy, plus bonus Gold\n[*] [b]House 5[/]: idle here to build up BP\n[*] Upgrade your village to unlock more Houses and features",
          "[h]Công trình[/h]\n[*] [b]Nhà 1[/]: dùng Vàng chiêu mộ Ninja mới\n[*] [b]Nhà 4[/]: để không tự tích Thể lực, kèm thêm Vàng\n[*] [b]Nhà 5[/]: để không tự tích BP\n[*] Nâng cấp làng để mở thêm Nhà và tính năng mới" },
        { "[h]Training & Fusion[/h]\n[*] Fuse [y]3[/] identical 5-Star Ninjas of the same element to awaken a [b]Super[/]\n[*] Fuse [y]2[/] Supers of different elements, or [y]5[/] different-element 5-Star Ninjas, to ascend into a [b]Kage[/]\n[*] Unhappy with an element? Reroll it for [y]100 Diamond[/]\n[*] At [y]Lv.60[/], [b]Ascend[/] (Ninja Soul + Gold) to restart at Lv.1 with a higher rank - [r]on failure only the materials are lost[/]",
          "[h]Huấn luyện & Ghép[/h]\n[*] Dung hợp [y]3[/] Ninja 5 sao giống nhau cùng hệ để thức tỉnh thành [b]Super[/]\n[*] Dung hợp [y]2[/] Super khác hệ, hoặc [y]5[/] Ninja 5 sao đủ hệ khác nhau, để thăng hoa thành [b]Kage[/]\n[*] Chưa ưng hệ? Đổi hệ mới tốn [y]100 Kim cương[/]\n[*] Đạt [y]Lv.60[/], [b]Chuyển Sinh[/] (Hồn ninja + Vàng) để về Lv.1 với bậc cao hơn - [r]thất bại chỉ mất nguyên liệu[/]" },
        { "[h]Team & Friends[/h]\n[*] Up to [y]10[/] Ninjas per team - more slots unlock as you level up\n[*] Save [y]3[/] formations ([b]A/B/C[/]) and switch anytime\n[*] Add [b]Friends[/] to battle, gift and chat; mark [b]Rivals[/] to settle the score later",
          "[h]Đội hình & Bạn bè[/h]\n[*] Tối đa [y]10[/] Ninja mỗi đội - mở thêm ô khi lên cấp\n[*] Lưu [y]3[/] đội hình ([b]A/B/C[/]) và đổi qua lại bất cứ lúc nào\n[*] Kết [b]Bạn bè[/] để đấu, tặng quà, trò chuyện; đánh dấu [b]Kẻ Địch[/] để tính sổ sau" },
        { "[h]Ultimate Trial[/h]\n[*] Climb up to [y]Stage 200[/] - Attack and Defend track separate progress, switch anytime\n[*] Every [y]3[/] stages spend Stars for a buff; every [y]5[/] stages claim a gift\n[*] Daily ranking by best stage pays [g]Gold, Diamond and items[/]",
          "[h]Thử Thách Tối Thượng[/h]\n[*] Leo tới [y]ải 200[/] - Tấn công và Phòng thủ có tiến trình riêng, chuyển qua lại tự do\n[*] Mỗi [y]3[/] ải dùng Sao Thưởng mua buff; mỗi [y]5[/] ải nhận quà\n[*] Xếp hạng cuối ngày theo ải cao nhất, thưởng [g]Vàng, Kim cương và vật phẩm[/]" },
        { "[h]World War, Guild & Chat[/h]\n[*] [b]World War[/]: cross-server tournament - register your team and battle bracket rounds against real players. [r]Lose and you're out[/], win through to become [g]Champion[/]\n[*] [b]Guild[/]: create one for [y]3000 Diamond[/] or request to join ([r]the leader must approve[/])\n[*] Chat in the [b]Server[/] channel with everyone, or the [b]Guild[/] channel with your Guildmates",
          "[h]Liên Server, Bang hội & Chat[/h]\n[*] [b]Liên Server[/]: giải đấu xuyên server - đăng ký đội hình và thi đấu loại trực tiếp với người chơi thật. [r]Thua là bị loại[/], thắng tới cùng để thành [g]Nhà Vô Địch[/]\n[*] [b]Bang hội[/]: tạo với [y]3000 Kim cương[/] hoặc gửi yêu cầu gia nhập ([r]cần Bang Chủ duyệt[/])\n[*] Chat kênh [b]Server[/] với mọi người, hoặc kênh [b]Bang hội[/] với thành viên trong Bang" },

        { "Play", "Chơi" }, { "Server", "Server" }, { "Guild", "Bang hội" }, { "Enter", "Vào" }, { "Retry", "Thử lại" },
        { "Connecting to server...", "Đang kết nối máy chủ..." },
        { "Recasting", "Đúc lại" }, { "Unequip", "Gỡ trang bị" }, { "All", "Tất cả" }, { "1-3 *", "1-3 *" }, { "Claim", "Nhận" }, { "Catch Up", "Bù ngày" }, { "Open", "Mở" }, 
        { "List Treasure ", "Phần thưởng " }, { "Freely Draw", "Quay Miễn Phí" }, { "Diamond Draw", "Quay Kim Cương" },

        // Intro
        { "Login", "Đăng nhập" },
        { "Register", "Đăng ký" },
        { "Forgot", "Quên MK" },
        { "Back", "Quay lại" },
        // Mail
        { "System", "Hệ thống" }, { "Mail Chat", "Chat" }, { "Replay", "Xem lại" }, { "Message", "Nhắn tin" }, { "Delete", "Xóa" }, { "Send", "Gửi" }, { "Confirm", "X.Nhận" }, { "Reject", "Từ chối" }, { "Create", "Tạo" }, { "Remove", "Gỡ" },

        // Hợp thể/Chuyển đổi
        { "Super", "Super" },
        { "Kage", "Kage" },
        { "Ninja Fusion", "Hợp thể Ninja" },
        { "Your ninja must be <b><color=#c0392b>Super</color></b> first. Then fuse <b><color=#c0392b>5 identical ninjas</color></b>: same character and attribute, 5-Star, not Super (Lv/Ascend equal or lower).",
          "Ninja phải <b><color=#c0392b>lên Super</color></b> trước. Sau đó ghép <b><color=#c0392b>5 ninja giống nhau</color></b>: cùng nhân vật, cùng hệ, 5 sao, chưa là Super (Lv/Chuyển sinh bằng hoặc thấp hơn)." },
        { "<b><color=#c0392b>2 identical ninjas</color></b>: same character and attribute, 5-Star, not Super yet (Lv/Ascend equal or lower).",
          "<b><color=#c0392b>2 ninja giống nhau</color></b>: cùng nhân vật, cùng hệ, 5 sao, chưa là Super (Lv/Chuyển sinh bằng hoặc thấp hơn)." },
        { "Only Super ninjas can ascend to Kage - upgrade to Super first!",
          "Chỉ ninja Super mới lên được Kage - hãy lên Super trước!" },
        { "<b><color=#c0392b>3 identical ninjas</color></b>: yours + 2 more of the same character (any attribute), 5-Star, not Super yet, not in your team (Lv/Ascend equal or lower than yours).",
          "<b><color=#c0392b>3 ninja giống nhau</color></b>: ninja của bạn + 2 ninja cùng nhân vật (không cần cùng hệ), 5 sao, chưa là Super, không ở trong đội (Lv/Chuyển sinh bằng hoặc thấp hơn ninja chính)." },
        { "<b><color=#c0392b>Super to Kage:</color></b> 1 more Super ninja of the same character (any attribute).\n<b><color=#c0392b>Normal to Kage:</color></b> 4 more ninjas of the same character - with yours they must cover all <b>5 attributes</b>.\nFuel ninjas: 5-Star, not in your team (Lv/Ascend equal or lower than yours).\nOnly Kage-rank characters (Kage, Akatsuki, Sannin...) can ascend to Kage.",
          "<b><color=#c0392b>Super lên Kage:</color></b> thêm 1 ninja Super cùng nhân vật (không cần cùng hệ).\n<b><color=#c0392b>Thường lên Kage:</color></b> thêm 4 ninja cùng nhân vật - cùng ninja của bạn phải đủ <b>5 hệ</b>.\nNguyên liệu: 5 sao, không ở trong đội (Lv/Chuyển sinh bằng hoặc thấp hơn ninja chính).\nChỉ nhân vật cấp Kage (Kage, Akatsuki, Tam Nin...) mới lên được Kage." },
        { "No eligible ninja.", "Không có ninja phù hợp." },
        { "Requirement", "Yêu cầu" },
        { "Reward", "Phần thưởng" },
        { "In battle", "Trong trận" },
        { "<b><color=#c0392b>2 ninjas</color></b> of the same character and attribute, 5-Star, not Super yet (Lv/Ascend equal or lower).",
          "<b><color=#c0392b>2 ninja</color></b> cùng nhân vật, cùng hệ, 5 sao, chưa là Super (Lv/Chuyển sinh bằng hoặc thấp hơn)." },
        { "<b><color=#3fa34d>ATK/DEF up</color></b> (shown on the screen) plus the Super edge in battle.",
          "<b><color=#3fa34d>ATK/DEF tăng thêm</color></b> (xem trên màn hình) cùng lợi thế Super khi đấu." },
        { "Countered: only <b><color=#c0392b>-5%</color></b>. Countering: <b><color=#3fa34d>+25% ATK/DEF</color></b>.",
          "Bị khắc hệ: chỉ <b><color=#c0392b>-5%</color></b>. Khắc hệ: <b><color=#3fa34d>+25% ATK/DEF</color></b>." },
        { "<b><color=#c0392b>Super to Kage:</color></b> 1 Super ninja of the same character, different attribute.\n<b><color=#c0392b>Normal to Kage:</color></b> 4 ninjas of different attributes - with yours they must cover all <b>5 attributes</b>.",
          "<b><color=#c0392b>Super lên Kage:</color></b> 1 ninja Super cùng nhân vật, khác hệ.\n<b><color=#c0392b>Thường lên Kage:</color></b> 4 ninja khác hệ - cùng ninja của bạn phải đủ <b>5 hệ</b>." },
        { "<b><color=#3fa34d>ATK/DEF up</color></b> (shown on the screen) plus the Kage edge in battle.",
          "<b><color=#3fa34d>ATK/DEF tăng thêm</color></b> (xem trên màn hình) cùng lợi thế Kage khi đấu." },
        { "<b><color=#3fa34d>Immune to counters</color></b>. Countering: <b><color=#3fa34d>+30% ATK/DEF</color></b>, non-Kage foes <b><color=#c0392b>-15%</color></b>.",
          "<b><color=#3fa34d>Miễn khắc hệ</color></b>. Khắc hệ: <b><color=#3fa34d>+30% ATK/DEF</color></b>, địch không phải Kage <b><color=#c0392b>-15%</color></b>." },
        { "A normal or Super ninja and <b><color=#c0392b>100 Diamond</color></b>.", "Một ninja thường hoặc Super và <b><color=#c0392b>100 Kim cương</color></b>." },
        { "A new <b><color=#3fa34d>random attribute</color></b>, different from the current one. Stats do not change.", "Một <b><color=#3fa34d>hệ ngẫu nhiên</color></b> mới, khác hệ hiện tại. Chỉ số không đổi." },
        { "Tap to continue", "Chạm để tiếp tục" }, { "Choose a ninja to see fuel", "Chọn ninja để xem nguyên liệu" }, { "No matching fuel ninjas", "Không có ninja nguyên liệu phù hợp" }, { "Tap to choose a ninja", "Chạm để chọn ninja" }, { "Each fuel needs a different attribute", "Mỗi nguyên liệu phải khác hệ" }, { "New attribute", "Hệ mới" },
        { "Super: only -5% when countered, +25% ATK/DEF when countering.", "Super: bị khắc chỉ -5%, khắc hệ được +25% ATK/DEF." },
        { "Kage: immune to counters, +30% ATK/DEF when countering and -15% to non-Kage foes.", "Kage: miễn khắc hệ, khắc hệ +30% ATK/DEF, địch không phải Kage -15%." },
        { "Reroll the attribute randomly. Stats do not change.", "Đổi hệ ngẫu nhiên. Chỉ số không thay đổi." }, { "Select a ninja first", "Hãy chọn ninja trước" }, { "Need 100 Diamond", "Cần 100 Kim cương" }, { "Select fuel ninjas", "Chọn ninja nguyên liệu" }, { "Fuel must cover all 5 attributes", "Nguyên liệu phải đủ 5 hệ" },

        // Các nút chuẩn trên toàn game (tiếng Việt đồng nhất)
        { "Attribute", "Thuộc tính" }, { "Conversion", "Chuyển đổi" }, { "Execute", "Xuất kích" },
        { "Friend", "Bạn bè" }, { "Request", "Yêu cầu" }, { "Rival", "Kình địch" }, { "Search", "Tìm" }, { "Add Friend", "Kết bạn" }, { "Add Rival", "K.địch" },
        { "Info", "T. Tin" }, { "Skip", "Bỏ qua" }, { "Current version:", "Phiên bản hiện tại:" }, { "Skip this tutorial?", "Bỏ qua phần hướng dẫn này?" }, { "Yes", "Có" }, { "No", "Không" }, { "Close", "Đóng" }, { "Change Pass", "Đổi mật khẩu" }, { "Change", "Đổi" },
        { "Logout", "Đăng xuất" }, { "Buy", "Mua" }, { "Use", "Dùng" }, { "Clear", "Xóa" }, { "Extract", "Tách" }, { "Extract2", "Tách" },
        { "Detail", "Chi tiết" }, { "Detail2", "C.Tiết" }, { "Upgrade", "Nâng cấp" }, { "Ascend", "Chuyển sinh" }, { "Ascend2", "C.Sinh" },
        { "Sell", "Bán" }, { "Keep", "Nhận" }, { "Summon", "Triệu hồi" }, { "Select", "Chọn" }, { "Fight", "Đấu" }, { "Skill info", "Kỹ năng" },
        { "View Rank", "Xem Hạng" }, { "Battle", "Đấu" }, { "Refresh", "Làm mới" },
        { "Bond", "Duyên" }, { "Lore", "Tiểu sử" }, { "Weapon", "Vũ khí" }, { "Armor", "Giáp" }, { "Gem", "Ngọc" },
        { "Element", "Hệ" }, { "Skills", "Kỹ năng" }, { "Power ", "Lực chiến " }, { "Team Power ", "Lực chiến đội " }, { "Switch", "Đổi" }, { "Take Off", "Tháo" },
        { "Start", "Bắt đầu" }, { "10 Bursts", "Quay x10" }, { "Go to 80K", "Đến 80K" }, { "Please update to the latest version!", "Vui lòng cập nhật phiên bản!" }, { "Version", "Phiên bản" }, { "Stop", "Dừng" }, { "Stopped", "Đã dừng" }, { "This may cost a lot of Gold. Are you sure?", "Có thể sẽ tiêu tốn nhiều Vàng, bạn có chắc chắn?" },
        { "The 80K pack is already open!", "Gói 80K đã mở sẵn!" }, { "The 80K pack is open!", "Đã mở gói 80K!" }, { "Done: {0} draws", "Xong: {0} lượt quay" },
        { "[h]Ninja House: spend Gold to recruit ninjas[/h]\n[*] Packs [y]1K[/], [y]5K[/], [y]30K[/] and [y]80K[/] Gold; the 80K pack gives [g]3-5 Star[/] ninjas\n[*] Each draw may unlock the [b]next pack[/] at random\n[*] [b]Go to 80K[/]: draws automatically until the 80K pack opens, then stops so you can press it yourself\n[*] [b]10 Bursts[/]: 10 draws in a row, each with the [y]highest open pack[/] (including 80K)\n[*] [r]Auto draws stop when you run out of Gold or your ninja slots are full[/]",
          "[h]Nhà Chiêu Mộ: dùng Vàng để chiêu mộ ninja[/h]\n[*] Các gói [y]1K[/], [y]5K[/], [y]30K[/] và [y]80K[/] Vàng; gói 80K ra ninja [g]3-5 sao[/]\n[*] Mỗi lượt quay có thể ngẫu nhiên mở [b]gói kế tiếp[/]\n[*] [b]Đến 80K[/]: tự quay liên tục đến khi mở gói 80K thì dừng để bạn tự bấm\n[*] [b]Quay x10[/]: quay 10 lượt liên tiếp, mỗi lượt dùng [y]gói cao nhất đang mở[/] (kể cả 80K)\n[*] [r]Tự quay sẽ dừng khi hết Vàng hoặc đầy chỗ chứa ninja[/]" },
        { "Loading...", "Đang tải..." }, { "Notice", "Thông báo" }, { "News", "Bảng tin" }, { "Guide", "Hướng dẫn" }, { "Caves", "Các động" }, { "Schedule", "Lịch mở" },
        { "Sunday: all 3 caves open", "Chủ nhật: mở cả 3 động" }, { "Best elements", "Hệ phù hợp" }, { "Wrong element", "Sai hệ" }, { "Normal ninja: [r]-{0}% power[/]", "Ninja thường: [r]giảm {0}% sức mạnh[/]" }, { "Super: [r]-{0}% power[/]", "Super: [r]giảm {0}% sức mạnh[/]" }, { "Kage element only: [r]-{0}%[/] power.", "Riêng hệ Kage bị giảm [r]{0}%[/] sức mạnh." },
        { "Fire", "Hỏa" }, { "Wind", "Phong" }, { "Water", "Thủy" }, { "Lightning", "Lôi" }, { "Earth", "Thổ" },
        { "Sunday", "Chủ nhật" }, { "Monday", "Thứ 2" }, { "Tuesday", "Thứ 3" }, { "Wednesday", "Thứ 4" }, { "Thursday", "Thứ 5" }, { "Friday", "Thứ 6" }, { "Saturday", "Thứ 7" },
        { "Enter text...", "Nhập nội dung..." }, { "Can't connect server!", "Không kết nối được server!" }, { "Basic Info", "Thông tin cơ bản" }, { "ID:", "ID:" }, { "Ex:", "Exp:" }, { "BP:", "BP:" }, { "Diamond:", "Kim Cương:" }, { "Gold:", "Vàng:" }, { "Energy:", "Thể lực:" }, { "Battle Detail", "Chi tiết trận đấu" }, { "DEF Win:", "DEF thắng:" }, { "DEF Lose:", "DEF thua:" }, { "ATK Win:", "ATK thắng:" }, { "ATK Lose:", "ATK thua:" }, { "Enter user...", "Nhập tài khoản..." }, { "Enter password...", "Nhập mật khẩu..." },
        { "Remember ", "Ghi nhớ " },
        { "Send a new password request from your account Email to: support@game.example.\n\nOr contact us directly via Fanpage: <link=\"https://fanpage.example/game\"><u>fanpage.example/game</u></link> to get your password reset.",
          "Dùng Email của tài khoản gửi yêu cầu Mật khẩu mới Đến: support@game.example.\n\nHoặc liên hệ trực tiếp qua Fanpage: <link=\"https://fanpage.example/game\"><u>fanpage.example/game</u></link> để được cấp lại Mật khẩu." },
        { "Send Message", "Gửi Tin" }, { "Delete?", "Xóa?" },
        { "Daily Mission", "Nhiệm vụ hàng ngày" }, { "Mission: Plunder 3 times", "Nhiệm vụ: C.Vàng 3 lần" }, { "Mission: Plot 10 times", "Nhiệm vụ: Phó bản 10 lần" }, { "Mission: Ultimate 2 times", "Nhiệm vụ: Leo tháp 2 lần" }, { "Progressive Mission", "Nhiệm vụ tích lũy" }, { "Mission: Level Up to", "Nhiệm vụ: Lên cấp" }, { "Mission: Atk+Def", "Nhiệm vụ: Atk+Def" },
        { "Daily", "Hàng ngày" }, { "Weekly", "Hàng tuần" }, { "Monthly", "Hàng tháng" }, { "Total", "Tích luỹ" }, { "Missions", "Nhiệm vụ" }, { "Completed", "Hoàn thành" }, { "Resets in", "Làm mới sau" }, { "Go", "Đi" }, { "No missions", "Chưa có nhiệm vụ" },
        { "[h]Missions[/h]\n[*] [b]Daily[/] resets at [y]0h[/], [b]Weekly[/] at [y]0h Monday[/], [b]Monthly[/] at [y]0h on the 1st[/]\n[*] Reach the goal then [g]Claim[/] the reward - [r]unclaimed rewards are lost when the period ends[/]\n[*] [b]Main Story[/] never resets: do the steps in order, claim one to unlock the next\n[*] The [y]%[/] bar at the top is your overall progress for that tab",
          "[h]Nhiệm vụ[/h]\n[*] [b]Hàng ngày[/] làm mới lúc [y]0h[/], [b]Hàng tuần[/] lúc [y]0h thứ Hai[/], [b]Hàng tháng[/] lúc [y]0h ngày 1[/]\n[*] Đạt mục tiêu rồi bấm [g]Nhận[/] thưởng - [r]hết kỳ chưa nhận sẽ mất[/]\n[*] Nhiệm vụ [b]Chính tuyến[/] không làm mới: làm lần lượt từng bước, nhận xong mở bước kế tiếp\n[*] Thanh [y]%[/] ở đầu tab là tiến độ tổng của tab đó" },
        { "Mission: Fight Boss 1 time", "Nhiệm vụ: Đánh Boss 1 lần" }, { "Mission: Training 1 time", "Nhiệm vụ: Huấn luyện 1 lần" }, { "Mission: Spin Turnplate 1 time", "Nhiệm vụ: Quay vòng quay 1 lần" }, { "Mission: Upgrade ninja 1 time", "Nhiệm vụ: Nâng cấp ninja 1 lần" },
        { "Daily use limit reached! Higher VIP can use more.", "Đã hết lượt dùng hôm nay! VIP cao dùng được nhiều hơn." }, { "BP is full!", "BP đã đầy!" }, { "Energy is full!", "Thể lực đã đầy!" }, { "Used today: ", "Hôm nay đã dùng: " },
        { "Top ", "Top " }, { " VND", "đ" }, { "Couldn't load your status", "Không tải được trạng thái của bạn" }, { "You are here", "Bạn ở đây" }, { "Recharge now", "Nạp ngay" },
        { "Copy", "Chép" }, { "QR Code", "QR Code" }, { "Copied", "Đã chép" },
        { "First Recharge Gift", "Quà nạp lần đầu" }, { "Recharge 2,000 Diamond to choose your ninja", "Nạp 2.000 Kim cương để chọn ninja yêu thích" }, { "Also includes", "Kèm theo" }, { "Weapon egg 5*", "Trứng vũ khí 5*" }, { "Armor egg 5*", "Trứng giáp 5*" }, { "Recharged", "Đã nạp" },
        { "Could not load. Tap to retry.", "Không tải được. Bấm để thử lại." }, { "Your gift was added to your account.", "Quà đã được thêm vào tài khoản của bạn." }, { "You are eligible! Pick a ninja and claim.", "Bạn đủ điều kiện! Chọn ninja rồi nhận quà." }, { "Need", "Cần nạp thêm" },
        { "more to unlock", "để mở quà" }, { "Already claimed", "Đã nhận quà rồi" },
        { "Not enough recharge yet", "Chưa nạp đủ" }, { "Ninja list is full", "Kho ninja đã đầy" }, { "Claim failed", "Nhận quà thất bại" },
        { "[h]First recharge gift[/h]\n[*] Recharge a total of [y]2,000 Diamond[/] to unlock the gift\n[*] Pick [g]1 of 3 ninjas (5 stars)[/]: Jiraiya, Orochimaru or Tsunade\n[*] Also get [g]1 weapon egg and 1 armor egg (5 stars)[/]\n[*] The gift can be claimed [r]only once[/] per account\n[*] Ninja are added to your ninja list, eggs go to your [b]Bag[/]",
          "[h]Quà nạp lần đầu[/h]\n[*] Nạp tổng cộng [y]2.000 Kim cương[/] để mở quà\n[*] Chọn [g]1 trong 3 ninja (5 sao)[/]: Jiraiya, Orochimaru hoặc Tsunade\n[*] Nhận thêm [g]1 trứng vũ khí và 1 trứng giáp (5 sao)[/]\n[*] Mỗi tài khoản chỉ nhận [r]1 lần[/]\n[*] Ninja vào danh sách ninja, trứng nằm trong [b]Túi[/]" },
        { "Today", "Hôm nay" }, { "Top recharge today", "Top nạp hôm nay" }, { "Not enough yet", "Chưa đủ mốc" }, { "No recharge yet", "Chưa nạp hôm nay" }, { "Highest tier!", "Mốc cao nhất!" }, { "Climb ", "Leo " }, { " ranks", " hạng" }, { "No one has recharged yet today", "Hôm nay chưa ai nạp" },
        { "[h]Top recharge of the day[/h]\n[*] Ranked by [y]total recharge today[/]\n[*] You get the [g]best tier you qualify for[/]: both your [b]rank[/] and the [b]minimum recharge[/] must be met\n[*] [r]Rank 1 but only recharged 60,000 Diamond?[/] You get the [y]Top 2-3[/] gift\n[*] Gifts arrive by [b]Mail[/] at [y]00:00[/] server time\n[*] [d]Outside Top 50: no gift. Everything resets tomorrow[/]",
          "[h]Top nạp trong ngày[/h]\n[*] Xếp hạng theo [y]tổng nạp hôm nay[/]\n[*] Bạn nhận [g]mốc cao nhất mà bạn đủ điều kiện[/]: phải đủ cả [b]hạng[/] lẫn [b]mức nạp tối thiểu[/]\n[*] [r]Hạng 1 nhưng chỉ nạp 60.000 Kim Cương?[/] Bạn nhận quà [y]Top 2-3[/]\n[*] Quà gửi vào [b]Mail[/] lúc [y]00:00[/] giờ server\n[*] [d]Ngoài Top 50: không có quà. Mọi thứ reset vào ngày mai[/]" },
        { "Mission: Daily check-in", "Nhiệm vụ: Điểm danh hôm nay" }, { "Mission: Plot 50 times", "Nhiệm vụ: Phó bản 50 lần" }, { "Mission: Plunder 15 times", "Nhiệm vụ: C.Vàng 15 lần" }, { "Mission: Ultimate 10 times", "Nhiệm vụ: Leo tháp 10 lần" }, { "Mission: Fight Boss 5 times", "Nhiệm vụ: Đánh Boss 5 lần" }, { "Mission: Upgrade equipment 10 times", "Nhiệm vụ: Nâng cấp trang bị 10 lần" }, { "Mission: Upgrade ninja 5 times", "Nhiệm vụ: Nâng cấp ninja 5 lần" }, { "Mission: Check in 5 days", "Nhiệm vụ: Điểm danh 5 ngày" }, {
            "Mission: Plot 200 times", "Nhiệm vụ: Phó bản 200 lần"
        }, {
            "Mission: Plunder 60 times", "Nhiệm vụ: C.Vàng 60 lần"
        }, {
            "Mission: Ultimate 40 times", "Nhiệm vụ: Leo tháp 40 lần"
        }, {
            "Mission: Fight Boss 20 times", "Nhiệm vụ: Đánh Boss 20 lần"
        }, {
            "Mission: Spin Turnplate 30 times", "Nhiệm vụ: Quay vòng quay 30 lần"
        }, {
            "Mission: Check in 20 days", "Nhiệm vụ: Điểm danh 20 ngày"
        }, {
            "Mission: Recharge 1 time", "Nhiệm vụ: Nạp 1 lần"
        },
        { "Mission: Total Plot", "Nhiệm vụ: Tổng phó bản" }, { "Mission: Total Plunder", "Nhiệm vụ: Tổng C.Vàng" },
        { "Story: Clear 3 stages", "Chính tuyến: Qua 3 ải phó bản" }, { "Story: Reach Lv.5", "Chính tuyến: Đạt cấp 5" }, { "Story: Upgrade ninja 2 times", "Chính tuyến: Nâng cấp ninja 2 lần" }, { "Story: Plot 10 times", "Chính tuyến: Phó bản 10 lần" }, { "Story: Upgrade equipment 3 times", "Chính tuyến: Nâng cấp trang bị 3 lần" }, { "Story: Atk+Def 3000", "Chính tuyến: Atk+Def đạt 3000" }, { "Story: Daily check-in", "Chính tuyến: Điểm danh hôm nay" }, { "Story: Spin Turnplate 3 times", "Chính tuyến: Quay vòng quay 3 lần" }, { "Story: Reach Lv.10", "Chính tuyến: Đạt cấp 10" }, { "Story: Join a guild", "Chính tuyến: Gia nhập bang hội" },
        { "Story: Plunder 10 times", "Chính tuyến: C.Vàng 10 lần" }, { "Story: Clear 30 stages", "Chính tuyến: Qua 30 ải phó bản" }, { "Story: Upgrade ninja 10 times", "Chính tuyến: Nâng cấp ninja 10 lần" }, { "Story: Ultimate 5 times", "Chính tuyến: Leo tháp 5 lần" }, { "Story: Reach Lv.20", "Chính tuyến: Đạt cấp 20" }, { "Story: Fight Boss 3 times", "Chính tuyến: Đánh Boss 3 lần" }, { "Story: Atk+Def 10000", "Chính tuyến: Atk+Def đạt 10000" }, { "Story: Training 5 times", "Chính tuyến: Huấn luyện 5 lần" }, { "Story: Unlock a tailed beast", "Chính tuyến: Mở khoá 1 vĩ thú" }, { "Story: Upgrade equipment 20 times", "Chính tuyến: Nâng cấp trang bị 20 lần" }, { "Story: Clear 100 stages", "Chính tuyến: Qua 100 ải phó bản" }, { "Story: Plot 100 times", "Chính tuyến: Phó bản 100 lần" }, { "Story: Reach VIP 1", "Chính tuyến: Đạt VIP 1" }, { "Story: Reach Lv.30", "Chính tuyến: Đạt cấp 30" }, { "Story: Atk+Def 30000", "Chính tuyến: Atk+Def đạt 30000" }, { "Story: Plunder 100 times", "Chính tuyến: C.Vàng 100 lần" }, { "Story: Recharge 1 time", "Chính tuyến: Nạp 1 lần" }, { "Story: Reach Lv.40", "Chính tuyến: Đạt cấp 40" }, { "Story: Atk+Def 80000", "Chính tuyến: Atk+Def đạt 80000" }, { "Story: Clear 300 stages", "Chính tuyến: Qua 300 ải phó bản" },
        { "Main Story", "Chính tuyến" }, { "Rewards", "Phần thưởng" }, { "Gold", "Vàng" }, { "Energy", "Thể lực" }, { "BP", "BP" }, { "Diamond", "Kim cương" }, { "This item is a material and can't be used directly", "Vật phẩm này là nguyên liệu, không thể dùng trực tiếp" },
        { "Create new user", "Tạo nhân vật mới" }, { "Nickname", "Biệt danh" }, { "Search by name...", "Tìm theo tên..." }, { "UnFriend ?", "Hủy kết bạn?" }, { "UnRival ?", "Hủy?" }, { "Change Password", "Đổi mật khẩu" }, { "Old Password", "Mật khẩu cũ" }, { "New Password", "Mật khẩu mới" }, { "Enter Gift Code", "Nhập mã quà tặng" }, { "Summon Team", "Đội hình" }, { "Go to", "Đến" }, { "Not enough Gold!", "Không đủ Vàng!" },
        { "[h]Invest Diamond, win back [y]110%-130%[/][/h]\n[*] Keep winning to climb all [y]7 tiers[/] ([y]500[/] to [y]15,000[/] Diamond)\n[*] [r]Opens 1 week, then rests 1 week[/]", "[h]Đầu tư Kim Cương, thắng nhận lại [y]110%-130%[/][/h]\n[*] Thắng liên tiếp để leo hết [y]7 mốc[/] ([y]500[/] đến [y]15,000[/] Kim Cương)\n[*] [r]Mở 1 tuần, nghỉ 1 tuần[/]" },
        { "[h]Weekend-only Legend exchange[/h]\n[*] Trade [b]Rainbow Pill[/], [b]Diamond material[/] and [b]Gold Chest[/] for [g]Legend Ninjas and Equip[/]\n[*] [y]3 rounds[/] each week, new rewards every round\n[*] [r]Each gift can be claimed only once per round[/]", "[h]Đổi quà Legend - chỉ mở cuối tuần[/h]\n[*] Dùng [b]Viên Cầu Vồng[/], [b]nguyên liệu Kim Cương[/], [b]Rương Vàng[/] đổi [g]Ninja Legend và Trang bị[/]\n[*] [y]3 đợt[/] mỗi tuần, mỗi đợt quà mới\n[*] [r]Mỗi loại quà chỉ đổi được 1 lần mỗi đợt[/]" },
        { "[h]Every Diamond you spend today counts[/h]\n[*] Reach each milestone below (from [y]300[/] Diamond) to get [g]3 gifts[/]\n[*] Tap [b]Claim[/] on a milestone; unclaimed gifts go to your [b]Mail[/] at day's end\n[*] [d]Progress resets tomorrow[/]", "[h]Mỗi Kim Cương tiêu hôm nay đều được tính[/h]\n[*] Đạt mỗi mốc bên dưới (từ [y]300[/] Kim Cương) để nhận [g]3 phần quà[/]\n[*] Bấm [b]Nhận[/] ở mốc đã đạt; quà chưa nhận gửi vào [b]Mail[/] cuối ngày\n[*] [d]Tiến độ reset vào ngày mai[/]" },
        { "[h]Upgrade a gear, up to [y]Lv.120[/][/h]\n[*] Choose 1 gear to upgrade\n[*] Feed it other gear as [b]fuel[/] to raise its Level\n[*] Max Lv = your character Lv\n[*] After [y]Lv.60[/], upgrading uses [r]more fuel[/]", "[h]Nâng cấp trang bị, tối đa [y]Lv.120[/][/h]\n[*] Chọn 1 trang bị cần nâng cấp\n[*] Dùng trang bị khác làm [b]nguyên liệu[/] để tăng Cấp\n[*] Cấp tối đa = cấp nhân vật\n[*] Sau [y]Lv.60[/] nguyên liệu sẽ [r]tiêu tốn nhiều hơn[/]" },
        { "[h]Train a ninja, up to [y]Lv.60[/][/h]\n[*] Choose 1 ninja to train\n[*] Feed it other ninjas as [b]fuel[/] to raise its Level\n[*] Max Lv = your character Lv", "[h]Huấn luyện ninja, tối đa [y]Lv.60[/][/h]\n[*] Chọn 1 ninja cần huấn luyện\n[*] Dùng ninja khác làm [b]nguyên liệu[/] để tăng Cấp\n[*] Cấp tối đa = cấp nhân vật" },
        { "[h]Open Keys for a chance at big rewards[/h]\n[*] Each Key type has its [g]own treasure pool[/]\n[*] Open the [b]Rewards[/] tab to see what you could win", "[h]Mở Key để có cơ hội trúng thưởng lớn[/h]\n[*] Mỗi loại Key có [g]kho thưởng riêng[/]\n[*] Mở tab [b]Phần thưởng[/] để xem quà có thể nhận" },
        { "[h]Draw Ninja Eggs, Arms and Armor[/h]\n[*] Every draw: [g]+10 Score[/]\n[*] Every [y]10th draw[/] guarantees [g]a 5-Star Egg + a free Diamond Draw[/]\n[*] Reach [y]1000 Score[/] and rank [y]#1[/] to claim this cycle's [g]Legendary Ninja[/]", "[h]Quay Trứng Ninja, Vũ khí và Giáp[/h]\n[*] Mỗi lượt quay: [g]+10 Điểm[/]\n[*] Cứ [y]10 lượt[/] chắc chắn nhận [g]1 Trứng 5 sao + 1 lượt quay Kim Cương miễn phí[/]\n[*] Đạt [y]1000 Điểm[/] và hạng [y]#1[/] để nhận [g]Ninja Huyền thoại[/] của đợt này" },
        { "[h]Reincarnate a max-Lv 5-Star ninja for greater power[/h]\n[*] Cost: [b]Ninja Soul[/] + [y]Gold[/]\n[*] Success: [g]Ascend rank rises[/] ([g]stats rise right away, Lv is kept[/])\n[*] Fail: [r]only the materials are lost[/]", "[h]Chuyển sinh ninja 5 sao đã max Lv để mạnh hơn[/h]\n[*] Phí: [b]Hồn ninja[/] + [y]Vàng[/]\n[*] Thành công: [g]tăng bậc Chuyển sinh[/] ([g]chỉ số tăng ngay, giữ nguyên Lv[/])\n[*] Thất bại: [r]chỉ mất nguyên liệu[/]" },
        { "[h]3 Caves open on rotating days[/h]\n[*] [r]Ninjas of the wrong element lose power[/] (see [b]Caves[/] tab)\n[*] Win battles: [g]Gold + rare cave materials[/]", "[h]3 hang động mở luân phiên theo ngày[/h]\n[*] [r]Ninja sai hệ bị giảm sức mạnh[/] (xem tab [b]Các động[/])\n[*] Thắng trận: [g]Vàng + nguyên liệu quý của hang động[/]" },
        { "[h]Spin for [y]{0}[/] Diamond (or 10 at once) to win a random prize[/h]\n[*] Every spin fuels the [g]Grand Prize[/] - land on it to win big\n[*] Spin the most to top the rankings and claim a [g]Legend Equip[/]\n[*] [r]Runs 2 days on, 2 off[/], alternating with Legendary Ninja", "[h]Quay [y]{0}[/] Kim Cương (hoặc 10 lượt 1 lúc) để nhận thưởng ngẫu nhiên[/h]\n[*] Mỗi lượt cộng dồn vào [g]Giải Đặc Biệt[/] - trúng ô đó sẽ ẵm trọn\n[*] Quay nhiều nhất để đứng đầu bảng và nhận [g]Trang bị Legend[/]\n[*] [r]Mở 2 ngày, nghỉ 2 ngày[/], xen kẽ sự kiện Legendary Ninja" },
        { "[h]Ultimate Trial: climb up to Stage [y]200[/][/h]\n[*] [b]Attack[/] and [b]Defend[/] track separate progress - switch anytime, pick up where you left off\n[*] [y]4 runs[/] a day; [r]losing or clearing Stage 200 sends that mode back to Stage 1[/] (best stage still counts)\n[*] Every [y]3[/] stages spend [b]Star[/] for a buff; every [y]5[/] stages [g]claim a gift[/]\n[*] Daily ranking by best stage: [g]Gold, Diamond and items[/]", "[h]Thử Thách Tối Thượng: leo tới ải [y]200[/][/h]\n[*] [b]Tấn công[/] và [b]Phòng thủ[/] có tiến trình riêng - đổi qua lại tự do, luôn tiếp tục đúng chỗ đang đứng\n[*] [y]4 lượt[/]/ngày; [r]thua hoặc vượt ải 200 sẽ đưa mode đó về ải 1[/] (ải cao nhất vẫn được tính)\n[*] Mỗi [y]3[/] ải dùng [b]Sao[/] mua buff; mỗi [y]5[/] ải [g]nhận quà[/]\n[*] Xếp hạng cuối ngày theo ải cao nhất: [g]Vàng, Kim Cương, vật phẩm[/]" },
        { "[h]Cross-server tournament[/h]\n[*] Register your team, fight bracket rounds vs. players from other servers\n[*] [g]Win to advance[/], [r]lose and you're eliminated[/] - fight to the top to become [g]Champion[/]\n[*] Battles daily at [y]18:00[/] - [r]registration locks at 17:50[/]\n[*] Only players in the [y]Top 30[/] of Rank can register", "[h]Giải đấu xuyên server[/h]\n[*] Đăng ký đội hình, đấu loại trực tiếp với người chơi server khác\n[*] [g]Thắng đi tiếp[/], [r]thua bị loại[/] - chiến đến cùng để thành [g]Nhà Vô Địch[/]\n[*] Đấu lúc [y]18h[/] mỗi ngày - [r]khóa đăng ký lúc 17h50[/]\n[*] Chỉ người chơi [y]Top 30[/] bảng Xếp hạng mới được đăng ký" },
        { "Reach Top 30 in Rank to join World War!", "Cần đạt Top 30 bảng Xếp hạng để tham gia Liên Server!" },
        { "[*] [h]When:[/h] [y]12:00-13:00[/] and [y]20:00-22:00[/] daily; no Energy or Gold, [r]20s cooldown[/] between hits\n[*] [h]The Beast:[/h] one HP bar for the whole server; [r]night is stronger than noon, weekend strongest[/]\n[*] [h]Each hit:[/h] [g]Fame[/] and maybe [g]items[/]; one hit takes only about [r]1-2%[/] of its HP\n[*] [h]Final blow:[/h] [g]huge bonus Fame + a Gift Box[/] by Mail (random: Ninja Eggs, Ninja 4*/5*, gear or Diamonds)\n[*] [h]Top 10 damage:[/h] when the window ends, [g]Fame + gifts[/] by Mail", "[*] [h]Khung giờ:[/h] [y]12:00-13:00[/] và [y]20:00-22:00[/] mỗi ngày; không tốn Thể lực/Vàng, [r]hồi 20s[/] giữa các lượt\n[*] [h]Vĩ thú:[/h] cả server chung 1 thanh máu; [r]tối mạnh hơn trưa, cuối tuần mạnh nhất[/]\n[*] [h]Mỗi lượt:[/h] [g]Danh vọng[/] và có thể rơi [g]vật phẩm[/]; mỗi lượt chỉ lấy khoảng [r]1-2%[/] máu\n[*] [h]Đòn kết liễu:[/h] [g]Danh vọng cực lớn + Hộp quà[/] qua Mail (ngẫu nhiên: Trứng ninja, Ninja 4*/5*, trang bị, Kim cương)\n[*] [h]Top 10 sát thương:[/h] khi hết khung giờ, nhận [g]Danh vọng + quà[/] qua Mail" },
        { "[h]Reroll the 4 sockets of a gear[/h]\n[*] The gear must have [r]no gems inlaid[/] - remove them first\n[*] Cost: [y]100 Diamond[/] per roll\n[*] Each socket becomes [r]Red[/], [b]Blue[/], [y]Yellow[/] or Empty at random\n[*] [d]Roll again until you like the result[/]", "[h]Đổi ngẫu nhiên 4 ô đá của trang bị[/h]\n[*] Trang bị phải [r]chưa khảm đá[/] - gỡ đá trước\n[*] Phí: [y]100 Kim Cương[/] mỗi lần\n[*] Mỗi ô ra [r]Đỏ[/], [b]Xanh[/], [y]Vàng[/] hoặc Trống ngẫu nhiên\n[*] [d]Quay lại đến khi ưng ý[/]" },
        { "[h]Socket gems into your Weapon and Armor[/h]\n[*] Each slot takes 1 gem of [b]its own color[/]\n[*] [r]Red[/]: Atk; [b]Blue[/]: Def; [y]Yellow[/]: Ninjutsu chance\n[*] [d]Tap a slot to inlay or remove a gem[/]", "[h]Khảm đá vào Vũ khí và Giáp[/h]\n[*] Mỗi ô nhận 1 viên [b]cùng màu[/]\n[*] [r]Đỏ[/]: Công; [b]Xanh[/]: Thủ; [y]Vàng[/]: tỉ lệ Nhẫn thuật\n[*] [d]Chạm vào ô để khảm hoặc gỡ đá[/]" },
        { "[h]Fuse [y]2 gems[/] of the same color and level into 1 gem of the next level[/h]\n[*] Cost: [y]10,000 Gold[/] per try\n[*] The success rate is shown first; [r]a fail loses both gems and the Gold[/]\n[*] [d]Only gems you own at least 2 of can be picked[/]", "[h]Ghép [y]2 viên đá[/] cùng màu, cùng cấp thành 1 viên cấp cao hơn[/h]\n[*] Phí: [y]10.000 Vàng[/] mỗi lần\n[*] Tỉ lệ thành công hiện trước; [r]thất bại mất cả 2 viên đá và Vàng[/]\n[*] [d]Chỉ chọn được đá bạn có từ 2 viên trở lên[/]" },
        { "[h]Submit your top-up request[/h]\n[*] Once confirmed, [g]your Diamond is credited[/] shortly", "[h]Gửi yêu cầu nạp[/h]\n[*] Sau khi xác nhận, [g]Kim Cương được cộng vào tài khoản[/] ngay" },
        { "Steal Chip ", "Cướp Mảnh " }, { "You have: ", "Bạn có: " }, { "Costs 1 BP per fight", "Tốn 1 BP mỗi trận" }, { "Current BP: {0}", "BP hiện tại: {0}" }, { "Chips you own: ", "Số mảnh bạn có: " }, { "No one has this chip yet", "Chưa ai có mảnh này" }, { "Use Beast Chip items, or try another chip", "Dùng vật phẩm Mảnh Vĩ Thú hoặc thử mảnh khác" }, { "Chip is gone!", "Mảnh đã bị lấy mất!" }, { "Successfully stole 1 chip!", "Cướp thành công 1 mảnh!" }, {
            "Opponent doesn't have this chip!", "Đối thủ không có mảnh này!"
        },
        { "Deploy together", "Xuất trận" }, { "Equipment", "Trang bị" }, { "Tailed Beast", "Vĩ Thú" }, { "Lv ", "Lv " }, { "Vip Info", "T.Tin VIP" }, { "Click to view privileges", "Bấm để xem đặc quyền" },
        { "Spin Failed!", "Quay thất bại!" }, { "Jackpot!\n+", "Jackpot!\n+" }, { " Diamond", " Kim Cương" }, { "Grand Prize: ", "Giải Đặc Biệt: " }, { "Spin x1", "Quay x1" }, { "Spin x10", "Quay x10" }, { "Round: ", "Đợt: " }, { "Already exchanged this round!", "Đợt này đã đổi rồi!" }, { "Event closed!", "Sự kiện đã đóng!" }, { "Ninja/Equip storage full!", "Kho ninja/trang bị đã đầy!" }, { "Exchange failed!", "Đổi thất bại!" }, { "Owned", "Đã đổi" }, {
            "Missing: ", "Thiếu: "
        }, {
            "Rainbow Pill", "Viên Cầu Vồng"
        }, { "Diamond material", "Nguyên liệu Kim Cương" }, { "Not open", "Chưa mở" }, { "Ends in ", "Còn " }, { "Owned: ", "Đang có: " }, { "Lv.", "Lv." }, { "Total: ", "Tổng: " }, { "Drop rates", "Tỷ lệ rơi" }, { "No drop rate data", "Chưa có dữ liệu tỷ lệ" }, { "Star ", "Sao " }, { "Exchange", "Đổi" }, { "Recharge", "Nạp" }, { "Account holder name", "Tên chủ tài khoản" }, { "Account number", "Số tài khoản" }, { "Amount (IDR)", "Số tiền (IDR)" }, { "Amount (THB)", "Số tiền (THB)" }, { "Amount (VND)", "Số tiền (VND)" }, { "Pin code", "Mã Pin" }, { "Serial number", "Số seri" }, { "Submit to Game", "Nạp vào Game" }, { "Top up SelmeRix", "Nạp SelmeRix" }, { "(* Note: Please enter the exact amount transferred for the fastest approval!)", "(* Lưu ý: Vui lòng nhập đúng số tiền đã chuyển khoản để được duyệt nhanh nhất!)" }, { "(* Note: Accounts with spam / too many failed top-ups will be locked for 3-30 days!)", "(* Lưu ý: Tài khoản spam / nạp thất bại quá nhiều lần sẽ bị khóa từ 3-30 ngày!)" }, { "Please fill all fields!", "Vui lòng nhập đầy đủ thông tin!" }, { "Confirm submit this top-up request?", "Xác nhận gửi yêu cầu nạp này?" }, { "Account for receiving transfers", "Tài khoản nhận chuyển khoản" }, 
        { "Exchange rate:", "Tỷ giá:" }, { "Rate:", "Tỷ lệ:" }, { "Account Manager", "Quản lý tài khoản" }, { "VN Bank", "NH Việt Nam" }, { "VN Card", "Thẻ cào" }, { "Thailand", "Thái Lan" }, { "Indonesia", "Indonesia" }, { "Note: all top-up amounts are converted to Diamond", "Lưu ý tất cả số tiền nạp sẽ được chuyển thành Kim Cương" }, { "Recorded. Please wait for approval.", "Đã ghi nhận. Vui lòng chờ duyệt thẻ." }, { "Invalid information!", "Thông tin không chính xác!" }, { "Milestone reached!", "Đã đạt mốc!" },
        { "Spent today", "Đã tiêu hôm nay" }, { "Next milestone", "Mốc tiếp" }, { "Rewards received", "Quà đã nhận" }, { "All milestones reached!", "Đã đạt mọi mốc!" },
        { "Could not load data!", "Không tải được dữ liệu!" }, { "Milestone not reached yet!", "Chưa đạt mốc này!" }, { "Too late, the gift is being sent to your Mail!", "Đã quá muộn, quà đang được gửi vào Mail!" }, { "Ultimate Trial", "Thử Thách Tối Thượng" }, { "Runs left: ", "Số lượt còn: " }, { "You lost!", "Thua rồi!" }, { "Attack", "Tấn công" }, { "Defend", "Phòng thủ" }, { "Stage ", "Ải " }, { ". Clear ", ". Vượt thêm " }, {
            " more stage(s) for a gift", " ải nữa để nhận quà"
        }, { "Easy", "Dễ" }, { "Normal", "Vừa" }, { "Hard", "Khó" }, { "Star: ", "Sao: " }, { "No runs left today!", "Hết lượt hôm nay!" }, { "You have cleared every stage!", "Bạn đã vượt hết các ải!" }, { "Error: ", "Lỗi: " }, { "Error!", "Lỗi!" }, { "Cost ", "Tiêu " }, { "Not enough Star!", "Không đủ Sao!" }, { "This buff is already at max!", "Buff này đã đạt tối đa!" }, {
            "Choose your mode", "Chọn chế độ chơi"
        }, { "Ranking", "Xếp hạng" }, { "Challenge", "Thách đấu" }, { "Increase Ninja stats temporarily", "Tăng chỉ số Ninja tạm thời" }, { "ATK +", "ATK +" }, { "DEF +", "DEF +" }, { "Skill +", "Kỹ năng +" }, { "Enemy ATK -", "ATK Địch -" }, { "Raise Attack", "Tăng Tấn công" }, { "Raise Defense", "Tăng Phòng thủ" }, { "Reduce Opponent Attack", "Giảm Tấn công đối thủ" }, { "Reduce Opponent Defense", "Giảm Phòng thủ đối thủ" }, { "Raise Ninjutsu Effect", "Tăng hiệu ứng Nhẫn thuật" }, { "Reduce Opponent Ninjutsu Effect", "Giảm hiệu ứng Nhẫn thuật đối thủ" }, { "Enemy DEF -", "DEF Địch -" }, { "Enemy Skill -", "Kỹ năng Địch -" }, { " VS ", " VS " }, { "Energy: ", "Thể lực: " }, { "Exp: ", "Exp: " }, { "Fast battle (VIP4)", "Đánh nhanh (VIP4)" }
    };
}
