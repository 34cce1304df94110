/*
 * Runs PrintOrder's real sign-in dialog and main window against live servers and checks what they
 * show, what they log and what the server still lists as pending. Every form is built, clicked and
 * read through OnUi on one background UI thread. Each test starts an OrderServer process, a bare
 * HttpListener or no server at all on the single loopback URL the static constructor publishes. It
 * places orders by POST /api/orders and polls with WaitFor until the window's status or log shows
 * the expected outcome. Tests in this class share that port and the static Program fields, so each
 * server is disposed before the next one starts.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json;

namespace PrintOrder.Tests
{
    public class PrintOrderTests
    {
        // One UI thread for the whole run: Mono posts every await's continuation in the forms to the
        // thread that first made a control, so that thread pumps messages for as long as the tests run.
        static readonly Control ui = StartUiThread();

        /// <summary>
        /// Publishes the shared URL in ORDERS_BASE_URL before any test builds a form; reading Url
        /// also fixes the port once for the whole run.
        /// </summary>
        static PrintOrderTests() => Environment.SetEnvironmentVariable("ORDERS_BASE_URL", OrderServer.Url);

        [Fact]
        public void EmptyFieldIsRefusedAndTheDialogStaysOpen()
        {
            // The password is one space and no server is running, so the expected empty caption,
            // not the network-error caption, shows the refusal comes before any request.
            Assert.Equal((DialogResult.Cancel, "", true), SignIn("demo", " "));
        }

        [Fact]
        public void SignInTakesTheServersBusinessAndAWrongPasswordIsRefused()
        {
            using var server = new OrderServer();
            // The server answers a wrong password with 401; this is expected to give the caption
            // shown here and a button that is enabled again.
            Assert.Equal((DialogResult.Cancel, "خطا", true), SignIn("demo", "wrong"));
            // Clears the value an earlier MainWindow may have set, so the next check proves that
            // the sign-in itself wrote it.
            Program.BusinessId = 0;
            // A null caption means no message box opened, so the dialog must have ended with OK by
            // itself before the 30 s deadline.
            Assert.Equal((DialogResult.OK, null, true), SignIn("demo", "demo123"));
            Assert.Equal((1, "Demo Restaurant"), (Program.BusinessId, Program.BusinessName));
        }

        [Fact]
        public void MainWindowConnectsThenPrintsAndConfirmsAPendingOrder()
        {
            using var server = new OrderServer();
            // The order is placed before the window joins the hub group, so no push reaches it and
            // only the pending poll can find it.
            var id = server.PlaceOrder();
            using var window = new MainWindow();
            WaitFor(() => window.Status == "Connected (Online)");
            WaitFor(() => window.Log.Contains($"Order {id} confirmed."));
            Assert.Contains($"Order {id} Printed.", window.Log);
            // The server's pending list leaves out printed orders, so "[]" shows the confirm
            // reached it.
            Assert.Equal("[]", server.Pending());
        }

        [Fact]
        public void AnOrderPlacedWhileConnectedIsPushedPrintedAndConfirmed()
        {
            using var server = new OrderServer();
            using var window = new MainWindow();
            WaitFor(() => window.Status == "Connected (Online)");
            // The window is already in group "1", so the server pushes ReceiveOrder with this id.
            var id = server.PlaceOrder();
            WaitFor(() => window.Log.Contains($"Order {id} confirmed."));
            Assert.Contains($"SignalR: New Order {id} Notification.", window.Log);
            Assert.Equal("[]", server.Pending());
        }

        [Fact]
        public void AnUnreachableServerIsReportedAndTheWindowsStayOpen()
        {
            // With nothing listening, both the dialog and the window must report the failure
            // rather than close.
            Assert.Equal((DialogResult.Cancel, "خطای شبکه", true), SignIn("demo", "demo123"));
            using var window = new MainWindow();
            WaitFor(() => window.Status == "Connection Failed (Retrying...)");
            WaitFor(() => window.Log.Contains("API Check Error"));
        }

        [Fact]
        public void TheManualButtonChecksForPendingOrdersByItself()
        {
            using var window = new MainWindow();
            // With no server, the start and each 10 s tick log an API error. Right after the first tick,
            // the click has the server to itself: the next tick would connect before it checked.
            WaitFor(() => Regex.Matches(window.Log, "API Check Error").Count == 2);
            // Started right after the second error, so the next tick has not yet run.
            using var server = new OrderServer();
            var id = server.PlaceOrder();
            window.ClickManualCheck();
            WaitFor(() => window.Log.Contains($"Order {id} confirmed."));
            var log = window.Log;
            // Only the text before the print line is searched: a connect there would mean the
            // tick, not the click, found the order.
            Assert.DoesNotContain("SignalR Connected.", log.Substring(0, log.IndexOf($"Order {id} Printed.")));
            Assert.Equal("[]", server.Pending());
        }

        [Fact]
        public void ManualChecksDuringAPushPrintEachOrderOnce()
        {
            using var server = new OrderServer();
            using var window = new MainWindow();
            WaitFor(() => window.Status == "Connected (Online)");
            var id = server.PlaceOrder();
            // Two clicks race the push for the same order.
            window.ClickManualCheck();
            window.ClickManualCheck();
            WaitFor(() => window.Log.Contains($"Order {id} confirmed."));
            // Gives a duplicate print time to show up after the first confirm.
            Thread.Sleep(2000);
            Assert.Single(Regex.Matches(window.Log, $"Order {id} Printed").Cast<Match>());
        }

        [Fact]
        public void AConfirmTheServerRefusesIsNotLoggedAsConfirmed()
        {
            // A server that lists order 7 as pending and answers every other call, the confirm among them, with an error.
            using var server = new HttpListener();
            // Takes the same URL an OrderServer would use, so no OrderServer may run during this
            // test.
            server.Prefixes.Add(OrderServer.Url + "/");
            server.Start();
            Task.Run(() =>
            {
                while (server.IsListening)
                {
                    var context = server.GetContext();
                    var pending = context.Request.Url.AbsolutePath.StartsWith("/api/PrintApi/pending/");
                    var body = Encoding.UTF8.GetBytes(pending ? "[{\"id\":7,\"businessName\":\"Test\",\"date\":\"today\",\"items\":[]}]" : "");
                    // Every other path gets 500 with an empty body, including the confirm and the
                    // hub negotiation.
                    context.Response.StatusCode = pending ? 200 : 500;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
            using var window = new MainWindow();
            WaitFor(() => window.Log.Contains("Order 7 Printed."));
            WaitFor(() => window.Log.Contains("Failed to confirm order 7 on server."));
            Assert.DoesNotContain("Order 7 confirmed.", window.Log);
        }

        [Fact]
        public void AfterALostConnectionTheTimerReconnectsAndPrintsWhatIsPending()
        {
            MainWindow window;
            // Leaving this block kills the server while the window stays open and connected.
            using (new OrderServer())
            {
                window = new MainWindow();
                WaitFor(() => window.Status == "Connected (Online)");
            }
            using (window)
            {
                WaitFor(() => window.Status == "Reconnecting...");
                // The wait is 60 s because the client's reconnect attempts have to run out first.
                WaitFor(() => window.Status == "Disconnected", 60);
                // A new server on the same URL starts empty, so the timer must reconnect and then
                // poll to print this order.
                using var server = new OrderServer();
                var id = server.PlaceOrder();
                WaitFor(() => window.Log.Contains($"Order {id} confirmed."));
                Assert.Equal("Connected (Online)", window.Status);
            }
        }

        static void WaitFor(Func<bool> condition, int seconds = 30)
        {
            var deadline = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < deadline) Thread.Sleep(100);
            // Checks once more after the deadline, so a condition that turns true at the last poll
            // still passes.
            Assert.True(condition(), "timed out");
        }

        // Shows the real LoginForm on a UI thread, fills its boxes and clicks its button; a message box
        // that opens is noted by its caption and closed, and the dialog is closed once the click is over.
        static (DialogResult result, string box, bool enabled) SignIn(string username, string password) => OnUi(() =>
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
                // Any open form other than the dialog is taken to be a message box.
                var other = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form);
                // Text and || are read as (box != null && button.Enabled) || past deadline: close
                // once a box has come and the button is back.
                if (other != null) { box = other.Text; other.Close(); }
                else if (box != null && button.Enabled || DateTime.Now > deadline) form.Close();
            };
            // Starting on Shown makes the timer tick inside ShowDialog's modal loop on the same UI
            // thread.
            form.Shown += (s, e) => { timer.Start(); button.PerformClick(); };
            var result = form.ShowDialog();
            // Disposing stops the timer so it does not keep closing forms opened by later tests.
            timer.Dispose();
            return (result, box, button.Enabled);
        });

        /// <summary>
        /// Invoke blocks the test thread until the delegate has run on the UI thread, and passes
        /// its exceptions back.
        /// </summary>
        static T OnUi<T>(Func<T> action) => (T)ui.Invoke(action);

        static Control StartUiThread()
        {
            Control control = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                control = new Control();
                // Forces the handle to be made on this thread, so later Invoke calls are sent to
                // it.
                control.CreateControl();
                ready.Set();
                // A message loop with no main form keeps running, and IsBackground lets the test
                // process exit anyway.
                Application.Run();
            }) { IsBackground = true };
            // Windows Forms needs a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            return control;
        }

        // The real Form1 for business 1, as a good sign-in leaves it, shown on the UI thread until disposed.
        sealed class MainWindow : IDisposable
        {
            readonly Form1 form;

            public MainWindow()
            {
                // These static fields are shared by every test; the SignIn test resets BusinessId
                // for that reason.
                Program.BusinessId = 1;
                Program.BusinessName = "Demo Restaurant";
                form = OnUi(() => { var window = new Form1(); window.Show(); return window; });
            }

            public string Status => Read("lblStatus");
            public string Log => Read("txtLog");

            /// <summary>
            /// Single() throws unless the form has exactly one direct Button child; the 0 only
            /// satisfies OnUi's return type.
            /// </summary>
            public void ClickManualCheck() => OnUi(() => { form.Controls.OfType<Button>().Single().PerformClick(); return 0; });

            string Read(string name) => OnUi(() => form.Controls[name].Text);

            // The program ends with its window; the tests go on, so its timer and connection stop with it.
            public void Dispose() => OnUi(() =>
            {
                ((System.Windows.Forms.Timer)Field("_pollingTimer")).Dispose();
                // The dispose is started but not awaited.
                _ = ((HubConnection)Field("_connection")).DisposeAsync();
                form.Close();
                return 0;
            });

            /// <summary>
            /// Reads private instance fields by name, so a renamed field makes this throw.
            /// </summary>
            object Field(string name) => typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        // stubs/OrderServer, started from its build output on the tests' loopback address; disposing stops it.
        sealed class OrderServer : IDisposable
        {
            /// <summary>
            /// One free port, chosen once per run, shared by every server in these tests.
            /// </summary>
            public static readonly string Url = "http://127.0.0.1:" + FreePort();
            static readonly HttpClient client = new HttpClient();
            readonly Process process;

            public OrderServer()
            {
                // Climbs from the test build output to the server's Debug net10.0 build output.
                var dir = Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/OrderServer/bin/Debug/net10.0");
                process = Process.Start(new ProcessStartInfo("dotnet", $"OrderServer.dll --urls {Url} --Logging:LogLevel:Default=Warning")
                {
                    WorkingDirectory = dir,
                    UseShellExecute = false
                });
                // Until the server listens, .Result throws an AggregateException that wraps the
                // connection error, which counts as not ready yet.
                WaitFor(() => { try { return Pending() != null; } catch (AggregateException) { return false; } });
            }

            /// <summary>
            /// Returns the raw JSON list of business 1's unprinted orders, "[]" when there are
            /// none.
            /// </summary>
            public string Pending() => client.GetStringAsync(Url + "/api/PrintApi/pending/1").Result;

            public long PlaceOrder()
            {
                // The server gives it an id, a total of 2 × 30000 = 60000, the business name from
                // its users, and the current time.
                var order = "{\"businessId\":1,\"tableName\":\"4\",\"items\":[{\"name\":\"Tea\",\"quantity\":2,\"unitPrice\":30000}]}";
                var response = client.PostAsync(Url + "/api/orders", new StringContent(order, Encoding.UTF8, "application/json")).Result;
                return JsonConvert.DeserializeObject<OrderDto>(response.Content.ReadAsStringAsync().Result).Id;
            }

            public void Dispose()
            {
                // WaitForExit lets the port be released before the next test starts a server on
                // it.
                process.Kill();
                process.WaitForExit();
            }

            static int FreePort()
            {
                // Port 0 lets the system pick a free port, which is read and then given up for the
                // server to bind.
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                var port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                return port;
            }
        }
    }
}
