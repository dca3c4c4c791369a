/*
 * Stores a task's contacts in the shared encrypted tasks file. Each operation takes the named
 * mutex, decrypts the whole file through XmlHandler, and finds contact elements by XPath under
 * /tasks/task[id=...]/contacts. Edits are then encrypted and saved back. A Contact object holds
 * only a task id and a contact id; the name, email and phone live in the file. The one-argument
 * constructor appends a new, empty contact with the next free id, while the two-argument one wraps
 * an existing id without touching the file. XmlHandler.initKey must run first: without a key the
 * loader returns null, the other methods log the resulting error, and getElement lets it
 * propagate.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Xml;
using System.Xml.XPath;
using System.Windows.Forms;
using System.Threading;
using CSCrypto;

namespace Core {

    public class Contact
    {

        /// <summary>
        /// The path and mutex name match those in Reference, so contacts and references are kept in
        /// one file and guarded by one system-wide named lock.
        /// </summary>
        private static string path = Application.StartupPath + "\\tasks.xml";
        private static Mutex mtx = new Mutex(false, "fruity_taskManager_task"); //used for shared access between user and unit test frameworks.

        /// <summary>
        /// Unique only within the parent task, because ids are assigned as the task's highest
        /// existing contactid plus one.
        /// </summary>
        private int contactId;

        private int task_id; //our parent "task id"
        #region Constructors

        /// <summary>
        /// Wraps an existing contact without reading or writing the file. An id that is not in the
        /// file shows up only later: getElement throws, while setElement and deleteContact match
        /// nothing.
        /// </summary>
        public Contact(int task_id, int contact_id)
        {
            this.task_id = task_id;
            contactId = contact_id;
        }

        /// <summary>
        /// The lock is held across both the id scan and createXmlContent, which reloads the file
        /// itself, so no other lock holder can take the same id in between.
        /// </summary>
        public Contact(int task_id)
        {
            try
            {
                this.task_id = task_id;
                mtx.WaitOne();
                XmlDocument doc = XmlHandler.loadEncryptedXml(path);
                XPathNavigator navigator = doc.CreateNavigator();
                XPathExpression expression = navigator.Compile("/tasks/task[id="+ task_id + "]/contacts/contact/contactid");
                XPathNodeIterator iterator = navigator.Select(expression);
                // Taking the maximum rather than counting keeps ids unique after deletions: with
                // contactids 1 and 3 left, the new id is 4; with no contacts, it is 1.
                int lastContactId = 0;
                int current;
                while (iterator.MoveNext())
                {
                    // A contactid that is not an integer makes int.Parse throw, so the constructor
                    // logs, leaves contactId at 0 and adds no element.
                    current = int.Parse(iterator.Current.Value);
                    if (current > lastContactId)
                    {
                        lastContactId = current;
                    }
                }
                contactId = lastContactId + 1;

                createXmlContent();
            }
            catch (Exception e)
            {
                Debug.WriteLine("error: Failed to create a new contact");
                Debug.WriteLine("error: " + e.Message);
                Debug.WriteLine("error: " + e.StackTrace);
            }
            finally
            {
                mtx.ReleaseMutex();
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Builds a contact element with the current contactId and empty contactname, contactemail
        /// and contactphone children, and appends it under the task's contacts node. It runs only
        /// inside the constructor's lock and takes no lock itself.
        /// </summary>
        private void createXmlContent()
        {
            try
            {
                //look for the tasks with the right task id
                XmlDocument doc = XmlHandler.loadEncryptedXml(path);
                XPathNavigator navigator = doc.CreateNavigator();

                XPathExpression expression = navigator.Compile("/tasks/task[id=" + task_id + "]/contacts");
                XPathNodeIterator iter = navigator.Select(expression);

                XmlNode contactsNode = null; //the node which contains all the contacts

                // Only the first contacts element of the task is used. GetNode recovers the
                // underlying XmlNode so the new element can be appended with the DOM API.
                if (iter.MoveNext())
                {
                    if (iter.Current is IHasXmlNode)
                        contactsNode = (iter.Current as IHasXmlNode).GetNode();
                }

                //with the right task, create the contact
                XmlNode contactNewNode = doc.CreateNode(XmlNodeType.Element, "contact", "");
                XmlNode contactIdNewNode = doc.CreateNode(XmlNodeType.Element, "contactid", "");
                contactIdNewNode.InnerText = contactId.ToString();
                contactNewNode.AppendChild(contactIdNewNode);

                XmlNode contactNameNewNode = doc.CreateNode(XmlNodeType.Element, "contactname", "");
                contactNameNewNode.InnerText = "";
                contactNewNode.AppendChild(contactNameNewNode);

                XmlNode contactEmailNewNode = doc.CreateNode(XmlNodeType.Element, "contactemail", "");
                contactEmailNewNode.InnerText = "";
                contactNewNode.AppendChild(contactEmailNewNode);

                XmlNode contactPhoneNewNode = doc.CreateNode(XmlNodeType.Element, "contactphone", "");
                contactPhoneNewNode.InnerText = "";
                contactNewNode.AppendChild(contactPhoneNewNode);


                // If the task or its contacts element is missing, nothing is appended but the
                // document is still saved, so the new id exists only in this object.
                if (contactsNode != null)
                    contactsNode.AppendChild(contactNewNode);
                XmlHandler.saveEncryptedXml(doc, path);
            }
            catch (Exception e)
            {
                Debug.WriteLine("error: Failed while trying to create XML content");
                Debug.WriteLine("error: " + e.Message);
                Debug.WriteLine("error: " + e.StackTrace);
            }

        }
        #endregion

        #region Public Methods

        public int getID()
        {
            return contactId;
        }

        public enum ContactSetElement
        {
            name,
            email,
            phone
        }

        /// <summary>
        /// Every element matching this task, contact and field receives the value. When nothing
        /// matches, the document is saved with no change to any contact.
        /// </summary>
        public void setElement(string value, ContactSetElement elementName)
        {

            try
            {
                mtx.WaitOne(); //lock the memory


                XmlDocument doc = XmlHandler.loadEncryptedXml(path);
                XPathNavigator navigator = doc.CreateNavigator();

                string exprElementName = "";
                switch (elementName)
                {
                    case ContactSetElement.name:
                        exprElementName = "contactname";
                        break;
                    case ContactSetElement.email:
                        exprElementName = "contactemail";
                        break;
                    case ContactSetElement.phone:
                        exprElementName = "contactphone";
                        break;
                }

                foreach (XPathNavigator nav in navigator.Select("/tasks/task[id=" + task_id + "]/contacts/contact[contactid=" + contactId + "]/" + exprElementName))
                {
                    nav.SetValue(value);
                }

                XmlHandler.saveEncryptedXml(doc, path);

            }
            catch (Exception e)
            {
                Debug.WriteLine("error: error while setting element to value " + value);
                Debug.WriteLine(e.Message);
                Debug.WriteLine(e.StackTrace);
            }
            finally
            {
                mtx.ReleaseMutex(); //unlock the memory
            }
        }

        public enum ContactGetElement
        {
            name,
            email,
            phone
        }
        /// <summary>
        /// Returns the text of the first matching field and throws when the contact or field is
        /// absent. Unlike the other methods, it has no catch, so loader failures reach the caller.
        /// </summary>
        public string getElement(ContactGetElement elementName)
        {
            string exprElementName = "";
            switch (elementName)
            {
                case ContactGetElement.name:
                    exprElementName = "contactname";
                    break;
                case ContactGetElement.email:
                    exprElementName = "contactemail";
                    break;
                case ContactGetElement.phone:
                    exprElementName = "contactphone";
                    break;
            }
            mtx.WaitOne(); //lock the memory
            XPathNodeIterator find;
            try
            {
                XmlDocument doc = XmlHandler.loadEncryptedXml(path);
                XPathNavigator navigator = doc.CreateNavigator();
                XPathExpression expression = navigator.Compile("/tasks/task[id=" + task_id + "]/contacts/contact[contactid=" + contactId + "]/" + exprElementName);
                find = navigator.Select(expression);
            }
            finally
            {
                mtx.ReleaseMutex(); //unlock the memory
            }
            // The iterator reads the document already loaded into memory, so walking it after the
            // mutex is released does not touch the file. The body returns on the first match; an
            // empty field still counts as found and yields an empty string.
            while (find.MoveNext())
            {
                return find.Current.Value;
            }
            throw new Exception("No such contact has been found");
        }

        /// <summary>
        /// Removes this contact's element from its task and saves. The object keeps its id
        /// afterwards, so later getElement calls on it throw.
        /// </summary>
        public void deleteContact()
        {
            try
            {
                mtx.WaitOne(); //lock the memory
                XmlDocument doc = XmlHandler.loadEncryptedXml(path);
                XPathNavigator navigator = doc.CreateNavigator();

                XPathExpression expression = navigator.Compile("/tasks/task[id=" + task_id + "]/contacts/contact[contactid=" + contactId + "]");
                XPathNodeIterator find = navigator.Select(expression);


                while (find.MoveNext())
                {
                    if (find.Current is IHasXmlNode)
                    {
                        XmlNode node = (find.Current as IHasXmlNode).GetNode();
                        // Removal goes through the parent node, since that is where the DOM
                        // detaches a child.
                        XmlNode parentnode = node.ParentNode;
                        parentnode.RemoveChild(node);
                    }
                }

                XmlHandler.saveEncryptedXml(doc, path);
            }
            catch (Exception e)
            {
                Debug.WriteLine("error: while deleting a contact with id " + contactId);
                Debug.WriteLine(e.Message);
                Debug.WriteLine(e.StackTrace);
            }
            finally
            {
                mtx.ReleaseMutex(); //unlock the memory
            }
        }

        #endregion

        #region Static Methods

        /**
         * Returns the list of all the contacts registered within the task "task_id"
         **/
        public static Contact[] retrieveAllContact(int task_id)
        {
            // Each entry is built with the two-argument constructor, so listing writes nothing to
            // the file. If a contactid fails to parse, the contacts read before it are still
            // returned.
            ArrayList contactList = new ArrayList();
            try
            {
                mtx.WaitOne();
                XmlDocument doc = XmlHandler.loadEncryptedXml(path);
                XPathNavigator nav = doc.CreateNavigator();
                XPathNodeIterator contacts = nav.Select("/tasks/task[id=" + task_id + "]/contacts/contact/contactid");

                while (contacts.MoveNext())
                {
                    int current_contact_id = int.Parse(contacts.Current.Value);
                    // Contacts keep the document order of their contactid elements.
                    contactList.Add(new Contact(task_id,current_contact_id));
                }
            }
            catch (Exception e)
            {
                Debug.WriteLine(e.Message);
                Debug.WriteLine(e.StackTrace);
            }
            finally
            {
                mtx.ReleaseMutex();
            }
            // Null, not an empty array, is returned when the task has no contacts, does not exist,
            // or loading fails.
            if (contactList.Count == 0)
                return null;
            else
                return (Contact[])contactList.ToArray(typeof(Contact));
        }
        #endregion
    }
}
