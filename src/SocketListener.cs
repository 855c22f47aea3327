/*
 * Accepts loopback TCP connections one at a time, reads one JSON line from each and acts on its
 * metodName field by calling Utils to replace or restart a process, or to shut the application
 * down. The constructor starts listening, so StartListeningAsync can be awaited right after
 * construction. A bad message is logged and the loop goes on, while a failure outside message
 * handling ends the loop and shows a message box.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using log4net;
using Newtonsoft.Json;

namespace GalnoTix.Components
{
    internal class SocketListener : IDisposable
    {
        private const int Port = 49258; 
        private readonly TcpListener _listener;
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod()?.DeclaringType);


        public SocketListener()
        {
            // Binding to the loopback address means only local processes can connect, and starting
            // here makes construction throw if the port is taken.
            _listener = new TcpListener(IPAddress.Loopback, Port);
            _listener.Start();
        }
        
        public async Task StartListeningAsync(MainForm form)
        {
            try
            {
                Log.Info("Metod Adı : StartListeningAsync, metoduna girildi.");
                while (true)
                {
                    // Each client is fully handled and closed before the next accept, so
                    // connections are served strictly in turn.
                    using (TcpClient client = await _listener.AcceptTcpClientAsync()) // Asynchronous version [await keyword]
                    using (Stream stream = client.GetStream())
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        // ReadLineAsync returns null if the client closes without sending a line,
                        // and the check below skips that case.
                        string responseString = await reader.ReadLineAsync(); // Asynchronous version [await keyword]
                        try
                        {
                            if (!string.IsNullOrEmpty(responseString))
                            {
                                dynamic jsonResObj = JsonConvert.DeserializeObject(responseString);
                                Log.Info("Metod Adı : " + Utils.GetCurrentMethod() + ", responseString : " + responseString); 
                                // For example, {"metodName":"Jar-Yeniden-Baslat","jarPort":8080}
                                // leads to JarRestart(8080), and any other name does nothing.
                                if (jsonResObj != null && jsonResObj.metodName.ToString().Equals("Jar-Guncelle"))
                                {
                                    // The process on jarPort is ended before downloadUrl is
                                    // fetched.
                                    Utils.KillProcessByPort((int)jsonResObj.jarPort);
                                    Utils.DownloadFile(jsonResObj.downloadUrl.ToString(), form);
                                }
                                else if (jsonResObj != null && jsonResObj.metodName.ToString().Equals("Jar-Yeniden-Baslat"))
                                {
                                    Utils.JarRestart((int)jsonResObj.jarPort);
                                }
                                else if (jsonResObj != null && jsonResObj.metodName.ToString().Equals("Connector-Close"))
                                {
                                    Log.Info("Metod Adı : " + Utils.GetCurrentMethod() + "GalnoTix.exe den çıkış yapılıyor");
                                    Dispose();
                                    System.Windows.Forms.Application.Exit();
                                    // Returning leaves the loop, so AcceptTcpClientAsync is not
                                    // called again on the stopped listener.
                                    return;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // This handler covers one message only, so a malformed line does not
                            // stop the listener.
                            Log.Error("Metod Name : " + Utils.GetCurrentMethod() + ", Hata : " + ex, ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Metod Name : "+Utils.GetCurrentMethod()+", Hata : " + ex, ex);
                System.Windows.Forms.MessageBox.Show(ex.Message, "GalnoTix", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
            }
        }

        public void Dispose()
        {
            _listener.Stop();
        }
    }
}
