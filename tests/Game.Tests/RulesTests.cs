/*
 * Checks that ClientVersion.IsOlderThan compares dotted version parts as whole numbers, trims
 * spaces and answers false for malformed or null input, and that LocalApi redirects server
 * addresses to a loopback http address only while its PlayerPrefs toggle is on.
 */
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
            // A part that is not a number makes the whole answer false.
            Assert.False(ClientVersion.IsOlderThan("26.x.1"));
            Assert.False(ClientVersion.IsOlderThan(null));
        }

        [Fact]
        public void LocalApiMapsOnlyWithTheToggleOn()
        {
            // On its first call, Run.ServerUp also points PlayerPrefs at a fresh temporary file
            // before the toggle is set here.
            Run.ServerUp();
            PlayerPrefs.SetInt(LocalApi.EditorKey, 0);
            Assert.Equal("https://game.example/api", LocalApi.MapWeb("https://game.example/api"));
            PlayerPrefs.SetInt(LocalApi.EditorKey, 1);
            Assert.StartsWith("http://127.0.0.1", LocalApi.Map("https://game-server.example/api"));
        }
    }
}
