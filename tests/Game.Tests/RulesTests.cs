using System.Collections.Generic;
using ConnectSv;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class RulesTests
    {
        [Fact]
        public void ClientVersionComparesPartsAsNumbers()
        {
            Assert.True(ClientVersion.IsOlderThan("26.11.05"));
            Assert.True(ClientVersion.IsOlderThan("26.12"));
            Assert.True(ClientVersion.IsOlderThan(" 27.1.0 "));
            Assert.False(ClientVersion.IsOlderThan("26.11.04"));
            Assert.False(ClientVersion.IsOlderThan("26.9.30"));   // 9 < 11 as numbers, though "9" sorts after "1"
            Assert.False(ClientVersion.IsOlderThan("26.11"));     // reads as 26.11.0
            Assert.False(ClientVersion.IsOlderThan("26"));
            Assert.False(ClientVersion.IsOlderThan("26.x.1"));
            Assert.False(ClientVersion.IsOlderThan(null));
        }

        [Fact]
        public void MiniJsonReadsNestedValuesAndRefusesBrokenText()
        {
            var d = (Dictionary<string, object>)MiniJson.Parse(
                " {\"a\":{\"b\":[1,-2.5,true,null,\"x\\\"y\\u00e9\\n\"]},\"e\":[],\"n\":1e3} ");
            var list = (List<object>)((Dictionary<string, object>)d["a"])["b"];
            Assert.Equal(1L, list[0]);
            Assert.Equal(-2.5, list[1]);
            Assert.Equal(true, list[2]);
            Assert.Null(list[3]);
            Assert.Equal("x\"yé\n", list[4]);
            Assert.Empty((List<object>)d["e"]);
            Assert.Equal(1000, System.Convert.ToInt32(d["n"]));
            Assert.Null(MiniJson.Parse("{\"a\":1"));
            Assert.Null(MiniJson.Parse("[1,]"));
            Assert.Null(MiniJson.Parse("{} x"));
        }

        [Fact]
        public void MiniJsonEscapeStringRoundTrips()
        {
            string s = "say \"hi\"\\ \n\t\u0001 Việt";
            string lit = MiniJson.EscapeString(s);
            Assert.StartsWith("\"", lit);
            Assert.Equal(s, MiniJson.Parse(lit));
            Assert.Equal("{\"sql\":\"x\"}", "{\"sql\":" + MiniJson.EscapeString("x") + "}");
        }

        [Fact]
        public void SqlStrQuotesAndDoublesQuotes()
        {
            Assert.Equal("N'O''Brien; DROP'", Sql.Str("O'Brien; DROP"));
            Assert.Equal("N''", Sql.Str(""));
            Assert.Equal("NULL", Sql.Str(null));
        }

        [Fact]
        public void LocalApiMapsOnlyWithTheToggleOn()
        {
            Run.ServerUp();
            PlayerPrefs.SetInt(LocalApi.EditorKey, 0);
            Assert.Equal("https://game.example/api", LocalApi.MapWeb("https://game.example/api"));
            PlayerPrefs.SetInt(LocalApi.EditorKey, 1);
            Assert.StartsWith("http://127.0.0.1", LocalApi.Map("https://game-server.example/api"));
        }
    }
}
