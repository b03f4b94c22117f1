/*
 * Checks two dialogs directly, each built, shown and clicked inside one Ui call on the main form's
 * thread. The input prompt keeps a blank reply unless one is allowed and counts a cancel or a
 * plain close as cancelled. The selection dialog returns only the ticked names.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using Xunit;

namespace QC4.Tests
{
    [Collection("app")]
    public class FormTests
    {
        private readonly AppFixture _app;
        public FormTests(AppFixture app) { _app = app; }

        [Fact]
        public void PromptRefusesABlankReplyUnlessAllowedAndCancelMarksCancelled()
        {
            _app.Ui(() =>
            {
                int closings = 0;
                var prompt = new FormUserInputPrompt { AllowBlankResponse = false, PromptText = "Why?" };
                // Counting FormClosing shows whether OK actually closed the prompt.
                prompt.FormClosing += (s, e) => closings++;
                prompt.Show();
                AppFixture.Press(prompt, "_buttonOK");
                // With a blank reply refused, OK neither closes nor hides the prompt.
                Assert.Equal(0, closings);
                Assert.True(prompt.Visible);
                ((TextBox)AppFixture.Field(prompt, "_textResponse")).Text = "Coffee";
                AppFixture.Press(prompt, "_buttonOK");
                Assert.Equal(1, closings);
                Assert.False(prompt.IsCancelled);
                Assert.Equal("Coffee", prompt.Response);

                var blank = new FormUserInputPrompt { AllowBlankResponse = true };
                blank.Show();
                AppFixture.Press(blank, "_buttonOK");
                Assert.False(blank.IsCancelled);
                // An allowed blank reply comes back as an empty string, not null.
                Assert.Equal("", blank.Response);

                var cancelled = new FormUserInputPrompt { AllowBlankResponse = true };
                cancelled.Show();
                AppFixture.Press(cancelled, "_buttonCancel");
                Assert.True(cancelled.IsCancelled);

                var closed = new FormUserInputPrompt();
                closed.Show();
                // Closing without pressing either button counts as cancelling.
                closed.Close();
                Assert.True(closed.IsCancelled);
            });
        }

        [Fact]
        public void SelectionReturnsOnlyTheTickedNamesAndCancelMarksCancelled()
        {
            _app.Ui(() =>
            {
                var selection = new FormUserSelection { Computers = new List<string> { "PC-A", "PC-B" }, Users = new List<string> { "Ann", "Bob", "Cy" } };
                selection.Show();
                ((CheckedListBox)AppFixture.Field(selection, "_listComputers")).SetItemChecked(1, true);
                var users = (CheckedListBox)AppFixture.Field(selection, "_listUsers");
                users.SetItemChecked(0, true);
                users.SetItemChecked(2, true);
                AppFixture.Press(selection, "_buttonOK");
                Assert.False(selection.IsCancelled);
                Assert.Equal(new[] { "PC-B" }, selection.SelectedComputers);
                Assert.Equal(new[] { "Ann", "Cy" }, selection.SelectedUsers);

                var cancelled = new FormUserSelection { Computers = new List<string> { "PC-A" }, Users = new List<string>() };
                cancelled.Show();
                AppFixture.Press(cancelled, "_buttonCancel");
                Assert.True(cancelled.IsCancelled);
            });
        }
    }
}
