using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;

namespace WELDETEC.Soft32Updater.Shared.ApplicationReminder
{
    /// <summary>
    /// Represents a collection of <see cref="ReminderEntry"/> objects.
    /// </summary>
    public class Reminder
    {

        #region Fields
        /// <summary>
        /// Keys are the entries' UniqueIdentificator values; sorting keeps the largest id last,
        /// which AddEntry relies on.
        /// </summary>
        private readonly SortedDictionary<int, ReminderEntry> reminderEntries = new SortedDictionary<int, ReminderEntry>();
        /// <summary>
        /// Occurs when <see cref="ReminderEntry"/> fires.
        /// </summary>
        public event ReminderAlarmEvHandler ReminderAlarm;
        private readonly object padlockObject = new object();
        private Timer reminderCheckTimer = null;
        #endregion Fields

        #region Methdos

        /// <summary>
        /// Adds a <see cref="ReminderEntry"/> element into the collection.
        /// </summary>
        /// <param name="reminderEntry"><see cref="ReminderEntry"/> element to add to the collection.</param>
        /// <returns>
        /// The index of the newly added element.
        /// </returns>
        /// <exception cref="System.ArgumentNullException">Provided argument is null.</exception>
        public int AddEntry(ReminderEntry reminderEntry)
        {
            if (reminderEntry == null)
            {
                throw new ArgumentNullException("reminderEntry");
            }
            int position;
            lock (padlockObject)
            {
                // The new id is the last (largest) id plus one, so ids grow: with ids 0, 1 and 4
                // the next is 5. Ids freed by removal are reused only once the collection is
                // empty, when numbering starts again at 0.
                position = this.reminderEntries.Count > 0 ? this.reminderEntries.Values.Last().UniqueIdentificator + 1 : 0;
                reminderEntry.UniqueIdentificator = position;
                this.reminderEntries.Add(reminderEntry.UniqueIdentificator, reminderEntry);
                // The timer is one-shot and is re-enabled after each check, even one whose handler
                // throws. It is created again only when there is none, for example after Clear.
                if (this.reminderCheckTimer == null)
                {
                    this.InitializeTimers();
                }
            }
            return position;
        }

        /// <summary>
        /// Gets the entry with the given id.
        /// </summary>
        /// <param name="uniqueIdentificator">The unique identificator of ReminderEntry.</param>
        /// <returns>An instance of <see cref="ReminderEntry"/> object if an entry with given unique identificator is in the collection; otherwise returns null</returns>
        public ReminderEntry GetEntry(int uniqueIdentificator)
        {
            ReminderEntry entry;
            // Reads without the lock, unlike the methods that change the entries and the timer
            // callback.
            this.reminderEntries.TryGetValue(uniqueIdentificator, out entry);
            return entry;
        }

        /// <summary>
        /// Removes entry from the collection of reminder entries.
        /// </summary>
        /// <param name="uniqueIdentificator">The unique identificator of ReminderEntry.</param>
        public void RemoveEntry(int uniqueIdentificator)
        {
            lock (padlockObject)
            {
                this.reminderEntries.Remove(uniqueIdentificator);
            }
        }

        /// <summary>
        /// Bereitet die Variable für die Verwendung wieder vor.
        /// </summary>
        public void Clear()
        {
            // Drops all entries and tears the timer down; the next AddEntry builds a new one.
            lock (padlockObject)
            {
                this.reminderEntries.Clear();
                if (this.reminderCheckTimer != null)
                {
                    this.reminderCheckTimer.Enabled = false;
                    this.reminderCheckTimer.Elapsed -= new ElapsedEventHandler(this.reminderCheck_Elapsed);
                    this.reminderCheckTimer.Dispose();
                    this.reminderCheckTimer = null;
                }
            }
        }
        #endregion Methdos

        #region Private methods
        /// <summary>
        /// Initializes the timers.
        /// </summary>
        private void InitializeTimers()
        {
            this.reminderCheckTimer = new Timer();
            // 300 * 1000 ms is 5 minutes between checks.
            this.reminderCheckTimer.Interval = 300 * 1000;
            // One-shot, so a slow check cannot overlap the next; the handler re-arms it when it
            // finishes.
            this.reminderCheckTimer.AutoReset = false;
            this.reminderCheckTimer.Elapsed += new ElapsedEventHandler(this.reminderCheck_Elapsed);
            this.reminderCheckTimer.Enabled = true;
        }

        /// <summary>
        /// Handles the Elapsed event of the reminderCheck control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Timers.ElapsedEventArgs"/> instance containing the event data.</param>
        private void reminderCheck_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Handlers run while the lock is held, so a handler that calls AddEntry on another
            // thread would deadlock. The loop goes over a copy of the entries, so AddEntry or
            // RemoveEntry on the same thread, which re-enter the lock, do not break it.
            lock (this.padlockObject)
            {
                try
                {
                    foreach (ReminderEntry entry in this.reminderEntries.Values.ToList())
                    {
                        if (IsOverdue(entry))
                        {
                            // Cleared before raising the alarm so a handler can set it to defer this
                            // occurrence; if it is still false afterwards, the occurrence is recorded
                            // as handled now.
                            entry.Postpone = false;
                            if (this.ReminderAlarm != null)
                            {
                                this.ReminderAlarm(entry);
                            }
                            if (!entry.Postpone)
                            {
                                entry.TimeStampOfLastOccurency = DateTime.Now;
                            }
                        }
                    }
                }
                finally
                {
                    // Re-armed even when a handler throws. After Clear there is no timer until the
                    // next AddEntry.
                    if (this.reminderCheckTimer != null)
                    {
                        this.reminderCheckTimer.Enabled = true;
                    }
                }
            }
        }

        /// <summary>
        /// Determines whether <see cref="ReminderEntry"/> is overdue.
        /// </summary>
        /// <param name="entry">The reminder entry.</param>
        /// <returns>
        /// 	<c>true</c> if entry is overdue, otherwise <c>false</c>.
        /// </returns>
        private static bool IsOverdue(ReminderEntry entry)
        {
            DateTime now = DateTime.Now;
            // Due once the current local time reaches the scheduled time, including any time in
            // the past.
            if (now >= entry.TimeStampOfNewOccurency)
            {
                return true;
            }
            return false;
        }
        #endregion Private methods
    }
}
