/*
 * Manages a Java application packaged as a jar beside the executable. It checks that the jar
 * exists, downloads a replacement into a temp file, copies it into place, starts it with java.exe
 * and waits for a startup line. It also stops processes by port, by jps listing or by name. A
 * download starts in DownloadFile, which stores the form and temp path in static fields; the
 * WebClient progress and completion events then read those fields to update the form, copy the
 * file and call RunJar. When RunJar has a form and the jar reports corruption, it loops back into
 * DownloadJar. The static fields hold one download's state, and a second call overwrites them.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Reflection;
using Microsoft.Win32;
using log4net;
using System.Net;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;

namespace GalnoTix.Components
{
    public static class Utils
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod()?.DeclaringType);

        /// <summary>
        /// Single jar location shared by the existence check, the post-download copy and the java
        /// -jar launch arguments.
        /// </summary>
        private static readonly string BasePath = AppDomain.CurrentDomain.BaseDirectory + @"source\galnotix.jar";
        /// <summary>
        /// Substring searched for in each stdout line of the launched jar; seeing it is the only
        /// signal RunJar treats as a successful start.
        /// </summary>
        private const string ExpectedOutput = "Started GalnoTixApplication";
        /// <summary>
        /// Started when a download begins, read by ProgressChanged for the speed figure, and reset
        /// in Completed so the next download measures from zero.
        /// </summary>
        private static readonly Stopwatch Sw = new Stopwatch();
        private static WebClient _webClient;
        /// <summary>
        /// Temp path of the download in progress; written by DownloadFile and read by Completed to
        /// copy and then delete it.
        /// </summary>
        private static string tempFileName = "";
        /// <summary>
        /// Form captured by DownloadFile so the event handlers, which get no form argument, can
        /// marshal UI updates through Invoke.
        /// </summary>
        private static MainForm _formMain;

        /// <summary>
        /// Read from the application's appSettings and null if the key is absent; RunJar uses it to
        /// fetch the jar again when it is corrupt.
        /// </summary>
        public static readonly string DefaultDownloadJarUrl = ConfigurationManager.AppSettings["DownloadJarUrl"];
        public static void DownloadFile(string urlAddress, MainForm form)
        {
            try
            {
                Log.Info("Metod Adı : " + GetCurrentMethod() + ", metoduna girildi. Params : urlAddress : " + urlAddress);

                _formMain = form;
                // Invoke runs the UI update on the form's thread and waits for it, so this method
                // can be called from a worker thread.
                form.Invoke((Action)form.SetGuncellemeOptions);

                using (_webClient = new WebClient())
                {
                    // TLS 1.2 is set process-wide before the request is made.
                    ServicePointManager.Expect100Continue = true;
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    _webClient.DownloadFileCompleted += Completed;
                    _webClient.DownloadProgressChanged += ProgressChanged;

                    // Parsing here lets a malformed URL throw into the catch below before the temp
                    // path or timer is touched.
                    var uri = new Uri(urlAddress);
                    // The temp directory gets a trailing backslash if needed and then a random
                    // file name, e.g. C:\Temp plus ab12cd34.x1y gives C:\Temp\ab12cd34.x1y.
                    tempFileName = Path.GetTempPath();
                    if (!tempFileName.EndsWith(@"\"))
                    {
                        tempFileName += @"\";
                    }
                    tempFileName += Path.GetRandomFileName();

                    // The timer starts just before the request so every progress event divides by
                    // the time elapsed since the download began.
                    Sw.Start();
                    // Returns at once; the flow continues in ProgressChanged and Completed.
                    _webClient.DownloadFileAsync(uri, tempFileName);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Metod Name : " + GetCurrentMethod() + ", Hata : " + ex, ex);
                MessageBox.Show(ex.Message, @"GalnoTix", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        private static void ProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // Speed is total bytes over total elapsed time, not a recent window: 2,097,152 bytes
            // after 4 seconds gives 2048 / 4 = 512.00 kb/s.
            string labelSpeed = string.Format("{0:0.00} kb/s", e.BytesReceived / 1024d / Sw.Elapsed.TotalSeconds);
            int progressBarValue = e.ProgressPercentage;
            string labelPerc = e.ProgressPercentage + @"%";
            // Both sizes are in binary megabytes, e.g. 5,242,880 bytes shows as 5.00 MB.
            string labelDownloaded = string.Format("{0:0.00} MB / {1:0.00} MB", e.BytesReceived / 1024d / 1024d, e.TotalBytesToReceive / 1024d / 1024d);

            // The four strings are built on the event's thread, and only the form call is
            // marshalled to the UI thread.
            void Act()
            {
                _formMain.ProgressChanged(labelSpeed, progressBarValue, labelPerc, labelDownloaded);
            }
            _formMain.Invoke((Action)Act);
        }
        private static void Completed(object sender, AsyncCompletedEventArgs e)
        {
            // Reset stops and zeroes the timer before any early return, so a later DownloadFile
            // starts timing from zero.
            Sw.Reset();

            // A failed download ends the application; nothing is copied and the temp file is left
            // in place.
            if (e.Error != null)
            {
                Log.Error("Metod Adı : " + GetCurrentMethod() + ", İndirme hatası." + e.Error, e.Error);
                MessageBox.Show(@"GalnoTix indirilemedi: " + e.Error.Message, @"GalnoTix", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Application.Exit();
                return;
            }
            Log.Info("Metod Adı : " + GetCurrentMethod() + ", İndirme tamamlandı." + tempFileName);

            // A short pause precedes the copy, which overwrites any existing jar at BasePath.
            Thread.Sleep(1000);

            var donenMesaj = "";
            var copyFileResult = CopyFile(tempFileName, BasePath, true, ref donenMesaj);

            // On copy failure the user sees both paths and is asked to run the connector elevated,
            // then the application exits.
            if (!copyFileResult)
            {
                Log.Error("Metod Adı : " + GetCurrentMethod() + ", Dosya kopyalama hatası." + donenMesaj);
                MessageBox.Show(
                    @"Dosya kopyalanamadı. Kaynak: " + tempFileName + @" Hedef: " + BasePath +
                    @", Lütfen Connector Uygulamasını yönetici olarak çalıştırın.", @"GalnoTix",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                Application.Exit();
                return;
            }
            Log.Info("Metod Adı : " + GetCurrentMethod() + ", Dosya başarıyla kopyalandı.");
            Thread.Sleep(3000);
            // Deleting the temp file is best effort and any failure is ignored, since the jar is
            // already in place.
            try
            {
                File.Delete(tempFileName);
            }
            catch (Exception)
            {
            }

            // RunJar gets no form here, so if the new jar is also corrupt it shows the error and
            // exits rather than downloading again. On false, RunJar has already reported the
            // failure.
            if (!RunJar())
            {
                return;
            }

            // The form is switched to its finished state only after the jar has confirmed startup.
            _formMain.Invoke((Action)_formMain.SetGuncellemeTamamlandiOptions);

            MessageBox.Show(@"GalnoTix güncellendi.", @"GalnoTix", MessageBoxButtons.OK, MessageBoxIcon.Information);
            Log.Info("Metod Adı : " + GetCurrentMethod() + ", GalnoTix Güncellendi.");
        }
        /// <summary>
        /// Reports failure through the return value and puts the exception message in donenMesaj
        /// instead of throwing; on success the message is cleared.
        /// </summary>
        internal static bool CopyFile(string src, string dest, bool overWrite, ref string donenMesaj)
        {
            try
            {
                File.Copy(src, dest, overWrite);
                donenMesaj = "";
                return true;
            }
            catch (Exception ex)
            {
                donenMesaj = ex.Message;
                return false;
            }
        }
        /// <summary>
        /// Only checks that the jar path exists and does not look at its contents; RunJar detects a
        /// damaged jar at launch.
        /// </summary>
        public static bool JarIsAvaiable()
        {
            try
            {
                Log.Info("Metod Adı : " + GetCurrentMethod() + ", metoduna girildi");
                return File.Exists(BasePath);
            }
            catch (Exception ex)
            {
                Log.Error("Metod Name : " + GetCurrentMethod() + ", Hata : " + ex, ex);
                MessageBox.Show(ex.Message, @"GalnoTix", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }
        /// <summary>
        /// Sets the form's download text, then hands off to DownloadFile. Because DownloadFile
        /// catches its own errors, the catch here mainly sees failures from the Invoke.
        /// </summary>
        public static void DownloadJar(string urlAddress, MainForm form)
        {
            try
            {
                Log.Info("Metod Adı : " + GetCurrentMethod() + ", metoduna girildi, dosya " + BasePath +
                         " yolunda bulunamamıştır indirilecektir.");

                form.Invoke((Action)form.SetIndirmeYazisi);
                DownloadFile(urlAddress, form);
            }
            catch (Exception ex)
            {
                Log.Error("Metod Name : " + GetCurrentMethod() + ", Hata : " + ex, ex);
                MessageBox.Show(ex.Message, @"GalnoTix", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        /// <summary>
        /// Stops whatever owns the port, then starts the jar again. KillProcessByPort swallows its
        /// own errors, so a failed kill still goes on to RunJar.
        /// </summary>
        public static void JarRestart(int jarPort)
        {
            try
            {
                Log.Info("Metod Adı : " + GetCurrentMethod() + ", metoduna girildi. Params : jarPort : " + jarPort);
                KillProcessByPort(jarPort);
                if (!RunJar())
                {
                    return;
                }
                Log.Info("Metod Adı : " + GetCurrentMethod() + ", GalnoTix Yeniden Başlatıldı.");
            }
            catch (Exception ex)
            {
                Log.Error("Metod Name : " + GetCurrentMethod() + ", Hata : " + ex, ex);
                MessageBox.Show(ex.Message, @"GalnoTix", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        /// <summary>
        /// Returns true only after the jar prints the startup marker within the time limits.
        /// Failures are caught here and shown to the user. Except in the corrupt-jar case with a
        /// form, they end the application, and the return value lets callers stop.
        /// </summary>
        public static bool RunJar(MainForm form = null)
        {
            // The Java check runs before launch, but its result is used only to pick the error
            // message if the launch fails.
            var javaVersionCheck = CheckJavaAndVersion();

            var jarCalistiMi = false;
            var hata = "";
            try
            {
                // A missing jar goes straight to the catch path with a message telling the user to
                // reinstall.
                if (!File.Exists(BasePath))
                {
                    throw new Exception("GalnoTix dosyası eksik. Lütfen uygulamayı silerek tekrar yükleyiniz! (BasePath : " + BasePath);
                }
                Log.Info("Metod Adı : " + GetCurrentMethod() + ", metoduna girildi. BasePath : " + BasePath);

                var process = new Process();
                process.StartInfo.FileName = "java.exe";
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;
                // Only the first non-empty stderr line is kept: reading stops after it, so hata
                // holds that one line.
                process.ErrorDataReceived += (sender, args) =>
                {
                    if (!string.IsNullOrEmpty(args.Data))
                    {
                        hata += args.Data;
                        process.CancelErrorRead();
                    }
                };
                // Reading stdout stops once the marker is seen; the flag is set on the reader
                // thread and polled by the loops below.
                process.OutputDataReceived += (sender, args) =>
                {
                    if (!string.IsNullOrEmpty(args.Data) && args.Data.Contains(ExpectedOutput))
                    {
                        jarCalistiMi = true;
                        process.CancelOutputRead();
                    }
                };
                // The quotes keep a path with spaces as one argument; the JVM heap is capped at 1
                // GB and file encoding set to UTF-8.
                process.StartInfo.Arguments = "-Dfile.encoding=UTF-8 -Xmx1g -jar \"" + BasePath + "\"";
                process.Start();

                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                // This first loop spins for the full 10 seconds unless stderr text appears, which
                // becomes the exception message; any stderr output counts, not only fatal errors.
                var startTime = DateTime.Now;
                var timeout = TimeSpan.FromSeconds(10);
                while (DateTime.Now - startTime < timeout)
                {
                    if (!string.IsNullOrEmpty(hata))
                    {
                        throw new Exception(hata);
                    }
                }

                // The second window allows up to 40 more seconds for the marker, so confirming a
                // launch can take about 50 seconds. A marker that arrived during the first window
                // ends this loop at once.
                startTime = DateTime.Now;
                timeout = TimeSpan.FromSeconds(40);
                while (DateTime.Now - startTime < timeout)
                {
                    if (jarCalistiMi)
                    {
                        Log.Info("Metod Adı : " + GetCurrentMethod() + ", metoduna girildi. Jar başarılıyla çalıştırıldı.");
                        break;
                    }
                }
                if (!jarCalistiMi)
                {
                    throw new Exception("GalnoTix uygulaması başlatılamadı, zaman aşımı.");
                }
            }
            catch (Exception ex)
            {
                Log.Error("Metod Name : " + GetCurrentMethod() + ", Hata : " + ex, ex);

                // Stderr text containing "corrupt" is treated as a damaged jar. With a form, the
                // jar is downloaded again asynchronously and false is returned; without one, the
                // message is shown and the application exits.
                if (ex.Message.Contains("corrupt"))
                {
                    if (form == null)
                    {
                        MessageBox.Show(ex.Message, @"GalnoTix", MessageBoxButtons.OK,
                            MessageBoxIcon.Error);
                        Application.Exit();
                    }
                    else
                    {
                        Log.Warn("Metod Name : " + GetCurrentMethod() +
                                 ", Source klasöründeki dosya bozuk sunucudan yeniden indirilecek. Hata : " + ex, ex);
                        DownloadJar(DefaultDownloadJarUrl, form);
                    }
                }
                else
                {
                    // For other failures the Java check picks the message: a missing Java or one
                    // older than 1.8 gets the install prompt, otherwise the exception text is
                    // shown.
                    if (!javaVersionCheck)
                    {
                        MessageBox.Show(@"Galnotix'un çalışması için bilgisayarınızda Java kurulu olup versiyonu en düşük 1.8 olmalıdır! Javayı kurduktan sonra lütfen tekrar deneyin!", "GalnoTix", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        Application.Exit();
                    }
                    else
                    {
                        MessageBox.Show(ex.Message, @"GalnoTix", MessageBoxButtons.OK,
                            MessageBoxIcon.Error);
                        Application.Exit();
                    }
                }
            }
            // On the catch path this is usually false; it is true only if the marker was seen
            // before the stderr line that raised the exception.
            return jarCalistiMi;
        }
        /// <summary>
        /// Finds the owning PID through netstat, kills it, then waits three seconds. If no row
        /// matches, nothing is done, and errors are only logged.
        /// </summary>
        public static void KillProcessByPort(int port)
        {
            try
            {
                Log.Info("Metod Adı : " + GetCurrentMethod() + ", metoduna girildi.");
                int pid = GetProcessPid(port);
                if (pid == -1)
                {
                    return;
                }

                Process process = Process.GetProcessById(pid);
                process.Kill();
                Log.Info("Metod Adı : " + GetCurrentMethod() + @", metoduna girildi. " + port + "no'lu portun uygulaması kill edildi");
                Thread.Sleep(3000);
            }
            catch (Exception ex)
            {
                Log.Error("Metod Name : " + GetCurrentMethod() + ", Hata : " + ex, ex);

            }
        }
        private static int GetProcessPid(int port)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = "netstat.exe";
            startInfo.Arguments = "-ano";
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardInput = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            startInfo.CreateNoWindow = true;

            Process process = new Process() { StartInfo = startInfo };
            process.Start();

            // Output is read to the end before WaitForExit so the child cannot block on a full
            // pipe.
            string stdout = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0)
            {
                throw new Exception("Something broke");
            }

            // Only the local address column is compared, and a row in any state can match. Taking
            // the piece after the last colon also handles IPv6 forms such as [::]:8080.
            foreach (string line in Regex.Split(stdout, "\r\n"))
            {
                if (line.Trim().StartsWith("TCP"))
                {
                    string[] parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length >= 2)
                    {
                        int linePort = int.Parse(parts[1].Split(':').Last());
                        if (linePort == port)
                        {
                            int pid = int.Parse(parts.Last());
                            return pid;
                        }
                    }
                }
            }
            return -1;
        }
        /// <summary>
        /// NoInlining keeps this method's own frame on the stack, so frame 1 is its caller, whose
        /// name goes into the log lines throughout this class. Returns empty if the frame or method
        /// cannot be read.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetCurrentMethod()
        {
            var st = new StackTrace();
            var sf = st.GetFrame(1);
            var methodName = "";

            if (sf != null)
            {
                var currentMethod = sf.GetMethod();
                if (currentMethod != null)
                {
                    methodName = currentMethod.Name;
                }
            }

            return methodName;
        }
        /// <summary>
        /// Tries the java -version output first and falls back to the registry. Returns true as
        /// soon as either string passes the regex, and false otherwise or on any error.
        /// </summary>
        private static bool CheckJavaAndVersion()
        {
            string javaVersion = "";
            try
            {
                javaVersion = GetJavaVersionWithCommandLine();
                if (CheckJavaVersionWithRegex(javaVersion))
                {
                    return true;
                }

                javaVersion = GetJavaVersionWithRegistry();
                if (CheckJavaVersionWithRegex(javaVersion))
                {
                    return true;
                }

                Log.Info("Metod Adı : " + GetCurrentMethod() + ", metodu Java versiyon : " + javaVersion + ", Java versiyon uyumlu mu : " + false.ToString());
                return false;
            }
            catch (Exception ex)
            {
                Log.Error("Metod Name : " + GetCurrentMethod() + ", " +
                          " version : " + javaVersion + ", Hata : " + ex, ex);
                return false;
            }
        }
        /// <summary>
        /// Accepts a version starting with 1.8, 9 or any two-digit number, either as the whole
        /// string or as its first quoted part. Registry value 1.8 matches directly. For java
        /// version "1.8.0_281" the first test fails, and splitting on quotes yields 1.8.0_281,
        /// which matches. For 1.7 there is no quote, so index 1 throws and the catch returns false.
        /// </summary>
        private static bool CheckJavaVersionWithRegex(string version)
        {
            try
            {
                var regex = new Regex(@"^(1\.8|9|[1-9][0-9])");
                if (string.IsNullOrEmpty(version))
                {
                    return false;
                }

                return regex.IsMatch(version) || regex.IsMatch(version.Split('"')[1]);
            }
            catch (Exception ex)
            {
                Log.Warn("Metod Name : " + GetCurrentMethod() + ",  Komut satırı ile java versiyonu bulunamamıştır, Hata : " + ex.Message, ex);
                return false;
            }
        }
        /// <summary>
        /// Java prints its version banner on stderr, so only the first stderr line is read and
        /// returned. If java cannot be started, the empty string is returned.
        /// </summary>
        private static string GetJavaVersionWithCommandLine()
        {
            try
            {
                var startInfo = new ProcessStartInfo("java", "-version ")
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };

                using (var process = new Process { StartInfo = startInfo })
                {
                    process.Start();

                    var version = process.StandardError.ReadLine();
                    process.WaitForExit();

                    Log.Info("Metod Adı : " + GetCurrentMethod() + ", metodu Java versiyon : " + version);
                    return version;
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Metod Name : " + GetCurrentMethod() + ",  Komut satırı ile java versiyonu bulunamamıştır, Hata : " + ex.Message, ex);
                return "";
            }
        }
        /// <summary>
        /// Reads CurrentVersion under the JRE key in the machine hive, and returns empty when the
        /// key is missing. If the key lacks that value, GetValue returns null and the ToString call
        /// lands in the catch, which also returns empty.
        /// </summary>
        private static string GetJavaVersionWithRegistry()
        {
            try
            {
                var version = "";

                using (var localKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\JavaSoft\Java Runtime Environment"))
                {
                    if (localKey != null)
                    {
                        version = localKey.GetValue("CurrentVersion").ToString();
                    }
                }
                Log.Info("Metod Adı : " + GetCurrentMethod() + @", metodu Java versiyon : " + version);
                return version;
            }
            catch (Exception ex)
            {
                Log.Warn("Metod Name : " + GetCurrentMethod() + ",  Komut satırı ile java versiyonu bulunamamıştır, Hata : " + ex.Message, ex);
                return "";
            }
        }
        /// <summary>
        /// Kills every running process whose name contains driverName, ignoring case. Each process
        /// has its own try, so one failure, such as denied access or a process that already exited,
        /// does not stop the rest.
        /// </summary>
        internal static void KillAllDrivers(string driverName)
        {
            foreach (var proc in Process.GetProcesses())
            {
                try
                {
                    var processName = proc.ProcessName.ToLower();
                    if (!processName.Contains(driverName.ToLower()))
                    {
                        continue;
                    }
                    proc.Kill();
                    Log.Info(string.Format("Selenium Driver süreci ({0}) sonlandırıldı.", processName));
                }
                catch (Exception ex)
                {
                    Log.Error(string.Format("Hata: {0}", ex.Message));
                }
            }
        }
        /// <summary>
        /// Lists JVMs with jps -ml and kills each one whose line contains processName, ignoring
        /// case. The PID is the first space-separated token, e.g. 5120 C:\app\x.jar gives 5120. The
        /// type argument appears only in the error log.
        /// </summary>
        public static void KillProcessWithName(string type, string processName)
        {
            try
            {
                var startInfo = new ProcessStartInfo("jps", "-ml")
                {
                    CreateNoWindow = true,
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                };

                var process = Process.Start(startInfo);

                if (process == null)
                {
                    return;
                }

                var result = process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                if (string.IsNullOrEmpty(result))
                {
                    return;
                }

                // Splitting on \n leaves a trailing \r on each line, which Trim removes before the
                // PID is parsed.
                var lines = result.Split('\n');
                foreach (var line in lines)
                {
                    if (line.IndexOf(processName, StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }
                    // A parse or kill failure on one line goes to the outer catch and ends the
                    // loop, so later matching lines are not processed.
                    var linePid = int.Parse(line.Trim().Split(' ')[0]);
                    if (linePid != -1)
                    {
                        var jarProcess = Process.GetProcessById(linePid);
                        jarProcess.Kill();
                        Log.Info($"Metod Adı : {GetCurrentMethod()}, metodu {linePid} no'lu jar uygulaması kill edildi");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Metod Name : {GetCurrentMethod()}, " +
                          $" type : {type}, processName : {processName} Hata : {ex}", ex);
            }
        }
    }
}
