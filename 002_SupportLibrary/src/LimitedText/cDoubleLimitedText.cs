/*
 * Keeps a text value that must parse as a double, optionally tied to a WinForms control through
 * the base class. Every change goes through UpdateLimitedText, which parses the text, clamps it to
 * the optional bounds, rounds it, and stores the normalized string. The base class then writes
 * that string into the registered control.
 */
using System;
using System.Windows.Forms;

namespace SupportLibrary.LimitedText
{
    using Control = System.Windows.Forms.Control;
    /// <summary>
    /// Double-limited text.
    /// </summary>
    public class cDoubleLimitedText : cLimitedText
    {
        // Constructors.
        public cDoubleLimitedText(double initial_value, double? min, double? max, int? round_digits) : this(null, initial_value.ToString(), null, min, max, round_digits)
        {

        }
        public cDoubleLimitedText(Control control, double initial_value, double? min, double? max, int? round_digits) : this(control, initial_value.ToString(), null, min, max, round_digits)
        {

        }
        public cDoubleLimitedText(string initial_text, string failed_text, double? min, double? max, int? round_digits) : this(null, initial_text, failed_text, min, max, round_digits)
        {

        }
        /// <summary>
        /// The fields are set before RegisterControl because it ends with Refresh, which already
        /// runs the initial text through UpdateLimitedText with these bounds. So an initial text of
        /// "12" with max 5 shows as "5".
        /// </summary>
        public cDoubleLimitedText(Control control, string initial_text, string failed_text, double? min, double? max, int? round_digits)
        {
            m_current_limited_text = initial_text;
            m_failed_text = failed_text;
            m_min = min;
            m_max = max;
            m_round_digits = round_digits;

            RegisterControl(control);
        }

        public double? Value
        {
            get
            {
                return ConvertValue(Text);
            }
            set
            {
                // Setting null goes through the same path as an empty text. It fails to parse, so
                // the stored text becomes the failed text or stays as it was; it is not cleared.
                if (value is null)
                {
                    Update(null);
                }
                else Update(value.ToString());
            }
        }

        /// <summary>
        /// When parsing fails and no failed text was given, the previous text is kept. Typing "abc"
        /// into a control therefore reverts it to the last stored value.
        /// </summary>
        protected override string UpdateLimitedText(string new_limited_text)
        {
            double? value = ConvertValue(new_limited_text);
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

        private double? ConvertValue(string limited_text)
        {
            if (limited_text == null) limited_text = "";

            double? value = null;
            try
            {
                value = Convert.ToDouble(limited_text);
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

                // Rounding runs after clamping: 7.256 with bounds 0 to 10 and one digit gives 7.3.
                if (m_round_digits !=  null)
                {
                    value = Math.Round(value.Value, m_round_digits.Value);
                }

            }

            return value;
        }

        private string m_failed_text;
        private double? m_min;
        private double? m_max;
        private int? m_round_digits;
    }
}
