/*
 * Keeps a single server base URL in a static field and forwards each call to ApiClient with it, so
 * callers never pass the URL themselves. SetSv swaps the URL through LocalApi.Map and then checks
 * it with ApiClient's health ping. Exec0 to Exec4 map to the nonquery, scalar, row, table and
 * dataset endpoints.
 */
using System;
using System.Collections;
using System.Data;
using UnityEngine;

namespace ConnectSv
{
    public class Connect0
    {
        public const string DefaultUrl = "https://ninja-server.example/api";

        /// <summary>
        /// Shared by every call in the class, and each coroutine reads it when it first runs. Once
        /// a SetSv has run, all later calls go to the new server.
        /// </summary>
        private static string baseUrl = LocalApi.Map("https://ninja-server.example/api");
        
        /// <summary>
        /// onResult gets true only if the health check succeeds, but the new URL is kept even when
        /// it fails.
        /// </summary>
        public static IEnumerator SetSv(string sv, Action<bool> onResult)
        {
            baseUrl = LocalApi.Map(sv);
            yield return OpenConnect(onResult);
        }
        
        // HTTP khong giu ket noi -> kiem tra bang request ping.
        public static IEnumerator OpenConnect(Action<bool> onResult)
        {
            yield return ApiClient.Ping(baseUrl, onResult);
        }
        
        // HTTP khong giu ket noi - giu ham de caller cu khong phai sua logic.
        public static void CloseConnect()
        {
        }
        
        /// <summary>
        /// Passes the "version" field as text. It passes null when no response arrives, the body is
        /// empty or not an object, or the field is missing or null.
        /// </summary>
        public static IEnumerator ServerVersion(Action<string> callback)
        {
            string result = null;
            yield return ApiClient.PostText(baseUrl, "/api/version", "{}", r => result = r);
            string version = null;
            if (!string.IsNullOrEmpty(result))
            {
                var dict = MiniJson.Parse(result) as System.Collections.Generic.Dictionary<string, object>;
                object v;
                if (dict != null && dict.TryGetValue("version", out v) && v != null)
                    version = v.ToString();
            }
            callback(version);
        }
        
        public static IEnumerator Login(string uname, string password, string rememberToken, string legacyPassHash, bool remember, Action<string> callback)
        {
            yield return ApiClient.Login(baseUrl, uname, password, rememberToken, legacyPassHash, remember, callback);
        }
        public static IEnumerator Register(string uname, string password, Action<string> callback)
        {
            yield return ApiClient.Register(baseUrl, uname, password, callback);
        }
        public static IEnumerator ChangePass(string oldPassword, string newPassword, Action<string> callback)
        {
            yield return ApiClient.ChangePass(baseUrl, oldPassword, newPassword, callback);
        }
        public static IEnumerator SaveContact(string email, string phone, Action<string> callback)
        {
            yield return ApiClient.SaveContact(baseUrl, email, phone, callback);
        }
        
        /// <summary>
        /// There is no callback, so failures go unnoticed.
        /// </summary>
        public static IEnumerator Exec0(string sql)
        {
            yield return ApiClient.ExecNonQuery(baseUrl, sql);
        }
        public static IEnumerator Animation(Action<DataTable> callback)
        {
            yield return ApiClient.AnimationTable(baseUrl, callback);
        }
        /// <summary>
        /// Exec1 to Exec4 yield a scalar string ("0" on failure), a row, a table and a dataset, the
        /// last three null when no response arrives.
        /// </summary>
        public static IEnumerator Exec1(string sql, Action<string> callback)
        {
            yield return ApiClient.ExecScalar(baseUrl, sql, callback);
        }
        public static IEnumerator Exec2(string sql, Action<DataRow> callback)
        {
            yield return ApiClient.ExecRow(baseUrl, sql, callback);
        }
        public static IEnumerator Exec3(string sql, Action<DataTable> callback)
        {
            yield return ApiClient.ExecTable(baseUrl, sql, callback);
        }
        // Nhieu result set.
        public static IEnumerator Exec4(string sql, Action<DataSet> callback)
        {
            yield return ApiClient.ExecDataSet(baseUrl, sql, callback);
        }
    }
}
