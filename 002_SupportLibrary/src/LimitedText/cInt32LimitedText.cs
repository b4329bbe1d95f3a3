/*
 * Four classes keep a text value that must parse as an int, long, uint or ulong, and all follow
 * the same flow through the base class. Update or Refresh passes the text to UpdateLimitedText,
 * which parses it with the matching Convert method, clamps it to the optional Min and Max, and
 * stores the normalized string. The base class writes that string into any registered control.
 * Unlike the double variant they do not round. Their Min and Max can be changed after
 * construction, which re-runs the stored text through the new bounds.
 */
using System;
using System.Windows.Forms;

namespace SupportLibrary.LimitedText
{
    using Control = System.Windows.Forms.Control;
    /// <summary>
    /// Integer-limited text.
    /// </summary>
    public class cInt32LimitedText : cLimitedText
    {
        // Constructors.
        public cInt32LimitedText(int initial_value, int? min, int? max) : this(null, initial_value.ToString(), null, min, max)
        {

        }
        /// <summary>
        /// Numeric initial values pass a null failed text, so later unparsable input keeps the last
        /// stored text rather than replacing it.
        /// </summary>
        public cInt32LimitedText(Control control, int initial_value, int? min, int? max) : this(control, initial_value.ToString(), null, min, max)
        {

        }
        public cInt32LimitedText(string initial_text, string failed_text, int? min, int? max) : this(null, initial_text, failed_text, min, max)
        {

        }
        /// <summary>
        /// Bounds and failed text must be assigned before RegisterControl, because its closing
        /// Refresh already parses the initial text with them. An initial text of "abc" with a null
        /// failed text stays "abc", since there is no earlier value to fall back to.
        /// </summary>
        public cInt32LimitedText(Control control, string initial_text, string failed_text, int? min, int? max)
        {
            m_current_limited_text = initial_text;
            m_failed_text = failed_text;
            m_min = min;
            m_max = max;

            RegisterControl(control);
        }

        public int? Value
        {
            get
            {
                // The getter parses and clamps Text again on each read, so it returns null
                // whenever the stored text is a failed text that does not parse.
                return ConvertValue(Text);
            }
            set
            {
                if (value is null)
                {
                    Update(null);
                }
                else Update(value.ToString());
            }
        }

        public int? Min
        {
            get
            {
                return m_min;
            }
            set
            {
                // Refresh re-applies the bounds to the stored text. With text "50", setting Max to
                // 10 stores "10", and raising Max again later does not bring back 50.
                m_min = value;

                // Redo
                Refresh();
            }
        }
        public int? Max
        {
            get
            {
                return m_max;
            }
            set
            {
                m_max = value;

                // Redo
                Refresh();
            }
        }

        protected override string UpdateLimitedText(string new_limited_text)
        {
            int? value = ConvertValue(new_limited_text);
            if (value.HasValue)
            {
                // Storing the value's own string normalizes the text: " 007 " becomes "7".
                m_current_limited_text = value.ToString();
            }
            else if (m_failed_text != null)
            {
                m_current_limited_text = m_failed_text;
            }

            return m_current_limited_text;
        }

        private int? ConvertValue(string limited_text)
        {
            // Convert.ToInt32 returns 0 for a null string, so replacing null with an empty string
            // makes it throw and yield null instead.
            if (limited_text == null) limited_text = "";

            int? value = null;
            try
            {
                // Text such as "3.5" throws a format error and "3000000000" throws an overflow
                // error. Both are caught and give null, so out-of-range input counts as a failure
                // rather than being clamped to Max.
                value = Convert.ToInt32(limited_text);
            }
            catch
            {
                value = null;
            }

            // Apply limit.
            if (value != null)
            {
                // Min is applied before Max, so if Min exceeds Max the result is Max. With Min 10
                // and Max 5, 7 becomes 10 and then 5.
                if (m_min != null)
                {
                    if (value < m_min)
                    {
                        value = m_min;
                    }
                }
                if (m_max != null)
                {
                    if (value > m_max)
                    {
                        value = m_max;
                    }
                }
            }

            return value;
        }

        private string m_failed_text;
        private int? m_min;
        private int? m_max;
    }

