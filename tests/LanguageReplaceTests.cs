/*
 * Builds a form with a button inside a panel and a label beside it. It checks that
 * cLanguageReplace replaces the texts of the form and of nested controls from the resources of the
 * type it is given.
 */
using SupportLibrary.LanguageReplace;
using System.Windows.Forms;
using Xunit;

namespace Tests
{
    // The translations are LanguageReplaceTests.resx, embedded as this class's resources.
    public class LanguageReplaceTests
    {
        [Fact]
        public void ControlsAreTranslatedFromAResource()
        {
            using (Form form = new Form())
            {
                form.Text = "Start";
                Panel panel = new Panel();
                Button stop = new Button();
                stop.Text = "Stop";
                Label other = new Label();
                other.Text = "Other";
                panel.Controls.Add(stop);
                form.Controls.Add(panel);
                form.Controls.Add(other);

                cLanguageReplace.Replace(form, typeof(LanguageReplaceTests));

                Assert.Equal("Beginnen", form.Text);
                Assert.Equal("Anhalten", stop.Text);
                // A text with no resource entry stays unchanged.
                Assert.Equal("Other", other.Text);
            }
        }
    }
}
