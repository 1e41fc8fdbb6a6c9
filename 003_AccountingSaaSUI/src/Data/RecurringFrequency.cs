/*
 * Repeat intervals for recurring entries: once a month or once a year.
 */
namespace AccountingSaaS.UI.Data;

public enum RecurringFrequency
{
    Monthly,
    Yearly
}