    /// <summary>
    /// Integer-limited text.
    /// </summary>
    public class cInt64LimitedText : cLimitedText
    {
        // Constructors.
        public cInt64LimitedText(long initial_value, long? min, long? max) : this(null, initial_value.ToString(), null, min, max)
        {

        }
        public cInt64LimitedText(Control control, long initial_value, long? min, long? max) : this(control, initial_value.ToString(), null, min, max)
        {

        }
        public cInt64LimitedText(string initial_text, string failed_text, long? min, long? max) : this(null, initial_text, failed_text, min, max)
        {

        }
        /// <summary>
        /// The control may be null. Then updates only change the stored text, and no Enter, Leave
        /// or key handlers are attached.
        /// </summary>
        public cInt64LimitedText(Control control, string initial_text, string failed_text, long? min, long? max)
        {
            m_current_limited_text = initial_text;
            m_failed_text = failed_text;
            m_min = min;
            m_max = max;

            RegisterControl(control);
        }

        public long? Value
        {
            get
            {
                // Value parses Text anew instead of caching a number, so it reflects the bounds in
                // force at the time of the read.
                return ConvertValue(Text);
            }
            set
            {
                if (value is null)
                {
                    Update(null);
                }
                else Update(value.ToString());
            }
        }

        public long? Min
        {
            get
            {
                return m_min;
            }
            set
            {
                // Raising Min above the current number raises the stored text: "3" becomes "8"
                // after Min is set to 8. Setting Min to null leaves the text as it is.
                m_min = value;

                // Redo
                Refresh();
            }
        }
        public long? Max
        {
            get
            {
                return m_max;
            }
            set
            {
                m_max = value;

                // Redo
                Refresh();
            }
        }

        protected override string UpdateLimitedText(string new_limited_text)
        {
            long? value = ConvertValue(new_limited_text);
            if (value.HasValue)
            {
                // If parsing fails and no failed text was given, m_current_limited_text is
                // returned unchanged, so the control snaps back to its last stored text.
                m_current_limited_text = value.ToString();
            }
            else if (m_failed_text != null)
            {
                m_current_limited_text = m_failed_text;
            }

            return m_current_limited_text;
        }

        private long? ConvertValue(string limited_text)
        {
            // Mapping null to an empty string keeps Convert.ToInt64 from returning 0 for a missing
            // text.
            if (limited_text == null) limited_text = "";

            long? value = null;
            try
            {
                // Numbers beyond the long range, such as "9223372036854775808", overflow and are
                // caught. They then count as unparsable instead of clamping to Max.
                value = Convert.ToInt64(limited_text);
            }
            catch
            {
                value = null;
            }

            // Apply limit.
            if (value != null)
            {
                if (m_min != null)
                {
                    if (value < m_min)
                    {
                        value = m_min;
                    }
                }
                if (m_max != null)
                {
                    if (value > m_max)
                    {
                        value = m_max;
                    }
                }
            }

            return value;
        }

        private string m_failed_text;
        private long? m_min;
        private long? m_max;
    }

    /// <summary>
    /// Integer-limited text.
    /// </summary>
    public class cUInt32LimitedText : cLimitedText
    {
        // Constructors.
        public cUInt32LimitedText(uint initial_value, uint? min, uint? max) : this(null, initial_value.ToString(), null, min, max)
        {

        }
        public cUInt32LimitedText(Control control, uint initial_value, uint? min, uint? max) : this(control, initial_value.ToString(), null, min, max)
        {

        }
        public cUInt32LimitedText(string initial_text, string failed_text, uint? min, uint? max) : this(null, initial_text, failed_text, min, max)
        {

        }
        /// <summary>
        /// As in the other variants, the bounds are stored first so that the Refresh inside
        /// RegisterControl normalizes the initial text with them.
        /// </summary>
        public cUInt32LimitedText(Control control, string initial_text, string failed_text, uint? min, uint? max)
        {
            m_current_limited_text = initial_text;
            m_failed_text = failed_text;
            m_min = min;
            m_max = max;

            RegisterControl(control);
        }

        public uint? Value
        {
            get
            {
                return ConvertValue(Text);
            }
            set
            {
                if (value is null)
                {
                    Update(null);
                }
                else Update(value.ToString());
            }
        }

