/*
 * Table-driven tests for InputValidator.IsValidEmail and for shared-core helpers. They cover how
 * RegionConnectionSettings maps its JSON fields and parses latency, and the three outcomes of the
 * TimeoutAfter extension.
 */
using System;
using System.Threading.Tasks;
using Dalrotia.VPN.Shared.Core;
using Newtonsoft.Json;
using Xunit;

namespace VPN.Tests
{
    public class InputValidatorTests
    {
        /// <summary>
        /// Rejected cases: a dot at the start or end of the local part, a double dot, a domain with
        /// no dot, a domain starting with a hyphen, and a missing @. A plus tag and a hyphenated
        /// subdomain are accepted.
        /// </summary>
        [Theory]
        [InlineData("ann@mail.example", true)]
        [InlineData("ann.lee+vpn@sub.mail-host.example", true)]
        [InlineData(".ann@mail.example", false)]
        [InlineData("ann.@mail.example", false)]
        [InlineData("ann..lee@mail.example", false)]
        [InlineData("ann@localhost", false)]
        [InlineData("ann@-mail.example", false)]
        [InlineData("ann mail.example", false)]
        public void IsValidEmail(string email, bool valid)
        {
            Assert.Equal(valid, InputValidator.IsValidEmail(email));
        }
    }

    public class SharedCoreTests
    {
        /// <summary>
        /// "45ms" yields 45 ms. Digits that do not lead, a JSON null, and 99999999999 (above int's
        /// maximum of 2147483647) all yield zero.
        /// </summary>
        [Theory]
        [InlineData("\"45ms\"", 45)]
        [InlineData("\"ms45\"", 0)]
        [InlineData("null", 0)]
        [InlineData("\"99999999999ms\"", 0)]
        public void RegionConnectionSettingsReadFromJsonTakeTheLatencysLeadingDigits(string latency, int milliseconds)
        {
            // The latency text is spliced in raw, so the "null" case is a JSON null rather than a
            // string.
            var settings = JsonConvert.DeserializeObject<RegionConnectionSettings>(
                "{\"id\":\"nl-ams\",\"name\":\"Amsterdam\",\"host\":\"ams.example\",\"port\":443,\"protocol\":\"https\",\"license_type\":\"free\",\"latency\":" + latency + "}");
            Assert.Equal(("nl-ams", "Amsterdam", "ams.example", 443, "https", "free"),
                (settings.Id, settings.Name, settings.Host, settings.Port, settings.Protocol, settings.LicenseType));
            Assert.Equal(TimeSpan.FromMilliseconds(milliseconds), settings.Latency);
        }

        [Fact]
        public async Task TimeoutAfterGivesTheResultInTime()
        {
            Assert.Equal(5, await Task.FromResult(5).TimeoutAfter(TimeSpan.FromSeconds(5)));
        }

        [Fact]
        public async Task TimeoutAfterThrowsTimeoutWhenTheTaskIsLate()
        {
            // The source is never completed, so this task never finishes, and the 50 ms limit must
            // raise TimeoutException.
            var late = new TaskCompletionSource<int>().Task;
            await Assert.ThrowsAsync<TimeoutException>(() => late.TimeoutAfter(TimeSpan.FromMilliseconds(50)));
        }

        [Fact]
        public async Task TimeoutAfterPassesOnTheTasksOwnException()
        {
            var failing = Task.FromException<int>(new InvalidOperationException("own"));
            // The task's own exception must come through with its type and message, not wrapped in
            // AggregateException.
            var e = await Assert.ThrowsAsync<InvalidOperationException>(() => failing.TimeoutAfter(TimeSpan.FromSeconds(5)));
            Assert.Equal("own", e.Message);
        }
    }
}
