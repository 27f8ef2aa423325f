/*
 * Runs the login screen: it restores a remembered password, checks the entered credentials
 * locally, and signs in through AuthService. It then checks that the account may use the PC
 * client, loads the account's initial data and opens the main window with the areas where the user
 * is master. Failures appear in the txtError text block, and ShowLoading/HideLoading lock the
 * inputs for the length of an attempt. Remember-password state lives in AppConfig: the checkbox
 * handlers set CachePwdChecked, and a successful login stores the password encrypted with the
 * crypto field, which LoginWindow_Loaded decrypts on the next start.
 */
using GalneRa.Pages;
using GalneRa.Services;
using GalneRa.Tools;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace GalneRa
{
    public partial class LoginWindow : Window
    {
        /// <summary>
        /// Set only after the init-info request succeeds, just before the main window opens.
        /// </summary>
        public bool IsLoginSuccessful { get; private set; }
        public string Username { get; private set; }

        /// <summary>
        /// Filled by CodeToReason during ValidatePCService and shown when the PC-service check
        /// fails.
        /// </summary>
        string PcReason;

        private GlobalData _globalData;

        /// <summary>
        /// Read from AppConfig once when the window is constructed; available for binding because
        /// the window is its own DataContext.
        /// </summary>
        public string CacheLogin { get; set; } = AppConfig.CacheLogin;

        /// <summary>
        /// The same instance encrypts the cached password in AttemptLogin and decrypts it in
        /// LoginWindow_Loaded, so both sides must use this key for a restored password to match.
        /// </summary>
        AesCrypto crypto = new AesCrypto("AES_KEY_PLACEHOLDER");

        private readonly ILoggerService _logger;  // 日志服务字段


        public LoginWindow()
        {
            InitializeComponent();

            // Resolved from the static provider, so this window may only be created after
            // App.OnStartup has built it.
            _logger = App.ServiceProvider.GetService<ILoggerService>();  // 通过DI获取服务

            Loaded += LoginWindow_Loaded;

            this.DataContext = this;
        }

        private void LoginWindow_Loaded(object sender, RoutedEventArgs e)
        {
            txtUsername.Focus();

            // Restores the password only if remembering was on; CachePwd holds ciphertext that
            // Decrypt turns back into the password.
            if (AppConfig.CachePwdChecked)
            {
                pwd_check.IsChecked = true;
                txtPassword.Password = crypto.Decrypt(AppConfig.CachePwd);
            }

        }


        /// <summary>
        /// Focus styling: the focused box gets a blue border and pale blue fill, and loses them
        /// again on LostFocus; new brushes are created on every event.
        /// </summary>
        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                textBox.BorderBrush = new SolidColorBrush(Color.FromRgb(24, 144, 255));
                textBox.Background = new SolidColorBrush(Color.FromRgb(230, 247, 255));
            }
        }

        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                textBox.BorderBrush = new SolidColorBrush(Color.FromRgb(221, 221, 221));
                textBox.Background = new SolidColorBrush(Color.FromRgb(250, 250, 250));
            }
        }

        /// <summary>
        /// Same colors as the TextBox handlers, kept separate because a PasswordBox is not a
        /// TextBox.
        /// </summary>
        private void PasswordBox_GotFocus(object sender, RoutedEventArgs e)
        {
            if (sender is PasswordBox passwordBox)
            {
                passwordBox.BorderBrush = new SolidColorBrush(Color.FromRgb(24, 144, 255));
                passwordBox.Background = new SolidColorBrush(Color.FromRgb(230, 247, 255));
            }
        }

        private void PasswordBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is PasswordBox passwordBox)
            {
                passwordBox.BorderBrush = new SolidColorBrush(Color.FromRgb(221, 221, 221));
                passwordBox.Background = new SolidColorBrush(Color.FromRgb(250, 250, 250));
            }
        }

        /// <summary>
        /// AttemptLogin is async void and not awaited, so this handler returns at its first await
        /// while the overlay stays up; HideLoading runs from AttemptLogin's finally block.
        /// </summary>
        private async void BtnLogin_Click(object sender, RoutedEventArgs e)
        {
            ShowLoading();
            AttemptLogin();

        }

        private void RePWD_Checked(object sender, RoutedEventArgs e)
        {
            AppConfig.CachePwdChecked = true;

        }

        /// <summary>
        /// Unchecking also clears the stored ciphertext, so the next start has nothing to restore.
        /// </summary>
        private void RePWD_Unchecked(object sender, RoutedEventArgs e)
        {
            AppConfig.CachePwdChecked = false;

            AppConfig.CachePwd = "";
        }

        private void TxtPassword_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // As the button does: the loading state disables the box, so a second Enter
                // starts no second login.
                ShowLoading();
                AttemptLogin();
            }
        }

        /// <summary>
        /// Steps run in order (local checks, credentials, PC-service check, init-info request), and
        /// each runs only if the previous one succeeded. Every exit, including the early validation
        /// returns and any exception, passes through finally and calls HideLoading.
        /// </summary>
        private async void AttemptLogin()
        {
            try
            {
                string username = txtUsername.Text.Trim();
                string password = txtPassword.Password;

                // 简单验证
                if (string.IsNullOrWhiteSpace(username))
                {
                    ErrorShow("请输入账号", true);
                    txtUsername.Focus();
                    return;
                }

                if (string.IsNullOrWhiteSpace(password))
                {
                    ErrorShow("请输入密码", true);
                    txtPassword.Focus();
                    return;
                }

                // The request sends the untrimmed text; the trimmed value only drives the empty
                // check and the Username property.
                string loginuser = txtUsername.Text;
                string loginpassword = txtPassword.Password;

                _logger.Info($"[{DateTime.Now:HH:mm:ss}] 开始登陆");
                var result = await AuthService.Instance.LoginAsync(loginuser, loginpassword);
                if (result.success)
                {
                    _logger.Info($"[{DateTime.Now:HH:mm:ss}] 登陆成功");

                    // The account name is cached once the credentials pass, before the PC-service
                    // check.
                    AppConfig.CacheLogin = loginuser;

                    if (AppConfig.CachePwdChecked)
                    {
                        AppConfig.CachePwd = crypto.Encrypt(loginpassword);

                    }


                    // False means CodeToReason has set PcReason, or, when the status request
                    // itself failed, that PcReason was left as it was.
                    if (await ValidatePCService())
                    {
                        _logger.Info($"[{DateTime.Now:HH:mm:ss}] 验证PC端登陆状态");

                        var dataApiResult = await AuthService.Instance.GetAsync(
                   "/Privira/BusinessAPI/V3.4/PC/GetAppLoginInitInfo",
                   "",
                   "");

                        _logger.Info($"[{DateTime.Now:HH:mm:ss}] 获取主防区");

                        if (dataApiResult.success)
                        {

                            JObject Bigdata = JObject.Parse(dataApiResult.result);
                            // 跳转到主窗口
                            this.IsLoginSuccessful = true;
                            this.Username = username;

                            // A response without Data or APPAccountInfo throws when indexed, and
                            // the catch below reports the exception text in txtError.
                            JToken DefenseAreaList = Bigdata["Data"]["DefenseAreaList"];

                            List<string> areas = new List<string>();

                            if (DefenseAreaList != null)
                            {

                                // Only entries whose UserLevel is exactly "master" contribute
                                // their AreaId; for example, entries {AreaId 5, master} and
                                // {AreaId 7, guest} yield ["5"]. An entry without UserLevel
                                // throws.
                                foreach (var area in DefenseAreaList)
                                {
                                    if (area["UserLevel"].ToString() == "master")
                                    {
                                        areas.Add(area["AreaId"].ToString());
                                    }
                                }
                            }

                            // The same list goes to the shared GlobalData and to the main window.
                            GlobalData.Instance.Areas = areas;

                            // The main window is constructed directly with this window's logger
                            // rather than resolved from the container.
                            var mainWindow = new MWindow(_logger);

                            mainWindow.Username = Bigdata["Data"]["APPAccountInfo"]["NickName"].ToString();

                            mainWindow.DefenseAreaList = areas;

                            // The main window is registered and shown before this window closes,
                            // so a window stays open throughout the switch.
                            System.Windows.Application.Current.MainWindow = mainWindow;

                            mainWindow.Show();

                            this.Close();

                        }


                    }
                    else
                    {
                        _logger.Info($"[{DateTime.Now:HH:mm:ss}] 登陆失败：{PcReason}");
                        ErrorShow(PcReason, true);

                    }
                }
                else
                {
                    _logger.Info($"[{DateTime.Now:HH:mm:ss}] 登陆失败：用户名或密码错误");
                    ErrorShow("用户名或密码错误", true);
                }

            }
            catch (Exception ex)
            {
                _logger.Info($"[{DateTime.Now:HH:mm:ss}] 登陆失败：{ex.Message}");
                // 显示错误信息
                txtError.Text = "登录失败: " + ex.Message;
                txtError.Visibility = Visibility.Visible;
            }
            finally
            {
                // 恢复UI状态
                HideLoading();
            }
        }

        /// <summary>
        /// Returns true only when the status request succeeds and its ErrorCode is 0. A failed
        /// request returns false without touching PcReason, and any exception is reported as code
        /// 73202.
        /// </summary>
        private async Task<bool> ValidatePCService()
        {

            bool CanLogin = false;

            try
            {

                var PcCheck = await AuthService.Instance.GetAsync(
                "/Privira/BusinessAPI/V3.4/PC/CheckAHCPcStatus",
                "",
                "");

                // Item1 is the success flag and Item2 the JSON body; an ErrorCode that is missing
                // or not an integer throws and lands in the catch.
                if (PcCheck.Item1)
                {
                    //对PcCheck.Data解析
                    JObject JObjectData = JObject.Parse(PcCheck.Item2);


                    //取ErrorCode值
                    int ErrorCode = int.Parse(JObjectData["ErrorCode"].ToString());

                    //在这里对取到的值进行判断分析 0可以登陆 其余进入字符转换转直接赋值PcReason

                    if (ErrorCode == 0)
                    {
                        CanLogin = true;
                    }
                    else
                    {
                        await CodeToReason(ErrorCode);
                    }

                }


            }
            catch (Exception e)
            {
                // Any exception here, whether from the network or from parsing, gets the message
                // for code 73202.
                await CodeToReason(73202);


            }

            return CanLogin;
        }

        /// <summary>
        /// Maps a service code to the text shown to the user; codes not listed leave PcReason as it
        /// was. It contains no await, so it completes synchronously.
        /// </summary>
        private async Task CodeToReason(int code)
        {

            switch (code)
            {
                case 0:
                    PcReason = "ok";
                    break;
                case 73201:
                    PcReason = "mid小于等于0";
                    break;
                case 73202:
                    PcReason = "当前账户尚未开通PC版服务";
                    break;
                case 73301:
                    PcReason = "当前账户PC版服务已过期";
                    break;
                case 73203:
                    PcReason = "程序异常";
                    break;

                case 74999:
                    PcReason = "程序异常";
                    break;
                default:

                    break;

            }



        }

        private bool IsValidLogin(string username, string password)
        {
            return !string.IsNullOrEmpty(username) && password.Length >= 6;
        }

        private void ForgotPassword_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Opens AppConfig.ForgetPWDURL through OpenBrowser, which shows a message box if it
            // cannot be opened.
            OpenBrowser(AppConfig.ForgetPWDURL);
        }

        private void TermsLink_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("服务条款内容", "服务条款", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void PrivacyLink_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("隐私政策内容", "隐私政策", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // 关闭窗口
            this.Close();
        }

        /// <summary>
        /// Disables every input and the close button for the whole attempt, so the window cannot be
        /// closed mid-login.
        /// </summary>
        private void ShowLoading()
        {
            loadingOverlay.Visibility = Visibility.Visible;
            btnLogin.IsEnabled = false;
            btnClose.IsEnabled = false;
            txtUsername.IsEnabled = false;
            txtPassword.IsEnabled = false;
        }

        /// <summary>
        /// Re-enables the login button regardless of ValidateInput's length rule; the rule applies
        /// again on the next text change.
        /// </summary>
        private void HideLoading()
        {
            loadingOverlay.Visibility = Visibility.Collapsed;
            btnLogin.IsEnabled = true;
            btnClose.IsEnabled = true;
            txtUsername.IsEnabled = true;
            txtPassword.IsEnabled = true;
        }

        /// <summary>
        /// Lets the window be dragged by clicking anywhere on it; DragMove throws
        /// InvalidOperationException if the left button is no longer pressed, and that is swallowed
        /// here.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            try
            {
                base.OnMouseLeftButtonDown(e);
                this.DragMove();
            }
            catch (Exception ex)
            {
            }
        }

        private void Input_TextChanged(object sender, TextChangedEventArgs e)
        {
            ValidateInput();
        }

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            ValidateInput();
        }

        /// <summary>
        /// Runs on every change in either box. Example: username "ab" with password "123456" fails
        /// the three-character minimum, so the button is disabled and the hint shows; with both
        /// boxes empty, the button is disabled but the hint is hidden.
        /// </summary>
        private void ValidateInput()
        {
            string username = txtUsername.Text;
            string password = txtPassword.Password;

            bool canLogin = !string.IsNullOrWhiteSpace(username) &&
                           !string.IsNullOrWhiteSpace(password) &&
                           username.Length >= 3 &&
                           password.Length >= 6;

            btnLogin.IsEnabled = canLogin;

            if (!canLogin && (!string.IsNullOrWhiteSpace(username) || !string.IsNullOrWhiteSpace(password)))
            {
                ErrorShow("用户名至少3位，密码至少6位", true);
            }
            else
            {
                ErrorShow("", false);
            }
        }

        /// <summary>
        /// Passing false only collapses the block and leaves the previous text in place.
        /// </summary>
        private void ErrorShow(string msg, bool show)
        {
            if (show)
            {
                txtError.Text = msg;
                txtError.Visibility = Visibility.Visible;
            }
            else
            {
                txtError.Visibility = Visibility.Collapsed;
            }

        }

        /// <summary>
        /// 打开浏览器访问指定链接
        /// </summary>
        /// <param name="url">要访问的URL</param>
        private void OpenBrowser(string url)
        {
            // UseShellExecute makes Windows open the URL with the default browser; without it,
            // Process.Start would treat the URL as an executable path.
            try
            {
                // 使用Process.Start打开默认浏览器访问链接
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show("无法打开浏览器: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
