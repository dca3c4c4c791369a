/*
 * Keeps application settings in settings.xml beside the executable. The constructor creates the
 * file when it is absent, with an allsettings root holding checkforupgrades set to 1. setElement
 * and getElement each reload the file from disk, map the enum value to a child element name and
 * query it with the XPath /allsettings/name. No document is cached between calls, so every read
 * sees the latest save.
 */
using System;
using System.Xml;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.Xml.XPath;


namespace taskManDLL
{
    public class settings
    {
        /// <summary>
        /// Static and shared by all instances, so every load and save uses this one location.
        /// </summary>
        private static string path = Application.StartupPath + @"\settings.xml";
       
        public settings()
        {
            if (!File.Exists(path))
            {
                // The empty file is created and closed at once, and createContent then overwrites
                // it. If createContent fails, the empty file stays, because the constructor only
                // checks that the file exists. Later loads of it then throw for the missing root
                // element.
                using (File.Create(path))
                { }
                createContent();
            }
        }
        private void createContent()
        {
            try
            {
                XmlDocument document = new XmlDocument();
                XmlNode root = document.CreateNode(XmlNodeType.Element, "allsettings", "");
                document.AppendChild(root);

                XmlNode checkforupgradesnode = document.CreateNode(XmlNodeType.Element, "checkforupgrades", "");
                root.AppendChild(checkforupgradesnode);
                checkforupgradesnode.InnerText = "1";

                document.Save(path);
            }
            catch (Exception ex)
            {

                // Failures are only written to debug output, so the constructor still completes.
                Debug.WriteLine("error: Failed to create the settings xml file");
                Debug.WriteLine("error: " + ex.Message);
                Debug.WriteLine("error: " + ex.StackTrace);
            }
        }
        public enum SettingsSetElement
        {
            checkforupgrades
        }

#pragma warning disable 1591

        /// <summary>
        /// Sets the text of every matching element and then saves the whole file. When no element
        /// matches, the file is rewritten unchanged. Load and save errors are logged and swallowed,
        /// so callers get no sign of failure.
        /// </summary>
        public void setElement(string value,SettingsSetElement elementName)
        {
            try
            {
                XmlDocument myXmlDocument = new XmlDocument();
                myXmlDocument.Load(path);

                XPathNavigator myXPathNavigator = myXmlDocument.CreateNavigator();

                string element = "";
                switch (elementName)
                {
                    case SettingsSetElement.checkforupgrades:
                        element = "checkforupgrades";
                        break;                    
                    default:
                        break;
                }

                //get the task according to name and set the value with proper method
                XPathNodeIterator myXPathNodeIterator = myXPathNavigator.Select("/allsettings/" + element);
                while (myXPathNodeIterator.MoveNext())
                {
                    myXPathNodeIterator.Current.SetValue(value);                        
                }
                myXmlDocument.Save(path);
                
            }
            catch (Exception ex)
            {
                Debug.WriteLine("error: error while setting element to value " + value);
                Debug.WriteLine(ex.Message);
                Debug.WriteLine(ex.StackTrace);
            }
        }


        public enum SettingsGetElement
        {
            checkforupgrades
        }

#pragma warning disable 1591

        //get the value of the specific task element by the name of task name
        public string getElement(SettingsSetElement elementName)
        {
            // Unlike setElement, this method catches nothing. A missing or unreadable file
            // propagates from Load, and a missing element raises the exception below.
            string element = "";
            switch (elementName)
            {
                case SettingsSetElement.checkforupgrades:
                    element = "checkforupgrades";
                    break;                
                default:
                    break;
            }

            
            XmlDocument myXmlDocument = new XmlDocument();
            myXmlDocument.Load(path);
            XPathNavigator myXPathNavigator = myXmlDocument.CreateNavigator();

            XPathExpression expression = myXPathNavigator.Compile("/allsettings/" + element);
            XPathNodeIterator iterator = myXPathNavigator.Select(expression);
                
            // Only the first match is returned. For example, with two checkforupgrades elements
            // holding 1 and 0, the result is 1.
            if (iterator.MoveNext())
            {
                return iterator.Current.Value ;
            }

            throw new Exception("No such task has been found");
            
        }
    }
}
