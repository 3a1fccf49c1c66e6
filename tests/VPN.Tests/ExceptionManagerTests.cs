/*
 * Checks that ExceptionManager's capture helpers attach user data and the "data" extra only to the
 * event each call creates. Sentry is initialised with a BeforeSend callback that records every
 * event.
 */
using System;
using System.Collections.Generic;
using Sentry;
using VPN.Core;
using Xunit;

namespace VPN.Tests
{
    public class ExceptionManagerTests
    {
        [Fact]
        public void ExtraDataAndUserGoOnlyOnTheirOwnEvent()
        {
            var events = new List<SentryEvent>();
            using (SentrySdk.Init(o =>
            {
                o.Dsn = "http://key@127.0.0.1:9/1";
                o.SendClientReports = false;
                // Returning null drops each event after it is recorded, so nothing is sent to the
                // DSN.
                o.SetBeforeSend((e, hint) => { events.Add(e); return null; });
            }))
            {
                ExceptionManager.CaptureMessageAsUser("device", "ann@mail.example", "login failed", new { email = "ann@mail.example" });
                ExceptionManager.CaptureExceptionWithExtraData(new InvalidOperationException("boom"), new { url = "page" });
                ExceptionManager.CaptureMessage("plain");
            }
            // One event per capture call, in call order.
            Assert.Equal(3, events.Count);
            Assert.Equal(("device", "ann@mail.example"), (events[0].User.Id, events[0].User.Email));
            Assert.True(events[0].Extra.ContainsKey("data"));
            Assert.IsType<InvalidOperationException>(events[1].Exception);
            Assert.True(events[1].Extra.ContainsKey("data"));
            // The user set for the first event must not carry over to the second.
            Assert.Null(events[1].User.Email);
            // A plain message gets no "data" extra.
            Assert.False(events[2].Extra.ContainsKey("data"));
        }
    }
}
