using System;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.IO;
using System.Diagnostics;

namespace CSCrypto
{
	/// <summary>
	/// Every load and save in the program goes through the single static key below, so all of them
	/// use whatever password was last passed to initKey.
	/// </summary>
	public class XmlHandler
	{
		/**
		 * symmetric algorithm for encryption and decryption
		 **/
		public static RijndaelManaged key;
		
		/**
		 * Initialize the key for the allgorithm. initKey has to be called before any encryption/decryption, otherwise they will not work
		 **/
		public static void initKey(string password)
		{
			// Each call replaces the key, so files saved under an earlier password stop loading
			// after initKey is called with a different one.
			key = new RijndaelManaged();
			byte[] hash = null;
			using(MemoryStream memoryStream = new MemoryStream())
			{
				using (StreamWriter streamWriter = new StreamWriter(memoryStream))
				{
					streamWriter.Write(password);
					// StreamWriter buffers its output, so without this Flush the stream could
					// still be empty when its bytes are hashed. The hash also depends on
					// StreamWriter's default text encoding of the password.
					streamWriter.Flush();
					//this MD5CryptoServiceProvider is used to generate a 128 bit key based on the
					//password. As such, we can always generate 128-bit keys regardless of the size
					//of the password.
					MD5 md5 = new MD5CryptoServiceProvider();
					hash = md5.ComputeHash(memoryStream.ToArray());
				}
				
			}
			// The 16-byte MD5 hash serves as the IV. It fits Rijndael's default 128-bit block
			// size, which needs a 16-byte IV.
			key.IV = hash;
			byte[] keyBytes = new byte[key.Key.Length];
			// With the default 256-bit key, key.Key.Length is 32. The hash bytes land on the even
			// positions and the odd ones stay zero: keyBytes[0]=hash[0], keyBytes[1]=0,
			// keyBytes[2]=hash[1], up to keyBytes[30]=hash[15]. The loop writes i+1, so it relies
			// on an even key length.
			for (int i = 0; i < key.Key.Length; i+=2)
			{
				keyBytes[i] = hash[i / 2];
				keyBytes[i + 1] = 0;
			}
			key.Key = keyBytes;
			// These run only after Key and IV are assigned, and again on every call of initKey.
			Core.Tag.initTags();
			Core.Task.initTasks();
		}


		#region Public static methods
		
		/**
		 * Loads an encrypted xml file and returns a decrypted xml document
		 **/
		public static XmlDocument loadEncryptedXml(string path)
		{
			XmlDocument XDoc = null;
			// Any failure is logged and returned as null, whether it is a missing file, bad XML or
			// a key that does not match. When no key is set, null is returned without reading the
			// file.
			try
			{
				//We don't want to load an xml file if we don't have the symmetric key.
				if (key != null)
				{
					//Create a new XmlDocument object.
					XDoc = new XmlDocument();
					// With no resolver, loading does not fetch external DTDs or entities.
					XDoc.XmlResolver = null;

					// Load an XML file into the XmlDocument object.
					XDoc.PreserveWhitespace = true;
				    // PreserveWhitespace is set before Load so that the decrypted content keeps
				    // its original whitespace.
				    XDoc.Load(path);
	                // Decrypt the XML document, overwriting the original XML.
	                // This may throw CryptographicException.
	                Decrypt(XDoc, key);
				}
            }
            catch (Exception e)
            {
				Debug.WriteLine("Error while trying to decrypt and load XML file");
				Debug.WriteLine(e.Message);
                Debug.WriteLine(e.StackTrace);
				XDoc = null;
            }
            return XDoc;
		}
		
		/**
		 * Encrypt the provided XmlDocument then saves it. The provided document is modified in place.
		 **/
		public static void saveEncryptedXml(XmlDocument xDoc, string path)
		{
			// Failures are only logged, and the caller is not told. The passed document is left
			// with EncryptedData in place of its root, so it must be reloaded before further
			// reads.
			try
			{
				//Encrypt the whole document from the root element down.
				Encrypt(xDoc, xDoc.DocumentElement.Name, key);
				xDoc.Save(path);
			} 
			catch (Exception e)
			{
				Debug.WriteLine("Error while trying to encrypt and save XML file");
				Debug.WriteLine(e.Message);
				Debug.WriteLine(e.StackTrace);
			}
			
		}
		
		#endregion
		
		#region Private static methods
		
