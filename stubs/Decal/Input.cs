// Stand-in for Decal's input timers (Decal.Interop.Input): not the real Decal. A started timer fires
// on each frame of the game's loop once its interval has passed; each frame is 16 ms of game time.
using System.Collections.Generic;

namespace Decal.Interop.Input {
    public interface Timer {
        void Start(int interval);
        void Stop();
    }

    public delegate void TimeoutEventHandler(Timer source);

    public class TimerClass : Timer {
        private const int FrameMilliseconds = 16;
        private static readonly List<TimerClass> started = new List<TimerClass>();
        private static long now;

        private int interval;
        private long due;

        public event TimeoutEventHandler Timeout;

        public void Start(int interval) {
            this.interval = interval;
            due = now + interval;
            if (!started.Contains(this)) { started.Add(this); }
        }

        public void Stop() {
            started.Remove(this);
        }

        internal static void RunFrame() {
            now += FrameMilliseconds;
            foreach (TimerClass timer in started.ToArray()) {
                if (started.Contains(timer) && timer.due <= now) {
                    timer.due = now + timer.interval;
                    if (timer.Timeout != null) { timer.Timeout(timer); }
                }
            }
        }
    }
}
