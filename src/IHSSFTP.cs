/*
 * Declares a COM interface for an SFTP client: the caller sets the host, then credentials and
 * optionally a proxy, and then runs single file operations that signal failure by returning false
 * or an empty string, with the detail kept for GetErrorMessage.
 */
using System.Runtime.InteropServices;

namespace PRIVORA
{
    [Guid("A8406252-E02A-44A4-A065-978708097624")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IHSSFTP
    {
        /// <summary>
        /// Only stores connection settings; passiveMode defaults to 2 and readTimeout to 15000
        /// milliseconds, and no connection is opened here.
        /// </summary>
        void Init(string hostName, int port, string sshRsa, int passiveMode = 2, int readTimeout = 15000);
        void SetAuthWithSshHostKeyFingerprint(string userName, string password);
        void SetAuthWithSshPrivateKeyPath(string userName, string privateKeyPath, string privateKeyPassword = "");
        void SetProxy(int proxyType = 0, string proxyAddress = null, string proxyUser = null, string proxyPassword = null,int proxyPort = 0);
        bool Get(string remotePath, string localPath);
        bool Put(string localPath, string remotePath);
        string List(string remotePath, string searchPattern);
        bool Delete(string remotePath);
        bool Rename(string oldRemotePath, string newRemotePath);
        string GetErrorMessage();
    }
}
