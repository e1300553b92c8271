namespace BoxCar.Core;

/// <summary>"2d", "3h", "14m" — how the UI shows an event's age. Pure, so the breakpoints are
/// testable where the UI is not.</summary>
public static class RelativeTime
{
    public static string Format(DateTimeOffset? when, DateTimeOffset now)
    {
        if (when is null)
        {
            // No timestamp shows as an empty cell rather than a made-up age.
            return "";
        }

        var age = now - when.Value;
        // A timestamp in the future gives a negative age and also lands here as "now".
        if (age < TimeSpan.FromMinutes(1))
        {
            return "now";
        }

        if (age < TimeSpan.FromHours(1))
        {
            return $"{(int)age.TotalMinutes}m";
        }

        if (age < TimeSpan.FromDays(1))
        {
            return $"{(int)age.TotalHours}h";
        }

        if (age < TimeSpan.FromDays(7))
        {
            return $"{(int)age.TotalDays}d";
        }

        if (age < TimeSpan.FromDays(30))
        {
            // Casts truncate, so 13 days shows as 1w and 29 days as 4w.
            return $"{(int)(age.TotalDays / 7)}w";
        }

        if (age < TimeSpan.FromDays(365))
        {
            // Months are counted as 30 days, so 59 days shows as 1mo.
            return $"{(int)(age.TotalDays / 30)}mo";
        }

        return $"{(int)(age.TotalDays / 365)}y";
    }
}
