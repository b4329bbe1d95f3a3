using System;
using System.Windows.Forms;

namespace SupportLibrary.LimitedText
{
    using Control = System.Windows.Forms.Control;
    /// <summary>
    /// Base limited text input class. Registers to Enter/Leave/PreviewKeyDown and provides a
    /// whole bunch of pre-assembled stuff. Then the registered control is updated without the
    /// need to refresh a single thing (i.e. it is automatic).
    /// </summary>
    public abstract class cLimitedText
    {
        protected Control m_control;

        /// <summary>
        /// The getter returns the cached accepted text, not the control's current text; the setter
        /// goes through the subclass's validation.
        /// </summary>
        public string Text
        {
            get
            {
                return m_current_limited_text;
            }
            set
            {
                Update(value);
            }
        }

        protected abstract string UpdateLimitedText(string new_limited_text);

        protected void Refresh()
        {
            Update(m_current_limited_text);
        }
        protected void Update(string text)
        {
            if (m_control == null)
            {
                // With no control, only the cached text is updated.
                UpdateLimitedText(text);
            }
            else m_control.Text = UpdateLimitedText(text);
        }
        /// <summary>
        /// Subclasses call this last in their constructor, after the limits are stored, because the
        /// refresh below already validates the initial text.
        /// </summary>
        protected void RegisterControl(Control control)
        {
            m_control = control;

            // At constructor we do not have control yet, so we need it here.
            if (m_control != null)
            {
                // Register event handlers.
                m_control.Enter += DoEnterCallback;
                m_control.Leave += DoLeaveCallback;
                m_control.PreviewKeyDown += DoPreviewKeyCallback;
            }

            // Initial refresh.
            Refresh();
        }


        /// <summary>
        /// Starts empty; derived constructors overwrite it with the initial text before the first
        /// refresh.
        /// </summary>
        protected string m_current_limited_text = "";


        // Events.
        private void DoEnterCallback(object sender, EventArgs e)
        {
            if (m_control != null)
            {
                // Whatever the user typed is validated and the accepted text written back.
                m_control.Text = UpdateLimitedText(m_control.Text);
            }
        }
        private void DoLeaveCallback(object sender, EventArgs e)
        {
            if (m_control != null)
            {
                m_control.Text = UpdateLimitedText(m_control.Text);
            }
        }
        private void DoPreviewKeyCallback(object sender, PreviewKeyDownEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                if (m_control != null)
                {
                    m_control.Text = UpdateLimitedText(m_control.Text);
                }
            }
        }
    }
}
