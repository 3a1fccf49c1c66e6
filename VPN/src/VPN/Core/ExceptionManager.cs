/*
 * Static helpers that report exceptions and messages to Sentry. Extra data is attached under the
 * key "data", messages are sent at Info level, and CaptureMessageAsUser also sets the user id and
 * email for that one event. Each helper then starts a flush limited to two seconds without
 * awaiting it, so callers do not wait for delivery.
 */
using System;
using Sentry;

namespace VPN.Core
{
    public class ExceptionManager
    {
        public static void CaptureException(Exception ex)
        {
            SentrySdk.CaptureException(ex);
            SentrySdk.FlushAsync(TimeSpan.FromSeconds(2));
        }
        
        public static void CaptureExceptionWithExtraData(Exception ex, object extraData)
        {
            SentrySdk.CaptureException(ex, scope =>
            {
                scope.SetExtra("data", extraData);
            });
            SentrySdk.FlushAsync(TimeSpan.FromSeconds(2));
        }
        
        /// <summary>
        /// The two branches differ only in whether extra data is attached; a null extraData adds no
        /// "data" entry.
        /// </summary>
        public static void CaptureMessageAsUser(string identifier, string email, string message, object extraData = null)
        {
            if(extraData == null) {
                SentrySdk.CaptureMessage(message, scope => {
                    scope.User = new Sentry.SentryUser
                    {
                        Id = identifier,
                        Email = email
                    };
                }, SentryLevel.Info);
            } else {
                SentrySdk.CaptureMessage(message, scope => {
                    scope.User = new Sentry.SentryUser
                    {
                        Id = identifier,
                        Email = email
                    };
                    scope.SetExtra("data", extraData);
                }, SentryLevel.Info);
            }
            SentrySdk.FlushAsync(TimeSpan.FromSeconds(2));
        }
        
        public static void CaptureMessage(string message, object extraData = null)
        {
            if(extraData == null) {
                SentrySdk.CaptureMessage(message, SentryLevel.Info);
            } else {
                SentrySdk.CaptureMessage(message, scope => {
                    scope.SetExtra("data", extraData);
                }, SentryLevel.Info);
            }
            SentrySdk.FlushAsync(TimeSpan.FromSeconds(2));
        }
    }
}
