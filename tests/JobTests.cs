/*
 * End-to-end tests that drive the program through its socket listener and check the jar file, log
 * messages, open ports and running processes. The static constructor sends every log event to a
 * memory appender, puts stubs on PATH, and starts one background STA thread that signals
 * ProgramExited each time its message loop returns. Each test instance resets the served jar,
 * starts a python3 http.server on port 18000 and starts a thread that clicks OK on message boxes.
 * Dispose closes a program that is still listening, stops the server, kills leftover jar processes
 * and deletes the jar. Waits poll every 200 ms and fail after 90 seconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using log4net.Appender;
using log4net.Config;
using Xunit;

namespace GalnoTix.Tests
{
    // Each test shows a new MainForm, whose Shown starts the program as under Program.Main, with stubs/ first on PATH,
    // the stand-in jar and a download server on 127.0.0.1 (DownloadJarUrl in this project's App.config).
    public sealed class JobTests : IDisposable
    {
        /// <summary>
        /// Port checked to see whether the jar runs; it is also sent as jarPort in messages.
        /// </summary>
        private const int JarPort = 8080;
        /// <summary>
        /// Port of the program's own listener: Start waits on it and Send writes to it.
        /// </summary>
        private const int SocketListenerPort = 49258;
        private static readonly string BaseDirectory = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string JarPath = BaseDirectory + @"source\galnotix.jar";
        private static readonly string StandInJar = Path.Combine(BaseDirectory, "stand-in.jar");
        private static readonly string ServedJar = Path.Combine(BaseDirectory, "served", "galnotix.jar");
        /// <summary>
        /// Holds every log event of the process; Logged searches it, and each constructor clears
        /// it.
        /// </summary>
        private static readonly MemoryAppender Logs = new MemoryAppender();

        // Mono's WinForms posts every await continuation to the first UI thread, so all runs share one;
        // its message loop starts again after each Application.Exit (Connector-Close).
        private static readonly Control Ui;
        /// <summary>
        /// Set each time the UI thread's Application.Run returns; a single WaitOne consumes the
        /// signal.
        /// </summary>
        private static readonly AutoResetEvent ProgramExited = new AutoResetEvent(false);

        private readonly Process _downloadServer;
        /// <summary>
        /// Volatile so the AnswerMessageBoxes thread sees Dispose's false and leaves its loop.
        /// </summary>
        private volatile bool _running = true;
        private MainForm _form;

        static JobTests()
        {
            BasicConfigurator.Configure(Logs);
            // The stubs folder sits four levels above the output folder; prepending it to the
            // process-wide PATH makes its programs win over system ones for every child process.
            var stubs = Path.GetFullPath(Path.Combine(BaseDirectory, "..", "..", "..", "..", "stubs"));
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));

            var created = new ManualResetEvent(false);
            Control ui = null;
            var thread = new Thread(() =>
            {
                // The control is created on this thread so that Ui.Invoke and BeginInvoke run work
                // here; created.Set releases the static constructor only once its handle exists.
                ui = new Control();
                ui.CreateControl();
                created.Set();
                while (true)
                {
                    // A fresh WindowsFormsSynchronizationContext is installed before each run, so
                    // the program's awaits resume on this thread.
                    SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                    // With no form given, Run returns only on Application.Exit; the loop then
                    // signals ProgramExited and waits for the next test's form.
                    Application.Run();
                    ProgramExited.Set();
                }
            }) { IsBackground = true };
            // WinForms needs an STA thread.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            created.WaitOne();
            Ui = ui;
        }

        public JobTests()
        {
            // Cleared so that Logged only sees this test's events.
            Logs.Clear();
            Directory.CreateDirectory(Path.GetDirectoryName(ServedJar));
            // Overwritten because JarGuncelle_ReplacesAndRunsTheServedJar alters the served file.
            File.Copy(StandInJar, ServedJar, true);
            _downloadServer = Process.Start(new ProcessStartInfo("python3", "-m http.server 18000 --bind 127.0.0.1 --directory \"" + Path.GetDirectoryName(ServedJar) + "\"")
            {
                UseShellExecute = false,
                RedirectStandardError = true,
            });
            // The server must accept connections before any download starts.
            WaitFor(() => Listening(18000));
            // One answering thread per test; it stops when Dispose clears _running.
            new Thread(AnswerMessageBoxes) { IsBackground = true }.Start();
        }

        [Fact]
        public void StartWithJar_RunsIt()
        {
            File.Copy(StandInJar, JarPath, true);
            Start();

            WaitFor(() => Logged("Jar başarılıyla çalıştırıldı"));
            Assert.True(Listening(JarPort));
            Assert.False(Listening(SocketListenerPort, "127.0.0.2"));
        }

        [Fact]
        public void StartWithoutJar_DownloadsAndRunsIt()
        {
            File.Delete(JarPath);
            Start();

            WaitFor(() => Logged("GalnoTix Güncellendi."));
            Assert.Equal(File.ReadAllBytes(ServedJar), File.ReadAllBytes(JarPath));
            Assert.True(Logged("Jar başarılıyla çalıştırıldı"));
            // The label is read through Invoke because it belongs to the UI thread.
            Assert.Equal("GalnoTix güncellemesi tamamlandı.", (string)_form.Invoke((Func<string>)(() => _form.Controls["labelDurum"].Text)));
        }

        [Fact]
        public void StartWithDamagedJar_DownloadsItAgain()
        {
            // Plain text is no valid jar, so the program must log the re-download and fetch the
            // served file.
            File.WriteAllText(JarPath, "bozuk");
            Start();

            WaitFor(() => Logged("GalnoTix Güncellendi."));
            Assert.True(Logged("sunucudan yeniden indirilecek"));
            Assert.Equal(File.ReadAllBytes(ServedJar), File.ReadAllBytes(JarPath));
            Assert.True(Listening(JarPort));
        }

        [Fact]
        public void JarGuncelle_ReplacesAndRunsTheServedJar()
        {
            StartWithRunningJar();
            var oldPid = JarPids().Single();
            using (var zip = ZipFile.Open(ServedJar, ZipArchiveMode.Update))
            {
                // A new entry changes the served bytes while keeping a valid archive, so the byte
                // comparison proves the file was replaced.
                zip.CreateEntry("yeni-surum.txt");
            }

            Send("{\"metodName\":\"Jar-Guncelle\",\"jarPort\":" + JarPort + ",\"downloadUrl\":\"http://127.0.0.1:18000/galnotix.jar\"}");

            WaitFor(() => Logged("GalnoTix Güncellendi."));
            Assert.Equal(File.ReadAllBytes(ServedJar), File.ReadAllBytes(JarPath));
            // Single also asserts that exactly one jar process remains.
            Assert.NotEqual(oldPid, JarPids().Single());
            Assert.True(Listening(JarPort));
        }

        [Fact]
        public void JarGuncelle_FailedDownload_KeepsTheJar()
        {
            StartWithRunningJar();

            // The server has no yok.jar, so the download fails; the jar on disk must keep
            // StandInJar's bytes.
            Send("{\"metodName\":\"Jar-Guncelle\",\"jarPort\":" + JarPort + ",\"downloadUrl\":\"http://127.0.0.1:18000/yok.jar\"}");

            Assert.True(ProgramExited.WaitOne(TimeSpan.FromSeconds(60)));
            Assert.Equal(File.ReadAllBytes(StandInJar), File.ReadAllBytes(JarPath));
            Assert.False(Logged("GalnoTix Güncellendi."));
        }

        [Fact]
        public void JarYenidenBaslat_StartsTheJarAgain()
        {
            StartWithRunningJar();
            var oldPid = JarPids().Single();

            Send("{\"metodName\":\"Jar-Yeniden-Baslat\",\"jarPort\":" + JarPort + "}");

            WaitFor(() => Logged("GalnoTix Yeniden Başlatıldı."));
            Assert.NotEqual(oldPid, JarPids().Single());
            Assert.True(Listening(JarPort));
        }

        [Fact]
        public void JarYenidenBaslat_JarThatDoesNotStartInTime_IsAFailure()
        {
            StartWithRunningJar();
            // Process-wide and inherited by every child process started after this; reset in
            // finally so later tests start normally.
            Environment.SetEnvironmentVariable("STARTUP_DELAY", "70");
            try
            {
                Send("{\"metodName\":\"Jar-Yeniden-Baslat\",\"jarPort\":" + JarPort + "}");

                Assert.True(ProgramExited.WaitOne(TimeSpan.FromSeconds(90)));
                Assert.True(Logged("zaman aşımı"));
                Assert.False(Logged("GalnoTix Yeniden Başlatıldı."));
            }
            finally
            {
                Environment.SetEnvironmentVariable("STARTUP_DELAY", null);
            }
        }

        [Fact]
        public void ConnectorClose_StopsListenerAndProgramAndJar()
        {
            StartWithRunningJar();

            Send("{\"metodName\":\"Connector-Close\"}");

            Assert.True(ProgramExited.WaitOne(TimeSpan.FromSeconds(60)));
            Assert.False(Listening(SocketListenerPort));
            Assert.Empty(JarPids());
        }

        [Fact]
        public void EmptyLineAndUnknownMethod_ChangeNothing()
        {
            StartWithRunningJar();

            // The empty line, the unknown metodName and the close are sent in order; the logs must
            // show neither a kill nor an error.
            Send("");
            Send("{\"metodName\":\"Bilinmeyen\"}");
            Send("{\"metodName\":\"Connector-Close\"}");

            Assert.True(ProgramExited.WaitOne(TimeSpan.FromSeconds(60)));
            Assert.False(Logged("KillProcessByPort"));
            Assert.False(Logged("Hata : "));
        }

        [Fact]
        public void InvalidMessages_ListenerKeepsServing()
        {
            StartWithRunningJar();

            // Invalid JSON and a message without metodName; the final Connector-Close getting
            // through shows the listener survived both.
            Send("bozuk");
            Send("{\"jarPort\":" + JarPort + "}");
            Send("{\"metodName\":\"Connector-Close\"}");

            Assert.True(ProgramExited.WaitOne(TimeSpan.FromSeconds(60)));
        }

        [Fact]
        public void ClosingWindow_StopsJarAndDrivers()
        {
            StartWithRunningJar();
            var driverPath = Path.Combine(BaseDirectory, "chromedriver");
            // Copying /bin/sleep gives a process named chromedriver for FormClosing to kill; 600
            // keeps it alive well beyond the test.
            File.Copy("/bin/sleep", driverPath, true);
            var driver = Process.Start(driverPath, "600");

            // Invoke waits until Close, and so FormClosing, has run on the UI thread.
            Ui.Invoke((Action)_form.Close);

            Assert.True(driver.WaitForExit(10000));
            Assert.Empty(JarPids());
            Assert.True(Logged("Selenium Driver süreci (chromedriver) sonlandırıldı."));
        }

        public void Dispose()
        {
            // Tests that already made the program exit skip this; the WaitOne result is ignored so
            // cleanup always continues.
            if (Listening(SocketListenerPort))
            {
                Send("{\"metodName\":\"Connector-Close\"}");
                ProgramExited.WaitOne(TimeSpan.FromSeconds(60));
            }
            _running = false;
            _downloadServer.Kill();
            // Port 18000 must be free before the next constructor starts its server.
            WaitFor(() => !Listening(18000));
            foreach (var pid in JarPids())
            {
                Process.GetProcessById(pid).Kill();
            }
            File.Delete(JarPath);
        }

        private void Start()
        {
            // Drops a signal left by an earlier run so that WaitOne waits for this run's exit.
            ProgramExited.Reset();
            // BeginInvoke returns at once; readiness is judged by the listener port, which Shown
            // opens.
            Ui.BeginInvoke((Action)(() =>
            {
                _form = new MainForm();
                _form.Show();
            }));
            WaitFor(() => Listening(SocketListenerPort));
        }

        private void StartWithRunningJar()
        {
            File.Copy(StandInJar, JarPath, true);
            Start();
            WaitFor(() => Logged("Jar başarılıyla çalıştırıldı"));
        }

        // Answers the program's message boxes with their OK button, as a user would.
        private void AnswerMessageBoxes()
        {
            // BeginInvoke only queues the click, so a box may still be open on the next pass; the
            // set makes sure each box is clicked once.
            var answered = new HashSet<Form>();
            while (_running)
            {
                // OpenForms can change on the UI thread while it is enumerated, which throws
                // InvalidOperationException; that pass is dropped and retried after 200 ms.
                try
                {
                    foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm" && answered.Add(f)).ToArray())
                    {
                        box.BeginInvoke((Action)((Button)box.AcceptButton).PerformClick);
                    }
                }
                catch (InvalidOperationException)
                {
                }
                Thread.Sleep(200);
            }
        }

        private static void Send(string line)
        {
            // One connection per line: disposing the writer flushes it and closes the stream, so
            // the listener reads one line and then end of stream.
            using (var client = new TcpClient("127.0.0.1", SocketListenerPort))
            using (var writer = new StreamWriter(client.GetStream()))
            {
                writer.WriteLine(line);
            }
        }

        private static bool Logged(string text)
        {
            return Logs.GetEvents().Any(e => e.RenderedMessage.Contains(text));
        }

        private static bool Listening(int port, string host = "127.0.0.1")
        {
            try
            {
                // Any accepted connection counts as listening; it is closed at once, so the
                // listener sees a connection that sends nothing.
                using (new TcpClient(host, port))
                {
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        // Read from /proc, not with jps: a jps started here while the program's own jps ran (FormClosing) has now and then
        // left both unreaped under Mono, so that the program's WaitForExit never returned.
        private static List<int> JarPids()
        {
            var pids = new List<int>();
            // Numeric /proc folders are processes, and cmdline holds their arguments.
            foreach (var dir in Directory.GetDirectories("/proc").Where(d => Path.GetFileName(d).All(char.IsDigit)))
            {
                // A process may exit between listing and reading its cmdline; such IOExceptions
                // are skipped.
                try
                {
                    if (File.ReadAllText(Path.Combine(dir, "cmdline")).Contains("galnotix.jar"))
                    {
                        pids.Add(int.Parse(Path.GetFileName(dir)));
                    }
                }
                catch (IOException)
                {
                }
            }
            return pids;
        }

        private static void WaitFor(Func<bool> condition)
        {
            // After 90 seconds the Assert fails the test with its message instead of waiting
            // forever.
            var end = DateTime.Now.AddSeconds(90);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "Beklenen durum oluşmadı.");
                Thread.Sleep(200);
            }
        }
    }
}
