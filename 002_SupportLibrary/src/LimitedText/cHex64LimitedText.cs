/*
 * Keeps a hexadecimal number typed into a text control in a normalized form: upper case, prefixed,
 * optionally zero-padded and clamped to Min and Max. New text reaching UpdateLimitedText first
 * goes to GetHexKeyString, which strips the prefix and keeps at most MaxNumberOfNibbles digits.
 * ConvertValue then parses and clamps it, and the result is written back with the PreHex prefix.
 * Text that cannot be parsed becomes the failure text, if one was given. Value and NumberOfNibbles
 * re-run the same conversion on the current Text, and the limit setters call Refresh after storing
 * the new value.
 */
using System;
using System.Windows.Forms;
using System.Globalization;
using SupportLibrary.Threading;

namespace SupportLibrary.LimitedText
{
	using Control = System.Windows.Forms.Control;
	public class cHex64LimitedText : cLimitedText
	{
		/// <summary>
		/// Holds candidate widths that are tried in order, and the digits are padded to the first
		/// width that is at least as long as they are. For {4, 8}, 3 digits become 4 and 6 digits
		/// become 8.
		/// </summary>
		protected uint[] m_extend_to_number_of_nibbles;

		/// <summary>
		/// When this is null, unparsable input leaves the previous text unchanged.
		/// </summary>
		private string m_failed_text;
		private UInt64? m_min;
		private UInt64? m_max;

		public UInt64? Value
		{
			get
			{
				UInt32 number_of_nibbles = 0;
				UInt64? value = ConvertValue(Text, out number_of_nibbles);
				return value;
			}
			set
			{
				if (value == null)
				{
					this.Update(null);
				}
				else
				{
					// Passes plain upper-case hex digits, with no prefix or padding.
					this.Update(value.Value.ToString("X"));
				}
			}
		}

		public UInt64? Min
		{
			get
			{
				return (this.m_min);
			}
			set
			{
				this.m_min = value;
				Refresh();
			}
		}

		public UInt64? Max
		{
			get
			{
				return (this.m_max);
			}
			set
			{
				this.m_max = value;
				Refresh();
			}
		}

		public UInt32 MaxNumberOfNibbles
		{
			get
			{
				return (this.m_max_number_nibbles);
			}
			set
			{
				this.m_max_number_nibbles = value;
				// The width is clamped to 1 to 16, because a UInt64 holds 16 hex digits. For
				// example, 20 becomes 16 and 0 becomes 1.
				if (this.m_max_number_nibbles > 16)
				{
					this.m_max_number_nibbles = 16;
				}
				if (this.m_max_number_nibbles < 1)
				{
					this.m_max_number_nibbles = 1;
				}
				Refresh();
			}
		}

		public UInt32 NumberOfNibbles
		{
			get
			{
				UInt32 number_of_nibbles = 0;
				UInt64? value = ConvertValue(Text, out number_of_nibbles);
				return (number_of_nibbles);
			}
		}

		public UInt32[] ExtendToNumberOfNibbles
		{
			get
			{
				return (this.m_extend_to_number_of_nibbles);
			}
			set
			{
				this.m_extend_to_number_of_nibbles = value;
				Refresh();
			}
		}

		public string PreHex
		{
			get
			{
				return (this.m_pre_hex_text);
			}
			set
			{
				// A null prefix is ignored. An empty one is allowed and turns off stripping of the
				// configured prefix.
				if (value != null)
				{
					this.m_pre_hex_text = value;
					Refresh();
				}
			}
		}

		protected string m_pre_hex_text = "0x";
		private UInt32 m_max_number_nibbles = 16;

		///////

		public cHex64LimitedText(UInt64 initial_value, UInt64? min, UInt64? max, UInt32 max_number_nibbles, UInt32[] extend_to_number_of_nibbles) : this(null, initial_value.ToString("X"), null, min, max, max_number_nibbles, extend_to_number_of_nibbles) { }

		public cHex64LimitedText(Control control, UInt64 initial_value, UInt64? min, UInt64? max, UInt32 max_number_nibbles, UInt32[] extend_to_number_of_nibbles) : this(control, initial_value.ToString("X"), null, min, max, max_number_nibbles, extend_to_number_of_nibbles) { }

