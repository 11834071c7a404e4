// Stand-in for the WinSCP .NET assembly, which drives WinSCP.exe, a Windows program: only the members
// that src/PRIVORA.cs calls, each handing the SFTP work to SSH.NET's SftpClient.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Renci.SshNet;

namespace WinSCP
{
	/// <summary>
	/// The stub's TransferOptions and remove arguments are ignored in GetFiles and PutFiles. WinSCP
	/// deletes each source file after a successful transfer when remove is true.
	/// </summary>
	public enum Protocol { Sftp }
	public enum TransferMode { Binary }
	public enum EnumerationOptions { None }

	public class TransferOptions
	{
		public TransferMode TransferMode { get; set; }
	}

	public class RemoteFileInfo
	{
		public string FullName { get; set; }
	}

	public class SessionOptions
	{
		internal readonly NameValueCollection RawSettings = new NameValueCollection();

		public Protocol Protocol { get; set; }
		public string HostName { get; set; }
		public int PortNumber { get; set; }
		public string UserName { get; set; }
		public string Password { get; set; }
		public string SshPrivateKeyPath { get; set; }
		public string PrivateKeyPassphrase { get; set; }
		public string SshHostKeyFingerprint { get; set; }
		public int TimeoutInMilliseconds { get; set; } = 15000;

		public void AddRawSettings(string setting, string value)
		{
			RawSettings[setting] = value;
		}
	}

	public static class RemotePath
	{
		public static string EscapeFileMask(string fileMask)
		{
			var start = fileMask.LastIndexOf('/') + 1;
			return fileMask.Substring(0, start) + Regex.Replace(fileMask.Substring(start), @"[*?\[]", "[$0]");
		}
	}

	public class OperationResult
	{
		internal Exception Failure;

		public void Check()
		{
			if (Failure != null) throw Failure;
		}
	}

	public class Session : IDisposable
	{
		private static readonly char[] Separators = { '/', '\\' };
		private SftpClient client;

		public void Open(SessionOptions options)
		{
			var methods = new List<AuthenticationMethod>();
			if (options.Password != null) methods.Add(new PasswordAuthenticationMethod(options.UserName, options.Password));
			if (!string.IsNullOrEmpty(options.SshPrivateKeyPath))
				methods.Add(new PrivateKeyAuthenticationMethod(options.UserName, new PrivateKeyFile(options.SshPrivateKeyPath, options.PrivateKeyPassphrase)));
			var raw = options.RawSettings;
			var connection = new ConnectionInfo(options.HostName, options.PortNumber, options.UserName, (ProxyTypes)Convert.ToInt32(raw["ProxyMethod"]),
				raw["ProxyHost"], Convert.ToInt32(raw["ProxyPort"]), raw["ProxyUsername"], raw["ProxyPassword"], methods.ToArray());
			connection.Timeout = TimeSpan.FromMilliseconds(options.TimeoutInMilliseconds);
			client = new SftpClient(connection);
			// Only a SHA-256 fingerprint is compared here: it is taken from the last
			// space-separated word, with its trailing '=' padding cut off. WinSCP also accepts an
			// MD5 fingerprint written in colon-separated hex.
			var fingerprint = (options.SshHostKeyFingerprint ?? "").Split(' ').Last().TrimEnd('=');
			client.HostKeyReceived += (sender, e) => e.CanTrust = e.FingerPrintSHA256 == fingerprint;
			client.Connect();
		}

		public OperationResult GetFiles(string remotePath, string localPath, bool remove, TransferOptions options)
		{
			return ForEachMatch(remotePath, RemoteFiles(Folder(remotePath)), source =>
			{
				using (var file = File.Create(Target(source, localPath))) client.DownloadFile(source, file);
			});
		}

		public OperationResult PutFiles(string localPath, string remotePath, bool remove, TransferOptions options)
		{
			return ForEachMatch(localPath, Directory.GetFiles(Folder(localPath)), source =>
			{
				using (var file = File.OpenRead(source)) client.UploadFile(file, Target(source, remotePath));
			});
		}

		public IEnumerable<RemoteFileInfo> EnumerateRemoteFiles(string path, string mask, EnumerationOptions options)
		{
			return RemoteFiles(path).Where(f => Matches(Name(f), mask)).Select(f => new RemoteFileInfo { FullName = f });
		}

		public OperationResult RemoveFiles(string path)
		{
			return ForEachMatch(path, RemoteFiles(Folder(path)), client.DeleteFile);
		}

		public void MoveFile(string sourcePath, string targetPath)
		{
			ForEachMatch(sourcePath, RemoteFiles(Folder(sourcePath)), source => client.RenameFile(source, targetPath)).Check();
		}

		public void Dispose()
		{
			client?.Dispose();
		}

		private IEnumerable<string> RemoteFiles(string folder)
		{
			return client.ListDirectory(folder).Where(f => !f.IsDirectory).Select(f => f.FullName);
		}

		private static OperationResult ForEachMatch(string mask, IEnumerable<string> files, Action<string> action)
		{
			var result = new OperationResult();
			var matches = files.Where(f => Matches(Name(f), Name(mask))).ToList();
			if (matches.Count == 0) result.Failure = new FileNotFoundException(mask + " does not exist");
			foreach (var file in matches)
			{
				try { action(file); }
				catch (Exception e) { result.Failure = e; }
			}
			return result;
		}

		// WinSCP file mask: * any run, ? one character, [set] one of the set; case ignored.
		private static bool Matches(string name, string mask)
		{
			var pattern = Regex.Replace(mask, @"\[[^\]]*\]|\*|\?|[^*?\[]+", m => m.Value == "*" ? ".*" : m.Value == "?" ? "." : m.Value[0] == '[' ? m.Value : Regex.Escape(m.Value));
			return Regex.IsMatch(name, "^" + pattern + "$", RegexOptions.IgnoreCase);
		}

		private static string Folder(string path)
		{
			var end = path.LastIndexOfAny(Separators);
			return end < 0 ? "." : path.Substring(0, end + 1);
		}

		private static string Name(string path)
		{
			return path.Substring(path.LastIndexOfAny(Separators) + 1);
		}

		private static string Target(string source, string target)
		{
			return target.EndsWith("/") || target.EndsWith("\\") ? target + Name(source) : target;
		}
	}
}
