/*
 * Holds four call flags (ringing, in call, on hold, muted) behind one private lock, so each
 * single-flag read or write, and the all-false Reset, is atomic against the others. Reading
 * several flags one after another is not covered by one lock, so another thread's change can land
 * between two reads.
 */
namespace CallControl.Plugin.Teams
{
    public class CallStateInfo
    {
        public bool Ringing
        {
            get { lock (stateLock) { return ringing; } }
            set { lock (stateLock) { ringing = value; } }
        }
        public bool InCall
        {
            get { lock (stateLock) { return inCall; } }
            set { lock (stateLock) { inCall = value; } }
        }
        public bool OnHold
        {
            get { lock (stateLock) { return onHold; } }
            set { lock (stateLock) { onHold = value; } }
        }
        public bool Muted
        {
            get { lock (stateLock) { return muted; } }
            set { lock (stateLock) { muted = value; } }
        }

        public void Reset()
        {
            lock (stateLock)
            {
                ringing = false;
                inCall = false;
                onHold = false;
                muted = false;
            }
        }

        private bool ringing;
        private bool inCall;
        private bool onHold;
        private bool muted;
        private readonly object stateLock = new object();
    }

}
