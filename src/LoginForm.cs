/*
 * Asks for a username and password, posts them as JSON to the login endpoint, and on a positive
 * business id stores that id and the business name in Program's static fields, then closes with
 * OK. Program.Main shows this dialog modally and runs Form1 only when the result is OK, so the
 * printer form always starts with a business set.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows.Forms;

namespace PrintOrder
{
    public class LoginForm : Form
    {
        /// <summary>
        /// Uses the same environment variable and fallback as Form1, with the login path added.
        /// </summary>
        private static readonly string API_URL = (Environment.GetEnvironmentVariable("ORDERS_BASE_URL") ?? "https://orders.example") + "/api/Auth/login";

        private System.ComponentModel.IContainer components = null;
        private Button btnLogin;
        private TextBox txtUsername;
        private TextBox txtPassword;
        private Label lblUsername;
        private Label lblPassword;

        public LoginForm()
        {
            InitializeComponent();
            this.Text = "ورود به سامانه پرینت";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
        }

        /// <summary>
        /// The button stays disabled while the request runs, to block repeated submits; the finally
        /// block enables it and restores its label whatever the outcome.
        /// </summary>
        private async void btnLogin_Click(object sender, EventArgs e)
        {
            string username = txtUsername.Text.Trim();
            // Both fields are trimmed before the empty check, so input of only spaces counts as
            // missing.
            string password = txtPassword.Text.Trim();

            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                MessageBox.Show("لطفا نام کاربری و رمز عبور را وارد کنید.");
                return;
            }

            btnLogin.Enabled = false;
            btnLogin.Text = "در حال بررسی...";

            try
            {
                using (var client = new HttpClient())
                {
                    var loginData = new { username = username, password = password };

                    var response = await client.PostAsJsonAsync(API_URL, loginData);

                    if (response.IsSuccessStatusCode)
                    {
                        var responseString = await response.Content.ReadAsStringAsync();

                        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                        // Case-insensitive matching lets JSON names such as BusinessId fill the
                        // lowercase properties.
                        var result = JsonSerializer.Deserialize<LoginResponse>(responseString, options);

                        // A success status without a positive businessId leaves the dialog open
                        // and shows no message.
                        if (result != null && result.businessId > 0)
                        {
                            // اینجا مقدار را در کلاس برنامه ذخیره می‌کنیم
                            Program.BusinessId = result.businessId;
                            Program.BusinessName = result.businessName;

                            this.DialogResult = DialogResult.OK;
                            // Setting DialogResult to OK is what ShowDialog in Program.Main
                            // returns.
                            this.Close();
                        }
                    }
                    else
                    {
                        MessageBox.Show("نام کاربری یا رمز عبور اشتباه است.", "خطا", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("خطا در اتصال به سرور:\n" + ex.Message, "خطای شبکه", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                btnLogin.Enabled = true;
                btnLogin.Text = "ورود";
            }
        }

        private void LoginForm_Load(object sender, EventArgs e)
        {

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
            btnLogin = new Button();
            txtUsername = new TextBox();
            txtPassword = new TextBox();
            lblUsername = new Label();
            lblPassword = new Label();
            SuspendLayout();

            btnLogin.Location = new Point(163, 204);
            btnLogin.Name = "btnLogin";
            btnLogin.Size = new Size(128, 29);
            btnLogin.TabIndex = 0;
            btnLogin.Text = "ورود";
            btnLogin.UseVisualStyleBackColor = true;
            btnLogin.Click += btnLogin_Click;

            txtUsername.Location = new Point(124, 51);
            txtUsername.Name = "txtUsername";
            txtUsername.Size = new Size(217, 27);
            txtUsername.TabIndex = 1;

            txtPassword.Location = new Point(124, 116);
            txtPassword.Name = "txtPassword";
            txtPassword.Size = new Size(217, 27);
            txtPassword.TabIndex = 2;

            lblUsername.AutoSize = true;
            lblUsername.Location = new Point(347, 54);
            lblUsername.Name = "lblUsername";
            lblUsername.Text = "نام کاربری";

            lblPassword.AutoSize = true;
            lblPassword.Location = new Point(347, 119);
            lblPassword.Name = "lblPassword";
            lblPassword.Text = "کلمه عبور";

            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(459, 278);
            Controls.Add(txtPassword);
            Controls.Add(txtUsername);
            Controls.Add(btnLogin);
            Controls.Add(lblUsername);
            Controls.Add(lblPassword);
            Name = "LoginForm";
            Text = "LoginForm";
            Load += LoginForm_Load;
            ResumeLayout(false);
            PerformLayout();
        }
    }

    public class LoginResponse
    {
        public string status { get; set; }
        public int businessId { get; set; }
        public string businessName { get; set; }
    }

    static class Program
    {
        /// <summary>
        /// Start as 0 and an empty string; LoginForm sets them before Form1 reads them.
        /// </summary>
        public static int BusinessId = 0;
        public static string BusinessName = "";

        [STAThread]
        static void Main()
        {
            ApplicationConfiguration.Initialize();

            LoginForm loginForm = new LoginForm();
            // If the dialog is closed without OK, the app exits and the printer form is never
            // created.
            if (loginForm.ShowDialog() == DialogResult.OK)
            {
                Application.Run(new Form1());
            }
            else
            {
                Application.Exit();
            }
        }
    }
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}
