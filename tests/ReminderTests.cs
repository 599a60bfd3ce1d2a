/*
 * Runs Reminder's periodic check at once through reflection instead of waiting for its timer. The
 * tests cover alarms for due entries, postponing, a handler that removes an entry or throws, and
 * the period of each frequency. Each test calls Clear on its reminder at the end.
 */
using System;
using System.Reflection;
using WELDETEC.Soft32Updater.Shared.ApplicationReminder;
using WELDETEC.Soft32Updater.Shared.ApplicationSettings;
using Xunit;

public class ReminderTests
{
    // The reminder's timer fires every five minutes; the test runs its check at once.
    private static void Check(Reminder reminder)
    {
        // The private handler is found by name, and a null sender and null event arguments are
        // passed. Invoke wraps anything the check throws in a TargetInvocationException.
        typeof(Reminder).GetMethod("reminderCheck_Elapsed", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(reminder, new object[] { null, null });
    }

    [Fact]
    public void OverdueEntryRaisesTheAlarmAndAPostponedOneStaysDue()
    {
        var reminder = new Reminder();
        // Daily from two days ago was due yesterday, and weekly from eight days ago was due
        // yesterday. Monthly from one day ago is due in 29 days, so it raises no alarm.
        var overdue = new ReminderEntry(DateTime.Now.AddDays(-2), Frequency.Daily);
        var postponed = new ReminderEntry(DateTime.Now.AddDays(-8), Frequency.Weekly);
        var notDue = new ReminderEntry(DateTime.Now.AddDays(-1), Frequency.Monthly);
        int overdueId = reminder.AddEntry(overdue);
        int postponedId = reminder.AddEntry(postponed);
        reminder.AddEntry(notDue);
        var alarms = new System.Collections.Generic.List<int>();
        reminder.ReminderAlarm += entry =>
        {
            alarms.Add(entry.UniqueIdentificator);
            entry.Postpone = entry.UniqueIdentificator == postponedId;
        };

        Check(reminder);
        // Alarms arrive in the order the entries were added.
        Assert.Equal(new[] { overdueId, postponedId }, alarms);
        // An entry that is not postponed moves its next occurrence into the future. The postponed
        // entry stays due, so the second check alarms only that one.
        Assert.True(overdue.TimeStampOfNewOccurency > DateTime.Now);

        alarms.Clear();
        Check(reminder);
        Assert.Equal(new[] { postponedId }, alarms);
        reminder.Clear();
    }

    [Fact]
    public void AHandlerThatRemovesAnEntryOrThrowsLeavesTheTimerRunning()
    {
        var reminder = new Reminder();
        int first = reminder.AddEntry(new ReminderEntry(DateTime.Now.AddDays(-2), Frequency.Daily));
        reminder.AddEntry(new ReminderEntry(DateTime.Now.AddDays(-2), Frequency.Daily));
        int third = reminder.AddEntry(new ReminderEntry(DateTime.Now.AddDays(-2), Frequency.Daily));
        reminder.ReminderAlarm += entry =>
        {
            // The handler for the first entry removes the third, and the second entry's handler
            // throws. Nothing the check does is allowed to leave the timer stopped.
            if (entry.UniqueIdentificator != first)
                throw new TimeoutException();
            reminder.RemoveEntry(third);
        };
        // The timer is one-shot: when its check runs, it is off.
        var timer = (System.Timers.Timer)typeof(Reminder).GetField("reminderCheckTimer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(reminder);
        // Switched off to match the state of the one-shot timer while its check is running.
        timer.Enabled = false;

        var error = Assert.Throws<TargetInvocationException>(() => Check(reminder));
        Assert.IsType<TimeoutException>(error.InnerException);
        Assert.Null(reminder.GetEntry(third));
        // The timer is on again although the check ended with an exception.
        Assert.True(timer.Enabled);
        reminder.Clear();
    }

    [Fact]
    public void FrequencyPeriods()
    {
        // A fixed date keeps the expected dates exact: Daily adds 1 day, Weekly 7 and Monthly 30,
        // while Never throws when the next date is read.
        var start = new DateTime(2026, 1, 1);
        Assert.Equal(start.AddDays(1), new ReminderEntry(start, Frequency.Daily).TimeStampOfNewOccurency);
        Assert.Equal(start.AddDays(7), new ReminderEntry(start, Frequency.Weekly).TimeStampOfNewOccurency);
        Assert.Equal(start.AddDays(30), new ReminderEntry(start, Frequency.Monthly).TimeStampOfNewOccurency);
        Assert.Throws<ArgumentOutOfRangeException>(() => new ReminderEntry(start, Frequency.Never).TimeStampOfNewOccurency);
    }
}
