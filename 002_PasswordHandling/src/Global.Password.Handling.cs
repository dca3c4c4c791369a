/*
 * Encrypts a string with an RSA public key read as XML from public.dta in the startup folder, then
 * writes the ciphertext to password.dta there, replacing any existing file.
 */
using System.Windows.Forms;

namespace PasswordHandling
{
	public class PasswordHandling
	{
		public static void EncryptString(string str)
		{
			string keys = "";

			//Read the public key for password encryption
			using (System.IO.FileStream fs = new System.IO.FileStream(Application.StartupPath + "\\public.dta", System.IO.FileMode.Open))
			using (System.IO.StreamReader sr = new System.IO.StreamReader(fs))
			{
				keys = sr.ReadToEnd();
				if (keys != null)
					keys = keys.Trim();
			}

			System.Security.Cryptography.RSACryptoServiceProvider rsa = new System.Security.Cryptography.RSACryptoServiceProvider();
			rsa.FromXmlString(keys);

			byte[] encrypted;
			using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
			using (System.IO.StreamWriter sw = new System.IO.StreamWriter(ms))
			{
				sw.Write(str);
				// Without this flush the writer's buffered bytes would not yet be in the memory
				// stream.
				sw.Flush();

				encrypted = ms.ToArray();
				// Passing false selects PKCS#1 v1.5 padding, so the input can be at most the key
				// size in bytes minus 11.
				encrypted = rsa.Encrypt(encrypted, false);
			}

			using (System.IO.FileStream fs = new System.IO.FileStream(Application.StartupPath + "\\password.dta", System.IO.FileMode.Create))
			{
				fs.Write(encrypted, 0, encrypted.Length);
			}
		}
	}
}
