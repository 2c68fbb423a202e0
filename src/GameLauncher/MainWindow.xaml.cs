/*
 * Runs a launcher window for one game server: it shows a live player count, keeps a user name,
 * server password and game folder in settings.json beside the executable, and either starts the
 * installed client or downloads and unpacks it. The constructor queries the server once, starts a
 * one-second timer that re-queries and hands the count to the UI thread, then loads or creates
 * settings.json. Each settings box handler rereads the whole file, changes one property, writes it
 * back and updates the matching field, so the fields and the file stay in step. The play button
 * checks the name, then either launches the client with those fields as arguments or streams the
 * archive through DownloadLargeFileAsync, extracts it and deletes it.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Diagnostics;
using System.Net.Sockets;
using System.Windows.Input;
using Newtonsoft.Json;
using System.Timers;
using SampQueryApi;
using System.IO.Compression;
using Microsoft.Toolkit.Uwp.Notifications;
using System.Windows.Shell;
using System.Threading.Tasks;
using System.Threading;

namespace GameLauncher
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set only while a download runs in Button_Click and reset to null after the using block
        /// disposes it; its token reaches every read and write in DownloadLargeFileAsync.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Shared by all downloads because DownloadLargeFileAsync is static; GetFileSizeAsync
        /// creates its own client instead.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient();
        /// <summary>
        /// Loaded from settings.json, replaced on each keystroke in MyTextBox, and required to be 3
        /// to 24 characters before launch.
        /// </summary>
        private string player_name = "";
        /// <summary>
        /// Passed to the client after -P; "0" is what the code stores when settings hold no
        /// password, on first run and on reset.
        /// </summary>
        private string server_password = "";
        /// <summary>
        /// Used both by the player-count queries and as the -h and -p launch arguments.
        /// </summary>
        public string server_ip = "203.0.113.10";
        public int server_port = 7777;
        /// <summary>
        /// The archive is written to this path plus ".zip" and extracted into it; whether the
        /// folder exists decides between install and launch, and the game-folder box overrides it.
        /// </summary>
        private String appPath = AppDomain.CurrentDomain.BaseDirectory + "\\game";
        public String value_count = "";

        public MainWindow()
        {
            // The query runs before InitializeComponent, when the controls don't exist yet, so
            // only the result is kept and shown once they do.
            SampServerInfoData InfoData = GetServerInfo();

            InitializeComponent();

            // Elapsed fires on a thread-pool thread every second, which is why OnTimedEvent
            // updates the text through the Dispatcher.
            System.Timers.Timer aTimer = new System.Timers.Timer(1000);

            aTimer.Elapsed += OnTimedEvent;
            aTimer.AutoReset = true;
            aTimer.Enabled = true;
            PlayersCountText.Text = "СЕЙЧАС В ИГРЕ: " + InfoData.Players;

            // A missing game folder gives the play button its install look; Button_Click makes the
            // same folder check to choose install over launch.
            if (!Directory.Exists(appPath))
            {
                information_text.Opacity = 1.0;
                ButtonPlay.Background = new SolidColorBrush(Colors.MediumSlateBlue);
                ButtonPlayText.Text = "УСТАНОВИТЬ";

            }

            // On first run, defaults are written and the constructor returns early, so the fields
            // take the defaults directly and MyTextBox is not filled from the file.
            if (!File.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\settings.json"))
            {
                var init = new AppInformation()
                {
                    UserName = "Player",
                    ServerPassword = "0",
                    GameLink = AppDomain.CurrentDomain.BaseDirectory + "\\game"
                };

                string JSONfile = JsonConvert.SerializeObject(init, Formatting.Indented);
                File.WriteAllText(AppDomain.CurrentDomain.BaseDirectory + "\\settings.json", JSONfile);
                Console.WriteLine(JSONfile);

                player_name = "Player";
                server_password = "0";
                SettingsBorderInPutFileGame.Text = init.GameLink;
                return;
            }

            // For an existing file, only the password gets a fallback to "0" when its key is
            // absent.
            var i = JsonConvert.DeserializeObject<AppInformation>(File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + "\\settings.json"));

            player_name = i.UserName;
            if (i.ServerPassword == null)
                server_password = "0";
            else
                server_password = i.ServerPassword;

            MyTextBox.Text = player_name;
            SettingsBorderInPutFileGame.Text = i.GameLink;
            return;
        }

        /// <summary>
        /// Each tick builds a new query and applies the count through Dispatcher.Invoke, because
        /// WPF controls may only be touched from the UI thread.
        /// </summary>
        private void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            SampQuery Query = new SampQuery(server_ip, server_port);

            SampServerInfoData InfoData = Query.GetServerInfo();
            Dispatcher.Invoke(() => PlayersCountText.Text = "СЕЙЧАС В ИГРЕ: " + InfoData.Players);
        }

        /// <summary>
        /// On SocketException it logs the message and returns a default-constructed
        /// SampServerInfoData, so a socket failure still gives the caller an object to read.
        /// </summary>
        private SampServerInfoData GetServerInfo()
        {
            try
            {
                return new SampQuery(server_ip, server_port).GetServerInfo();
            }
            catch (SocketException errore)
            {
                Console.WriteLine(errore.Message);
                return new SampServerInfoData();
            }
        }

        private void exitbtn_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Removes double quotes so a value cannot close its quoted launch argument early; null
        /// stays null. For example, Jo"hn becomes John.
        /// </summary>
        private static string StripQuotes(string value)
        {
            return value?.Replace("\"", "");
        }

        /// <summary>
        /// Rejections show a toast and set the taskbar to the error state at value 0. If the folder
        /// holds omp-launcher.exe the client is launched; otherwise the game is installed.
        /// </summary>
        private async void Button_Click(object sender, RoutedEventArgs e)
        {

            // Length bounds are inclusive; for example, a two-letter name is rejected and a
            // three-letter one passes.
            if (player_name.Length < 3 || player_name.Length > 24)
            {
                var toastContent = new ToastContentBuilder();
                toastContent.AddText("Слишком короткое или длинное имя персонажа");
                toastContent.Show();

                taskBarItemInfo.ProgressValue = 0.0;
                taskBarItemInfo.ProgressState = TaskbarItemProgressState.Error;
                return;
            }

            // The default name counts as not set, even though its length passes the check above.
            if (player_name == "Player")
            {
                var toastContent = new ToastContentBuilder();
                toastContent.AddText("Укажите в поле никнейм персонажа");
                toastContent.Show();

                taskBarItemInfo.ProgressValue = 0.0;
                taskBarItemInfo.ProgressState = TaskbarItemProgressState.Error;
                return;
            }


            // Both the folder and the launcher executable must exist; a folder without the
            // executable falls through to the install branch.
            if (Directory.Exists(appPath) && File.Exists(appPath + "\\omp-launcher.exe"))
            {
                // Refuses to start while any gta_sa process is running.
                if (Process.GetProcessesByName("gta_sa").Length != 0)
                {
                    var toastContent = new ToastContentBuilder();
                    toastContent.AddText("Вы уже запустили игру");
                    toastContent.Show();

                    taskBarItemInfo.ProgressValue = 0.0;
                    taskBarItemInfo.ProgressState = TaskbarItemProgressState.Error;
                    return;
                }



                SampServerInfoData InfoData = GetServerInfo();

                // When the server's Password value prints as one character, both the stored and
                // the current password are forced to "0" before launch.
                if (InfoData.Password.ToString().Length == 1)
                {
                    var i = JsonConvert.DeserializeObject<AppInformation>(File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + "\\settings.json"));
                    i.ServerPassword = server_password = "0";

                    string dataJson = JsonConvert.SerializeObject(i);
                    File.WriteAllText(AppDomain.CurrentDomain.BaseDirectory + "\\settings.json", dataJson);
                }

                Process process = new Process();

                process.StartInfo.FileName = appPath + "\\omp-launcher.exe";
                process.StartInfo.WorkingDirectory = appPath;
                // The arguments are -h host, -p port, -P password, -n name and -g folder, each
                // quoted; for example, name Bob and port 7777 give -p "7777" -n "Bob".
                process.StartInfo.Arguments = ("-h \"" + server_ip + "\" -p \"" + server_port + "\" -P \"" + StripQuotes(server_password) + "\" -n \"" + StripQuotes(player_name) + "\" -g \"" + appPath + "\"");
                process.Start();


            }
            else
            {

                // Visible download progress means an install is already running, so it doubles as
                // a busy flag that prevents a second download into the same .zip.
                if (progress_download.Opacity != 0)
                {
                    var toastContent = new ToastContentBuilder();
                    toastContent.AddText("Идёт установка игры. Дождитесь окончания установки");
                    toastContent.Show();

                    return;
                }
                // Скачивать файлы с сервера
                String Url = "https://files.game-server.example/client/game.zip";
                var toastContent2 = new ToastContentBuilder();
                toastContent2.AddText("Игровые файлы не подгружены, идёт загрузка...");
                toastContent2.Show();

                // The using block disposes the source whether installation succeeds or throws.
                using (_cts = new CancellationTokenSource())
                {
                    try
                    {
                        progress_download.Opacity = p_download_status.Opacity = p_download_status_internet.Opacity = p_download_status_mb1.Opacity = p_download_status_mb2.Opacity = 1.0;
                        p_download_status.Text = "Загрузка файлов... (0%)";
                        progress_download.Value = 0.0;

                        taskBarItemInfo.ProgressValue = 0.0;
                        taskBarItemInfo.ProgressState = TaskbarItemProgressState.Normal;

                        // Each Progress<T> is created here on the UI thread, so its callback posts
                        // back to that thread even though the download continues elsewhere after
                        // ConfigureAwait(false).
                        await DownloadLargeFileAsync(Url, appPath , new Progress<double>(v => taskBarItemInfo.ProgressValue = v), new Progress<Int32>(v => progress_download.Value = v), new Progress<String>(v => p_download_status.Text = v), new Progress<String>(v => p_download_status_mb1.Text = v), new Progress<String>(v => p_download_status_mb2.Text = v), new Progress<String>(v => p_download_status_internet.Text = v), _cts.Token);

                        progress_download.Opacity = p_download_status.Opacity = information_text.Opacity = 0.0;

                        taskBarItemInfo.ProgressState = TaskbarItemProgressState.Indeterminate;
                        p_download_status.Text = "Распаковка файлов...";
                        // Extraction runs synchronously on the UI thread, so the window waits
                        // until it ends while the taskbar shows Indeterminate.
                        ZipFile.ExtractToDirectory(appPath + ".zip", appPath);

                        var toastContent3 = new ToastContentBuilder();
                        toastContent3.AddText("Игровые файлы загружены");
                        toastContent3.Show();




                        taskBarItemInfo.ProgressState = TaskbarItemProgressState.None;
                        ButtonPlay.Background = new SolidColorBrush(Colors.LimeGreen);
                        ButtonPlayText.Text = "ИГРАТЬ";
                        // The archive is deleted only after a successful extraction.
                        File.Delete(appPath + ".zip");
                    }
                    catch (Exception errore)
                    {
                        // Any download or extraction failure hides the progress bar, which also
                        // clears the busy check above, and shows the message in a toast.
                        Console.WriteLine(errore.Message);
                        progress_download.Opacity = p_download_status.Opacity = p_download_status_internet.Opacity = p_download_status_mb1.Opacity = p_download_status_mb2.Opacity = 0.0;
                        taskBarItemInfo.ProgressState = TaskbarItemProgressState.Error;
                        var toastContent4 = new ToastContentBuilder();
                        toastContent4.AddText("Не удалось установить игру: " + errore.Message);
                        toastContent4.Show();
                    }
                }
                _cts = null;


            }


        }


        /// <summary>
        /// Streams fileUrl into destinationPath plus ".zip" in 8192-byte chunks and reports through
        /// the progress sinks after each chunk. The total size comes from a separate HEAD request;
        /// when no size comes back and nothing exists at destinationPath, contentLength is 0 and
        /// the percentage stays 0.
        /// </summary>
        public static async Task DownloadLargeFileAsync(string fileUrl, string destinationPath, IProgress<double> taskProgress, IProgress<int> status, IProgress<string> label, IProgress<string> mb1, IProgress<string> mb2, IProgress<string> internet_info, CancellationToken token)
        {
            try
            {
                DateTime startTime = DateTime.Now;
                long currentPosition = File.Exists(destinationPath) ? new FileInfo(destinationPath).Length : 0;

                using (Stream downloadStream = await httpClient.GetStreamAsync(fileUrl))
                {
                    // FileMode.Create truncates any earlier archive; the final true opens the file
                    // for asynchronous I/O.
                    using (FileStream fileStream = new FileStream(destinationPath + ".zip", FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
                    {
                        long? fileSize = await GetFileSizeAsync(fileUrl);
                        long contentLength = currentPosition + fileSize.GetValueOrDefault();

                        int progress = -1;
                        byte[] buffer = new byte[8192];
                        long bytesDownloaded = 0;
                        int bytesReceived;
                        // ConfigureAwait(false) lets the loop continue off the UI thread; all UI
                        // changes go through the IProgress callbacks.
                        while ((bytesReceived = await downloadStream.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
                        {
                            await fileStream.WriteAsync(buffer, 0, bytesReceived, token).ConfigureAwait(false);
                            double elapsedTime = (DateTime.Now - startTime).TotalSeconds;

                            bytesDownloaded += bytesReceived;

                            // This is the average speed since the start, not the speed of the last
                            // chunk; 50 MB after 10 s shows as 5.00.
                            double downloadSpeed = bytesDownloaded / elapsedTime; // байты в секунду
                            currentPosition += bytesReceived;

                            int previousProgress = progress;
                            // Integer percent: 300 MB of 1200 MB gives 300*100/1200 = 25.
                            progress = contentLength > 0 ? (int)((currentPosition * 100) / contentLength) : 0;
                            string status_content = "Загрузка файлов... (" + progress + "%)";
                            string mb1_content =  (currentPosition / 1024 / 1024) + " МБ";
                            // The total is shown in GB to one decimal; 1200 MB is 1.171875 GB,
                            // shown as 1.2.
                            string mb2_content = (contentLength / 1024.0 / 1024 / 1024).ToString("0.0") + " ГБ";
                            string internet_content = (downloadSpeed / 1024 / 1024).ToString("0.00") + " МБ/С";
                            double taskProgressValue = 0.1;

                            // Maps the percent to a taskbar fraction in tenths, rounding up within
                            // each band: 0 to 10 gives 0.1, 25 gives 0.3 and 81 to 100 gives 0.9.
                            if (progress <= 10)
                                taskProgressValue = 0.1;
                            else if (progress <= 20)
                                taskProgressValue = 0.2;
                            else if (progress <= 30)
                                taskProgressValue = 0.3;
                            else if (progress <= 40)
                                taskProgressValue = 0.4;
                            else if (progress <= 50)
                                taskProgressValue = 0.5;
                            else if (progress <= 60)
                                taskProgressValue = 0.6;
                            else if (progress <= 70)
                                taskProgressValue = 0.7;
                            else if (progress <= 80)
                                taskProgressValue = 0.8;
                            else if (progress <= 100)
                                taskProgressValue = 0.9;
                            

                            // Byte count and speed are posted for every chunk.
                            mb1.Report(mb1_content);
                            internet_info.Report(internet_content);
                            // Percent, label, total and taskbar fraction are posted only when the
                            // integer percent changes. Because progress starts at -1, the first
                            // chunk always reports.
                            if (previousProgress != progress)
                            {
                                status?.Report(progress);
                                label?.Report(status_content);
                                mb2.Report(mb2_content);
                                taskProgress?.Report(taskProgressValue);
                            }
                        }
                        await downloadStream.CopyToAsync(fileStream);
                    }
                }

                Console.WriteLine("Downloaded file successfully to: " + destinationPath);
            }
            catch (HttpRequestException httpRequestException)
            {
                // Logs and rethrows so Button_Click's catch can show the message.
                Console.WriteLine("Request error: " + httpRequestException.Message);
                throw;
            }
            catch (Exception e)
            {
                Console.WriteLine("An error occurred: " + e.Message);
                throw;
            }
        }

        /// <summary>
        /// Returns the Content-Length header of a HEAD response, which is null when the server
        /// omits it; a failure status logs the code and also returns null.
        /// </summary>
        public static async Task<long?> GetFileSizeAsync(string url)
        {
            // Создаём экземпляр HttpClient
            using (HttpClient httpClient = new HttpClient())
            {
                // Отправляем HEAD запрос
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Head, url))
                {
                    using (HttpResponseMessage response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead))
                    {
                        // Проверяем успешность запроса
                        if (response.IsSuccessStatusCode)
                        {
                            // Получаем размер файла из заголовка Content-Length
                            return response.Content.Headers.ContentLength;
                        }
                        else
                        {
                            Console.WriteLine($"Error: {response.StatusCode}");
                            return null;
                        }
                    }
                }
            }
        }

        private void minimizebtn_Click(object sender, RoutedEventArgs e)
        {
            // Acts on Application.Current.MainWindow rather than on this instance.
            Application.Current.MainWindow.WindowState = WindowState.Minimized;
        }

        private void forumsbtn_Click(object sender, RoutedEventArgs e)
        {
            // Opens the page by passing a URL to Process.Start, which depends on shell execution
            // to reach the default browser.
            Process.Start("https://forum.game-server.example");
        }

        private void discordbtn_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("https://game-server.example/discord");
        }

        private void telegrambtn_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("https://game-server.example/telegram");
        }

        private void vkbtn_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("https://game-server.example/vk");
        }

        /// <summary>
        /// Runs on every keystroke: it rereads settings.json, replaces UserName, rewrites the file
        /// without indentation and updates the name that Button_Click checks.
        /// </summary>
        private void MyTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var i = JsonConvert.DeserializeObject<AppInformation>(File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + "\\settings.json"));
            i.UserName = MyTextBox.Text;

            string dataJson = JsonConvert.SerializeObject(i);
            File.WriteAllText(AppDomain.CurrentDomain.BaseDirectory + "\\settings.json", dataJson);
            player_name = MyTextBox.Text;
        }

        private void donatebtn_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("https://game-server.example/donate");

        }

        private void titleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Lets the borderless title bar move the window; DragMove needs the left button held
            // down, which this handler's event provides.
            DragMove();
        }

        private void youtubebtn_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("https://game-server.example/youtube");
        }

        /// <summary>
        /// Uses the same read-modify-write as the name box; an empty box stores an empty string,
        /// not "0".
        /// </summary>
        private void PasswordBorderInPut_TextChanged(object sender, TextChangedEventArgs e)
        {
            var i = JsonConvert.DeserializeObject<AppInformation>(File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + "\\settings.json"));
            i.ServerPassword = SettingsBorderInPutPassword.Text;

            string dataJson = JsonConvert.SerializeObject(i);
            File.WriteAllText(AppDomain.CurrentDomain.BaseDirectory + "\\settings.json", dataJson);
            server_password = SettingsBorderInPutPassword.Text;
        }

        private void settingsbtn_Click(object sender, RoutedEventArgs e)
        {
            // Only opacity changes, so the settings controls keep their place in the layout.
            SettingsBorder.Opacity = exitbtn_settings.Opacity = SettingsBorderTitle.Opacity = SettingsBorderTitlePassword.Opacity = ButtonSettingsClear.Opacity = SettingsBorderInPutPassword.Opacity = SettingsBorderInPutFileGame.Opacity = PasswordBorderTitleFileGame.Opacity = 1.0;
        }

        private void exitbtn_settings_Click(object sender, RoutedEventArgs e)
        {
            SettingsBorder.Opacity = exitbtn_settings.Opacity = SettingsBorderTitle.Opacity = SettingsBorderTitlePassword.Opacity = ButtonSettingsClear.Opacity = SettingsBorderInPutPassword.Opacity = SettingsBorderInPutFileGame.Opacity = PasswordBorderTitleFileGame.Opacity = 0.0;
        }

        /// <summary>
        /// Resets the name, password and game folder in both the fields and the file. If setting
        /// the text boxes raises their change handlers, those handlers also write the file, and the
        /// final write here then stores the reset object.
        /// </summary>
        private void ButtonSettingsClear_Click(object sender, RoutedEventArgs e)
        {

            var toastContent = new ToastContentBuilder();
            toastContent.AddText("Вы успешно сбросили настройки лаунчера");
            toastContent.Show();


            var i = JsonConvert.DeserializeObject<AppInformation>(File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + "\\settings.json"));

            i.UserName = player_name = "Player";
            i.ServerPassword = server_password = "0";
            i.GameLink = AppDomain.CurrentDomain.BaseDirectory + "\\game";

            MyTextBox.Text = player_name;
            SettingsBorderInPutFileGame.Text = i.GameLink;

            string dataJson = JsonConvert.SerializeObject(i);
            File.WriteAllText(AppDomain.CurrentDomain.BaseDirectory + "\\settings.json", dataJson);


        }

        /// <summary>
        /// Redirects appPath at once, so Button_Click's install-or-launch check uses the new
        /// folder; nothing here checks that the folder exists.
        /// </summary>
        private void SettingsBorderInPutFileGame_TextChanged(object sender, TextChangedEventArgs e)
        {
            var i = JsonConvert.DeserializeObject<AppInformation>(File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + "\\settings.json"));
            i.GameLink = SettingsBorderInPutFileGame.Text;

            string dataJson = JsonConvert.SerializeObject(i);
            File.WriteAllText(AppDomain.CurrentDomain.BaseDirectory + "\\settings.json", dataJson);
            appPath = SettingsBorderInPutFileGame.Text;
        }
    }

    /// <summary>
    /// Mirrors settings.json as Newtonsoft.Json writes it: property names become keys, and a
    /// missing key deserializes to null.
    /// </summary>
    public class AppInformation
    {
        public string UserName { get; set; }
        public string ServerPassword { get; set; }
        public string GameLink { get; set; }
    }
}
