/*
 * Wraps the winmm multimedia timer. The constructor raises the system timer resolution to 1 ms and
 * starts a periodic timer that runs the given action each interval. Stop cancels the timer and
 * restores the resolution.
 */
using System;
using System.Windows;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace PeldaVio
{
    class HighPrecisionTimer
    {
        private delegate void TimerCallbackDelegate(int id, int msg, int user, int param1, int param2);
        /// <summary>
        /// Held in a field so the delegate handed to native code stays reachable as long as this
        /// object; a collected delegate would leave winmm calling freed code.
        /// </summary>
        private readonly TimerCallbackDelegate callbackDelegate;

        [DllImport("winmm.dll", EntryPoint = "timeSetEvent")]
        private static extern int timeSetEvent(int delay, int resolution,
            TimerCallbackDelegate handler, int user, int mode);


        [DllImport("winmm.dll", EntryPoint = "timeKillEvent")]
        private static extern int timeKillEvent(int id);
        [DllImport("winmm.dll", EntryPoint = "timeBeginPeriod")]
        private static extern int timeBeginPeriod(int period);
        [DllImport("winmm.dll", EntryPoint = "timeEndPeriod")]
        private static extern int timeEndPeriod(int period);

        private int timerId;

        public HighPrecisionTimer(int intervalMs, Action action)
        {
            callbackDelegate = (id, msg, user, param1, param2) => action();
            timeBeginPeriod(1);
            // Resolution is 1 ms and mode 1 is periodic. A zero id means no timer was created, and
            // Stop then does nothing.
            this.timerId = timeSetEvent(intervalMs, 1, callbackDelegate, 0, 1);
        }

        public void Stop()
        {
            if (this.timerId != 0)
            {
                timeKillEvent(this.timerId);
                timeEndPeriod(1);
                this.timerId = 0;
            }
        }
    }
}
