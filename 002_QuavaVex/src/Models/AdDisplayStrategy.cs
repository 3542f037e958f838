/*
 * Decides whether an ad may be shown and tallies how long it was really visible, as seconds per
 * calendar day over a rolling window of Lifetime days. The constructor restores the day counts
 * from JSON and rolls one random percentage per instance. ShouldDisplay checks that roll against
 * DisplayPercentage and the summed seconds against MaxDisplayTime. The three trigger methods set
 * shared visibility flags and call TrackDisplay. TrackDisplay opens a session when all flags are
 * true and, when one turns false, books the elapsed time and raises StoreData with the serialized
 * counts.
 */
using QuavaVex.ExtensionMethods;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace QuavaVex.Models
{
    public class AdDisplayStrategy
    {
        private static Logger _logger = LogManager.GetLogger("AdDisplayStrategy");

        public event EventHandler<StoreDataEventArgs> StoreData;

        public TimeSpan MaxDisplayTime { get; set; } = TimeSpan.MaxValue;
        public int DisplayPercentage { get; set; } = 100;
        public int Lifetime { get; set; } = 7;

        /// <summary>
        /// Time counts as displayed only while all three flags are true at once.
        /// </summary>
        private bool isDisplayed;
        private bool isFocused;
        private bool isActive;

        private Displays displays;
        /// <summary>
        /// DateTime.MaxValue means no session is open; TrackDisplay sets the start on the first
        /// visible moment and resets it after booking.
        /// </summary>
        private DateTime sessionStart = DateTime.MaxValue;
        /// <summary>
        /// Rolled once per instance in 1..100, so a given instance passes or fails the percentage
        /// check the same way on every call.
        /// </summary>
        private int sessionDisplayPercentage;
        private Random randomGenerator = new Random();
        private object _instanceLock = new object();
        private string name;

        [DataContract]
        private class Displays
        {
            /// <summary>
            /// Index 0 is the current day and index i is i days earlier; retireDisplays shifts
            /// entries as dates advance.
            /// </summary>
            [DataMember(IsRequired=true)]
            public int[] displaySecondsByDay;

            public Displays() : this(7) { }

            [DataMember(IsRequired=true)]
            public DateTime lastRecordedDisplay = DateTime.MinValue;

            public Displays(int lifetime)
            {
                displaySecondsByDay = Enumerable.Repeat(0, lifetime).ToArray();
            }
        }

        /// <summary>
        /// A non-empty stored array sets Lifetime to its length; empty data or a null parse result
        /// leaves a fresh array of Lifetime zeros.
        /// </summary>
        public AdDisplayStrategy(string data, string name)
        {
            this.name = name;
            if (!string.IsNullOrWhiteSpace(data))
            {
                displays = data.JsonNetDeserialize<Displays>();

                if (displays != null && displays.displaySecondsByDay.Length > 0)
                {
                    Lifetime = displays.displaySecondsByDay.Length;
                    Metrics.Instance.TrackDiagnostic(
                        "AvgAdDisplayMinsPerDay",
                        new Dictionary<string, string>() {
                            {"c_str1", this.name },
                            {"c_int1", Math.Round(displays.displaySecondsByDay.Average() / 60d).ToString() }
                        });
                }
            }
            if (displays == null)
            {
                displays = new Displays(Lifetime);
            }

            sessionDisplayPercentage = randomGenerator.Next(1, 101);
            // isActive starts true, so display and focus events alone are enough to start
            // counting.
            isActive = true;
        }

        public bool ShouldDisplay(DateTime? overrideNow = null)
        {
            DateTime now = overrideNow ?? DateTime.Now;

            // Example: with DisplayPercentage 30 and a roll of 45, this returns false on every
            // call.
            if (sessionDisplayPercentage > DisplayPercentage)
                return false;

            TimeSpan displayed;

            lock (_instanceLock)
            {
                // Shifts out stale days first so the sum covers only the window ending on now's
                // date.
                retireDisplays(now);

                displayed = new TimeSpan(0, 0, displays.displaySecondsByDay.Sum());
            }

            if (displayed >= MaxDisplayTime)
            {
                Metrics.Instance.TrackDiagnostic("CanceledAdDisplay", new Dictionary<string, string>() { { "c_str1", name }, { "c_str2", "OverMaxTime" }, { "c_int1", Math.Round(displayed.TotalMinutes).ToString() } });
                return false;
            }

            return true;
        }

        public void DisplayedTrigger(bool displayed, DateTime? overrideNow = null)
        {
            _logger.Debug("AdDisplayStrategy::DisplayedTrigger displayed={0} name={1}", displayed, name);

            lock (_instanceLock)
            {
                isDisplayed = displayed;
                TrackDisplay(overrideNow);
            }
        }

        public void FocusTrigger(bool focused, DateTime? overrideNow = null)
        {
            _logger.Debug("AdDisplayStrategy::FocusTrigger focus={0} name={1}", focused, name);

            lock (_instanceLock)
            {
                isFocused = focused;

                // Gaining focus also marks the ad active; losing focus leaves isActive unchanged.
                if(isFocused)
                {
                    isActive = true;
                }

                TrackDisplay(overrideNow);
            }
        }

        public void ActiveTrigger(bool active, DateTime? overrideNow = null)
        {
            _logger.Debug("AdDisplayStrategy::ActiveTrigger active={0} name={1}", active, name);

            lock (_instanceLock)
            {
                isActive = active;
                TrackDisplay(overrideNow);
            }
        }

        protected void TrackDisplay(DateTime? overrideNow = null)
        {
            // Callers already hold _instanceLock; this nested lock re-enters because Monitor locks
            // are reentrant.
            lock (_instanceLock)
            {
                bool displayed = isFocused && isDisplayed && isActive;
                DateTime now = overrideNow ?? DateTime.Now;

                if (displayed)
                {
                    // Repeated visible events keep the earliest start instead of restarting the
                    // session.
                    if (sessionStart > now)
                        sessionStart = now;
                }
                else
                {
                    // Time is booked only when a session is open; otherwise only the sentinel is
                    // reset.
                    if (now > sessionStart)
                    {
                        // Aligns index 0 with now's date before adding to it.
                        retireDisplays(now);

                        if (now.Date == sessionStart.Date)
                        {
                            var elapsed = now - sessionStart;
                            displays.displaySecondsByDay[0] += (int)(elapsed.TotalSeconds);
                        }
                        else
                        {
                            // Walks back from now one day per step: index 0 gets the time since
                            // midnight, whole days between are set to 86400, and the start day
                            // gets the time from start to midnight. Example: start 23:00 and end
                            // 01:30 the next day give index 0 += 5400 and index 1 += 3600. Days
                            // beyond Lifetime are not booked.
                            DateTime d = now;
                            for (int day = 0; d.Date >= sessionStart.Date && day < Lifetime; d -= new TimeSpan(24, 0, 0), day++)
                            {
                                if (d == now)
                                {
                                    displays.displaySecondsByDay[day] += (int)now.TimeOfDay.TotalSeconds;
                                }
                                else if (d.Date > sessionStart.Date)
                                {
                                    displays.displaySecondsByDay[day] = (int)new TimeSpan(24, 0, 0).TotalSeconds;
                                }
                                else
                                {
                                    displays.displaySecondsByDay[day] += (int)((sessionStart.Date + new TimeSpan(24, 0, 0)) - sessionStart).TotalSeconds;
                                }
                            }
                        }

                        // Marks now's date as recorded so retireDisplays does not shift again on
                        // the same date.
                        displays.lastRecordedDisplay = now;

                        // Subscribers receive the updated counts as JSON after every booked
                        // session.
                        StoreData?.Invoke(this, new StoreDataEventArgs() { Data = displays.JsonNetSerialize() });
                    }

                    sessionStart = DateTime.MaxValue;
                }
            }
        }

        protected void retireDisplays(DateTime now)
        {
            lock (_instanceLock)
            {
                // Shifts only on the first call of a later date; days is the number of slots to
                // move.
                if (displays.lastRecordedDisplay.Date < now.Date)
                {
                    int days = (now.Date - displays.lastRecordedDisplay.Date).Days;
                    var oldDisplays = displays.displaySecondsByDay;

                    displays.displaySecondsByDay = Enumerable.Repeat(0, Lifetime).ToArray();

                    // Example: Lifetime 7 and two days passed move old[0..4] to new[2..6] and drop
                    // old[5] and old[6]; seven or more days leave all zeros.
                    if (days < Lifetime)
                    {
                        int len = Lifetime - days;
                        // Caps the copy when the old array is shorter than Lifetime.
                        if (len > oldDisplays.Length)
                            len = oldDisplays.Length;

                        try
                        {
                            Array.Copy(oldDisplays, 0, displays.displaySecondsByDay, days, len);
                        }
                        catch (Exception){ }
                    }

                    displays.lastRecordedDisplay = now;
                }
            }
        }

        public class StoreDataEventArgs : EventArgs
        {
            public string Data { get; set; }
        }
    }
}
