/*
 * Runs a launcher sequence as soon as the window initializes. One background loop calls Start,
 * which brings the files listed by the update server up to date, makes sure a Visual C++ 2022
 * runtime is present, makes sure Steam is running and logged in, then launches AntiCheat.exe and
 * shuts the application down. Any exception restarts the whole sequence after a countdown shown in
 * LabelStatus. File lists and download URLs come from text files under Settings.Default.UpdateUrl,
 * fetched through GetGHData. The static _MainWindow must be set before any status text is written.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Updater
{
    /// <summary>
    /// Логика взаимодействия для MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private static MainWindow _MainWindow;
        private static HttpClient httpClient = new HttpClient();
        /// <summary>
        /// Guards Handle so that only one retry loop runs, even if BeginInit is called again.
        /// </summary>
        private static bool IsStart = false;
        public MainWindow()
        {
            _MainWindow = this;
            InitializeComponent();
        }

        public override void BeginInit()
        {
            base.BeginInit();

            // Fire-and-forget: the awaiter is discarded, so Handle keeps running on its own, and
            // errors never leave its catch-all loop.
            Handle().ConfigureAwait(false).GetAwaiter();

        }

        public static async Task Handle()
        {
            if(IsStart)
                return;

            IsStart = true;

            while(true)
            {
                try
                {
                    await Start();
                }
                catch
                {
                    // Counts 10 down to 1 at one second each, then waits another half second, so
                    // each retry comes about 10.5 seconds after a failure.
                    for(int i = 10; i > 0; i--)
                    {
                        _MainWindow.LabelStatus.Text = $"Error, retry after {i} sec.";
                        await Task.Delay(1000);
                    }
                    await Task.Delay(500);
                    _MainWindow.LabelStatus.Text = "Checking for updates...";
                }
            }
        }

        public static async Task Start()
        {
            await Task.Delay(500);
            await TryUpdate();

            _MainWindow.LabelStatus.Text = "Check Steam...";

            await Task.Delay(500);

            // Repeats until a process named Steam exists. With no SteamExe registry value, Steam
            // is downloaded and installed. Otherwise it is launched and its login awaited, and if
            // launching throws, Steam is reinstalled.
            while(!HasSteam())
            {
                var result = TryFindSteam();
                if (result is null)
                {
                    await DownloadSteam();
                    await Task.Delay(2000);
                }
                else
                {
                    if (!await WaitStartSteam(result))
                        await DownloadSteam();
                    await Task.Delay(1000);
                }
            }

            // The login wait is skipped when the registry already shows a logged-in user.
            if(!IsSteamAuth())
            {
                await WaitAuthSteam();
            }

            _MainWindow.LabelStatus.Text = "Starting...";

            await Task.Delay(500);

            StartAntiCheat();

            Application.Current.Shutdown();
        }
        public class NeedFiles
        {
            public string Path;
            public string Hash;

            public NeedFiles(string path, string hash)
            {
                Path = path;
                Hash = hash;
            }
        }

        public static async Task TryUpdate()
        {
            // Each non-blank line reads "path<---|--->hash", e.g. "bin/a.dll<---|--->d41d…" gives
            // Path "bin/a.dll". A line without the separator throws on spl[1], which Handle turns
            // into a retry.
            var need = await GetGHData("NeedDownloadAntiCheat");
            var datas = need.Split('\n');
            var files = new List<NeedFiles>();
            foreach (var data in datas)
            {
                if (string.IsNullOrWhiteSpace(data))
                    continue;

                var spl = data.Split(new string[] { "<---|--->" }, StringSplitOptions.None);
                var file = new NeedFiles(spl[0], spl[1]);

                // Rejects entries such as "../x.dll" that resolve outside the current directory,
                // failing the whole update.
                if (!IsInsideCurrentDirectory(file.Path))
                    throw new Exception();

                if(!File.Exists($"{Environment.CurrentDirectory}{Path.DirectorySeparatorChar}{file.Path}"))
                {
                    files.Add(file);
                    continue;
                }

                // The comparison is exact apart from trimming, and CalculateMD5 yields lowercase
                // hex, so an uppercase hash from the server always counts as changed.
                if (CalculateMD5(file.Path).Trim() != file.Hash.Trim())
                {
                    files.Add(file);
                }
            }

            await DownloadAllFiles(files);

            // Repeats the download and install until the WMI query finds a matching product.
            while(!HasPlus())
            {
                await DownloadCPlus();
            }


            // After syncing, AntiCheat.exe must exist, or the sequence fails and is retried.
            if(!File.Exists($"{Environment.CurrentDirectory}{Path.DirectorySeparatorChar}AntiCheat.exe"))
            {
                throw new Exception();
            }
        }
        public static bool HasSteam()
        {
            return Process.GetProcessesByName("Steam").Length > 0;
        }

        public static string TryFindSteam()
        {
            try
            {
                // A missing key or value throws a NullReferenceException, which is turned into
                // null.
                return Microsoft.Win32.Registry.CurrentUser.OpenSubKey("SOFTWARE\\Valve\\Steam").GetValue("SteamExe").ToString();
            }
            catch(Exception)
            {
                return null;
            }
        }

        public static async Task DownloadSteam()
        {
            _MainWindow.LabelStatus.Text = "Downloading Steam";

            var url = await GetGHData("NeedDownloadSteam");
            using (var request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                using (var response = await httpClient.SendAsync(request))
                {
                    response.EnsureSuccessStatusCode();
                    var setup_name = "SteamSetup.exe";
                    // The installer goes into the current directory. Any old copy is deleted
                    // first, because FileMode.CreateNew throws if the file exists.
                    if (File.Exists(setup_name))
                        File.Delete(setup_name);

                    using (var fs = new FileStream(setup_name, FileMode.CreateNew))
                    {
                        await response.Content.CopyToAsync(fs);
                    }
                }
            }

            _MainWindow.LabelStatus.Text = "Instaling Steam";
            await Task.Delay(500);

            // Blocks until the installer exits, then removes it.
            Process.Start("SteamSetup.exe").WaitForExit();

            File.Delete("SteamSetup.exe");
        }

        public static async Task<bool> WaitStartSteam(string steam_path)
        {
            try
            {
                _MainWindow.LabelStatus.Text = "Starting Steam...";
                await Task.Delay(500);
                Process.Start(steam_path);


                // Returns true only once a login is seen, because WaitAuthSteam waits without a
                // limit. It returns false only if the launch itself throws.
                await WaitAuthSteam();
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static async Task WaitAuthSteam()
        {
            while(true)
            {
                _MainWindow.LabelStatus.Text = "Wait Auth Steam...";
                if (IsSteamAuth())
                    break;
                await Task.Delay(500);
            }
        }

        public static bool IsSteamAuth()
        {
            try
            {
                string activeUser = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("SOFTWARE\\Valve\\Steam\\ActiveProcess").GetValue("ActiveUser").ToString();

                // A logged-in session shows up as a nonzero integer ActiveUser, and a missing or
                // non-numeric value counts as not logged in.
                return Int32.TryParse(activeUser, out var userId) && userId != 0;
            }
            catch
            {
                return false;
            }
        }

        public static bool HasPlus()
        {
            // Any installed product whose name contains "Microsoft Visual C++ 2022" satisfies the
            // check, whatever its architecture or version.
            using (var productSearcher = new System.Management.ManagementObjectSearcher(
                "select * from Win32_Product WHERE Name like '%Microsoft Visual C++ 2022%'"))
            using (var products = productSearcher.Get())
                return products.Count > 0;
        }

        public static async Task DownloadCPlus()
        {
            _MainWindow.LabelStatus.Text = "Downloading C++";

            var url = await GetGHData("NeedDownloadCPlus");
            using (var request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                using (var response = await httpClient.SendAsync(request))
                {
                    response.EnsureSuccessStatusCode();
                    var setup_name = "vc_redist.x64.exe";
                    if (File.Exists(setup_name))
                        File.Delete(setup_name);

                    using (var fs = new FileStream(setup_name, FileMode.CreateNew))
                    {
                        await response.Content.CopyToAsync(fs);
                    }
                }
            }

            

            _MainWindow.LabelStatus.Text = "Instaling C++";
            await Task.Delay(500);

            Process.Start("vc_redist.x64.exe").WaitForExit();

            File.Delete("vc_redist.x64.exe");
        }

        public static async Task DownloadAllFiles(List<NeedFiles> files)
        {
            for(int i = 0; i < files.Count; i++)
            {
                var file = files[i];

                if (!IsInsideCurrentDirectory(file.Path))
                    throw new Exception();

                // i is zero-based, so three files show "Downloading 0 out of 3 files" first and
                // never show "3 out of 3".
                _MainWindow.LabelStatus.Text = $"Downloading {i} out of {files.Count} files";

                // Remote URL is UpdateUrl + "anticheat/" + the relative path from the list.
                using (var request = new HttpRequestMessage(HttpMethod.Get, Properties.Settings.Default.UpdateUrl + "anticheat/" + file.Path))
                {
                    using (var response = await httpClient.SendAsync(request))
                    {
                        response.EnsureSuccessStatusCode();
                        var file_path = $"{Environment.CurrentDirectory}{Path.DirectorySeparatorChar}{file.Path}";

                        if (File.Exists(file_path))
                            File.Delete(file_path);

                        // Parent folders are found only through '/'. For "bin/a.dll", file_path
                        // "C:\app\bin/a.dll" yields folder "C:\app\bin". The slashes are then
                        // turned into backslashes for the FileStream.
                        var ind = file_path.LastIndexOf('/');

                        if(ind != -1)
                        {
                            var path = file_path.Remove(ind);

                            if(!Directory.Exists(path))
                            {
                                Directory.CreateDirectory(path);
                            }
                        }


                        using (var fs = new FileStream(file_path.Replace('/', '\\'), FileMode.CreateNew))
                        {
                            await response.Content.CopyToAsync(fs);
                        }
                    }
                }
            }
        }

        public static void StartAntiCheat()
        {
            Process.Start($"{Environment.CurrentDirectory}{Path.DirectorySeparatorChar}AntiCheat.exe");
        }
        private static bool IsInsideCurrentDirectory(string relative)
        {
            // The trailing separator keeps a sibling such as "C:\app2" from passing as inside
            // "C:\app". The comparison ignores case, as Windows paths do.
            var baseDir = Path.GetFullPath(Environment.CurrentDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var full = Path.GetFullPath($"{Environment.CurrentDirectory}{Path.DirectorySeparatorChar}{relative}");
            return full.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
        }

        private static string CalculateMD5(string filename)
        {
            using (var md5 = MD5.Create())
            {
                using (var stream = File.OpenRead($"{Environment.CurrentDirectory}{Path.DirectorySeparatorChar}{filename}"))
                {
                    var hash = md5.ComputeHash(stream);
                    // Gives 32 lowercase hex characters with the dashes removed, the form
                    // TryUpdate compares against the server hash.
                    return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
                }
            }
        }
        /// <summary>
        /// Fetches UpdateUrl + path + ".txt". It throws on a non-success status or a blank body, so
        /// callers get either trimmed text or a retry through Handle.
        /// </summary>
        public static async Task<string> GetGHData(string path)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Get, Properties.Settings.Default.UpdateUrl + path + ".txt"))
            {
                using (var response = await httpClient.SendAsync(request))
                {
                    if(!response.IsSuccessStatusCode) 
                        throw new Exception();

                    var text = await response.Content.ReadAsStringAsync();
                    if(string.IsNullOrWhiteSpace(text))
                        throw new Exception();

                    return text.Trim();
                }
            }
        }
    }
}
