/*
 * Checks a remote XML file for a newer program version and tells the user the outcome in a message
 * box owned by a WinForms window. CheckNewerAvailable calls NewerAvailable, which downloads and
 * reads the file and hands back the download URL and a failure flag through ref parameters. The
 * caller then chooses one of three messages from those results. A wait cursor is shown while the
 * blocking request runs.
 */
using System;
using System.Windows.Forms;
using System.Net;
using System.Xml;
using System.Diagnostics;

using System.Xml.Serialization;
using System.IO;

namespace _lanbeTo
{
    public class CheckForUpdates
    {
        public static void CheckNewerAvailable(Form pOwner, string pXmlUrl, string pCurrentVersion)
        {
            
            //for handling timeouts
            bool timedout = false;
          
            //url of the new version
            string strNewVersionUrl = "";

            Cursor.Current = Cursors.WaitCursor;
            // strNewVersionUrl and timedout start empty and false and are filled in by
            // NewerAvailable; timedout becomes true after any failure, not only a timeout.
            bool bUpdate = NewerAvailable(pXmlUrl, ref strNewVersionUrl, ref timedout, pCurrentVersion);
            if (!timedout)
            {
                if (bUpdate)
                {
                    if (DialogResult.Yes == MessageBox.Show(pOwner, "There is a newer version available.\nDownload the new version?", "Check for New Version", MessageBoxButtons.YesNo, MessageBoxIcon.Question))
                    {
                        Uri downloadUri;
                        // The download address comes from the remote file, so it is opened only if
                        // it parses as an absolute http or https URI; any other value makes the
                        // Yes answer do nothing.
                        if (Uri.TryCreate(strNewVersionUrl, UriKind.Absolute, out downloadUri) &&
                            (downloadUri.Scheme == Uri.UriSchemeHttp || downloadUri.Scheme == Uri.UriSchemeHttps))
                        {
                            Process.Start(downloadUri.AbsoluteUri);
                        }
                    }
                }
                else
                {
                    // Also reached when the file has no tune root or no version text, because
                    // NewerAvailable then returns false without setting the flag.
                    MessageBox.Show(pOwner, "No newer version found.\nYou are already using the latest version.", "Check for New Version", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }
            }
            else
            {
                MessageBox.Show(pOwner, "Could not determine if a newer version exists.\nAre you connected to the internet?", "Check for New Version", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            Cursor.Current = Cursors.Default;
        }

        /// <summary>
        /// Returns true only when the remote version is greater than pCurrentVersion under
        /// System.Version comparison, which compares each component as a number: local 1.2.0
        /// against remote 1.10.0 gives true. pTimeout is only ever set to true here, so the caller
        /// must pass false.
        /// </summary>
        public static bool NewerAvailable(string pXmlUrl, ref string pDownloadUrl, ref bool pTimeout, string pCurrentVersion)
        {
            System.Version remoteVersion = null;
            System.Xml.XmlTextReader reader = null;
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(pXmlUrl);
            req.Timeout = 5000;
            HttpWebResponse webResponse = null;
           
            try
            {
                webResponse = (HttpWebResponse)req.GetResponse();
                //Read the xml file
                reader = new XmlTextReader(webResponse.GetResponseStream());
                // A DTD in the response is skipped, and with no resolver no external resources are
                // fetched while reading.
                reader.DtdProcessing = DtdProcessing.Ignore;
                reader.XmlResolver = null;
                reader.MoveToContent();


                string strNodeName = "";

                //Check for a Tune node
                if ((reader.NodeType == XmlNodeType.Element) && (reader.Name == "tune"))
                {
                    // Each element stores its name, and the next text node is filed under that
                    // name; when version or url appears more than once, the last one wins.
                    while (reader.Read())
                    {
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            //Get the node name so that we know what we are reading next
                            strNodeName = reader.Name;
                            continue;
                        }

                        //Make sure we are not at the end of the file and make sure we are dealing with text
                        if ((reader.NodeType == XmlNodeType.Text) && (reader.HasValue))
                        {
                            //Process the text
                            switch (strNodeName)
                            {
                                case "version":
                                    // Version text that System.Version cannot parse throws here
                                    // and lands in the catch below, just like a network failure.
                                    remoteVersion = new System.Version(reader.Value);
                                    break;
                                case "url":
                                    pDownloadUrl = reader.Value;
                                    break;
                            }
                        }
                    }//while
                }
                
            }//read url
            catch (System.Exception)
            {
                pTimeout = true;
            }
            finally
            {
                //check for null before closing the reader
                if (reader != null)
                {
                    reader.Close();
                }
                if (webResponse != null)
                {
                    webResponse.Close();
                }
            }

           if (pTimeout)
           {
               return (false);
           }

            //Decide if there is a newer version out there.
            System.Version localVersion = new System.Version(pCurrentVersion);
            // If no version text was read, remoteVersion is null, which System.Version ranks below
            // any version, so the result is false.
            if (localVersion.CompareTo(remoteVersion) < 0)
            {
                return (true);
            }
            else
            {
                return (false);
            }
        }
    }
}
