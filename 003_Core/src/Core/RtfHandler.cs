/*
 * Writes text to a file through a caller-supplied ICryptoTransform and reads it back as a string.
 * Saving buffers the text in memory, then streams it through a CryptoStream into a new or
 * overwritten file. Loading first creates a missing folder and an empty file. Both methods catch
 * every exception and only write it to debug output.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Xml.XPath;

namespace Core
{
	public class RtfHandler
	{
		public RtfHandler()
		{
		}

		public static void SaveEncryptedRtf(String text, String path, ICryptoTransform encrypt)
		{
			try
			{
				using (MemoryStream stream = new MemoryStream())
				{
					using (StreamWriter streamWriter = new StreamWriter(stream))
					{
						streamWriter.Write(text);
						// Flushing pushes the writer's buffered characters into the memory stream,
						// so stream.Length below counts every encoded byte.
						streamWriter.Flush();

						using (FileStream output = new FileStream(path, FileMode.Create, FileAccess.Write))
						{
							using (CryptoStream csOutput = new CryptoStream(output, encrypt, CryptoStreamMode.Write))
							{
								byte[] byteArr = new byte[stream.Length];

								stream.Seek(0, SeekOrigin.Begin);

								int readDataLen = 0;
								while ((readDataLen = stream.Read(byteArr, 0, byteArr.Length)) != 0)
								{
									csOutput.Write(byteArr, 0, readDataLen);
								}
								csOutput.Flush();
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				Debug.WriteLine("Failed while trying to encrypt Rtf file");
				Debug.WriteLine(e.Message);
				Debug.WriteLine(e.StackTrace);
			}
		}
		
		public static string LoadDecryptedRtf(string path, ICryptoTransform decrypt)
		{
			try
			{
				string folderPath = Path.GetDirectoryName(path);
				if (!Directory.Exists(folderPath))
				{
					Directory.CreateDirectory(folderPath);
				}
				if (!File.Exists(path))
				{
					FileStream fs = File.Create(path);
					fs.Close();
				}

				// Open input file.
				using (FileStream inputFile = new FileStream(path, FileMode.Open, FileAccess.Read))
				{
					// An empty file, such as one just created above, skips decryption and falls
					// through to return an empty string.
					if (inputFile.Length > 0)
					{
						using (CryptoStream cs = new CryptoStream(inputFile, decrypt, CryptoStreamMode.Read))
						{
							StreamReader sr = new StreamReader(cs);
							return sr.ReadToEnd();
						}
					}
				}
			}
			catch (Exception e)
			{
				Debug.WriteLine("Failed while trying to decrypting Rtf file");
				Debug.WriteLine(e.Message);
				Debug.WriteLine(e.StackTrace);
				// Null marks a failure, unlike the empty string returned for an empty file.
				return null;
			}
			return "";
		}
	}
}