		public cHex64LimitedText(string initial_text, string failed_text, UInt64? min, UInt64? max, UInt32 max_number_nibbles, UInt32[] extend_to_number_of_nibbles) : this(null, initial_text, failed_text, min, max, max_number_nibbles, extend_to_number_of_nibbles) { }

		public cHex64LimitedText(Control control, string initial_text, string failed_text, UInt64? min, UInt64? max, UInt32 max_number_nibbles, UInt32[] extend_to_number_of_nibbles)
    {
      // The field is set directly, without going through UpdateLimitedText.
      this.m_current_limited_text = initial_text;

      this.m_failed_text = failed_text;
      this.m_min = min;
      this.m_max = max;
      this.m_max_number_nibbles = max_number_nibbles;
      if (this.m_max_number_nibbles > 16)
      {
        this.m_max_number_nibbles = 16;
      }
      if (this.m_max_number_nibbles < 1)
      {
        this.m_max_number_nibbles = 1;
      }
      this.m_extend_to_number_of_nibbles = extend_to_number_of_nibbles;

      this.RegisterControl(control);
    }

    protected override string UpdateLimitedText(string new_limited_text)
		{
			UInt32 number_of_nibbles = 0;
			UInt64? value = ConvertValue(new_limited_text, out number_of_nibbles);
			if (value != null)
			{
				// The digit count from parsing becomes the format width, so padding added by
				// GetHexKeyString survives. For example, "ff" with extend {4} becomes "00FF",
				// which is 4 nibbles, and is shown as "0x00FF". A clamped value wider than that
				// width is still printed in full.
				m_current_limited_text = m_pre_hex_text + value.Value.ToString("X" + number_of_nibbles.ToString());
			}
			else if (m_failed_text != null)
			{
				m_current_limited_text = m_failed_text;
			}
			return m_current_limited_text;
		}

		/// <summary>
		/// Returns null with zero nibbles on failure. This includes text that is empty after prefix
		/// stripping, because UInt64.Parse rejects an empty string.
		/// </summary>
		private UInt64? ConvertValue(string limited_text, out UInt32 number_of_nibbles)
		{
			if (limited_text == null)
			{
				limited_text = "";
			}
			limited_text = GetHexKeyString(limited_text);

			UInt64? ret_val = null;
			number_of_nibbles = 0;
			try
			{
				ret_val = UInt64.Parse(limited_text, NumberStyles.HexNumber);
				number_of_nibbles = (UInt32)limited_text.Length;
			}
			catch
			{
				ret_val = null;
				number_of_nibbles = 0;
			}

			// Min is applied before Max, so if Min is greater than Max the result is Max.
			if (ret_val != null)
			{
				if (this.m_min != null)
				{
					if (ret_val < this.m_min)
					{
						ret_val = this.m_min;
					}
				}

				if (this.m_max != null)
				{
					if (ret_val > this.m_max)
					{
						ret_val = this.m_max;
					}
				}
			}

			return (ret_val);
		}

		private string GetHexKeyString(string text)
		{
			text = text.ToUpperInvariant();
			// The configured prefix is matched case-insensitively. Failing that, "0X" or a lone
			// "X" is stripped instead.
			if (this.m_pre_hex_text.Length > 0 && text.StartsWith(this.m_pre_hex_text.ToUpperInvariant()))
			{
				text = text.Substring(this.m_pre_hex_text.Length);
			}
			else if (text.StartsWith("0X"))
			{
				text = text.Substring(2);
			}
			else if (text.StartsWith("X"))
			{
				text = text.Substring(1);
			}
			// Excess digits are dropped from the left, keeping the low-order ones. With 4 nibbles,
			// "12345" becomes "2345".
			while (text.Length > this.m_max_number_nibbles)
			{
				text = text.Remove(0, 1);
			}

			if (this.m_extend_to_number_of_nibbles != null)
			{
				if (this.m_extend_to_number_of_nibbles.Length > 0)
				{
					foreach (UInt32 number_of_nibbles in this.m_extend_to_number_of_nibbles)
					{
						if (text.Length <= number_of_nibbles)
						{
							while (text.Length < number_of_nibbles)
							{
								text = "0" + text;
							}
							break;
						}
					}
				}
			}

			return (text);
		}
	}
}
