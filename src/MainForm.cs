/*
 * Main window. On first show it starts the socket listener and, depending on Utils.JarIsAvaiable,
 * either runs the jar or downloads it; on closing it kills java processes matching galnotix.jar
 * and chromedriver processes. The public methods let other code drive the status label and
 * progress controls: SetGuncellemeOptions resets and reveals them, ProgressChanged updates them,
 * and SetGuncellemeTamamlandiOptions fills the bar at the end. Like all WinForms control access,
 * these calls must run on the form's thread.
 */
using System;
using System.Windows.Forms;
using GalnoTix.Components;
using log4net;

namespace GalnoTix
{
    public partial class MainForm : Form
    {
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod()?.DeclaringType);
        private SocketListener _socketListener;

        public MainForm()
        {
            InitializeComponent();
        }

        private void MainForm_Shown(object sender, EventArgs e)
        {
            Log.Info("Metod Adı : " + Utils.GetCurrentMethod() + ", metoduna girildi.");
            _socketListener = new SocketListener();
            // The listening task is discarded, not awaited, so the jar check below runs at once
            // while listening goes on, and exceptions from that task are not observed here.
            _ = _socketListener.StartListeningAsync(this);

            if (Utils.JarIsAvaiable())
            {
                Utils.RunJar(this);
            }
            else
            {
                Utils.DownloadJar(Utils.DefaultDownloadJarUrl, this);
            }
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            Log.Info("Metod Adı : " + Utils.GetCurrentMethod() + ", GalnoTix kapatılıyor.");
            Utils.KillProcessWithName("java", "galnotix.jar");
            Utils.KillAllDrivers("chromedriver");
        }

        public void SetIndirmeYazisi()
        {
            labelDurum.Text = @"GalnoTix uygulaması indiriliyor, lütfen bekleyiniz...";
        }

        public void SetGuncellemeOptions()
        {
            progressBar.Value = 0;
            progressBar.Visible = true;
            labelSpeed.Visible = true;
            labelPerc.Visible = true;
            labelDownloaded.Visible = true;
        }

        public void ProgressChanged(string labelSpeedText, int progressBarValue, string labelPercText, string labelDownloadedText)
        {
            labelSpeed.Text = labelSpeedText;
            // ProgressBar.Value throws ArgumentOutOfRangeException outside Minimum..Maximum, which
            // default to 0..100.
            progressBar.Value = progressBarValue;
            labelPerc.Text = labelPercText;
            labelDownloaded.Text = labelDownloadedText;
        }

        public void SetGuncellemeTamamlandiOptions()
        {
            labelDurum.Text = @"GalnoTix güncellemesi tamamlandı.";
            // Filling to Maximum marks completion whatever value the last ProgressChanged set.
            progressBar.Value = progressBar.Maximum;
        }
    }
}
