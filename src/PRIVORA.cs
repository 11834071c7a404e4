/*
 * Implements that interface on top of the WinSCP .NET assembly. Init, SetProxy and the two SetAuth
 * methods only store values in private properties. Each file operation clears ErrorMessage, builds
 * fresh SessionOptions from those values, opens a new Session, makes one call and disposes the
 * session. Any exception is caught and its text is stored, so GetErrorMessage describes only the
 * most recent operation. Init and one SetAuth method must run before any operation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WinSCP;

namespace PRIVORA
{
	public class PRIVORA : IHSSFTP
	{
		/// <summary>
		/// Stays null until the first operation runs, which is why GetErrorMessage maps null to "".
		/// </summary>
		private string ErrorMessage;

		private string HostName { get; set; }
		private int PortNumber { get; set; }

		private string UserName { get; set; }
		private string Password { get; set; }

		private AuthorisationOptions AuthorisationOption;
		private string PrivateKeyPath { get; set; }
		private string PrivateKeyPassphrase { get; set; }

		private string SshRsa { get; set; }

		public int ProxyType { get; set; }
		private string ProxyAddress {get;set;}
		private string ProxyUser {get;set;}
		private string ProxyPassword {get;set;}
		private int ProxyPort {get;set;}
		private int PassiveMode { get; set; }
		private int ReadTimeout { get; set; }
		
		/// <summary>
		/// Each read opens a new connection, so the caller owns the returned session and must
		/// dispose it, as the using blocks do.
		/// </summary>
		private Session GetSession
		{
			get
			{
				var session = new Session();
				session.Open(GetSessionOptions);
				return session;
			}
		}

		/// <summary>
		/// Rebuilt on every read, so settings changed between operations apply from the next call
		/// on.
		/// </summary>
		private SessionOptions GetSessionOptions
		{
			get
			{
				var options =  new SessionOptions
				{
					Protocol = Protocol.Sftp,
					HostName = HostName,
					PortNumber = PortNumber,
					UserName = UserName,
				};
				
				// After SetAuthWithSshPrivateKeyPath, CleanAuth has left Password as "", so key
				// mode sends no password.
				if (Password != "")
				{
					options.Password = Password;
				}
				
				// The private key path and passphrase are applied only in key mode. A passphrase
				// of "" is treated as having none.
				if(AuthorisationOption == AuthorisationOptions.SshPrivateKeyPath)
				{
					options.SshPrivateKeyPath = PrivateKeyPath;
					if (PrivateKeyPassphrase != "") options.PrivateKeyPassphrase = PrivateKeyPassphrase;
				}

				// The fingerprint from Init is set in both authentication modes.
				options.SshHostKeyFingerprint = SshRsa;

				// Proxy values go in as raw settings, and zero or empty values are skipped, so
				// SetProxy() with its defaults adds nothing.
				if (ProxyType != 0) options.AddRawSettings("ProxyMethod",ProxyType.ToString());
				if (!string.IsNullOrEmpty(ProxyAddress)) options.AddRawSettings("ProxyHost",ProxyAddress);
				if (!string.IsNullOrEmpty(ProxyUser)) options.AddRawSettings("ProxyUsername", ProxyUser);
				if (!string.IsNullOrEmpty(ProxyPassword)) options.AddRawSettings("ProxyPassword", ProxyPassword);
				if(ProxyPort!=0) options.AddRawSettings("ProxyPort",ProxyPort.ToString());
				
				// Unlike the proxy settings, this one is added on every session.
				options.AddRawSettings("FtpForcePasvIp2", PassiveMode.ToString());
				
				//change default timeout
				if (ReadTimeout != 0) options.TimeoutInMilliseconds = ReadTimeout;

				return options;
			}
		}

		/// <summary>
		/// ToString returns the exception type, message and stack trace, including any inner
		/// exceptions.
		/// </summary>
		private static string GetError(Exception ex)
		{
			return ex.ToString();
		}

		public void Init(string hostName, int port, string sshRsa, int passiveMode = 2, int readTimeout = 15000)
		{
			HostName = hostName;
			PortNumber = port;
			PassiveMode = passiveMode;
			ReadTimeout = readTimeout;
			SshRsa = sshRsa;
		}

		public void SetProxy(int proxyType = 0, string proxyAddress = null, string proxyUser = null, string proxyPassword = null, int proxyPort = 0)
		{
			ProxyType = proxyType;
			ProxyAddress = proxyAddress;
			ProxyUser = proxyUser;
			ProxyPassword = proxyPassword;
			ProxyPort = proxyPort;
		}

		/// <summary>
		/// Resets all four credential fields so that switching modes leaves no value from the
		/// previous mode behind.
		/// </summary>
		private void CleanAuth()
		{
			UserName = "";
			Password = "";
			PrivateKeyPath = "";
			PrivateKeyPassphrase = "";
		}

		public void SetAuthWithSshHostKeyFingerprint(string userName, string password)
		{
			CleanAuth();
			AuthorisationOption = AuthorisationOptions.SshHostKeyFingerprint;
			UserName = userName;
			Password = password;
		}
		
		public void SetAuthWithSshPrivateKeyPath(string userName, string privateKeyPath, string privateKeyPassword = "")
		{
			CleanAuth();
			AuthorisationOption = AuthorisationOptions.SshPrivateKeyPath;
			UserName = userName;
			PrivateKeyPath = privateKeyPath;
			PrivateKeyPassphrase = privateKeyPassword;
		}

		public bool Get(string remotePath, string localPath)
		{
			try
			{
				ErrorMessage = "";
				using (var session = GetSession)
				{
					var transferOptions = new TransferOptions();
					transferOptions.TransferMode = TransferMode.Binary;
					// EscapeFileMask makes the path count literally, not as a wildcard mask.
					// Passing false keeps the source file in place, and Check throws if any
					// transfer failed, which leads to the catch below.
					var transferResult = session.GetFiles(RemotePath.EscapeFileMask(remotePath), localPath, false, transferOptions);
					transferResult.Check();
				}
				return true;
			}
			catch (Exception e)
			{
				ErrorMessage = GetError(e);
				return false;
			}
		}

		public bool Put(string localPath, string remotePath)
		{
			try
			{
				ErrorMessage = "";
				using (var session = GetSession)
				{
					var transferOptions = new TransferOptions();
					transferOptions.TransferMode = TransferMode.Binary;
					var transferResult = session.PutFiles(RemotePath.EscapeFileMask(localPath), remotePath, false, transferOptions);
					transferResult.Check();
				}
				return true;
			}
			catch (Exception e)
			{
				ErrorMessage = GetError(e);
				return false;
			}
		}

		public string List(string remotePath, string searchPattern)
		{
			try
			{
				ErrorMessage = "";
				var result = new List<string>();
				// For example, "*.TXT|*.csv" becomes ["*.txt", "*.csv"], and each mask is then
				// enumerated in remotePath. A null searchPattern throws here and ends up in the
				// catch.
				var pattern = searchPattern.ToLower().Split('|').ToList();
				using (var session = GetSession)
				{
					foreach (var p in pattern)
					{
						foreach (var f in session.EnumerateRemoteFiles(remotePath, p, EnumerationOptions.None))
						{
							// A file matched by more than one mask is listed only once. On success
							// the result is "|"-joined and may be "", which is the same as the
							// error return, so callers must check GetErrorMessage to tell the two
							// apart.
							if (!result.Contains(f.FullName)) result.Add(f.FullName);
						}
					}
				}
				return string.Join("|", result.ToArray());
			}
			catch (Exception e)
			{
				ErrorMessage = GetError(e);
				return string.Empty;
			}
		}
		
		public bool Delete(string remotePath)
		{
			try
			{
				ErrorMessage = "";
				using (var session = GetSession)
				{
					// Check throws when any removal failed, so the method returns false instead of
					// true.
					session.RemoveFiles(RemotePath.EscapeFileMask(remotePath)).Check();
				}
				return true;
			}
			catch (Exception e)
			{
				ErrorMessage = GetError(e);
				return false;
			}
		}

		public bool Rename(string oldRemotePath, string newRemotePath)
		{
			try
			{
				ErrorMessage = "";
				using (var session = GetSession)
				{
					// MoveFile has no result to check, so a failure shows up only as an exception.
					session.MoveFile(RemotePath.EscapeFileMask(oldRemotePath), newRemotePath);
				}
				return true;
			}
			catch (Exception e)
			{
				ErrorMessage = GetError(e);
				return false;
			}
		}

		public string GetErrorMessage()
		{
			return ErrorMessage ?? "";
		}

		/// <summary>
		/// Neither value is zero, so before any SetAuth call the field holds neither option and no
		/// key path is applied.
		/// </summary>
		private enum AuthorisationOptions
		{
			SshHostKeyFingerprint = 1,
			SshPrivateKeyPath = 2,
		}
	}
}
