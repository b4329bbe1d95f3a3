/*
 * Wraps a TextBox in the Int32, Hex64 and Double limited-text classes. It checks that values are
 * shown on construction, and that entered text is clamped to the range or replaced if unparsable.
 */
using SupportLibrary.LimitedText;
using System;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Tests
{
    public class LimitedTextTests
    {
        // What the user typed is taken when the box loses the focus.
        static void Type(TextBox box, string text)
        {
            box.Text = text;
            // OnLeave is protected, so reflection calls it to raise Leave without moving real
            // focus.
            typeof(Control).GetMethod("OnLeave", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(box, new object[] { EventArgs.Empty });
        }

        [Fact]
        public void Int32BoxOnFormClampsTypedNumbersAndKeepsLastGoodText()
        {
            using (Form form = new Form())
            {
                TextBox box = new TextBox();
                form.Controls.Add(box);
                // Value 5 with a range of 0 to 10, as the clamping of 42 and -3 shows.
                cInt32LimitedText limited = new cInt32LimitedText(box, 5, 0, 10);
                Assert.Equal("5", box.Text);

                Type(box, "42");
                Assert.Equal("10", box.Text);
                Type(box, "-3");
                Assert.Equal("0", box.Text);
                Type(box, "7");
                // Unparsable text falls back to the last good value, 7.
                Type(box, "abc");
                Assert.Equal("7", box.Text);
                Assert.Equal(7, limited.Value);
            }
        }

        [Fact]
        public void Hex64BoxReadsBackItsOwnPrefix()
        {
            TextBox box = new TextBox();
            cHex64LimitedText limited = new cHex64LimitedText(box, 0xABC, null, null, 16, null);
            // Changing the prefix rewrites the text at once, and three nibbles suffice for 0xABC.
            limited.PreHex = "$";
            Assert.Equal("$ABC", box.Text);
            Assert.Equal(0xABCUL, limited.Value);
            Assert.Equal(3U, limited.NumberOfNibbles);

            Type(box, "zz");
            Assert.Equal("$ABC", box.Text);
        }

        [Fact]
        public void DoubleBoxClampsAndRoundsAndUsesItsFailedText()
        {
            TextBox box = new TextBox();
            cDoubleLimitedText limited = new cDoubleLimitedText(box, "3.456", "0", 0.0, 10.0, 1);
            // 3.456 to one decimal is 3.5, formatted in the current culture.
            Assert.Equal(3.5.ToString(), box.Text);
            limited.Text = "12.34";
            Assert.Equal("10", box.Text);
            limited.Text = "abc";
            // Unparsable text shows the failed text 0 given to the constructor.
            Assert.Equal("0", box.Text);
            limited.Value = 2.25;
            Assert.Equal(2.2, limited.Value);
        }
    }
}
