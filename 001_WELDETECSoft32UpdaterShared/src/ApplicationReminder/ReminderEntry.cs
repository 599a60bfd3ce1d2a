/*
 * Holds one reminder: the time it last fired and how often it repeats, and works out when it is
 * next due by adding a fixed period to that time. It derives from EventArgs, so an entry can be
 * passed as an event payload. Postpone and UniqueIdentificator are plain settable values, and the
 * constructor leaves them at false and 0.
 */
using System;
using WELDETEC.Soft32Updater.Shared.ApplicationSettings;

namespace WELDETEC.Soft32Updater.Shared.ApplicationReminder
{
    public class ReminderEntry : EventArgs
    {
        private Frequency frequency;
        private DateTime timestampOfLastOccurency;
        private bool postpone;
        private int uniqueIdentificator;

        public ReminderEntry(DateTime lastOccurency, Frequency frequency)
        {
            this.timestampOfLastOccurency = lastOccurency;
            this.frequency = frequency;
        }

        public bool Postpone
        { 
            get { return postpone; }
            set { postpone = value; }
        }

        public int UniqueIdentificator
        {
            get { return uniqueIdentificator; }
            set { uniqueIdentificator = value; }
        }

        public Frequency Frequency
        {
            get { return frequency; }
            set { frequency = value; }
        }

        /// <summary>
        /// Recomputed on every read, so a change to Frequency or TimeStampOfLastOccurency moves it
        /// at once; for a Weekly entry last fired on day 0 at 08:00 it returns day 7 at 08:00.
        /// </summary>
        public DateTime TimeStampOfNewOccurency
        {
            get { return this.timestampOfLastOccurency + GetFrequencyPeriod(this.frequency); }
        }

        public DateTime TimeStampOfLastOccurency
        {
            get { return timestampOfLastOccurency; }
            set { timestampOfLastOccurency = value; }
        }

        /// <summary>
        /// Monthly is a flat 30 days, not a calendar month. Any Frequency outside the three cases
        /// throws, and since the TimeStampOfNewOccurency getter calls this, reading that property
        /// is where the error appears.
        /// </summary>
        private static TimeSpan GetFrequencyPeriod(Frequency frequency)
        {
            switch (frequency)
            {
                case Frequency.Daily:
                    return new TimeSpan(1, 0, 0, 0);
                case Frequency.Weekly:
                    return new TimeSpan(7, 0, 0, 0);
                case Frequency.Monthly:
                    return new TimeSpan(30, 0, 0, 0);
                default:
                    throw new ArgumentOutOfRangeException("frequency", "Unknown Frequency");
            }
        }
    }
}
