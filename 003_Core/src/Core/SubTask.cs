/*
 * Keeps subtasks as subtask elements under a task's subtasks element in tasks.xml, read and
 * written through XmlHandler's encrypted load and save. Each operation loads the whole document
 * and queries or edits it with XPath built from the parent task id and the subtask id. Changes are
 * saved back while holding a named system mutex that Task also uses, so both classes serialize
 * access to the same file. A SubTask object carries only the two ids; its values live in the file.
 * Most methods log exceptions to debug output and swallow them, but getElement lets load errors
 * through and throws when nothing matches.
 */
using System;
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
	/// SubTask class
	/// </summary>
	public class SubTask
	{
		
		/// <summary>
		/// Wraps an existing subtask without touching the file; nothing checks that this pair of
		/// ids exists.
		/// </summary>
		public SubTask(int task_id, int sub_task_id)
		{
			this.task_id = task_id;
			this.sub_task_id = sub_task_id;
		}

		/// <summary>
		/// New SubTask constructor
		/// </summary>
		public SubTask(int task_id)
		{
			// The new id is one more than the largest subtask id of this task: ids 1, 3 and 4 give
			// 5, and none gives 1. The mutex stays held across createXmlContent, so no other
			// caller can take the same id in between.
			try
			{
				this.task_id = task_id;
				mtx.WaitOne();

				XmlDocument doc = XmlHandler.loadEncryptedXml(path);
								
				XPathNavigator nav = doc.CreateNavigator();
				XPathExpression expr = nav.Compile("/tasks/task[id=" + task_id + "]/subtasks/subtask/subtaskid");
				XPathNodeIterator iterator = nav.Select(expr);
				
				int max = 0;
				while (iterator.MoveNext()) 
				{
					// A non-numeric id throws here; the catch logs it, and the subtask keeps id 0
					// with no element written.
					int nodeValue = Int32.Parse(iterator.Current.Value);
					if (nodeValue > max)
						max = nodeValue;
				}
				sub_task_id = max + 1;
				createXmlContent();
			}
			catch (Exception e)
			{
				Debug.WriteLine("error: Failed to create a new subtask");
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
			// Called only from the constructor with the mutex already held, so it takes no lock
			// itself. It reloads the document, appends a subtask with defaults (priority Normal,
			// status Pending, progress 0, empty name and dates) under the task's subtasks element,
			// and saves.
			try
			{
				XmlDocument doc = XmlHandler.loadEncryptedXml(path);
				XPathNavigator nav = doc.CreateNavigator();
				XPathExpression expr = nav.Compile("/tasks/task[id=" + task_id + "]/subtasks");
				XPathNodeIterator iterator = nav.Select(expr);
				XmlNode xmlRoot = null;
				
				if (iterator.MoveNext())
				    if (iterator.Current is IHasXmlNode)
				        xmlRoot = ((IHasXmlNode)iterator.Current).GetNode();

				XmlNode subtaskNode = doc.CreateNode(XmlNodeType.Element, "subtask", "");
					XmlNode idNode = doc.CreateNode(XmlNodeType.Element, "subtaskid", "");
					idNode.InnerText = sub_task_id.ToString();
					subtaskNode.AppendChild(idNode);
					XmlNode nameNode = doc.CreateNode(XmlNodeType.Element, "subtaskname", "");
					nameNode.InnerText = "";
					subtaskNode.AppendChild(nameNode);
					XmlNode priorityNode = doc.CreateNode(XmlNodeType.Element, "subtaskpriority", "");
					priorityNode.InnerText = "Normal";
					subtaskNode.AppendChild(priorityNode);
					XmlNode statusNode = doc.CreateNode(XmlNodeType.Element, "subtaskstatus", "");
					statusNode.InnerText = "Pending";
					subtaskNode.AppendChild(statusNode);
					XmlNode startDateNode = doc.CreateNode(XmlNodeType.Element, "subtaskstartDate", "");
					startDateNode.InnerText = "";
					subtaskNode.AppendChild(startDateNode);
					XmlNode dueDateNode = doc.CreateNode(XmlNodeType.Element, "subtaskdueDate", "");
					dueDateNode.InnerText = "";
					subtaskNode.AppendChild(dueDateNode);
					XmlNode progressNode = doc.CreateNode(XmlNodeType.Element, "subtaskprogress", "");
					progressNode.InnerText = "0";
					subtaskNode.AppendChild(progressNode);
				// When the task or its subtasks element is missing, nothing is appended, but the
				// document is still saved unchanged.
				if (xmlRoot != null)
					xmlRoot.AppendChild(subtaskNode);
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
			return sub_task_id;
		}

		/// <summary>
		/// This function sets an element of an xml node to specific value.
		/// </summary>
		/// <param name="value">The value to set</param>
		/// <param name="elementName">Element Name</param>
		public void setElement(String value, SubTaskSetElement elementName)
		{
			try
			{
				mtx.WaitOne();

				XmlDocument doc = XmlHandler.loadEncryptedXml(path);
				XPathNavigator nav = doc.CreateNavigator();

				String node = "";
				
				// The enum value picks the child element name; the get and set enums map to the
				// same six names.
				switch (elementName)
				{
					case SubTaskSetElement.name: 		node = "subtaskname"; break;
					case SubTaskSetElement.priority: 	node = "subtaskpriority"; break;
					case SubTaskSetElement.status: 		node = "subtaskstatus"; break;
					case SubTaskSetElement.startDate:   node = "subtaskstartDate"; break;
					case SubTaskSetElement.dueDate: 	node = "subtaskdueDate"; break;
					case SubTaskSetElement.progress: 	node = "subtaskprogress"; break;
				}

				// Every match is set, so a missing task or subtask simply changes nothing before
				// the save.
				foreach (XPathNavigator match in nav.Select("/tasks/task[id=" + task_id + "]/subtasks/subtask[subtaskid=" + sub_task_id + "]/" + node))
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
		public string getElement(SubTaskGetElement elementName)
		{
			String node = "";
			
			switch (elementName)
			{
				case SubTaskGetElement.name: 		node = "subtaskname"; break;
				case SubTaskGetElement.priority: 	node = "subtaskpriority"; break;
				case SubTaskGetElement.status: 		node = "subtaskstatus"; break;
				case SubTaskGetElement.startDate:   node = "subtaskstartDate"; break;
				case SubTaskGetElement.dueDate: 	node = "subtaskdueDate"; break;
				case SubTaskGetElement.progress: 	node = "subtaskprogress"; break;
			}
			
			// The mutex covers only the load and the query; the iterator walks the XmlDocument
			// object already in memory, so it is read after release.
			mtx.WaitOne();
			XPathNodeIterator iterator;
			try
			{
				XmlDocument doc = XmlHandler.loadEncryptedXml(path);

				XPathNavigator nav = doc.CreateNavigator();
				XPathExpression expr = nav.Compile("/tasks/task[id=" + task_id + "]/subtasks/subtask[subtaskid=" + sub_task_id + "]/" + node);
				iterator = nav.Select(expr);
			}
			finally
			{
				mtx.ReleaseMutex();
			}
			// Returns the first match's text; with no match, control falls through to the throw.
			while (iterator.MoveNext()) 
			{
				return iterator.Current.Value;
			}
			throw new Exception("No such subtask has been found");
		}
		
		/// <summary>
		/// This function deletes a subtask.
		/// </summary>
		public void deleteSubTask()
		{
			try
			{
				mtx.WaitOne();
				XmlDocument doc = XmlHandler.loadEncryptedXml(path);
				XPathNavigator nav = doc.CreateNavigator();
				XPathExpression expr = nav.Compile("/tasks/task[id=" + task_id + "]/subtasks/subtask[subtaskid=" + sub_task_id + "]");
				XPathNodeIterator iterator = nav.Select(expr);

				// Each matching subtask element is detached from its parent, the task's subtasks
				// element, and the document is saved even when nothing matched.
				while (iterator.MoveNext())
				{
					if (iterator.Current is IHasXmlNode)
					{
						XmlNode nodeToRemove = ((IHasXmlNode)iterator.Current).GetNode();
						XmlNode parentNode = nodeToRemove.ParentNode;
						parentNode.RemoveChild(nodeToRemove);
					}
				}

				XmlHandler.saveEncryptedXml(doc, path);
			}
			catch (Exception e)
			{
		        Debug.WriteLine("error: while deleting a subtask with id " + sub_task_id);
				Debug.WriteLine(e.Message);
				Debug.WriteLine(e.StackTrace);
			}
			finally
			{
				mtx.ReleaseMutex();
			}
		}
					
		/// <summary>
		/// The function retrieves all subtasks.
		/// </summary>
		/// <returns>A task array</returns>
		public static SubTask[] retrieveAllSubTasks(int task_id) 
		{ 
			// Builds a SubTask holding only ids for each subtaskid found, in document order; a
			// parse or load failure is logged and keeps whatever was collected so far.
			ArrayList subtasks = new ArrayList();
			try
			{ 
				mtx.WaitOne();
				XmlDocument doc = XmlHandler.loadEncryptedXml(path); 
				XPathNavigator nav = doc.CreateNavigator(); 
				XPathNodeIterator iterator = nav.Select("/tasks/task[id=" + task_id + "]/subtasks/subtask/subtaskid"); 
			 
				while (iterator.MoveNext()) 
				{ 
					int sub_task_id = Int32.Parse(iterator.Current.Value); 
					subtasks.Add(new SubTask(task_id, sub_task_id)); 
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
			// Unlike Task.retrieveAllTasks, finding no subtasks gives null rather than an empty
			// array, so callers must check for null.
			if (subtasks.Count == 0)
				return null;

			return (SubTask[])subtasks.ToArray(typeof(SubTask)); 
		}

		/// <summary>
		/// Same file that Task uses; tasks and their subtasks share one document next to the
		/// executable.
		/// </summary>
		private static string path = Application.StartupPath + "\\tasks.xml";
		/// <summary>
		/// Being named, the lock holds across processes, and the name matches Task's mutex, so task
		/// and subtask edits never interleave.
		/// </summary>
		private static Mutex mtx = new Mutex(false, "fruity_taskManager_task");
		
		/// <summary>
		/// Enumerator for SubTaskGetElement
		/// </summary>
		public enum SubTaskGetElement {
			name, priority, status, startDate, dueDate, progress
		};

		/// <summary>
		/// Enumerator for SubTaskSetElement
		/// </summary>
		public enum SubTaskSetElement {
			name, priority, status, startDate, dueDate, progress
		};
		
		/// <summary>
		/// Unique only within the parent task, so every XPath pairs it with task_id.
		/// </summary>
		private int sub_task_id; // Sub Task id
		private int task_id; // Parent Task id
	}
}
