// Stand-in for the paid Rebex.Net.Ftp: only the members Narzedzia.WyslijPlik calls, handing the work to FluentFTP.
using System;
using System.Net;
using FluentFTP;

namespace Rebex.Net
{
    public class Ftp : IDisposable
    {
        private FtpClient klient = new FtpClient();

        /// <summary>
        /// This stub only stores the host here and Login opens the connection, whereas Rebex's
        /// Connect opens it itself.
        /// </summary>
        public void Connect(string serverName)
        {
            klient.Host = serverName;
        }

        public void Login(string userName, string password)
        {
            klient.Credentials = new NetworkCredential(userName, password);
            klient.Connect();
        }

        public void PutFile(string localPath, string remotePath)
        {
            if (klient.UploadFile(localPath, remotePath) != FtpStatus.Success)
                throw new Exception("Nie wysłano pliku: " + localPath);
        }

        public void Rename(string fromPath, string toPath)
        {
            klient.Rename(fromPath, toPath);
        }

        public void Disconnect()
        {
            klient.Disconnect();
        }

        public void Dispose()
        {
            klient.Dispose();
        }
    }
}
