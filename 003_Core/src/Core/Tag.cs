using System;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using System.Diagnostics;
using System.Collections;
using System.Security.Cryptography;
using System.Threading;

using CSCrypto;
using System.Windows.Forms;

namespace Core
{
	public class Tag
	{
		public Tag()
		{
		}

		/// <summary>
		/// This function creates a new tag.
		/// </summary>
		/// <param name="tag">The tag to create</param>
		public static void createTag(string tag)
		{
			// The wait is taken before the try here, so the finally always pairs with an acquired
			// mutex.
			mtx.WaitOne();
			try
			{
				XmlDocument doc = XmlHandler.loadEncryptedXml(tagsPath);
				XmlElement xmlRoot = doc.DocumentElement;
				
				XmlNode newTag = doc.CreateNode(XmlNodeType.Element, "tag", "");
				// Duplicate names are not checked, so the same tag can be stored twice.
				newTag.InnerText = tag;
				
				xmlRoot.AppendChild(newTag);
				XmlHandler.saveEncryptedXml(doc, tagsPath);
			}
			catch (Exception e)
			{
				Debug.WriteLine("error: While trying to create a new tag");
				Debug.WriteLine(e.Message);
				Debug.WriteLine(e.StackTrace);
			}
			finally
			{
				mtx.ReleaseMutex();
			}
		}

		/// <summary>
		/// This function deletes an existing tag.
		/// </summary>
		/// <param name="tag">The tag to delete</param>
		public static void deleteTag(string tag)
		{
			try
			{
				mtx.WaitOne();
				XmlDocument doc = XmlHandler.loadEncryptedXml(tagsPath);
				XPathNavigator nav = doc.CreateNavigator();
				// Deleting removes every tag whose text equals the name, so duplicates all go at
				// once.
				XPathNodeIterator iterator = nav.Select("/tags/tag[.=" + toXPathLiteral(tag) + "]");
			
				XmlElement xmlRoot = doc.DocumentElement;
				// Removing the node the iterator stands on ends its walk, so the nodes are collected
				// first and removed after it.
				ArrayList nodesToRemove = new ArrayList();
			
				while (iterator.MoveNext())
				{
					if (iterator.Current is IHasXmlNode)
					{
						XmlNode nodeToRemove = ((IHasXmlNode)iterator.Current).GetNode();
						nodesToRemove.Add(nodeToRemove);
					}
				}
				foreach (XmlNode nodeToRemove in nodesToRemove)
					xmlRoot.RemoveChild(nodeToRemove);

				XmlHandler.saveEncryptedXml(doc, tagsPath);
			}
			catch (Exception e)
			{
		        Debug.WriteLine("error: While trying to delete a new tag");
				Debug.WriteLine(e.Message);
				Debug.WriteLine(e.StackTrace);
			}
			finally
			{
				mtx.ReleaseMutex();
			}
		}

		/// <summary>
		/// Builds an XPath string literal for the given value.
		/// </summary>
		private static string toXPathLiteral(string value)
		{
			// Null is treated as the empty name.
			if (value == null)
				value = "";
			if (value.IndexOf('\'') < 0)
				return "'" + value + "'";
			if (value.IndexOf('"') < 0)
				return "\"" + value + "\"";
			// A value holding both quote kinds is split at each single quote and glued back with
			// concat, since XPath 1.0 literals have no escape: a'b"c becomes
			// concat('a',"'",'b"c').
			return "concat('" + value.Replace("'", "',\"'\",'") + "')";
		}

		/// <summary>
		/// This function gets all existing tags.
		/// </summary>
		/// <returns>An array of all tags</returns>
		public static string[] retrieveAllTags()
		{
			ArrayList tagsList = new ArrayList();
			try
			{
				mtx.WaitOne();
				XmlDocument doc = XmlHandler.loadEncryptedXml(tagsPath);
				XPathNavigator nav = doc.CreateNavigator();
				XPathNodeIterator iterator = nav.Select("/tags/tag");   
			
				while (iterator.MoveNext()) 
				{
					string tag = iterator.Current.Value;
					tagsList.Add(tag);
				}
			}
			catch(Exception e)
			{
				Debug.WriteLine(e.Message);
				Debug.WriteLine(e.StackTrace);
			}
			finally
			{
				mtx.ReleaseMutex();
			}
			return (string[])tagsList.ToArray(typeof(string));
		}

		/// <summary>
		/// This function initialises the tags xml file.
		/// </summary>
		public static void initTags()
		{
			// Creates the empty tags root only when the file is missing; it takes no mutex.
			if (!File.Exists(tagsPath))
			{
				XmlDocument doc = new XmlDocument();
				XmlNode root = doc.CreateNode(XmlNodeType.Element, "tags", "");
				doc.AppendChild(root);

				XmlHandler.saveEncryptedXml(doc, tagsPath);
			}
		}

		private static Mutex mtx = new Mutex(false, "fruity_taskManager_tag");
		private static string tagsPath = Application.StartupPath + "\\tags.xml";
	}
}
