namespace RenreRa.Web.Services;

/// <summary>
/// The effective "today" for the current request - the real, un-overridden date and
/// whether an override is active.
/// </summary>
public sealed class WorkingDateContext
{
    /// <summary>The real, un-overridden date.</summary>
    public DateOnly ActualToday { get; private set; }

    /// <summary>The date the rest of the app sees: the override date if one is set, else <see cref="ActualToday"/>.</summary>
    public DateOnly Today { get; private set; }

    /// <summary>
    /// True whenever an override date is supplied, even if it equals the actual date.
    /// </summary>
    public bool IsOverridden { get; private set; }

    public void Populate(DateOnly actualToday, DateOnly? overrideDate)
    {
        ActualToday = actualToday;
        // With no override both properties hold the same date, so code reading Today never needs a
        // null check.
        Today = overrideDate ?? actualToday;
        IsOverridden = overrideDate.HasValue;
    }
}
