/*
 * Checks that a RoomTalkDetector and a RoomTalkAdvertiser set to the same protocol find each
 * other. One registered room must show up as a single host with the same name, address, port and
 * password, and must disappear after the advertiser stops.
 */
using System.Collections.Generic;
using UDTalkServer.Common;
using Xunit;

namespace UDTalk.Tests
{
    public class AdvertiserTests
    {
        [Fact]
        public void DetectorFindsAdvertisedRoomsAndLosesThemAfterStop()
        {
            Dictionary<string, List<Dictionary<string, string>>> seen = null;
            int events = 0;
            var detector = new RoomTalkDetector { Protocol = "_roomtalk" };
            detector.HostsInfoReceived = (d, hosts) => { seen = new Dictionary<string, List<Dictionary<string, string>>>(hosts); events++; };
            detector.Start("", 51947);
            var advertiser = new RoomTalkAdvertiser { Protocol = "_roomtalk" };
            try
            {
                advertiser.Regist("会議室", "host", "127.0.0.1", 50001, "pw");
                advertiser.Start();
                Assert.True(Wait.Until(() => seen != null && seen.Count == 1));
                var host = Assert.Single(Assert.Single(seen.Values));
                Assert.Equal("会議室", host["name"]);
                Assert.Equal("127.0.0.1", host["addressString"]);
                Assert.Equal("50001", host["portNo"]);
                Assert.Equal("pw", host["password"]);

                advertiser.Stop();
                Assert.True(Wait.Until(() => seen.Count == 0));
                // Exactly two HostsInfoReceived calls are expected, one for the room appearing and
                // one for it leaving, so any extra report with no change fails the test.
                Assert.Equal(2, events);
            }
            finally
            {
                // Runs even when an assertion failed earlier, which means Stop is called a second
                // time on the passing path.
                advertiser.Stop();
                detector.Stop();
            }
        }
    }
}
