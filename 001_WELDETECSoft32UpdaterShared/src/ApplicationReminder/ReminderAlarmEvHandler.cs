/*
 * Callback shape for reminder alarms: handlers receive the ReminderEntry concerned.
 */
namespace WELDETEC.Soft32Updater.Shared.ApplicationReminder
{
    public delegate void ReminderAlarmEvHandler(ReminderEntry entry);
}