		/**
		 * Does the actual encryption process. We have to replace the current element by an EncryptedData element.
		 * Modifies the XmlDocument in parameter.
		 **/
		private static void Encrypt(XmlDocument Doc, string ElementName, SymmetricAlgorithm Key)
		{
		    // Check the arguments.  
		    if (Doc == null)
		            throw new ArgumentNullException("Doc");
		    if (ElementName == null)
		            throw new ArgumentNullException("ElementToEncrypt");
		    if (Key == null)
		            throw new ArgumentNullException("Alg");

		    ////////////////////////////////////////////////
		    // Find the specified element in the XmlDocument
		    // object and create a new XmlElemnt object.
		    ////////////////////////////////////////////////
		    XmlElement elementToEncrypt = Doc.GetElementsByTagName(ElementName)[0] as
		        XmlElement;

		    // Throw an XmlException if the element was not found.
		    if (elementToEncrypt == null)
		    {
		        throw new XmlException("The specified element was not found");

		    }

		    
		    //////////////////////////////////////////////////
		    // Create a new instance of the EncryptedXml class 
		    // and use it to encrypt the XmlElement with the 
		    // symmetric key.
		    //////////////////////////////////////////////////
		
		    EncryptedXml eXml = new EncryptedXml();

		    // false encrypts the whole element, not just its content. This must agree with the
		    // element Type below and with the false passed to ReplaceElement.
		    byte[] encryptedElement = eXml.EncryptData(elementToEncrypt, Key, false);


		    ////////////////////////////////////////////////
		    // Construct an EncryptedData object and populate
		    // it with the desired encryption information.
		    ////////////////////////////////////////////////
		    EncryptedData edElement = new EncryptedData();
		    edElement.Type = EncryptedXml.XmlEncElementUrl;

		    
		    // Create an EncryptionMethod element so that the 
		    // receiver knows which algorithm to use for decryption.

		    // Determine what kind of algorithm is being used and
		    // supply the appropriate URL to the EncryptionMethod element.

		    string keyEncryptionMethod = null;

		    if (Key is TripleDES)
		    {
		        keyEncryptionMethod = EncryptedXml.XmlEncTripleDESUrl;
		    }
		    else if (Key is DES)
		    {
		        keyEncryptionMethod = EncryptedXml.XmlEncDESUrl;

		    }
		    if (Key is Rijndael)
		    {
		        // A key from initKey is 32 bytes, so this picks the AES-256 identifier.
		        switch (Key.KeySize)
		        {
		            case 128:
		                keyEncryptionMethod = EncryptedXml.XmlEncAES128Url;
		                break;
		            case 192:
		                keyEncryptionMethod = EncryptedXml.XmlEncAES192Url;
		                break;

		            case 256:
		                keyEncryptionMethod = EncryptedXml.XmlEncAES256Url;
		                break;
                    default:
                	    break;
		        }
		    }
		    else
		    {
		        // Throw an exception if the transform is not in the previous categories
		        throw new CryptographicException("The specified algorithm is not supported for XML Encryption.");
		    }

		    edElement.EncryptionMethod = new EncryptionMethod(keyEncryptionMethod);

		    edElement.CipherData.CipherValue = encryptedElement;

		    ////////////////////////////////////////////////
		    // Replace the element from the original XmlDocument
		    // object with the EncryptedData element.
		    ////////////////////////////////////////////////
		    EncryptedXml.ReplaceElement(elementToEncrypt, edElement, false);
		}
		
		/**
		 * Does the actual decryption process.
		 * Modifies the xml document in parameters
		 **/
		private static void Decrypt(XmlDocument Doc, SymmetricAlgorithm Alg)
		{
		    // Check the arguments.  
		    if (Doc == null)
		        throw new ArgumentNullException("Doc");
		    if (Alg == null)
		        throw new ArgumentNullException("Alg");

		    ////////////////////////////////////////////////
		    // Find the EncryptedData element in the XmlDocument
		    // object and create a new XmlElemnt object.
		    ////////////////////////////////////////////////


		    // Throw an XmlException if the element is not found.
		    XmlElement encryptedElement = Doc.GetElementsByTagName("EncryptedData")[0] as
		        XmlElement;

		    // Only the first EncryptedData element in document order is decrypted.
		    if (encryptedElement == null)
		    {
		        throw new XmlException("The EncryptedData element was not found.");
		    }


		    ////////////////////////////////////////////////
		    // Create a new EncryptedData object and populate
		    // it using the nodes from the XmlDocument object.
		    ////////////////////////////////////////////////
		    EncryptedData edElement = new EncryptedData();

		    edElement.LoadXml(encryptedElement);

		    ////////////////////////////////////////////////
		    // Create a new instance of the EncryptedXml class 
		    // and use it to decrypt the EncryptedData object.
		    ////////////////////////////////////////////////
		    EncryptedXml exml = new EncryptedXml();

		    // A wrong key or altered cipher data throws CryptographicException here, and
		    // loadEncryptedXml turns that into null.
		    byte[] decryptedElement = exml.DecryptData(edElement, Alg);


		    ////////////////////////////////////////////////
		    // Replace the encryptedData element with the 
		    // plaintext XML elemet.
		    ////////////////////////////////////////////////
		    exml.ReplaceData(encryptedElement, decryptedElement);
		}
		#endregion
	}
}
