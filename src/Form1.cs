/*
 * Keeps one business's pending orders printed. It listens on a SignalR hub for order notifications
 * and also polls every ten seconds, fetches pending orders over HTTP, prints each as a receipt and
 * then confirms it on the server. Hub events, the timer tick, the form's Load event and a manual
 * button all lead to CheckForPendingOrders, which a one-slot semaphore lets run only one pass at a
 * time. MaintenanceLoop starts the hub connection when it is Disconnected and joins the business
 * group before checking. The business id and name are read from Program's static fields, so this
 * form must be built after login has set them.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json;
using System.Drawing.Printing;

namespace PrintOrder
{
    public class Form1 : Form
    {
        /// <summary>
        /// Read from the ORDERS_BASE_URL environment variable, with a fallback; the hub URL and
        /// both REST endpoints are built from it.
        /// </summary>
        private static readonly string BASE_URL = Environment.GetEnvironmentVariable("ORDERS_BASE_URL") ?? "https://orders.example";

        /// <summary>
        /// Copied from Program in the constructor and sent to the hub group join and the
        /// pending-orders URL.
        /// </summary>
        private int _currentBusinessId;
        private string _currentBusinessName;
        /// <summary>
        /// Set while MaintenanceLoop runs, so a tick or Load call that overlaps a running pass
        /// returns at once; the finally block clears it.
        /// </summary>
        private bool _isReconnecting = false;
        /// <summary>
        /// Count of one, so hub, timer and button callers of CheckForPendingOrders wait their turn
        /// instead of fetching and printing the same pending list at the same time.
        /// </summary>
        private readonly SemaphoreSlim _checkLock = new SemaphoreSlim(1, 1);

        private HubConnection _connection;
        private System.Windows.Forms.Timer _pollingTimer;

        private System.ComponentModel.IContainer components = null;

        public Form1()
        {
            InitializeComponent();

            // Must come before SetupUI, because the window title is built from the business name.
            _currentBusinessId = Program.BusinessId;
            _currentBusinessName = Program.BusinessName;

            SetupUI();

            InitializeSystem();
        }

        private void SetupUI()
        {
            this.Text = $"SytaRa Printer - {_currentBusinessName}";
            this.Size = new Size(450, 350);
            this.StartPosition = FormStartPosition.CenterScreen;

            // UpdateStatus finds this label through Controls["lblStatus"], so its Name must stay
            // as written.
            Label lblStatus = new Label
            {
                Name = "lblStatus",
                Text = "در حال راه‌اندازی...",
                Dock = DockStyle.Top,
                TextAlign = ContentAlignment.MiddleCenter,
                Height = 40,
                Font = new Font("Tahoma", 10, FontStyle.Bold),
                BackColor = Color.Gray,
                ForeColor = Color.White
            };

            Button btnManual = new Button { Text = "بررسی دستی سفارشات", Dock = DockStyle.Bottom, Height = 40 };
            // The manual button takes the same semaphore as the automatic checks.
            btnManual.Click += async (s, e) => await CheckForPendingOrders();

            TextBox txtLog = new TextBox
            {
                Name = "txtLog",
                Multiline = true,
                Dock = DockStyle.Fill,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                BackColor = Color.WhiteSmoke,
                Font = new Font("Consolas", 9)
            };

            // The Fill text box is added first so that the Top label and Bottom button are docked
            // before it, and it takes the space left between them.
            this.Controls.Add(txtLog);
            this.Controls.Add(lblStatus);
            this.Controls.Add(btnManual);
        }

        private void InitializeSystem()
        {
            Log($"System started for Business ID: {_currentBusinessId}");

            // Automatic reconnect retries after 0, 2, 10 and 30 seconds. If all four attempts
            // fail, the connection becomes Disconnected and the next timer tick starts it again.
            _connection = new HubConnectionBuilder()
                .WithUrl($"{BASE_URL}/orderHub")
                .WithAutomaticReconnect(new[] {
                   TimeSpan.Zero,
                   TimeSpan.FromSeconds(2),
                   TimeSpan.FromSeconds(10),
                   TimeSpan.FromSeconds(30)
                })
                .Build();

            // The id in the message is only logged; the orders themselves come from the pending
            // endpoint. Task.Run lets the handler return without waiting for printing.
            _connection.On<long>("ReceiveOrder", (orderId) =>
            {
                Log($"SignalR: New Order {orderId} Notification.");
                Task.Run(() => CheckForPendingOrders());
            });

            _connection.Reconnecting += error =>
            {
                UpdateStatus("Reconnecting...", Color.Orange);
                return Task.CompletedTask;
            };

            // After a reconnect, the handler joins the business group again and checks for orders
            // that came in while the connection was offline.
            _connection.Reconnected += async id =>
            {
                UpdateStatus("Connected (Online)", Color.Green);
                await _connection.InvokeAsync("JoinBusinessGroup", _currentBusinessId.ToString());
                await CheckForPendingOrders();
            };

            _connection.Closed += error =>
            {
                UpdateStatus("Disconnected", Color.Red);
                return Task.CompletedTask;
            };

            // A WinForms timer raises Tick on the UI thread, every 10000 ms.
            _pollingTimer = new System.Windows.Forms.Timer();
            _pollingTimer.Interval = 10000;
            _pollingTimer.Tick += async (s, e) => await MaintenanceLoop();
            _pollingTimer.Start();

            // Runs the first pass as soon as the form loads, instead of waiting ten seconds for
            // the first tick.
            this.Load += (s, e) => Task.Run(() => MaintenanceLoop());
        }

        private async Task MaintenanceLoop()
        {
            if (_isReconnecting) return;
            _isReconnecting = true;

            try
            {
                // The connection is started only from Disconnected. Connecting and Reconnecting
                // states are left to the automatic reconnect.
                if (_connection.State == HubConnectionState.Disconnected)
                {
                    UpdateStatus("Connecting...", Color.Orange);
                    try
                    {
                        await _connection.StartAsync();
                        await _connection.InvokeAsync("JoinBusinessGroup", _currentBusinessId.ToString());
                        UpdateStatus("Connected (Online)", Color.Green);
                        Log("SignalR Connected.");
                    }
                    catch (Exception)
                    {
                        // A failed start only shows up in the status label. The method still goes
                        // on to the HTTP check, so polling keeps printing orders while the hub is
                        // unreachable.
                        UpdateStatus("Connection Failed (Retrying...)", Color.Red);
                    }
                }

                await CheckForPendingOrders();
            }
            catch (Exception ex)
            {
                Log("Loop Error: " + ex.Message);
            }
            finally
            {
                _isReconnecting = false;
            }
        }

        /// <summary>
        /// A non-success status is ignored without a log line, and a null or empty list does
        /// nothing. Orders are awaited one after another, so receipts print in the order the server
        /// lists them.
        /// </summary>
        private async Task CheckForPendingOrders()
        {
            await _checkLock.WaitAsync();
            try
            {
                using (var client = new HttpClient())
                {
                    var url = $"{BASE_URL}/api/PrintApi/pending/{_currentBusinessId}";
                    var response = await client.GetAsync(url);

                    if (response.IsSuccessStatusCode)
                    {
                        var json = await response.Content.ReadAsStringAsync();
                        var orders = JsonConvert.DeserializeObject<List<OrderDto>>(json);

                        if (orders != null && orders.Count > 0)
                        {
                            Log($"Found {orders.Count} pending orders.");
                            foreach (var order in orders)
                            {
                                await ProcessPrint(order);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log("API Check Error: " + ex.Message);
            }
            finally
            {
                _checkLock.Release();
            }
        }

        /// <summary>
        /// Confirmation runs only if PrintReceipt returned without throwing. On a print error the
        /// confirm call is skipped, so the order is not marked as printed.
        /// </summary>
        private async Task ProcessPrint(OrderDto order)
        {
            try
            {
                PrintReceipt(order);
                await ConfirmPrintOnServer(order.Id);
            }
            catch (Exception ex)
            {
                Log($"Failed to process order {order.Id}: {ex.Message}");
            }
        }

        /// <summary>
        /// Draws a 280-unit-wide receipt from top to bottom, with y moving down after each row. For
        /// example, the name is drawn at 10, the order number at 40, the date at 65, the rule at
        /// 90, and the table and customer row at 100.
        /// </summary>
        private void PrintReceipt(OrderDto order)
        {
            using PrintDocument pd = new PrintDocument();
            pd.PrintPage += (s, e) =>
            {
                var g = e.Graphics;
                float y = 10;
                float width = 280;
                using Font fontHeader = new Font("Tahoma", 12, FontStyle.Bold);
                using Font fontBody = new Font("Tahoma", 9);
                using Font fontSmall = new Font("Tahoma", 8);
                using StringFormat center = new StringFormat { Alignment = StringAlignment.Center };
                using StringFormat right = new StringFormat { FormatFlags = StringFormatFlags.DirectionRightToLeft };

                g.DrawString(order.BusinessName, fontHeader, Brushes.Black, new RectangleF(0, y, width, 25), center);
                y += 30;
                g.DrawString($"شماره سفارش: {order.Id}", fontHeader, Brushes.Black, new RectangleF(0, y, width, 25), center);
                y += 25;
                g.DrawString(order.Date, fontSmall, Brushes.Black, new RectangleF(0, y, width, 20), center);
                y += 25;
                g.DrawLine(Pens.Black, 10, y, width - 10, y);
                y += 10;

                // The table name sits in a 90-wide right-to-left box that starts at 180 (280 −
                // 100). The customer phone sits on the left, from 10 to 160.
                g.DrawString("میز: " + order.TableName, fontBody, Brushes.Black, new RectangleF(width - 100, y, 90, 20), right);
                g.DrawString("مشتری: " + order.CustomerPhone, fontBody, Brushes.Black, new RectangleF(10, y, 150, 20));
                y += 25;
                g.DrawLine(Pens.Black, 10, y, width - 10, y);
                y += 10;

                foreach (var item in order.Items)
                {
                    // Each item row has the name from 120 to 270, the quantity from 80 to 120 and
                    // the line total from 10 to 80. For example, UnitPrice 12500 × Quantity 3
                    // prints 37,500 with N0 formatting; the separators depend on the current
                    // culture.
                    g.DrawString(item.Name, fontBody, Brushes.Black, new RectangleF(width - 160, y, 150, 20), right);
                    g.DrawString($"x{item.Quantity}", fontBody, Brushes.Black, new RectangleF(80, y, 40, 20));
                    g.DrawString((item.UnitPrice * item.Quantity).ToString("N0"), fontBody, Brushes.Black, new RectangleF(10, y, 70, 20));
                    y += 20;
                }

                g.DrawLine(Pens.Black, 10, y, width - 10, y);
                y += 10;
                g.DrawString($"جمع کل: {order.Total:N0}", fontHeader, Brushes.Black, new RectangleF(0, y, width, 30), center);
                y += 35;

                // The note is drawn only when it is non-empty, in a box 40 units high below the
                // total.
                if (!string.IsNullOrEmpty(order.Note))
                {
                    g.DrawString("توضیحات: " + order.Note, fontBody, Brushes.Black, new RectangleF(10, y, width - 20, 40), right);
                }
            };

            // PrintDocument sends the page to the default printer. The exception is rethrown so
            // that ProcessPrint skips the server confirmation.
            try
            {
                pd.Print();
                Log($"Order {order.Id} Printed.");
            }
            catch (Exception ex)
            {
                Log("Print Error: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Any error, including a non-success status raised by EnsureSuccessStatusCode, is only
        /// logged; the caller never sees it.
        /// </summary>
        private async Task ConfirmPrintOnServer(long orderId)
        {
            using (var client = new HttpClient())
            {
                try
                {
                    (await client.PostAsync($"{BASE_URL}/api/PrintApi/confirm/{orderId}", null)).EnsureSuccessStatusCode();
                    Log($"Order {orderId} confirmed.");
                }
                catch
                {
                    Log($"Failed to confirm order {orderId} on server.");
                }
            }
        }

        private void UpdateStatus(string text, Color color)
        {
            // Hub callbacks and Task.Run work arrive on pool threads, so this call re-runs itself
            // on the UI thread through a blocking Invoke before it touches the label.
            if (this.InvokeRequired) { this.Invoke(new Action(() => UpdateStatus(text, color))); return; }
            if (this.Controls["lblStatus"] is Label lbl)
            {
                lbl.Text = text;
                lbl.BackColor = color;
            }
        }

        private void Log(string msg)
        {
            // Marshals to the UI thread in the same way as UpdateStatus, then finds the text box
            // through its Name "txtLog".
            if (this.InvokeRequired) { this.Invoke(new Action(() => Log(msg))); return; }
            if (this.Controls["txtLog"] is TextBox txt)
            {
                txt.AppendText($"[{DateTime.Now:HH:mm:ss}] {msg}\r\n");
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.AutoScaleDimensions = new SizeF(8F, 20F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(220, 158);
            this.Name = "Form1";
            this.Text = "Form1";
            this.ResumeLayout(false);
        }
    }

    /// <summary>
    /// Newtonsoft deserializes this from the pending endpoint. Date stays a string and is printed
    /// exactly as received.
    /// </summary>
    public class OrderDto
    {
        public long Id { get; set; }
        public string BusinessName { get; set; }
        public string TableName { get; set; }
        public string CustomerPhone { get; set; }
        public string Date { get; set; }
        public decimal Total { get; set; }
        public string Note { get; set; }
        public List<OrderItemDto> Items { get; set; }
    }

    public class OrderItemDto
    {
        public string Name { get; set; }
        public int Quantity { get; set; }
        public decimal UnitPrice { get; set; }
    }
}