        public uint? Min
        {
            get
            {
                return m_min;
            }
            set
            {
                m_min = value;

                // Redo
                Refresh();
            }
        }
        public uint? Max
        {
            get
            {
                return m_max;
            }
            set
            {
                // Refresh runs even when the stored text is a failed text. A failed text that
                // still does not parse is simply kept.
                m_max = value;

                // Redo
                Refresh();
            }
        }

        protected override string UpdateLimitedText(string new_limited_text)
        {
            uint? value = ConvertValue(new_limited_text);
            if (value.HasValue)
            {
                m_current_limited_text = value.ToString();
            }
            else if (m_failed_text != null)
            {
                m_current_limited_text = m_failed_text;
            }

            return m_current_limited_text;
        }

        private uint? ConvertValue(string limited_text)
        {
            if (limited_text == null) limited_text = "";

            uint? value = null;
            try
            {
                // A negative text such as "-1" overflows the unsigned conversion and is caught,
                // giving null. It is therefore treated as unparsable, even when Min is set, rather
                // than raised to Min.
                value = Convert.ToUInt32(limited_text);
            }
            catch
            {
                value = null;
            }

            // Apply limit.
            if (value != null)
            {
                // An unset Min or Max leaves that side open, so with both null any value from 0 to
                // uint.MaxValue passes unchanged.
                if (m_min != null)
                {
                    if (value < m_min)
                    {
                        value = m_min;
                    }
                }
                if (m_max != null)
                {
                    if (value > m_max)
                    {
                        value = m_max;
                    }
                }
            }

            return value;
        }

        private string m_failed_text;
        private uint? m_min;
        private uint? m_max;
    }

    /// <summary>
    /// Integer-limited text.
    /// </summary>
    public class cUInt64LimitedText : cLimitedText
    {
        // Constructors.
        public cUInt64LimitedText(ulong initial_value, ulong? min, ulong? max) : this(null, initial_value.ToString(), null, min, max)
        {

        }
        public cUInt64LimitedText(Control control, ulong initial_value, ulong? min, ulong? max) : this(control, initial_value.ToString(), null, min, max)
        {

        }
        public cUInt64LimitedText(string initial_text, string failed_text, ulong? min, ulong? max) : this(null, initial_text, failed_text, min, max)
        {

        }
        public cUInt64LimitedText(Control control, string initial_text, string failed_text, ulong? min, ulong? max)
        {
            m_current_limited_text = initial_text;
            m_failed_text = failed_text;
            m_min = min;
            m_max = max;

            RegisterControl(control);
        }

        public ulong? Value
        {
            get
            {
                return ConvertValue(Text);
            }
            set
            {
                if (value is null)
                {
                    Update(null);
                }
                else Update(value.ToString());
            }
        }

        public ulong? Min
        {
            get
            {
                return m_min;
            }
            set
            {
                // Lowering Min never changes a stored number that already parses, since clamping
                // only raises values below it.
                m_min = value;

                // Redo
                Refresh();
            }
        }
        public ulong? Max
        {
            get
            {
                return m_max;
            }
            set
            {
                m_max = value;

                // Redo
                Refresh();
            }
        }

        protected override string UpdateLimitedText(string new_limited_text)
        {
            ulong? value = ConvertValue(new_limited_text);
            if (value.HasValue)
            {
                // A successful parse replaces any failed text previously shown, so "20" typed over
                // a failed text is stored as "20" if it is within the bounds.
                m_current_limited_text = value.ToString();
            }
            else if (m_failed_text != null)
            {
                m_current_limited_text = m_failed_text;
            }

            return m_current_limited_text;
        }

        private ulong? ConvertValue(string limited_text)
        {
            if (limited_text == null) limited_text = "";

            ulong? value = null;
            try
            {
                // "-5" and numbers above ulong.MaxValue both throw here and become null, like any
                // text that is not an integer.
                value = Convert.ToUInt64(limited_text);
            }
            catch
            {
                value = null;
            }

            // Apply limit.
            if (value != null)
            {
                if (m_min != null)
                {
                    if (value < m_min)
                    {
                        value = m_min;
                    }
                }
                // Max is checked after Min, so a value raised to Min can still be lowered to Max
                // when the two bounds cross.
                if (m_max != null)
                {
                    if (value > m_max)
                    {
                        value = m_max;
                    }
                }
            }

            return value;
        }

        private string m_failed_text;
        private ulong? m_min;
        private ulong? m_max;
    }
}
