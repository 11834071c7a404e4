/*
 * Drives PRIVORA through IHSSFTP against a live SFTP server. Each test builds its own instance
 * with Connect, writes its source files into the temp folder with LocalFile, and checks the
 * boolean or string each call returns. When a call fails, the test also reads GetErrorMessage to
 * see why. Some tests call Put or Delete first, so the remote folder is in a known state before
 * the assertion.
 */
using System.IO;
using PRIVORA;
using Xunit;

namespace Tests
{
	// Each test works against the OpenSSH server that tests/sftp-server.sh starts on 127.0.0.1:2222.
	public class PrivoraTests
	{
		private const string Home = "/home/privora/";
		/// <summary>
		/// This field is read once, when the class is first used. If the fingerprint file is
		/// missing, the type initializer throws and every test fails.
		/// </summary>
		private static readonly string Fingerprint = File.ReadAllText("/tmp/privora-sftp/fingerprint").Trim();

		/// <summary>
		/// The ?? swaps in the file's fingerprint only for null. An empty string is passed on as
		/// given, which WrongFingerprintFails relies on.
		/// </summary>
		private static IHSSFTP Connect(string password = "privora-pass", string fingerprint = null)
		{
			IHSSFTP sftp = new PRIVORA.PRIVORA();
			sftp.Init("127.0.0.1", 2222, fingerprint ?? Fingerprint);
			sftp.SetAuthWithSshHostKeyFingerprint("privora", password);
			return sftp;
		}

		/// <summary>
		/// The file name is fixed, so each call overwrites the copy left by an earlier run.
		/// </summary>
		private static string LocalFile(string name, string text)
		{
			var path = Path.Combine(Path.GetTempPath(), name);
			File.WriteAllText(path, text);
			return path;
		}

		[Fact]
		public void PutThenListFindsTheFile()
		{
			var sftp = Connect();
			Assert.True(sftp.Put(LocalFile("put.txt", "put"), Home + "put.txt"), sftp.GetErrorMessage());
			Assert.Equal(Home + "put.txt", sftp.List(Home, "put.txt"));
		}

		[Fact]
		public void GetBringsBackTheSameBytes()
		{
			var sftp = Connect();
			// The non-ASCII character and the newline mean the byte comparison below also covers
			// bytes beyond ASCII and a line ending.
			var sent = LocalFile("get.txt", "get \u00e9\n");
			Assert.True(sftp.Put(sent, Home + "get.txt"), sftp.GetErrorMessage());
			var local = Path.Combine(Path.GetTempPath(), "got.txt");
			Assert.True(sftp.Get(Home + "get.txt", local), sftp.GetErrorMessage());
			Assert.Equal(File.ReadAllBytes(sent), File.ReadAllBytes(local));
		}

		[Fact]
		public void ListJoinsTheMatchesOfEveryMaskOnce()
		{
			var sftp = Connect();
			sftp.Put(LocalFile("list-a.txt", "a"), Home + "list-a.txt");
			sftp.Put(LocalFile("list-b.dat", "b"), Home + "list-b.dat");
			// "LIST-A.*" matches list-a.txt with case ignored, and "list-?.*" matches both files.
			// list-a.txt therefore matches twice, but the expected string holds it once.
			Assert.Equal(Home + "list-a.txt|" + Home + "list-b.dat", sftp.List(Home, "LIST-A.*|list-?.*"));
		}

		[Fact]
		public void RenameMovesTheFile()
		{
			var sftp = Connect();
			// This removes any new.txt left from an earlier run. Its result is ignored, because
			// the file may not exist.
			sftp.Delete(Home + "new.txt");
			sftp.Put(LocalFile("old.txt", "old"), Home + "old.txt");
			Assert.True(sftp.Rename(Home + "old.txt", Home + "new.txt"), sftp.GetErrorMessage());
			// Asking for both names and getting only new.txt shows that old.txt is gone.
			Assert.Equal(Home + "new.txt", sftp.List(Home, "old.txt|new.txt"));
		}

		[Fact]
		public void DeleteRemovesTheFile()
		{
			var sftp = Connect();
			sftp.Put(LocalFile("delete.txt", "delete"), Home + "delete.txt");
			Assert.True(sftp.Delete(Home + "delete.txt"), sftp.GetErrorMessage());
			Assert.Equal("", sftp.List(Home, "delete.txt"));
			// Nothing matches any more, so a second Delete must report failure.
			Assert.False(sftp.Delete(Home + "delete.txt"));
		}

		[Fact]
		public void PrivateKeyLogInUsesThePassphrase()
		{
			var sftp = Connect();
			// Connect has already set password login. The test switches to key login and expects
			// Put to succeed with the key and its passphrase.
			sftp.SetAuthWithSshPrivateKeyPath("privora", "/tmp/privora-sftp/client_key", "privora-key");
			Assert.True(sftp.Put(LocalFile("key.txt", "key"), Home + "key.txt"), sftp.GetErrorMessage());
		}

		[Fact]
		public void WrongFingerprintFails()
		{
			var sftp = Connect(fingerprint: "ssh-ed25519 255 AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA");
			Assert.False(sftp.Put(LocalFile("fingerprint.txt", "no"), Home + "fingerprint.txt"));
			Assert.NotEqual("", sftp.GetErrorMessage());
			// An empty fingerprint must fail too. A failed List gives an empty string.
			Assert.Equal("", Connect(fingerprint: "").List(Home, "*"));
		}

		[Fact]
		public void FailedGetSaysWhyUntilTheNextCallSucceeds()
		{
			var sftp = Connect();
			Assert.False(sftp.Get(Home + "missing.txt", Path.Combine(Path.GetTempPath(), "missing.txt")));
			Assert.Contains("does not exist", sftp.GetErrorMessage());
			// The test expects a successful call to clear the message left by the failed Get.
			Assert.True(sftp.Put(LocalFile("after.txt", "after"), Home + "after.txt"));
			Assert.Equal("", sftp.GetErrorMessage());
		}

		[Fact]
		public void SetProxyRoutesTheConnectionThroughTheProxy()
		{
			var sftp = Connect();
			sftp.SetProxy(2, "127.0.0.1", null, null, 1);
			Assert.Equal("", sftp.List(Home, "*"));
			Assert.NotEqual("", sftp.GetErrorMessage());
			sftp.SetProxy();
			Assert.NotEqual("", sftp.List(Home, "*"));
		}

		[Fact]
		public void WrongPasswordFails()
		{
			var sftp = Connect("wrong");
			Assert.False(sftp.Put(LocalFile("wrong.txt", "wrong"), Home + "wrong.txt"));
			Assert.NotEqual("", sftp.GetErrorMessage());
		}
	}
}
