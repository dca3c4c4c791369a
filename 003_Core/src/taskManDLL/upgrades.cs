/*
 * Checks a remote XML feed for an offer that matches this program's edition and hands the offer's
 * web address to Process.Start. Each offer URL it has seen is tracked in a local upgrades.xml
 * beside the executable. The constructor stores the edition and the feed location, and it creates
 * the local file with an empty allupgrades root if that file is missing. checkUpgrades then reads
 * the feed, and on the first sighting of a URL it records a new guid and start date. On later
 * calls it reopens the page only while the feed's offervalid day count has not passed since that
 * start date. All errors are caught and written to debug output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.Xml.XPath;
using System.Xml;

namespace taskManDLL
{
    public class upgrades
    {
        private int edition;
        private string upgradesXML="";

        
        private string path="" ;

        /// <summary>
        /// upgradeHttpXml is passed unchanged to XmlDocument.Load in checkUpgrades. edition is
        /// inserted as a number into the feed's XPath filters.
        /// </summary>
        public upgrades(string upgradeHttpXml, int edition)
        {
            this.edition = edition;
            path = Application.StartupPath + @"\upgrades.xml";
            upgradesXML = upgradeHttpXml;

            if (!File.Exists(path))
            {
                using (File.Create(path)) 
                { }
                createContent();
            }
        }

        /// <summary>
        /// Accepts only absolute http or https URLs, so a feed entry such as a file path is never
        /// passed to Process.Start.
        /// </summary>
        private static bool isWebUrl(string url)
        {
            Uri uri;
            return Uri.TryCreate(url, UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        private void createContent()
        {
            try 
	        {	        
                XmlDocument document = new XmlDocument();
                XmlNode root = document.CreateNode(XmlNodeType.Element, "allupgrades", "");
                document.AppendChild(root);

                
                document.Save(path);
	        }
	        catch (Exception ex)
	        {

                Debug.WriteLine("error: Failed to create the upgrade xml file");
                Debug.WriteLine("error: " + ex.Message);
                Debug.WriteLine("error: " + ex.StackTrace);
	        }
        }

      
        /// <summary>
        /// check to see if there is a new version of the software, if so, to launch 
        /// the a web page with the upgrades feature and prise.
        /// </summary>
        public void checkUpgrades()
        {
            try
            {
                // Nothing is checked when the local tracking file is missing.
                if (!File.Exists(path))
                    return;

                //get the last upgrade
                XmlDocument createdDoc = new XmlDocument();
                createdDoc.XmlResolver = null;
                //get the upgrades documents from the web
                createdDoc.Load(upgradesXML);
                
                if (createdDoc != null)
                {
                    XPathNavigator navigator = createdDoc.CreateNavigator();

                    // The filter compares each upgrade's edition child with the number, so edition
                    // 2 matches an edition element containing 2. Only the first matching url is
                    // used.
                    XPathExpression expression = navigator.Compile("/allupgrades/upgrade[edition="+edition+"]/url");

                    XPathNodeIterator iterator = navigator.Select(expression); 

                    if (iterator.MoveNext())
                    {
                        string url = iterator.Current.Value;
                        if (!isWebUrl(url))
                            return;

                        //to add GUID option to the upgrades xml
                        XmlDocument upgradesDoc = new XmlDocument();
                        upgradesDoc.Load(path);
                        XPathNavigator upnavigator = upgradesDoc.CreateNavigator();

                        //to get the startdate
                       XPathExpression upstartexpression = upnavigator.Compile("/allupgrades/upgrade[url='"+url+"']/startdate");
                       // The local record is keyed by the offer url. A feed that changes an
                       // edition's url therefore counts as a new offer and gets a fresh guid and
                       // start date.
                       XPathNodeIterator upstartiterator = upnavigator.Select(upstartexpression);
                       string GUID = "";
                       DateTime startDate = DateTime.Now;
                        if (upstartiterator.MoveNext())
                        {
                            // startdate holds an OLE Automation date. The branch below writes it
                            // with the current culture's number format, and it is parsed back the
                            // same way.
                            startDate = DateTime.FromOADate(double.Parse(upstartiterator.Current.Value));

                            //to get the GUID
                            XPathExpression upguidexpression = upnavigator.Compile("/allupgrades/upgrade[url='" + url + "']/guid");
                            XPathNodeIterator upguiditerator = upnavigator.Select(upguidexpression);


                            // If the record has no guid, GUID stays empty and the page is opened
                            // with an empty guid parameter.
                            if (upguiditerator.MoveNext())
                            {
                                GUID = upguiditerator.Current.Value;
                            }
                            
                        }
                        else
                        {
                            //if there is no such url => new and goto url
                            Guid guid = System.Guid.NewGuid();
                            // On a first sighting, a record with a new guid and the current time
                            // is saved before the page opens, so the next call takes the branch
                            // above. ToString("N") gives 32 hex digits without hyphens.
                            XmlElement root = upgradesDoc.DocumentElement;
                            XmlNode upgrade = upgradesDoc.CreateNode(XmlNodeType.Element, "upgrade", "");

                            XmlNode upurl = upgradesDoc.CreateNode(XmlNodeType.Element, "url", "");
                            upurl.InnerText = url;
                            upgrade.AppendChild(upurl);

                            XmlNode upguid = upgradesDoc.CreateNode(XmlNodeType.Element, "guid", "");
                            upguid.InnerText = guid.ToString("N");
                            upgrade.AppendChild(upguid);

                            XmlNode upstartdate = upgradesDoc.CreateNode(XmlNodeType.Element, "startdate", "");
                            upstartdate.InnerText = DateTime.Now.ToOADate().ToString();
                            upgrade.AppendChild(upstartdate);

                            root.AppendChild(upgrade);

                             
                            upgradesDoc.Save(path);

                            // On a first sighting the page opens at once, whatever offervalid
                            // says.
                            Process.Start(url + "?guid=" + guid.ToString("N"));
                            
                            return;                            
                        }

                        // offervalid comes from the remote feed, not the local file. When it is
                        // absent or empty, the page is not reopened.
                        XPathExpression valid = navigator.Compile("/allupgrades/upgrade[edition=" + edition + "]/offervalid");
                        XPathNodeIterator validIt = navigator.Select(valid);
                        string offerValid;

                        if (validIt.MoveNext())
                        {
                            offerValid = validIt.Current.Value;
                            if (offerValid != "")
                            {
                                // Non-numeric text makes int.Parse throw, which ends the check in
                                // the catch below.
                                int offerValidInt = int.Parse(offerValid);
                                DateTime today = DateTime.Now;
                                TimeSpan dayspassed = today.Subtract(startDate);

                                // Days counts whole days and truncates. A start 9.8 days ago gives
                                // 9, so with offervalid 9 the page still opens, and at 10 days it
                                // stops. Every call inside that window opens the page again.
                                if (dayspassed.Days <= offerValidInt)
                                {
                                    Process.Start(url + "?guid=" + GUID );
                                }
                            }                            
                        }
                }
            }
            }
            catch (Exception ex)
            {
                // Network, parse and process-start failures all end here and reach only debug
                // output.
                Debug.WriteLine("Problem occur while trying to get upgrades...");
                Debug.WriteLine(ex.Message);
                Debug.WriteLine(ex.StackTrace);                
            }
        }
    }
}
