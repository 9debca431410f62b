/*
 * Measures milliseconds since Start against a limit. Start records DateTime.Now and marks the
 * timer active; isTimeOut is true only while the timer is active and more than TimeOut
 * milliseconds have passed, and Stop clears the flag but keeps the start time.
 */
using System;

namespace PosInterface
{
    class CsTimer
    {
        bool _started;
        long _timeOut;
        DateTime _time;

        public long TimeOut
        {
            get { return _timeOut; }
            set { _timeOut = value; }
        }


        public CsTimer(long timeout)
        {
            _timeOut = timeout;
            _started = false;
        }
        public CsTimer()
        {
            _started = false;
        }
        public void Start()
        {
            _started = true;
            _time = DateTime.Now;
        }
        public void Stop()
        {
            _started = false;
        }

        public bool isTimeOut()
        {
            return _started && ElapsedTime() > _timeOut;
        }
        public bool isActive()
        {
            return _started;
        }

        public long ElapsedTime()
        {
            TimeSpan span = DateTime.Now - _time;

            return (long)span.TotalMilliseconds;

        }

        /// <summary>
        /// Ignores the active flag and floors at 1: TimeOut 5000 with 6200 ms elapsed gives -1200,
        /// which is returned as 1.
        /// </summary>
        public long RemainTime()
        {
            TimeSpan span = DateTime.Now - _time;
            long val = TimeOut - (long)span.TotalMilliseconds;
            if (val < 1)
                val = 1;

            return val;

        }

    }
}
