/*
 * Puts the current time behind an abstract GetDateTime so it can be supplied as a dependency; the
 * system implementation returns the UTC time now.
 */
using System;

namespace LoginTC.Util.DateTimeFactory {
    public abstract class DateTimeFactory {
        public abstract DateTime GetDateTime();
    }

    /// <summary>
    /// The current UTC time.
    /// </summary>
    public class SystemDateTimeFactory : DateTimeFactory {
        public override DateTime GetDateTime() {
            return DateTime.UtcNow;
        }
    }
}
