/*
 * Stores tasks as task elements under the tasks root of an encrypted tasks.xml beside the
 * executable, with XmlHandler doing the encrypted load and save. Every operation loads the whole
 * document, queries or edits it with XPath keyed on the task id, and writes it back. This happens
 * while holding a named system mutex shared with SubTask. A Task object carries only its id, and
 * initTasks creates the file with an empty tasks root when it does not exist. Deleting a task also
 * removes its notes file, and subtasks live inside the task element, so they go with it.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using System.Diagnostics;
using System.Collections;
using System.Security.Cryptography;
using System.Threading;

using System.Windows.Forms;

using CSCrypto;

namespace Core
{
	/// <summary>
	/// Task class
	/// </summary>
	public class Task
	{
		/// <summary>
		/// Task constructor
		/// </summary>
		/// <param name="task_id">Task id</param>
		public Task(int task_id)
		{
			// Wraps an existing task id without reading the file; nothing checks that it exists.
			id = task_id;
		}

		/// <summary>
		/// New Task constructor
		/// </summary>
		public Task()
		{
			// Takes one more than the largest existing task id, so ids 2 and 5 give 6 and an empty
			// file gives 1. It then appends the new element before releasing the mutex, so no
			// concurrent creator picks the same id.
			try
			{
				mtx.WaitOne();

				XmlDocument doc = XmlHandler.loadEncryptedXml(path);
								
				XPathNavigator nav = doc.CreateNavigator();
				XPathExpression expr = nav.Compile("/tasks/task/id");
				XPathNodeIterator iterator = nav.Select(expr);
				
				int max = 0;
				while (iterator.MoveNext()) 
				{
					// A non-numeric id throws; the catch logs it, id stays 0 and no element is
					// added.
					int nodeValue = Int32.Parse(iterator.Current.Value);
					if (nodeValue > max)
						max = nodeValue;
				}
				id = max + 1;
				createXmlContent();
			}
			catch (Exception e)
			{
				Debug.WriteLine("error: Failed to create a new task");
				Debug.WriteLine("error: " + e.Message);
				Debug.WriteLine("error: " + e.StackTrace);
			}
			finally
			{
				mtx.ReleaseMutex();
			}
		}
		
		/// <summary>
		/// This function allocates memory for the new task element.
		/// </summary>
		private void createXmlContent()
		{
			// Runs under the constructor's lock and reloads the document. It appends a task with
			// defaults: priority Normal, status Pending, progress 0 and reminders set to the
			// literal string shown. Name, dates, tags, notes, references and contacts are left
			// empty, along with an empty subtasks element that SubTask later fills.
			try
			{
				XmlDocument doc = XmlHandler.loadEncryptedXml(path);
				XmlElement xmlRoot = doc.DocumentElement;
				XmlNode taskNode = doc.CreateNode(XmlNodeType.Element, "task", "");
					XmlNode idNode = doc.CreateNode(XmlNodeType.Element, "id", "");
					idNode.InnerText = id.ToString();
					taskNode.AppendChild(idNode);
					XmlNode nameNode = doc.CreateNode(XmlNodeType.Element, "name", "");
					nameNode.InnerText = "";
					taskNode.AppendChild(nameNode);
					XmlNode priorityNode = doc.CreateNode(XmlNodeType.Element, "priority", "");
					priorityNode.InnerText = "Normal";
					taskNode.AppendChild(priorityNode);
					XmlNode statusNode = doc.CreateNode(XmlNodeType.Element, "status", "");
					statusNode.InnerText = "Pending";
					taskNode.AppendChild(statusNode);
					XmlNode startDateNode = doc.CreateNode(XmlNodeType.Element, "startDate", "");
					startDateNode.InnerText = "";
					taskNode.AppendChild(startDateNode);
					XmlNode dueDateNode = doc.CreateNode(XmlNodeType.Element, "dueDate", "");
					dueDateNode.InnerText = "";
					taskNode.AppendChild(dueDateNode);
					XmlNode progressNode = doc.CreateNode(XmlNodeType.Element, "progress", "");
					progressNode.InnerText = "0";
					taskNode.AppendChild(progressNode);
					XmlNode tagsNode = doc.CreateNode(XmlNodeType.Element, "tags", "");
					tagsNode.InnerText = "";
					taskNode.AppendChild(tagsNode);
					XmlNode subtasksNode = doc.CreateNode(XmlNodeType.Element, "subtasks", "");
					subtasksNode.InnerText = "";
					taskNode.AppendChild(subtasksNode);
					XmlNode notesNode = doc.CreateNode(XmlNodeType.Element, "notes", "");
					notesNode.InnerText = "";
					taskNode.AppendChild(notesNode);
					XmlNode referencesNode = doc.CreateNode(XmlNodeType.Element, "references", "");
					referencesNode.InnerText = "";
					taskNode.AppendChild(referencesNode);
					XmlNode contactsNode = doc.CreateNode(XmlNodeType.Element, "contacts", "");
					contactsNode.InnerText = "";
					taskNode.AppendChild(contactsNode);
					XmlNode remindersNode = doc.CreateNode(XmlNodeType.Element, "reminders", "");
					remindersNode.InnerText = "1111111111";
					taskNode.AppendChild(remindersNode);
				// Appended to the document root, so the new task comes last in retrieveAllTasks
				// order.
				xmlRoot.AppendChild(taskNode);
				XmlHandler.saveEncryptedXml(doc, path);
			}
			catch(Exception e)
			{
				Debug.WriteLine("error: Failed while trying to create XML content");
				Debug.WriteLine("error: " + e.Message);
				Debug.WriteLine("error: " + e.StackTrace);
			}
		}
		
		/// <summary>
		/// Gets the task ID
		/// </summary>
		/// <returns>Task ID</returns>
		public int getID()
		{
			return id;
		}

		/// <summary>
		/// This function sets an element of an xml node to specific value.
		/// </summary>
		/// <param name="value">The value to set</param>
		/// <param name="elementName">Element Name</param>
		public void setElement(String value, SetElement elementName)
		{
			try
			{
				mtx.WaitOne();

				XmlDocument doc = XmlHandler.loadEncryptedXml(path);
				XPathNavigator nav = doc.CreateNavigator();

				String node = "";
				
				// Maps the enum to the child element name; GetElement and SetElement list the same
				// eleven names in the same order.
				switch (elementName)
				{
					case SetElement.name: 		node = "name"; break;
					case SetElement.priority: 	node = "priority"; break;
					case SetElement.status: 	node = "status"; break;
					case SetElement.startDate:  node = "startDate"; break;
					case SetElement.dueDate: 	node = "dueDate"; break;
					case SetElement.progress: 	node = "progress"; break;
					case SetElement.tags: 		node = "tags"; break;
					case SetElement.notes: 		node = "notes"; break;
					case SetElement.references: node = "references"; break;
					case SetElement.contacts: 	node = "contacts"; break;
					case SetElement.reminders: 	node = "reminders"; break;
				}

				// Every matching element is overwritten as text; an unknown id matches nothing,
				// and the unchanged document is still saved.
				foreach (XPathNavigator match in nav.Select("/tasks/task[id=" + id + "]/" + node))
				{
					match.SetValue(value);
				}

				XmlHandler.saveEncryptedXml(doc, path);
			}
			catch(Exception e)
			{
				Debug.WriteLine("error: error while setting element to value " + value);
				Debug.WriteLine(e.Message);
				Debug.WriteLine(e.StackTrace);
			}
			finally
			{
				mtx.ReleaseMutex();
			}
		}

		/// <summary>
		/// This function gets the value of an element of an xml node.
		/// </summary>
		/// <param name="elementName">The value to get</param>
		/// <returns>The value of an element</returns>
		public string getElement(GetElement elementName)
		{
			String node = "";
			
			switch (elementName)
			{
				case GetElement.name: 		node = "name"; break;
				case GetElement.priority: 	node = "priority"; break;
				case GetElement.status: 	node = "status"; break;
				case GetElement.startDate:  node = "startDate"; break;
				case GetElement.dueDate: 	node = "dueDate"; break;
				case GetElement.progress: 	node = "progress"; break;
				case GetElement.tags: 		node = "tags"; break;
				case GetElement.notes: 		node = "notes"; break;
				case GetElement.references: node = "references"; break;
				case GetElement.contacts: 	node = "contacts"; break;
				case GetElement.reminders: 	node = "reminders"; break;
			}
			
			// Only loading and selecting are locked; the iterator reads the in-memory XmlDocument
			// afterwards. Load failures are not caught here and reach the caller.
			mtx.WaitOne();
			XPathNodeIterator iterator;
			try
			{
				XmlDocument doc = XmlHandler.loadEncryptedXml(path);

				XPathNavigator nav = doc.CreateNavigator();
				XPathExpression expr = nav.Compile("/tasks/task[id=" + id + "]/" + node);
				iterator = nav.Select(expr);
			}
			finally
			{
				mtx.ReleaseMutex();
			}
			// The first match's text is returned, for example Pending for status on a new task; no
			// match throws.
			if (iterator.MoveNext()) 
			{
				return iterator.Current.Value;
			}
			else
				throw new Exception("No such task has been found");
		}
		
		/// <summary>
		/// This function deletes a task.
		/// </summary>
		public void deleteTask()
		{
			try
			{
				mtx.WaitOne();
				XmlDocument doc = XmlHandler.loadEncryptedXml(path);
				XPathNavigator nav = doc.CreateNavigator();
				// Selecting by id matches the whole task element, so its subtasks are deleted with
				// it.
				XPathNodeIterator iterator = nav.Select("/tasks/task[id=" + id + "]");
			
				XmlElement xmlRoot = doc.DocumentElement;
			
				while (iterator.MoveNext())
				{
					if (iterator.Current is IHasXmlNode)
					{
						XmlNode nodeToRemove = ((IHasXmlNode)iterator.Current).GetNode();
						xmlRoot.RemoveChild(nodeToRemove);
						// The notes file is named from the task id, so task 7 uses notes/7.eno
						// under the startup folder, and it is deleted only when present.
						if (File.Exists(notesPath + id + ".eno"))
							File.Delete(notesPath + id + ".eno");
					}
				}

				// Saves even when no task matched, leaving the content unchanged.
				XmlHandler.saveEncryptedXml(doc, path);
			}
			catch (Exception e)
			{
		        Debug.WriteLine("error: while deleting a task with id " + id);
				Debug.WriteLine(e.Message);
				Debug.WriteLine(e.StackTrace);
			}
			finally
			{
				mtx.ReleaseMutex();
			}
		}
					
		/// <summary>
		/// The function retrieves all tasks.
		/// </summary>
		/// <returns>A task array</returns>
		public static Task[] retrieveAllTasks()
		{
			// Creates a Task for each id in document order without reading other fields. A failure
			// partway returns the tasks gathered so far, and finding none gives an empty array.
			ArrayList tasks = new ArrayList();
			try
			{
				mtx.WaitOne();
				XmlDocument doc = XmlHandler.loadEncryptedXml(path);
				XPathNavigator nav = doc.CreateNavigator();
				XPathNodeIterator iterator = nav.Select("/tasks/task/id");   
			
				while (iterator.MoveNext()) 
				{
					int task_id = Int32.Parse(iterator.Current.Value);
					tasks.Add(new Task(task_id));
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
			return (Task[])tasks.ToArray(typeof(Task));
		}

		/// <summary>
		/// The function initialises the tasks.
		/// </summary>
		public static void initTasks()
		{
			// Only a missing file gets the empty tasks root; an existing file is left alone
			// whatever it holds.
			if (!File.Exists(path))
			{
				XmlDocument doc = new XmlDocument();
				XmlNode root = doc.CreateNode(XmlNodeType.Element, "tasks", "");
				doc.AppendChild(root);

				XmlHandler.saveEncryptedXml(doc, path);
			}
		}

		/// <summary>
		/// Shared with SubTask, whose elements live inside each task element.
		/// </summary>
		private static string path = Application.StartupPath + "\\tasks.xml";
		/// <summary>
		/// Folder for per-task note files; deleteTask appends the id and .eno to it.
		/// </summary>
		private static string notesPath = Application.StartupPath + "\\notes/";
		/// <summary>
		/// Being named, it locks across processes, and it has the same name as SubTask's mutex, so
		/// task and subtask changes to tasks.xml are serialized together.
		/// </summary>
		private static Mutex mtx = new Mutex(false, "fruity_taskManager_task");
		
		/// <summary>
		/// Enumerator for GetElement
		/// </summary>
		public enum GetElement {
			name, priority, status, startDate, dueDate, progress, tags, notes, references, contacts, reminders
		};

		/// <summary>
		/// Enumerator for SetElement
		/// </summary>
		public enum SetElement {
			name, priority, status, startDate, dueDate, progress, tags, notes, references, contacts, reminders
		};
		
		/// <summary>
		/// Set from the largest existing id plus one; it stays 0 if creation failed before an id
		/// was set.
		/// </summary>
		private int id; // Task id
	}
}
