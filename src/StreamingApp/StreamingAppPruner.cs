/*
 * Runs pruning on a timer. Each tick stops the timer, rereads the static interval, prunes
 * streaming apps, cleans stale wrappers, and then restarts the timer. The interval starts at half
 * the configured turnkey removal time and can be changed through the static field between ticks.
 */
using System;
using System.Threading;
using TurnKeyEcoSpaceWithModelFromServer;

namespace StreamingApp;

class StreamingAppPruner
{
    /// <summary>
    /// Milliseconds, reread at each tick, so a new value takes effect from the next restart. The
    /// constructor replaces the default of 300.
    /// </summary>
    public static int IntervalForServerSidePruning = 300;

    System.Timers.Timer _timerForServerSidePruning = new System.Timers.Timer();

    public StreamingAppPruner()
    {
        // Half the removal setting, in milliseconds; e.g. 20 minutes gives 10 minutes, which is
        // 600000.
        IntervalForServerSidePruning = (int)TimeSpan.FromMinutes(TurnkeySettingFromFile.TurnKeySetting_RemoveTurnkeyAppAfterMinutes / 2.0).TotalMilliseconds;
        _timerForServerSidePruning.Interval = StreamingAppPruner.IntervalForServerSidePruning;
        _timerForServerSidePruning.Elapsed += (s, e) =>
        {
            _timerForServerSidePruning.Stop();
            _timerForServerSidePruning.Interval = IntervalForServerSidePruning;
            // Waits at most 1 ms for the lock on this pruner object.
            if (Monitor.TryEnter(this, 1))
            {
                try
                {
                    StreamingAppInstance.PruneApps();
                    TurnKeyEcoSpaceCreator.Singleton.CleanStaleWrappers();
                }
                finally
                {
                    Monitor.Exit(this);
                    // The timer restarts only when the lock was taken, so a failed TryEnter leaves
                    // the timer stopped; a pass that throws still restarts it.
                    _timerForServerSidePruning.Start();
                }
            }
        };
        _timerForServerSidePruning.Interval = StreamingAppPruner.IntervalForServerSidePruning;
        _timerForServerSidePruning.Start();
    }
}
