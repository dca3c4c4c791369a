/*
 * Tests the encrypted XML store and the RTF notes. Each test starts from a key derived from one
 * fixed password. Tasks are checked for encryption on disk. A wrong key must give an empty task
 * list and reads that throw without blocking later calls. Other tests cover task ids, defaults and
 * deletion together with the task's note, per-task numbering of sub-tasks, contacts and
 * references, tags containing quotes, and note round trips under right and wrong keys.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using Core;
using CSCrypto;
using Xunit;

// The tests share the files next to Tests.exe, so they run one at a time.
[assembly: CollectionBehavior(CollectionBehavior.CollectionPerAssembly)]

namespace Tests
{
	public class StoreTests
	{
		const string password = "test password";

		static StoreTests()
		{
			// Mono 6.8 can abort at exit when the runner starts its first timer while the process
			// shuts down; starting the timer thread here keeps that from happening.
			System.Threading.Tasks.Task.Delay(1).Wait();
		}

		/// <summary>
		/// xUnit builds a new instance for each test, so every test begins with the key from this
		/// password.
		/// </summary>
		public StoreTests()
		{
			XmlHandler.initKey(password);
		}

		[Fact]
		public void TasksAreEncryptedWithThePasswordKey()
		{
			File.Delete(Application.StartupPath + "/tasks.xml");
			File.Delete(Application.StartupPath + "/tags.xml");
			// With tags.xml deleted, setting the key creates it again.
			XmlHandler.initKey(password);
			Assert.True(File.Exists(Application.StartupPath + "/tags.xml"));

			Task task = new Task();
			task.setElement("Water the plants", Task.SetElement.name);
			Assert.DoesNotContain("Water the plants", File.ReadAllText(Application.StartupPath + "/tasks.xml"));

			XmlHandler.initKey("another password");
			// With the wrong key, loading the tasks gives an empty list instead of an exception.
			Assert.Empty(Task.retrieveAllTasks());
			// A read that fails to load the store must not leave the shared lock held.
			Assert.ThrowsAny<Exception>(() => task.getElement(Task.GetElement.name));
			Assert.ThrowsAny<Exception>(() => new SubTask(task.getID(), 1).getElement(SubTask.SubTaskGetElement.name));
			Assert.ThrowsAny<Exception>(() => new Contact(task.getID(), 1).getElement(Contact.ContactGetElement.name));
			Assert.ThrowsAny<Exception>(() => new Reference(task.getID(), 1).getElement(Reference.ReferenceGetElement.name));
			// Running on a pool thread with a 5000 ms bound turns a blocked call into a failed
			// assertion rather than a hung run.
			Assert.True(System.Threading.Tasks.Task.Run(() => Task.retrieveAllTasks()).Wait(5000));

			XmlHandler.initKey(password);
			// Switching back to the right key reads the name unchanged after the failed reads.
			Assert.Equal("Water the plants", new Task(task.getID()).getElement(Task.GetElement.name));
		}

		[Fact]
		public void TaskIsCreatedReadAndDeletedWithItsNote()
		{
			// New ids are one above the current maximum, so ids 3 and 5 give 6. DefaultIfEmpty(0)
			// makes an empty store give 1.
			int max = Task.retrieveAllTasks().Select(t => t.getID()).DefaultIfEmpty(0).Max();
			Task task = new Task();
			Assert.Equal(max + 1, task.getID());
			Assert.Equal("Normal", task.getElement(Task.GetElement.priority));
			Assert.Equal("Pending", task.getElement(Task.GetElement.status));
			Assert.Equal("0", task.getElement(Task.GetElement.progress));
			// A new task's reminders default to ten '1' characters.
			Assert.Equal("1111111111", task.getElement(Task.GetElement.reminders));

			task.setElement("High", Task.SetElement.priority);
			Assert.Equal("High", task.getElement(Task.GetElement.priority));
			Assert.Contains(Task.retrieveAllTasks(), t => t.getID() == task.getID());

			string note = Application.StartupPath + "\\notes/" + task.getID() + ".eno";
			// Loading creates the note file, so its removal by deleteTask can be checked.
			RtfHandler.LoadDecryptedRtf(note, XmlHandler.key.CreateDecryptor());
			task.deleteTask();
			Assert.DoesNotContain(Task.retrieveAllTasks(), t => t.getID() == task.getID());
			Assert.False(File.Exists(note));
			// Reading a deleted task throws exactly System.Exception.
			Assert.Throws<Exception>(() => task.getElement(Task.GetElement.name));
		}

		[Fact]
		public void SubTasksContactsAndReferencesBelongToTheirTask()
		{
			int taskId = new Task().getID();
			// A task without children returns null, not an empty collection.
			Assert.Null(SubTask.retrieveAllSubTasks(taskId));
			Assert.Null(Contact.retrieveAllContact(taskId));
			Assert.Null(Reference.retrieveAllReference(taskId));

			SubTask subTask = new SubTask(taskId);
			// Child ids count from 1 within each task, so the second child of this task is 2.
			Assert.Equal(2, new SubTask(taskId).getID());
			subTask.setElement("Buy soil", SubTask.SubTaskSetElement.name);
			Assert.Equal("Buy soil", subTask.getElement(SubTask.SubTaskGetElement.name));

			Contact contact = new Contact(taskId);
			Assert.Equal(2, new Contact(taskId).getID());
			contact.setElement("555 0100", Contact.ContactSetElement.phone);
			Assert.Equal("555 0100", contact.getElement(Contact.ContactGetElement.phone));

			Reference reference = new Reference(taskId);
			Assert.Equal(2, new Reference(taskId).getID());
			reference.setElement("book", Reference.ReferenceSetElement.type);
			Assert.Equal("book", reference.getElement(Reference.ReferenceGetElement.type));

			subTask.deleteSubTask();
			contact.deleteContact();
			reference.deleteReference();
			// Deleting child 1 leaves child 2 with its id, so ids are not renumbered.
			Assert.Equal(new[] { 2 }, SubTask.retrieveAllSubTasks(taskId).Select(s => s.getID()));
			Assert.Equal(new[] { 2 }, Contact.retrieveAllContact(taskId).Select(c => c.getID()));
			Assert.Equal(new[] { 2 }, Reference.retrieveAllReference(taskId).Select(r => r.getID()));
		}

		[Fact]
		public void TagWithBothQuoteKindsIsCreatedAndDeleted()
		{
			string tag = "it's \"urgent\"";
			Tag.createTag(tag);
			// The tag holds both a single and a double quote, and it must survive creation,
			// listing and deletion unchanged.
			Assert.Contains(tag, Tag.retrieveAllTags());

			Tag.deleteTag(tag);
			Assert.DoesNotContain(tag, Tag.retrieveAllTags());
		}

		[Fact]
		public void NoteIsSavedEncryptedAndLoadedBack()
		{
			string note = Application.StartupPath + "\\notes/note-test.eno";
			File.Delete(note);
			// A note file that does not exist loads as empty text, not null.
			Assert.Equal("", RtfHandler.LoadDecryptedRtf(note, XmlHandler.key.CreateDecryptor()));

			RtfHandler.SaveEncryptedRtf("{\\rtf1 Call the plumber}", note, XmlHandler.key.CreateEncryptor());
			// Saving the store in between must not change the key that the note is read with.
			Tag.createTag("plumbing");
			Assert.Equal("{\\rtf1 Call the plumber}", RtfHandler.LoadDecryptedRtf(note, XmlHandler.key.CreateDecryptor()));

			// Fixed keys keep the wrong-key case deterministic.
			RijndaelManaged own = new RijndaelManaged { Key = new byte[32], IV = new byte[16] };
			RijndaelManaged other = new RijndaelManaged { Key = Enumerable.Repeat((byte)1, 32).ToArray(), IV = new byte[16] };
			RtfHandler.SaveEncryptedRtf("{\\rtf1 Call the plumber}", note, own.CreateEncryptor());
			// Decrypting with a different key gives null instead of throwing or returning wrong
			// text.
			Assert.Null(RtfHandler.LoadDecryptedRtf(note, other.CreateDecryptor()));
		}
	}
}
