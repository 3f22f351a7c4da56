/*
 * Wraps a JSON-over-HTTP server API as Unity coroutines that report results through callbacks
 * instead of return values or exceptions. Almost every call goes through Post, which attaches the
 * fixed headers and the session token, handles the version-upgrade and expired-session status
 * codes, and hands back the raw body or null. Thin layers on top parse that body with MiniJson
 * into a string, a Dictionary, a one-row DataTable, a DataTable or a DataSet. The endpoint methods
 * only build the request JSON by string concatenation. Post records each status code in a shared
 * static field, which FailCode reads to tell rate limiting and network failures apart.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace ConnectSv
{
    /// <summary>
    /// The class is static and keeps no state apart from lastStatus. Callers must start each
    /// returned enumerator with StartCoroutine or yield it from another coroutine, because nothing
    /// is sent until it is iterated.
    /// </summary>
    internal static class ApiClient
    {
        /// <summary>
        /// Sent unchanged as the X-Api-Key header on every Post request; Ping with a callback does
        /// not send it.
        /// </summary>
        private const string ApiKey = "YOUR_API_KEY";

        /// <summary>
        /// HTTP status of the most recently finished Post, shared by all callers. It is 0 when no
        /// HTTP response arrived, and FailCode turns it into an error string.
        /// </summary>
        static long lastStatus;
        
        /// <summary>
        /// Checks reachability with a plain GET to the health path and bypasses Post, so no API
        /// key, session token, status recording or session-expiry handling applies. The callback
        /// gets true only for a successful result; any HTTP error status, or a timeout after 10
        /// seconds, gives false.
        /// </summary>
        public static IEnumerator Ping(string baseUrl, Action<bool> callback)
        {
            // TrimEnd strips any trailing slashes, so "host/" and "host" both give "host/health".
            string url = baseUrl.TrimEnd('/') + "/health";
            using (UnityWebRequest request = UnityWebRequest.Get(url))
            {
                request.timeout = 10;
                yield return request.SendWebRequest();
                callback(request.result == UnityWebRequest.Result.Success);
            }
        }
        
        /// <summary>
        /// The response body is discarded, so a caller cannot tell success from failure. The
        /// escaped string is placed directly as the JSON value, so EscapeString must supply the
        /// surrounding quotes.
        /// </summary>
        public static IEnumerator ExecNonQuery(string baseUrl, string sql)
        {
            yield return Post(baseUrl, "/api/sql/nonquery", "{\"sql\":" + MiniJson.EscapeString(sql) + "}", null);
        }
        
        /// <summary>
        /// Reports "0" when there is no response, the body is not an object, or its "value" is
        /// missing or null. Otherwise it passes the value's ToString, so {"value":42} gives "42". A
        /// failure and a real zero therefore look the same to the caller.
        /// </summary>
        public static IEnumerator ExecScalar(string baseUrl, string sql, Action<string> callback)
        {
            string body = null;
            yield return Post(baseUrl, "/api/sql/scalar", "{\"sql\":" + MiniJson.EscapeString(sql) + "}", r => body = r);
            if (body == null) { callback("0"); yield break; }
            var dict = MiniJson.Parse(body) as Dictionary<string, object>;
            object v;
            if (dict != null && dict.TryGetValue("value", out v) && v != null) callback(v.ToString());
            else callback("0");
        }
        
        /// <summary>
        /// Returns a row attached to a new single-row DataTable whose columns are the object's
        /// keys, or null when the request fails or the body is not a JSON object.
        /// </summary>
        public static IEnumerator ExecRow(string baseUrl, string sql, Action<DataRow> callback)
        {
            string body = null;
            yield return Post(baseUrl, "/api/sql/row", "{\"sql\":" + MiniJson.EscapeString(sql) + "}", r => body = r);
            if (body == null) { callback(null); yield break; }
            var dict = MiniJson.Parse(body) as Dictionary<string, object>;
            if (dict == null) { callback(null); yield break; }
            var dt = new DataTable();
            var row = BuildRow(dt, dict);
            dt.Rows.Add(row);
            callback(row);
        }
        
        /// <summary>
        /// Null means no response. A body that is not an array, or an empty array, gives an empty
        /// table, and elements that are not objects are skipped. Columns are the union of all keys:
        /// [{"a":1},{"a":2,"b":3}] gives columns a and b, with DBNull in the first row's b.
        /// </summary>
        public static IEnumerator ExecTable(string baseUrl, string sql, Action<DataTable> callback)
        {
            string body = null;
            yield return Post(baseUrl, "/api/sql/table", "{\"sql\":" + MiniJson.EscapeString(sql) + "}", r => body = r);
            if (body == null) { callback(null); yield break; }
            var list = MiniJson.Parse(body) as List<object>;
            var dt = new DataTable();
            if (list != null)
                foreach (var item in list)
                    if (item is Dictionary<string, object>)
                        dt.Rows.Add(BuildRow(dt, (Dictionary<string, object>)item));
            callback(dt);
        }
        
        // gui nhu dataset, callback nhan hang dau cua bang cuoi
        public static IEnumerator ExecLastRow(string baseUrl, string sql, Action<DataRow> callback)
        {
            DataSet ds = null;
            yield return ExecDataSet(baseUrl, sql, r => ds = r);
            DataTable last = ds != null && ds.Tables.Count > 0 ? ds.Tables[ds.Tables.Count - 1] : null;
            callback(last != null && last.Rows.Count > 0 ? last.Rows[0] : null);
        }
        
        /// <summary>
        /// Same parsing as PostJsonToTable, but posts an empty object to the animation endpoint.
        /// </summary>
        public static IEnumerator AnimationTable(string baseUrl, Action<DataTable> callback)
        {
            string body = null;
            yield return Post(baseUrl, "/api/animation", "{}", r => body = r);
            if (body == null) { callback(null); yield break; }
            var list = MiniJson.Parse(body) as List<object>;
            var dt = new DataTable();
            if (list != null)
                foreach (var item in list)
                    if (item is Dictionary<string, object>)
                        dt.Rows.Add(BuildRow(dt, (Dictionary<string, object>)item));
            callback(dt);
        }
        
        // nhieu result set / mot chuoi
        public static IEnumerator ExecDataSet(string baseUrl, string sql, Action<DataSet> callback)
        {
            string body = null;
            yield return Post(baseUrl, "/api/sql/dataset", "{\"sql\":" + MiniJson.EscapeString(sql) + "}", r => body = r);
            callback(body == null ? null : ParseDataSet(body));
        }

        /// <summary>
        /// Works like ExecDataSet but with a caller-supplied path and a prebuilt JSON body, which
        /// is sent as is.
        /// </summary>
        public static IEnumerator PostJsonToDataSet(string baseUrl, string path, string jsonBody, Action<DataSet> callback)
        {
            string body = null;
            yield return Post(baseUrl, path, jsonBody, r => body = r);
            callback(body == null ? null : ParseDataSet(body));
        }

        /// <summary>
        /// Expects an array of arrays of objects and makes one table per outer element, even when
        /// that element is not an array, so table indexes match outer positions. For example,
        /// [[{"a":1}],[],7] gives three tables with one, zero and zero rows. A body that is not an
        /// array gives an empty DataSet rather than null.
        /// </summary>
        private static DataSet ParseDataSet(string body)
        {
            var outer = MiniJson.Parse(body) as List<object>;
            var ds = new DataSet();
            if (outer != null)
                foreach (var part in outer)
                {
                    var dt = new DataTable();
                    var rows = part as List<object>;
                    if (rows != null)
                        foreach (var r in rows)
                            if (r is Dictionary<string, object>)
                                dt.Rows.Add(BuildRow(dt, (Dictionary<string, object>)r));
                    ds.Tables.Add(dt);
                }
            return ds;
        }
        
        /// <summary>
        /// Booleans are written as JSON true/false literals and integers are concatenated unquoted.
        /// The row reaches the callback through PostJsonToRow, null on failure.
        /// </summary>
        public static IEnumerator Battle(string baseUrl, int opponentId, bool isBot, int atkOrDef, bool isPlunder, bool ultimateBot, int buffAtkPct, int buffEnemyDefPct, int buffChancePct, int buffMaxAbs, int buffEnemyChancePct, int trainAttrMask, int trainDebuffPct, Action<DataRow> callback)
        {
            string json = "{\"opponentId\":" + opponentId + ",\"isBot\":" + (isBot ? "true" : "false") + ",\"atkOrDef\":" + atkOrDef + ",\"isPlunder\":" + (isPlunder ? "true" : "false") + ",\"ultimateBot\":" + (ultimateBot ? "true" : "false") + ",\"buffAtkPct\":" + buffAtkPct + ",\"buffEnemyDefPct\":" + buffEnemyDefPct + ",\"buffChancePct\":" + buffChancePct + ",\"buffMaxAbs\":" + buffMaxAbs + ",\"buffEnemyChancePct\":" + buffEnemyChancePct + ",\"trainAttrMask\":" + trainAttrMask + ",\"trainDebuffPct\":" + trainDebuffPct + "}";
            yield return PostJsonToRow(baseUrl, "/api/battle", json, callback);
        }

        // Endpoint tra 1 object -> client nhan 1 DataRow (null neu loi).
        public static IEnumerator PostJsonToRow(string baseUrl, string path, string jsonBody, Action<DataRow> callback)
        {
            string body = null;
            yield return Post(baseUrl, path, jsonBody, r => body = r);
            if (body == null) { callback(null); yield break; }
            var dict = MiniJson.Parse(body) as Dictionary<string, object>;
            if (dict == null) { callback(null); yield break; }
            var dt = new DataTable();
            var row = BuildRow(dt, dict);
            dt.Rows.Add(row);
            callback(row);
        }

        /// <summary>
        /// This is not an iterator itself: it builds the JSON immediately and returns
        /// PostJsonToRow's enumerator, so the request is still sent only when that enumerator runs.
        /// The same holds for the other one-line endpoint wrappers below.
        /// </summary>
        public static IEnumerator GuildBattle(string baseUrl, int targetUserId, Action<DataRow> callback)
        {
            return PostJsonToRow(baseUrl, "/api/battle/guild", "{\"opponentId\":" + targetUserId + "}", callback);
        }

        public static IEnumerator GuildInfo(string baseUrl, Action<DataRow> callback)
        {
            return PostJsonToRow(baseUrl, "/api/guild/info", "{}", callback);
        }
        public static IEnumerator GuildDonate(string baseUrl, int type, Action<DataRow> callback)
        {
            return PostJsonToRow(baseUrl, "/api/guild/donate", "{\"type\":" + type + "}", callback);
        }
        public static IEnumerator GuildEmblems(string baseUrl, Action<DataTable> callback)
        {
            return PostJsonToTable(baseUrl, "/api/guild/emblems", "{}", callback);
        }
        public static IEnumerator GuildEmblemSet(string baseUrl, int ninja, Action<DataRow> callback)
        {
            return PostJsonToRow(baseUrl, "/api/guild/emblem/set", "{\"ninja\":" + ninja + "}", callback);
        }
        public static IEnumerator GuildEmblemBuy(string baseUrl, int ninja, Action<DataRow> callback)
        {
            return PostJsonToRow(baseUrl, "/api/guild/emblem/buy", "{\"ninja\":" + ninja + "}", callback);
        }
        public static IEnumerator GuildBossBattle(string baseUrl, Action<DataRow> callback)
        {
            return PostJsonToRow(baseUrl, "/api/battle/guildboss", "{}", callback);
        }
        public static IEnumerator PlunderBattle(string baseUrl, int targetUserId, Action<DataRow> callback)
        {
            return PostJsonToRow(baseUrl, "/api/battle/plunder", "{\"opponentId\":" + targetUserId + "}", callback);
        }
        public static IEnumerator PlunderList(string baseUrl, Action<DataSet> callback)
        {
            return PostJsonToDataSet(baseUrl, "/api/battle/plunder-list", "{}", callback);
        }
        public static IEnumerator RankBattle(string baseUrl, int targetRankNo, Action<DataRow> callback)
        {
            return PostJsonToRow(baseUrl, "/api/battle/rank", "{\"targetRankNo\":" + targetRankNo + "}", callback);
        }
        public static IEnumerator TailsBattle(string baseUrl, int targetUserId, int beastId, int chipNo, Action<DataRow> callback)
        {
            return PostJsonToRow(baseUrl, "/api/battle/tails", "{\"targetUserId\":" + targetUserId + ",\"beastId\":" + beastId + ",\"chipNo\":" + chipNo + "}", callback);
        }
        public static IEnumerator TrainBattle(string baseUrl, int cave, int tier, int mode, int stageNo, Action<DataRow> callback)
        {
            return PostJsonToRow(baseUrl, "/api/battle/train", "{\"cave\":" + cave + ",\"tier\":" + tier + ",\"mode\":" + mode + ",\"stageNo\":" + stageNo + "}", callback);
        }
        public static IEnumerator UltimateBattle(string baseUrl, int mode, int star, Action<DataRow> callback)
        {
            return PostJsonToRow(baseUrl, "/api/battle/ultimate", "{\"mode\":" + mode + ",\"star\":" + star + "}", callback);
        }
        public static IEnumerator BossBattle(string baseUrl, Action<DataRow> callback)
        {
            return PostJsonToRow(baseUrl, "/api/battle/boss", "{}", callback);
        }
        
        // Endpoint tra 1 JSON OBJECT -> client Dictionary. Khong throw.
        public static IEnumerator PostJsonToObject(string baseUrl, string path, string jsonBody, Action<Dictionary<string, object>> callback, int timeoutSeconds = 0)
        {
            string body = null;
            yield return Post(baseUrl, path, jsonBody, r => body = r, timeoutSeconds);
            callback(body == null ? null : MiniJson.Parse(body) as Dictionary<string, object>);
        }
        
        // Endpoint tra 1 JSON ARRAY of objects -> DataTable.
        // Khong throw: khong ket noi -> callback(null); tra mang rong -> 0 hang.
        public static IEnumerator PostJsonToTable(string baseUrl, string path, string jsonBody, Action<DataTable> callback)
        {
            string body = null;
            yield return Post(baseUrl, path, jsonBody, r => body = r);
            if (body == null) { callback(null); yield break; }
            var list = MiniJson.Parse(body) as List<object>;
            var dt = new DataTable();
            if (list != null)
                foreach (var item in list)
                    if (item is Dictionary<string, object>)
                        dt.Rows.Add(BuildRow(dt, (Dictionary<string, object>)item));
            callback(dt);
        }
        
        public static IEnumerator UseItem(string baseUrl, int item, int quantity, Action<DataTable> callback)
        {
            return PostJsonToTable(baseUrl, "/api/reward/use-item",
                "{\"item\":" + item + ",\"quantity\":" + quantity + "}", callback);
        }

        public static IEnumerator ItemRates(string baseUrl, int item, Action<DataTable> callback)
        {
            return PostJsonToTable(baseUrl, "/api/reward/item-rates",
                "{\"item\":" + item + "}", callback);
        }

        public static IEnumerator KeyOpen(string baseUrl, int keyType, Action<DataRow> callback)
        {
            return PostJsonToRow(baseUrl, "/api/reward/key-open",
                "{\"keyType\":" + keyType + "}", callback);
        }

        public static IEnumerator HouseDraw(string baseUrl, int btn, Action<DataRow> callback)
        {
            return PostJsonToRow(baseUrl, "/api/reward/house-draw",
                "{\"btn\":" + btn + "}", callback);
        }

        public static IEnumerator NinjaAscendInfo(string baseUrl, int id, Action<DataRow> callback)
        {
            return PostJsonToRow(baseUrl, "/api/ascend/info", "{\"id\":" + id + "}", callback);
        }

        public static IEnumerator RechargeGiftInfo(string baseUrl, Action<DataSet> callback)
        {
            return PostJsonToDataSet(baseUrl, "/api/recharge-gift/info", "{}", callback);
        }

        public static IEnumerator FirstRechargeInfo(string baseUrl, Action<DataRow> callback)
        {
            return PostJsonToRow(baseUrl, "/api/first-recharge/info", "{}", callback);
        }

        public static IEnumerator FirstRechargeClaim(string baseUrl, int ninja, Action<DataRow> callback)
        {
            return PostJsonToRow(baseUrl, "/api/first-recharge/claim", "{\"ninja\":" + ninja + "}", callback);
        }

        public static IEnumerator NinjaAscend(string baseUrl, int id, int auto, Action<DataRow> callback)
        {
            return PostJsonToRow(baseUrl, "/api/ascend/run", "{\"id\":" + id + ",\"auto\":" + auto + "}", callback);
        }

        public static IEnumerator WorldWarRegister(string baseUrl, Action<DataRow> callback)
        {
            return PostJsonToRow(baseUrl, "/api/worldwar/register", "{}", callback);
        }

        public static IEnumerator Battle9vs9Log(string baseUrl, int idGame, Action<DataRow> callback)
        {
            return PostJsonToRow(baseUrl, "/api/battle/9vs9/log", "{\"id\":" + idGame + "}", callback);
        }

        // khong id -> tran gan nhat cua minh
        public static IEnumerator Battle9vs9Log(string baseUrl, Action<DataRow> callback)
        {
            return PostJsonToRow(baseUrl, "/api/battle/9vs9/log", "{}", callback);
        }

        public static IEnumerator Battle9vs9Demo(string baseUrl, Action<DataRow> callback)
        {
            return PostJsonToRow(baseUrl, "/api/battle/9vs9/demo", "{}", callback);
        }

        /// <summary>
        /// The four cursor values and chatClosed are sent unquoted, with lastDel as a 64-bit
        /// number. The reply comes back as a raw Dictionary, or null on failure, for the caller to
        /// pick apart.
        /// </summary>
        public static IEnumerator ChatPoll(string baseUrl, int lastWorld, int lastGuild, int lastDm, long lastDel, bool chatClosed, Action<Dictionary<string, object>> callback)
        {
            return PostJsonToObject(baseUrl, "/api/chat/poll", "{\"lastWorld\":" + lastWorld + ",\"lastGuild\":" + lastGuild + ",\"lastDm\":" + lastDm + ",\"lastDel\":" + lastDel + ",\"chatClosed\":" + (chatClosed ? "true" : "false") + "}", callback);
        }

        /// <summary>
        /// Only text goes through EscapeString; type and toUserId are sent as numbers.
        /// </summary>
        public static IEnumerator ChatSend(string baseUrl, int type, int toUserId, string text, Action<DataRow> callback)
        {
            return PostJsonToRow(baseUrl, "/api/chat/send", "{\"type\":" + type + ",\"toUserId\":" + toUserId + ",\"text\":" + MiniJson.EscapeString(text) + "}", callback);
        }

        public static IEnumerator ChatBlock(string baseUrl, int userId, bool block, Action<DataRow> callback)
        {
            return PostJsonToRow(baseUrl, "/api/chat/block", "{\"userId\":" + userId + ",\"block\":" + (block ? "true" : "false") + "}", callback);
        }

        public static IEnumerator ChatBlocks(string baseUrl, Action<DataTable> callback)
        {
            return PostJsonToTable(baseUrl, "/api/chat/blocks", "{}", callback);
        }

        /// <summary>
        /// Turns lastStatus into the error string used by the account calls: 429 gives "429", 0 (no
        /// HTTP response) gives "net", and any other code, such as 500 or 426, gives "0". Because
        /// it reads the shared field, it reflects whichever Post finished last.
        /// </summary>
        static string FailCode()
        {
            if (lastStatus == 429) return "429";
            if (lastStatus == 0) return "net";    // khong ket noi duoc
            return "0";
        }

        /// <summary>
        /// Sends exactly one credential, chosen in this order: password if non-empty, otherwise
        /// rememberToken if non-empty, otherwise legacyPassHash, with null sent as an empty string.
        /// For example, password "" and rememberToken "abc" sends only rememberToken.
        /// </summary>
        public static IEnumerator Login(string baseUrl, string uname, string password, string rememberToken, string legacyPassHash, bool remember, Action<string> callback)
        {
            string body = "{\"uname\":" + MiniJson.EscapeString(uname)
                + ",\"remember\":" + (remember ? "true" : "false")
                + (!string.IsNullOrEmpty(password) ? ",\"password\":" + MiniJson.EscapeString(password) : (!string.IsNullOrEmpty(rememberToken) ? ",\"rememberToken\":" + MiniJson.EscapeString(rememberToken) : ",\"passHash\":" + MiniJson.EscapeString(legacyPassHash ?? "")))
                + "}";
            string resp = null;
            // Cleared before sending, so a failed login, or a reply without "remember", leaves no
            // stale remember token behind.
            Session.RememberToken = null;
            yield return Post(baseUrl, "/api/session/login", body, r => resp = r);
            // With no response the callback gets "429", "net" or "0" from FailCode; a body that is
            // not an object gives "0".
            if (resp == null) { callback(FailCode()); yield break; }
            var dict = MiniJson.Parse(resp) as Dictionary<string, object>;
            if (dict == null) { callback("0"); yield break; }
            object tk;
            // Session.Token is replaced only when the reply carries a token, so a reply without
            // one keeps the existing token. Post also sends that existing token with this login
            // request.
            if (dict.TryGetValue("token", out tk) && tk != null)
                Session.Token = tk.ToString();
            object rt;
            if (dict.TryGetValue("remember", out rt) && rt != null)
                Session.RememberToken = rt.ToString();
            object ac;
            // True only when askContact is a JSON boolean true; a string or a number gives false.
            Session.AskContact = dict.TryGetValue("askContact", out ac) && ac is bool && (bool)ac;
            object rv;
            // The server's "result" is passed as text, or "0" when it is missing or null.
            callback(dict.TryGetValue("result", out rv) && rv != null ? rv.ToString() : "0");
        }
        
        public static IEnumerator SaveContact(string baseUrl, string email, string phone, Action<string> callback)
        {
            string json = "{\"email\":" + MiniJson.EscapeString(email) + ",\"phone\":" + MiniJson.EscapeString(phone) + "}";
            string body = null;
            yield return Post(baseUrl, "/api/account/contact", json, r => body = r);
            // Only a missing response consults FailCode; a non-object body or a missing "result"
            // gives "0".
            if (body == null) { callback(FailCode()); yield break; }
            var dict = MiniJson.Parse(body) as Dictionary<string, object>;
            object ok;
            callback(dict != null && dict.TryGetValue("result", out ok) && ok != null ? ok.ToString() : "0");
        }

        public static IEnumerator ChangePass(string baseUrl, string oldPassword, string newPassword, Action<string> callback)
        {
            string json = "{\"oldPassword\":" + MiniJson.EscapeString(oldPassword) + ",\"newPassword\":" + MiniJson.EscapeString(newPassword) + "}";
            string body = null;
            yield return Post(baseUrl, "/api/account/change-pass", json, r => body = r);
            if (body == null) { callback(FailCode()); yield break; }
            var dict = MiniJson.Parse(body) as Dictionary<string, object>;
            object ok;
            callback(dict != null && dict.TryGetValue("result", out ok) && ok != null ? ok.ToString() : "0");
        }

        public static IEnumerator Register(string baseUrl, string uname, string password, Action<string> callback)
        {
            string body = "{\"uname\":" + MiniJson.EscapeString(uname) + ",\"password\":" + MiniJson.EscapeString(password) + "}";
            string resp = null;
            yield return Post(baseUrl, "/api/session/register", body, r => resp = r);
            if (resp == null) { callback(FailCode()); yield break; }
            var dict = MiniJson.Parse(resp) as Dictionary<string, object>;
            object rv;
            callback(dict != null && dict.TryGetValue("result", out rv) && rv != null ? rv.ToString() : "0");
        }
        
        /// <summary>
        /// Unlike the account calls, a failed request here gives a plain "0" rather than a FailCode
        /// value, so network errors and rate limits are not told apart.
        /// </summary>
        public static IEnumerator SelectServer(string baseUrl, Action<string> callback)
        {
            string body = "{\"device\":" + MiniJson.EscapeString(DeviceId.Value) + "}";
            string resp = null;
            yield return Post(baseUrl, "/api/session/select-server", body, r => resp = r);
            if (resp == null) { callback("0"); yield break; }
            var dict = MiniJson.Parse(resp) as Dictionary<string, object>;
            object rv;
            callback(dict != null && dict.TryGetValue("result", out rv) && rv != null ? rv.ToString() : "0");
        }

        /// <summary>
        /// Same result handling as SelectServer; the integer argument is sent unquoted next to the
        /// escaped name and device id.
        /// </summary>
        public static IEnumerator NewUser(string baseUrl, string name, int ninja, Action<string> callback)
        {
            string body = "{\"name\":" + MiniJson.EscapeString(name) + ",\"device\":" + MiniJson.EscapeString(DeviceId.Value) + ",\"ninja\":" + ninja + "}";
            string resp = null;
            yield return Post(baseUrl, "/api/session/new-user", body, r => resp = r);
            if (resp == null) { callback("0"); yield break; }
            var dict = MiniJson.Parse(resp) as Dictionary<string, object>;
            object rv;
            callback(dict != null && dict.TryGetValue("result", out rv) && rv != null ? rv.ToString() : "0");
        }

        /// <summary>
        /// Only notifies the server and ignores the reply; the local Session is not cleared here.
        /// </summary>
        public static IEnumerator Logout(string baseUrl)
        {
            yield return Post(baseUrl, "/api/session/logout", "{}", null);
        }
        
        // 1 JSON OBJECT {Column:value,...} -> 1 DataRow (null -> DBNull).
        private static DataRow BuildRow(DataTable dt, Dictionary<string, object> obj)
        {
            foreach (var k in obj.Keys)
                if (!dt.Columns.Contains(k)) dt.Columns.Add(k, typeof(object));
            var row = dt.NewRow();
            foreach (var kv in obj)
                row[kv.Key] = kv.Value == null ? (object)DBNull.Value : kv.Value;
            return row;
        }
        
        // callback(body hoac null neu loi). Khong parse.
        public static IEnumerator PostText(string baseUrl, string path, string jsonBody, Action<string> callback)
        {
            yield return Post(baseUrl, path, jsonBody, callback);
        }
        
        // timeoutSeconds 0 = mac dinh.
        static IEnumerator Post(string baseUrl, string path, string jsonBody, Action<string> callback, int timeoutSeconds = 0)
        {
            string url = baseUrl.TrimEnd('/') + path;
            byte[] bodyRaw = Encoding.UTF8.GetBytes(jsonBody);

            using (UnityWebRequest request = new UnityWebRequest(url, "POST"))
            {
                request.uploadHandler = new UploadHandlerRaw(bodyRaw);
                request.downloadHandler = new DownloadHandlerBuffer();
                request.SetRequestHeader("Content-Type", "application/json");
                request.SetRequestHeader("X-Api-Key", ApiKey);
                // Fixed client version string; a 426 reply below is treated as this client being
                // too old.
                request.SetRequestHeader("X-Client-Version", "26.11.04");
                if (timeoutSeconds > 0) request.timeout = timeoutSeconds;
                // Captured before sending, so the 401/403 check can tell whether the session
                // changed while the request was in flight.
                string sentToken = Session.Token;
                if (!string.IsNullOrEmpty(sentToken))
                    request.SetRequestHeader("X-Session-Token", sentToken);

                yield return request.SendWebRequest();
                // Recorded before any branch, so FailCode sees this request's code on failures as
                // well as successes.
                lastStatus = request.responseCode;

                if (request.result != UnityWebRequest.Result.Success)
                {
                    // 426: client qua cu -> sang scene cap nhat (1 lan/phien).
                    if (request.responseCode == 426)
                    {
                        // This static flag stops a burst of 426 replies from loading the update
                        // scene more than once.
                        if (!ClientVersion.UpdateRequired)
                        {
                            ClientVersion.UpdateRequired = true;
                            UnityEngine.SceneManagement.SceneManager.LoadScene("SceneCheckUpdate");
                        }
                        if (callback != null) callback(null);
                        yield break;
                    }

                    // 401/403: phien het han -> xoa phien va ve man dang nhap.
                    if (request.responseCode == 401 || request.responseCode == 403)
                    {
                        // Clears the session only if this request carried a token that is still
                        // current. A request sent with no token, or with a token since replaced by
                        // a new login, gets its 401/403 without logging the user out.
                        if (!string.IsNullOrEmpty(sentToken) && sentToken == Session.Token)
                        {
                            Session.Clear();
                            Session.Expired = true;
                            UnityEngine.SceneManagement.SceneManager.LoadScene("SceneLogin");
                        }
                    }
                    if (callback != null) callback(null);
                    yield break;
                }

                // Only successful requests update this timestamp; unscaledTime ignores
                // Time.timeScale.
                Notify.LastRequestAt = Time.unscaledTime;
                // thong bao do server gui.
                string notify = request.GetResponseHeader("X-Notify");
                // The header value is handed to Notify unparsed.
                if (!string.IsNullOrEmpty(notify)) Notify.OnHeader(notify);

                // A successful response with an empty body is passed on as an empty string, not
                // null.
                if (callback != null) callback(request.downloadHandler.text);
            }
        }
        
        /// <summary>
        /// Unlike Ping with a callback, this goes through Post. It carries the headers and token,
        /// updates lastStatus and Notify.LastRequestAt, and can trigger the 426 and 401/403
        /// handling; its result is discarded.
        /// </summary>
        public static IEnumerator Ping(string baseUrl)
        {
            yield return Post(baseUrl, "/api/ping", "{}", null);
        }
    }
}
