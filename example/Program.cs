/*
 * Runs the task store, the encrypted notes, the product-key decoder, the upgrade check and the
 * password encryption in the order a caller would use them. The store key is set from the password
 * first, because the note calls read XmlHandler.key and the store is encrypted with it. A task is
 * then created and given a sub-task, contact and reference, and a tag is added. The task's note is
 * written and read back, and the store is listed. The decoded edition then selects which upgrade
 * offers are checked.
 */
using System;
using System.Windows.Forms;
using Core;
using CSCrypto;
using ProductDecoder;
using taskManDLL;

namespace Example
{
	/// <summary>
	/// Uses the three parts the way their caller does.
	/// Arguments: password, task name, product key, offer list.
	/// </summary>
	class Program
	{
		static void Main(string[] args)
		{
			// Must run before any store or note call, since XmlHandler.key is read below and the
			// tasks file is encrypted with this key.
			XmlHandler.initKey(args[0]);

			Task task = new Task();
			task.setElement(args[1], Task.SetElement.name);
			// Each child constructor takes the owning task's id and adds a new item with that
			// task's next child id.
			new SubTask(task.getID()).setElement("First step", SubTask.SubTaskSetElement.name);
			new Contact(task.getID()).setElement("Sam", Contact.ContactSetElement.name);
			new Reference(task.getID()).setElement("Manual", Reference.ReferenceSetElement.name);
			// IndexOf returns -1 when the tag is absent, so repeated runs add "home" only once.
			if (Array.IndexOf(Tag.retrieveAllTags(), "home") < 0)
				Tag.createTag("home");

			// Loading first creates the notes folder and an empty note.
			string note = Application.StartupPath + "\\notes\\" + task.getID() + ".eno";
			RtfHandler.LoadDecryptedRtf(note, XmlHandler.key.CreateDecryptor());
			// Encryptor and decryptor are fresh objects from the same key, so the reload on the
			// next line decrypts what is saved here.
			RtfHandler.SaveEncryptedRtf("{\\rtf1 " + args[1] + "}", note, XmlHandler.key.CreateEncryptor());
			Console.WriteLine("Note: " + RtfHandler.LoadDecryptedRtf(note, XmlHandler.key.CreateDecryptor()));

			foreach (Task t in Task.retrieveAllTasks())
				Console.WriteLine("Task " + t.getID() + ": " + t.getElement(Task.GetElement.name));
			Console.WriteLine("Tags: " + String.Join(", ", Tag.retrieveAllTags()));

			// The decoder leaves these untouched when it refuses a key, so a refused key passes
			// edition 0 to the upgrade check.
			int version = 0, f = 0, edition = 0, machine = 0, affiliate = 0;
			if (Decoder.decodeKey(args[2], ref version, ref f, ref edition, ref machine, ref affiliate))
				Console.WriteLine("Product key accepted, edition " + edition);
			else
				Console.WriteLine("Product key refused");

			if (new settings().getElement(settings.SettingsSetElement.checkforupgrades) == "1")
				new upgrades(args[3], edition).checkUpgrades();

			// Writes the password in RSA-encrypted form to password.dta and replaces any earlier
			// content.
			PasswordHandling.PasswordHandling.EncryptString(args[0]);
		}
	}
}
