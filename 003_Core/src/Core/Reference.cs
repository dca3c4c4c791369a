/*
 * Stores a task's references in the same encrypted tasks file used for contacts. Each operation
 * takes the shared named mutex, decrypts the whole file through XmlHandler, and finds reference
 * elements by XPath under /tasks/task[id=...]/references. Edits are encrypted and saved back. A
 * Reference object holds only a task id and a reference id, with its actualReference and reftype
 * text kept in the file. The one-argument constructor appends a new, empty reference with the next
 * free id, while the two-argument one wraps an existing id without touching the file.
 * XmlHandler.initKey must run first, since the loader returns null without a key.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Xml;
using System.Xml.XPath;
using System.Windows.Forms;
using System.Threading;
using CSCrypto;

namespace Core
{

    public class Reference
    {

        /// <summary>
        /// The path and mutex name match those in Contact, so both classes serialise their access
        /// to one file through a single system-wide lock.
        /// </summary>
        private static string path = Application.StartupPath + "\\tasks.xml";
        private static Mutex mtx = new Mutex(false, "fruity_taskManager_task"); //used for shared access between user and unit test frameworks.

        /// <summary>
        /// Unique only within the parent task, because ids are assigned as the task's highest
        /// existing referenceid plus one.
        /// </summary>
        private int referenceId;

        private int task_id; //our parent "task id"
        #region Constructors

        /// <summary>
        /// Wraps an existing reference without reading the file. An unknown id shows up only when
        /// getElement throws or when setElement and deleteReference match nothing.
        /// </summary>
        public Reference(int task_id, int reference_id)
        {
            this.task_id = task_id;
            referenceId = reference_id;
        }

        /// <summary>
        /// The lock covers both the id scan and createXmlContent's reload and save, so two creators
        /// cannot receive the same id.
        /// </summary>
        public Reference(int task_id)
        {
            try
            {
                this.task_id = task_id;
                mtx.WaitOne();
                XmlDocument doc = XmlHandler.loadEncryptedXml(path);
                XPathNavigator navigator = doc.CreateNavigator();
                XPathExpression expression = navigator.Compile("/tasks/task[id="+ task_id + "]/references/reference/referenceid");
                XPathNodeIterator iterator = navigator.Select(expression);
                // Using the maximum keeps ids unique after deletions: with referenceids 2 and 5
                // present, the new id is 6; with none, it is 1.
                int lastReferenceId = 0;
                int current;
                while (iterator.MoveNext())
                {
                    // A non-integer referenceid makes int.Parse throw, so the constructor logs,
                    // leaves referenceId at 0 and writes nothing.
                    current = int.Parse(iterator.Current.Value);
                    if (current > lastReferenceId)
                    {
                        lastReferenceId = current;
                    }
                }
                referenceId = lastReferenceId + 1;

                createXmlContent();
            }
            catch (Exception e)
            {
                Debug.WriteLine("error: Failed to create a new reference");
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
        /// Builds a reference element with the current referenceId and empty actualReference and
        /// reftype children, and appends it under the task's references node. It runs inside the
        /// constructor's lock and takes none itself.
        /// </summary>
        private void createXmlContent()
        {
            try
            {
                //look for the tasks with the right task id
                XmlDocument doc = XmlHandler.loadEncryptedXml(path);
                XPathNavigator navigator = doc.CreateNavigator();

                XPathExpression expression = navigator.Compile("/tasks/task[id=" + task_id + "]/references");
                XPathNodeIterator iter = navigator.Select(expression);

                XmlNode referencesNode = null; //the node which contains all the references

                // Only the first references element of the task is used; GetNode exposes the DOM
                // node needed for AppendChild.
                if (iter.MoveNext())
                {
                    if (iter.Current is IHasXmlNode)
                        referencesNode = (iter.Current as IHasXmlNode).GetNode();
                }

                //with the right task, create the reference
                XmlNode referenceNewNode = doc.CreateNode(XmlNodeType.Element, "reference", "");
                XmlNode referenceIdNewNode = doc.CreateNode(XmlNodeType.Element, "referenceid", "");
                referenceIdNewNode.InnerText = referenceId.ToString();
                referenceNewNode.AppendChild(referenceIdNewNode);

                XmlNode referenceActualReferenceNewNode = doc.CreateNode(XmlNodeType.Element, "actualReference", "");
                referenceActualReferenceNewNode.InnerText = "";
                referenceNewNode.AppendChild(referenceActualReferenceNewNode);

                XmlNode referenceReftypeNewNode = doc.CreateNode(XmlNodeType.Element, "reftype", "");
                referenceReftypeNewNode.InnerText = "";
                referenceNewNode.AppendChild(referenceReftypeNewNode);


                // If the task or its references element is missing, nothing is appended but the
                // document is still saved, leaving the new id only in this object.
                if (referencesNode != null)
                    referencesNode.AppendChild(referenceNewNode);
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
            return referenceId;
        }

        public enum ReferenceSetElement
        {
            name,
            type
        }

        /// <summary>
        /// Every element matching this task, reference and field receives the value. When nothing
        /// matches, the save leaves every reference unchanged.
        /// </summary>
        public void setElement(string value, ReferenceSetElement elementName)
        {

            try
            {
                mtx.WaitOne(); //lock the memory


                XmlDocument doc = XmlHandler.loadEncryptedXml(path);
                XPathNavigator navigator = doc.CreateNavigator();

                string exprElementName = "";
                // The enum value name maps to the actualReference element and type maps to
                // reftype; getElement uses the same mapping.
                switch (elementName)
                {
                    case ReferenceSetElement.name:
                        exprElementName = "actualReference";
                        break;
                    case ReferenceSetElement.type:
                        exprElementName = "reftype";
                        break;
                }

                foreach (XPathNavigator nav in navigator.Select("/tasks/task[id=" + task_id + "]/references/reference[referenceid=" + referenceId + "]/" + exprElementName))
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

        public enum ReferenceGetElement
        {
            name,
            type
        }
        /// <summary>
        /// Returns the first matching field's text and throws when none exists. There is no catch,
        /// so a null document from the loader also reaches the caller as an exception.
        /// </summary>
        public string getElement(ReferenceGetElement elementName)
        {
            string exprElementName = "";
            switch (elementName)
            {
                case ReferenceGetElement.name:
                    exprElementName = "actualReference";
                    break;
                case ReferenceGetElement.type:
                    exprElementName = "reftype";
                    break;
            }
            mtx.WaitOne(); //lock the memory
            XPathNodeIterator find;
            try
            {
                XmlDocument doc = XmlHandler.loadEncryptedXml(path);
                XPathNavigator navigator = doc.CreateNavigator();
                XPathExpression expression = navigator.Compile("/tasks/task[id=" + task_id + "]/references/reference[referenceid=" + referenceId + "]/" + exprElementName);
                find = navigator.Select(expression);
            }
            finally
            {
                mtx.ReleaseMutex(); //unlock the memory
            }
            // The iterator walks the in-memory document, which is why reading it after the mutex
            // is released is independent of the file. The body returns on the first match, so an
            // empty field returns an empty string rather than throwing.
            while (find.MoveNext())
            {
                return find.Current.Value;
            }
            throw new Exception("No such reference has been found");
        }

        /// <summary>
        /// Deletes this reference's element and saves. The object keeps its id, so later getElement
        /// calls on it throw.
        /// </summary>
        public void deleteReference()
        {
            try
            {
                mtx.WaitOne(); //lock the memory
                XmlDocument doc = XmlHandler.loadEncryptedXml(path);
                XPathNavigator navigator = doc.CreateNavigator();

                XPathExpression expression = navigator.Compile("/tasks/task[id=" + task_id + "]/references/reference[referenceid=" + referenceId + "]");
                XPathNodeIterator find = navigator.Select(expression);


                while (find.MoveNext())
                {
                    if (find.Current is IHasXmlNode)
                    {
                        XmlNode node = (find.Current as IHasXmlNode).GetNode();
                        // The node is detached through its parent, as the DOM removes children
                        // from the parent side.
                        XmlNode parentnode = node.ParentNode;
                        parentnode.RemoveChild(node);
                    }
                }

                XmlHandler.saveEncryptedXml(doc, path);
            }
            catch (Exception e)
            {
                Debug.WriteLine("error: while deleting a reference with id " + referenceId);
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
         * Returns the list of all the references registered within the task "task_id"
         **/
        public static Reference[] retrieveAllReference(int task_id)
        {
            // Entries come from the two-argument constructor, so listing writes nothing.
            // References parsed before a bad referenceid are still returned, in document order.
            ArrayList referenceList = new ArrayList();
            try
            {
                mtx.WaitOne();
                XmlDocument doc = XmlHandler.loadEncryptedXml(path);
                XPathNavigator nav = doc.CreateNavigator();
                XPathNodeIterator references = nav.Select("/tasks/task[id=" + task_id + "]/references/reference/referenceid");

                while (references.MoveNext())
                {
                    int current_reference_id = int.Parse(references.Current.Value);
                    referenceList.Add(new Reference(task_id,current_reference_id));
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
            // Null rather than an empty array signals that the task has no references, does not
            // exist, or could not be loaded.
            if (referenceList.Count == 0)
                return null;
            else
                return (Reference[])referenceList.ToArray(typeof(Reference));
        }
        #endregion
    }
}
