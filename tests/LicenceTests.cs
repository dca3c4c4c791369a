/*
 * Checks two behaviours. The product-key decoder must reject malformed keys without writing any of
 * its ref outputs. Password encryption must write a file that the RSA private key in private.xml
 * decrypts back to the given string.
 */
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;
using ProductDecoder;
using Xunit;

namespace Tests
{
	public class LicenceTests
	{
		[Theory]
		[InlineData("0123")]
		[InlineData("000000000000000000000000000000000000")]
		public void ProductKeyIsRefusedWithoutTouchingTheOutputs(string key)
		{
			// Each output is set to 7 so that any write by the decoder shows up in the assertion
			// below.
			int version = 7, f = 7, edition = 7, machine = 7, affiliate = 7;
			Assert.False(Decoder.decodeKey(key, ref version, ref f, ref edition, ref machine, ref affiliate));
			Assert.Equal(new[] { 7, 7, 7, 7, 7 }, new[] { version, f, edition, machine, affiliate });
		}

		[Fact]
		public void PasswordIsEncryptedWithThePublicKey()
		{
			RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
			rsa.FromXmlString(File.ReadAllText(Application.StartupPath + "/private.xml"));
			string path = Application.StartupPath + "/password.dta";

			PasswordHandling.PasswordHandling.EncryptString("secret");
			// 256 bytes is the ciphertext size for a 2048-bit RSA modulus, because RSA output is
			// always as long as the modulus.
			Assert.Equal(256, new FileInfo(path).Length);
			// Passing false selects PKCS#1 v1.5 padding, which must match the padding used to
			// encrypt.
			Assert.Equal("secret", System.Text.Encoding.UTF8.GetString(rsa.Decrypt(File.ReadAllBytes(path), false)));

			// Decrypting the whole file to the new string shows that the second call overwrites
			// the file rather than appending to it.
			PasswordHandling.PasswordHandling.EncryptString("another secret");
			Assert.Equal("another secret", System.Text.Encoding.UTF8.GetString(rsa.Decrypt(File.ReadAllBytes(path), false)));
		}
	}
}
