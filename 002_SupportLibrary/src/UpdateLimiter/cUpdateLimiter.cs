/*
 * Throttles a callback. The first Update runs it at once and opens a one-shot Windows Forms timer
 * window, and further Updates inside the window are only recorded. When the timer ticks, the
 * callback runs once more if any Updates were recorded or UpdateOnLimitRelease is set. A Windows
 * Forms timer ticks through the message loop of the thread that created it, so Update belongs on a
 * UI thread. ForceUpdate bypasses the window entirely, and ForceBlock opens a window without
 * calling back.
 */
using System;
using System.Threading;
using SupportLibrary.Delegates;
using System.Windows.Forms;

namespace SupportLibrary.UpdateLimiter
{
    public class cUpdateLimiter
    {

        /// <summary>
        /// Milliseconds, where 0 disables limiting so every Update calls back directly. The setter
        /// clamps negatives to 0, while the constructors store the value as given, and a negative
        /// value also opens no window.
        /// </summary>
        private int m_update_limiter_duration = 100;
        /// <summary>
        /// update limiter duration, if changed keep this value >= 50 ms 
        /// </summary>
        public int UpdateLimiterDuration
        {
            get { return m_update_limiter_duration; }
            set 
            {
                if ( value < 0 )
                {
                    value = 0;
                }

                m_update_limiter_duration = value; 
            }
        }

        private bool m_update_on_limit_release = false;
        /// <summary>
        /// update on limit release, update will be started at the end of update limiter duration 
        /// </summary>
        public bool UpdateOnLimitRelease
        {
            get
            {
                return m_update_on_limit_release;
            }
            set
            {
                m_update_on_limit_release = value;
            }
        }

        private dVoidMethod OnUpdate;
        public event dVoidMethod UpdateCallback
        {
            add
            {
                OnUpdate += value;
            }
            remove
            {
                OnUpdate -= value;
            }
        }


        public cUpdateLimiter(int limiter_duration, bool update_on_limit_release)
        {
            m_update_limiter_duration = limiter_duration;
            m_update_on_limit_release = update_on_limit_release;
            OnUpdate = null;
        }
        
        public cUpdateLimiter(int limiter_duration, bool update_on_limit_release, dVoidMethod update_callback)
        {
            m_update_limiter_duration = limiter_duration;
            m_update_on_limit_release = update_on_limit_release;
            OnUpdate = update_callback;
        }

        private System.Windows.Forms.Timer m_update_limiter_timer = null;
        private bool m_update_request_pending = false;

        void UpdateLimiterCheck(object sender, EventArgs e)
        {
            // this timer should execute only once
            if ( m_update_limiter_timer != null )
            {
                // Stopping and clearing the timer ends the window, so the next Update opens a new
                // one. The null check ignores a tick that arrives after the window was already
                // cleared.
                m_update_limiter_timer.Stop();
                m_update_limiter_timer = null;
                // Example with 100 ms: Update at 0 ms calls back and starts the timer, and Updates
                // at 30 and 60 ms only set the pending flag. The tick near 100 ms then calls back
                // once for both.
                if ( (m_update_request_pending == true) || (m_update_on_limit_release == true) )
                {
                    m_update_request_pending = false;
                    if ( OnUpdate != null )
                    {
                        OnUpdate();
                    }
                }
            }
        }

        private void Update(bool ignore_block, bool ignore_update)
        {
            // update limiter, keep the same block time
            if ( ignore_block == false )
            {
                // skip this update, but remember it for later
                if ( m_update_limiter_timer != null )
                {
                    m_update_request_pending = true;
                    return;
                }

                // Opening a new window discards any stale pending flag.
                m_update_request_pending = false;

                if ( m_update_limiter_duration > 0 )
                {
                    m_update_limiter_timer = new System.Windows.Forms.Timer();
                    m_update_limiter_timer.Interval = m_update_limiter_duration;
                    m_update_limiter_timer.Tick += new EventHandler(UpdateLimiterCheck);
                    m_update_limiter_timer.Start();
                }
            }

            // ForceUpdate reaches this call with the window logic skipped, so it neither opens a
            // window nor clears a pending request. ForceBlock skips only this call.
            if ( (OnUpdate != null) && (ignore_update == false) )
            {
                OnUpdate();
            }
        }

        public void Update()
        {
            Update(false, false);
        }

        public void ForceUpdate()
        {
            Update(true, false);
        }

        public void ForceBlock()
        {
            Update(false, true);
        }

    }
}
