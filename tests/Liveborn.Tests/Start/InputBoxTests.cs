/*
 * Checks that a secure input box from the shared forms library opens an Android dialog whose
 * EditText uses the password input variation.
 */
using System.Linq;
using Android.App;
using Android.OS;
using Android.Text;
using Android.Widget;
using Xunit;
using Zalrevel.NeoBeat.Forms.Views.InputBox;

namespace Liveborn.Tests.Start
{
    [Collection("Start")]
    public class InputBoxTests
    {
        [Fact]
        public void ASecureInputBoxMasksWhatIsTyped()
        {
            using (new StartedApp())
            {
                Looper.MainLooper.Send(() => new InputBoxDefinition("PIN", null, "OK", "Cancel", isSecure: true).Show());
                AlertDialog dialog = null;
                StartedApp.WaitUntil(() => (dialog = AlertDialog.Open.LastOrDefault(d => d.Title == "PIN")) != null);
                Assert.True(((EditText)dialog.View).InputType.HasFlag(InputTypes.TextVariationPassword));
                // Dismisses the dialog so it does not stay open for later tests.
                dialog.Click("Cancel");
            }
        }
    }
}
