namespace PrintOrder.Tests
{
    public class PrintOrderTests
    {
        [Fact]
        public void EmptyFieldIsRefusedAndTheDialogStaysOpen()
        {
            Assert.Equal((DialogResult.Cancel, "", true), SignIn("demo", " "));
        }

        // Shows the real LoginForm on a UI thread, fills its boxes and clicks its button; a message box
        // that opens is noted by its caption and closed, and the dialog is closed once the click is over.
        static (DialogResult result, string box, bool enabled) SignIn(string username, string password)
        {
            (DialogResult, string, bool) outcome = default;
            var thread = new Thread(() =>
            {
                var form = new LoginForm();
                form.Controls["txtUsername"].Text = username;
                form.Controls["txtPassword"].Text = password;
                var button = (Button)form.Controls["btnLogin"];
                string box = null;
                var deadline = DateTime.Now.AddSeconds(30);
                var timer = new System.Windows.Forms.Timer { Interval = 100 };
                timer.Tick += (s, e) =>
                {
                    var other = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form);
                    if (other != null) { box = other.Text; other.Close(); }
                    else if (box != null && button.Enabled || DateTime.Now > deadline) form.Close();
                };
                form.Shown += (s, e) => { timer.Start(); button.PerformClick(); };
                var result = form.ShowDialog();
                timer.Dispose();
                outcome = (result, box, button.Enabled);
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            return outcome;
        }
    }
}
