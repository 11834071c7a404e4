using System;
using System.IO;
using PRIVORA;

namespace Example
{
	// Does a COM client's part: creates PRIVORA.PRIVORA, calls it through IHSSFTP and prints each result.
	// Arguments: host port fingerprint user password local-file
	public static class Program
	{
		public static void Main(string[] args)
		{
			IHSSFTP sftp = new PRIVORA.PRIVORA();
			sftp.Init(args[0], int.Parse(args[1]), args[2]);
			sftp.SetAuthWithSshHostKeyFingerprint(args[3], args[4]);
			var name = Path.GetFileName(args[5]);
			Show(sftp, "Put", sftp.Put(args[5], name));
			Show(sftp, "List", sftp.List(".", name));
			Show(sftp, "Rename", sftp.Rename(name, name + ".renamed"));
			Show(sftp, "Get", sftp.Get(name + ".renamed", args[5] + ".copy"));
			Show(sftp, "Delete", sftp.Delete(name + ".renamed"));
		}

		private static void Show(IHSSFTP sftp, string call, object result)
		{
			Console.WriteLine(call + ": " + result);
			if (sftp.GetErrorMessage() != "") Console.WriteLine(call + " failed: " + sftp.GetErrorMessage());
		}
	}
}
