/*
 * Static gateway that sends every game request to one server address, held in a shared static
 * field. Each method is an iterator that yields the matching ApiClient coroutine, passing the
 * current address first and then the caller's arguments and callback unchanged. SetSv swaps the
 * address for every later request, so it has to run before any request meant for the chosen server
 * is started. Results reach the caller only through callbacks, typed as a string, DataRow,
 * DataTable, DataSet or dictionary depending on the request.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;

namespace ConnectSv
{
    // Server game dang chon (Connect0 la server trung tam).
    public class Connect
    {
        /// <summary>
        /// Every method reads this field. It starts at the mapped central address and changes only
        /// in SetSv. Iterator bodies run lazily, so each method reads it when its enumerator is
        /// first advanced, not when the method is called. A request created before SetSv but
        /// started after it therefore goes to the new server.
        /// </summary>
        private static string baseUrl = LocalApi.Map("https://ninja-server.example/api");

        // sv = cot Conn cua server trong P3ServerList.
        public static IEnumerator SetSv(string sv, Action<bool> onResult)
        {
            // The field is replaced before the ping runs, so later requests target the new address
            // whatever value onResult then receives.
            baseUrl = LocalApi.Map(sv);
            // The ping outcome is reported only through onResult; SetSv itself yields nothing
            // else.
            yield return ApiClient.Ping(baseUrl, onResult);
        }

        // Tham so thu 4 la atkOrDef cua ApiClient.Battle; con lai mac dinh.
        public static IEnumerator Battle(int opponentId, bool isBot, Action<DataRow> callback, int atkOrDef = 0)
        {
            // Only opponentId, isBot and atkOrDef vary here; every other ApiClient.Battle argument
            // is fixed as two false flags followed by seven zeros. Example: Battle(42, true, cb)
            // sends atkOrDef 0, while Battle(42, true, cb, 1) sends 1.
            yield return ApiClient.Battle(baseUrl, opponentId, isBot, atkOrDef, false, false, 0, 0, 0, 0, 0, 0, 0, callback);
        }

        /// <summary>
        /// In Exec0 to Exec4 the sql text is forwarded exactly as given, and the suffix picks the
        /// result shape. Exec0 has no callback, Exec1 gets a string, Exec2 a row, Exec3 a table and
        /// Exec4 a data set.
        /// </summary>
        public static IEnumerator Exec0(string sql)
        {
            yield return ApiClient.ExecNonQuery(baseUrl, sql);
        }
        public static IEnumerator Exec1(string sql, Action<string> callback)
        {
            yield return ApiClient.ExecScalar(baseUrl, sql, callback);
        }
        public static IEnumerator Exec2(string sql, Action<DataRow> callback)
        {
            yield return ApiClient.ExecRow(baseUrl, sql, callback);
        }
        /// <summary>
        /// This differs from Exec2 only in calling ApiClient.ExecLastRow, so the callback gets
        /// whichever row that method selects.
        /// </summary>
        public static IEnumerator Exec2Last(string sql, Action<DataRow> callback)
        {
            yield return ApiClient.ExecLastRow(baseUrl, sql, callback);
        }
        public static IEnumerator Exec3(string sql, Action<DataTable> callback)
        {
            yield return ApiClient.ExecTable(baseUrl, sql, callback);
        }
        public static IEnumerator Exec4(string sql, Action<DataSet> callback)
        {
            yield return ApiClient.ExecDataSet(baseUrl, sql, callback);
        }
        public static IEnumerator Animation(Action<DataTable> callback)
        {
            yield return ApiClient.AnimationTable(baseUrl, callback);
        }
        /// <summary>
        /// Like every other method, this asks the address currently stored in baseUrl, not a fixed
        /// central one.
        /// </summary>
        public static IEnumerator SelectServer(Action<string> callback)
        {
            yield return ApiClient.SelectServer(baseUrl, callback);
        }
        public static IEnumerator NewUser(string name, int ninja, Action<string> callback)
        {
            yield return ApiClient.NewUser(baseUrl, name, ninja, callback);
        }
        /// <summary>
        /// Logout and the parameterless Ping take no callback, so the caller gets no result from
        /// them here.
        /// </summary>
        public static IEnumerator Logout()
        {
            yield return ApiClient.Logout(baseUrl);
        }
        /// <summary>
        /// Unlike the ping inside SetSv, this one reuses the address already set and reports
        /// nothing back.
        /// </summary>
        public static IEnumerator Ping()
        {
            yield return ApiClient.Ping(baseUrl);
        }
        /// <summary>
        /// The battle wrappers from here on do no checking of their own. Ids, modes and stage
        /// numbers reach ApiClient exactly as passed, and the result row arrives only through the
        /// callback.
        /// </summary>
        public static IEnumerator GuildBattle(int targetUserId, Action<DataRow> callback)
        {
            yield return ApiClient.GuildBattle(baseUrl, targetUserId, callback);
        }
        public static IEnumerator PlunderBattle(int targetUserId, Action<DataRow> callback)
        {
            yield return ApiClient.PlunderBattle(baseUrl, targetUserId, callback);
        }
        public static IEnumerator RankBattle(int targetRankNo, Action<DataRow> callback)
        {
            yield return ApiClient.RankBattle(baseUrl, targetRankNo, callback);
        }
        public static IEnumerator PlunderList(Action<DataSet> callback)
        {
            yield return ApiClient.PlunderList(baseUrl, callback);
        }
        public static IEnumerator TailsBattle(int targetUserId, int beastId, int chipNo, Action<DataRow> callback)
        {
            yield return ApiClient.TailsBattle(baseUrl, targetUserId, beastId, chipNo, callback);
        }
        public static IEnumerator TrainBattle(int cave, int tier, int mode, int stageNo, Action<DataRow> callback)
        {
            yield return ApiClient.TrainBattle(baseUrl, cave, tier, mode, stageNo, callback);
        }
        public static IEnumerator UltimateBattle(int mode, int star, Action<DataRow> callback)
        {
            yield return ApiClient.UltimateBattle(baseUrl, mode, star, callback);
        }
        public static IEnumerator BossBattle(Action<DataRow> callback)
        {
            yield return ApiClient.BossBattle(baseUrl, callback);
        }
        public static IEnumerator GuildBossBattle(Action<DataRow> callback)
        {
            yield return ApiClient.GuildBossBattle(baseUrl, callback);
        }
        public static IEnumerator GuildInfo(Action<DataRow> callback)
        {
            yield return ApiClient.GuildInfo(baseUrl, callback);
        }
        public static IEnumerator GuildDonate(int type, Action<DataRow> callback)
        {
            yield return ApiClient.GuildDonate(baseUrl, type, callback);
        }
        public static IEnumerator GuildEmblems(Action<DataTable> callback)
        {
            yield return ApiClient.GuildEmblems(baseUrl, callback);
        }
        public static IEnumerator GuildEmblemSet(int ninja, Action<DataRow> callback)
        {
            yield return ApiClient.GuildEmblemSet(baseUrl, ninja, callback);
        }
        public static IEnumerator GuildEmblemBuy(int ninja, Action<DataRow> callback)
        {
            yield return ApiClient.GuildEmblemBuy(baseUrl, ninja, callback);
        }
        /// <summary>
        /// The callback here receives a DataTable rather than a single row, as with ItemRates
        /// below.
        /// </summary>
        public static IEnumerator UseItem(int item, int quantity, Action<DataTable> callback)
        {
            yield return ApiClient.UseItem(baseUrl, item, quantity, callback);
        }
        public static IEnumerator ItemRates(int item, Action<DataTable> callback)
        {
            yield return ApiClient.ItemRates(baseUrl, item, callback);
        }
        public static IEnumerator KeyOpen(int keyType, Action<DataRow> callback)
        {
            yield return ApiClient.KeyOpen(baseUrl, keyType, callback);
        }
        public static IEnumerator HouseDraw(int btn, Action<DataRow> callback)
        {
            yield return ApiClient.HouseDraw(baseUrl, btn, callback);
        }
        public static IEnumerator NinjaAscendInfo(int id, Action<DataRow> callback)
        {
            yield return ApiClient.NinjaAscendInfo(baseUrl, id, callback);
        }
        public static IEnumerator NinjaAscend(int id, int auto, Action<DataRow> callback)
        {
            yield return ApiClient.NinjaAscend(baseUrl, id, auto, callback);
        }
        public static IEnumerator FirstRechargeInfo(Action<DataRow> callback)
        {
            yield return ApiClient.FirstRechargeInfo(baseUrl, callback);
        }
        public static IEnumerator FirstRechargeClaim(int ninja, Action<DataRow> callback)
        {
            yield return ApiClient.FirstRechargeClaim(baseUrl, ninja, callback);
        }
        public static IEnumerator WorldWarRegister(Action<DataRow> callback)
        {
            yield return ApiClient.WorldWarRegister(baseUrl, callback);
        }
        /// <summary>
        /// This overload forwards a game id. The overload below calls the ApiClient variant that
        /// takes no id.
        /// </summary>
        public static IEnumerator Battle9vs9Log(int idGame, Action<DataRow> callback)
        {
            yield return ApiClient.Battle9vs9Log(baseUrl, idGame, callback);
        }
        public static IEnumerator Battle9vs9Log(Action<DataRow> callback)
        {
            yield return ApiClient.Battle9vs9Log(baseUrl, callback);
        }
        public static IEnumerator Battle9vs9Demo(Action<DataRow> callback)
        {
            yield return ApiClient.Battle9vs9Demo(baseUrl, callback);
        }
        /// <summary>
        /// The three int markers, the long lastDel marker and chatClosed are forwarded as given.
        /// The reply comes back as a string-keyed dictionary rather than a DataRow or table.
        /// </summary>
        public static IEnumerator ChatPoll(int lastWorld, int lastGuild, int lastDm, long lastDel, bool chatClosed, Action<Dictionary<string, object>> callback)
        {
            yield return ApiClient.ChatPoll(baseUrl, lastWorld, lastGuild, lastDm, lastDel, chatClosed, callback);
        }
        public static IEnumerator ChatSend(int type, int toUserId, string text, Action<DataRow> callback)
        {
            yield return ApiClient.ChatSend(baseUrl, type, toUserId, text, callback);
        }
        /// <summary>
        /// The block flag is forwarded together with userId in a single call. ChatBlocks below
        /// returns its result as a table.
        /// </summary>
        public static IEnumerator ChatBlock(int userId, bool block, Action<DataRow> callback)
        {
            yield return ApiClient.ChatBlock(baseUrl, userId, block, callback);
        }
        public static IEnumerator ChatBlocks(Action<DataTable> callback)
        {
            yield return ApiClient.ChatBlocks(baseUrl, callback);
        }
    }
}
