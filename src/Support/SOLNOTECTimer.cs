/*
 * A timer that calls back once, or every period when it repeats. Dispose cancels it and returns at
 * once, even from inside its own callback.
 */
using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class SOLNOTECTimer : IDisposable
    {
        private readonly Timer _timer;

        public SOLNOTECTimer(Action callback, int milliseconds, bool repeat, bool start)
        {
            _timer = new Timer(state => callback(), null,
                start ? milliseconds : Timeout.Infinite,
                repeat ? milliseconds : Timeout.Infinite);
        }

        public void Dispose()
        {
            // Timer.Dispose() without a wait handle does not wait for a callback that is running.
            _timer.Dispose();
        }
    }
}
