/*
 * Checks that SplashForm.SetStatus only takes effect once the form has been shown, and that it
 * clamps progress to 0–100.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace FenneVan.Tests
{
    public class SplashFormTests
    {
        [Fact]
        public void SetStatus_ShowsTextAndClampedProgress_OnceTheWindowExists()
        {
            using (var splash = new SplashForm())
            {
                // The status label is found by its initial text, which must match exactly.
                var status = splash.Controls.OfType<Label>().Single(l => l.Text == "Initializing launcher...");
                var bar = splash.Controls.OfType<ProgressBar>().Single();

                // Before Show the call changes nothing: the label keeps its text and the bar stays
                // at its initial 5.
                splash.SetStatus("Too early", 50);
                Assert.Equal("Initializing launcher...", status.Text);
                Assert.Equal(5, bar.Value);

                splash.Show();
                splash.SetStatus("Checking Java Runtime...", 15);
                Assert.Equal("Checking Java Runtime...", status.Text);
                Assert.Equal(15, bar.Value);

                // Out-of-range values are clamped: 130 gives 100 and -4 gives 0.
                splash.SetStatus("Over", 130);
                Assert.Equal(100, bar.Value);
                splash.SetStatus("Under", -4);
                Assert.Equal(0, bar.Value);
            }
        }
    }
}
