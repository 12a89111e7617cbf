using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Xml;
using System.Windows.Forms;
using Quaneren.IO.PostScript;

namespace Quaneren.Psxml.Interop
{
    /// <summary>
    /// COM-visible converter that asks the user for PostScript import options, then converts the
    /// file to PSXML text.
    /// </summary>
    [ComVisible(true)]
    public class EvteVia : IAMXCOMFile2Psxml
    {
        /// <summary>
        /// Conversion problems are shown in a message box, not thrown. xmlDom stays empty on a
        /// cancelled dialog, a missing file, a failure, no paths, or a declined partial import.
        /// </summary>
        public void ConvertFile(string strFilePath, out string xmlDom)
        {
            // Assigned first so every early exit returns an empty string.
            xmlDom = "";

            PSOptionsDlg psOptions = new PSOptionsDlg();
            if (psOptions.ShowDialog() == DialogResult.OK)
            {
                PS2Psxml ps2PSXML = new PS2Psxml(psOptions.IncludeAllPaths,
                    psOptions.IncludeClipPaths, psOptions.IncludeStroke,
                    psOptions.IncludeFill, psOptions.DeviceResolution);
                if (System.IO.File.Exists(strFilePath))
                {
                    try
                    {
                        bool executedSuccessfully = ps2PSXML.LoadFile(strFilePath);
                        bool entitiesImported = (ps2PSXML.Entities.Count > 0);
                        bool echoData = false;
                        // A failed run that still produced entities is returned only if the user
                        // accepts a partial import.
                        if ((!executedSuccessfully) && (entitiesImported))
                        {
                            DialogResult result = MessageBox.Show("The file was not executed successfully.\nDo you want to import a partial file?", "PS import", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                            echoData = (result == DialogResult.Yes);
                        }
                        else if ((!executedSuccessfully) && (!entitiesImported))
                        {
                            MessageBox.Show("The file was not executed successfully.", "PS import", MessageBoxButtons.OK, MessageBoxIcon.Stop);
                        }
                        else if (entitiesImported)
                        {
                            echoData = true;
                        }
                        else
                        {
                            MessageBox.Show("The file executed successfully, but there were no paths to import!", "PS Import", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                        if (echoData)
                        {
                            StringWriter sw = new StringWriter();
                            XmlTextWriter xmlWriter = new XmlTextWriter(sw);
                            ps2PSXML.WriteXml(xmlWriter);
                            // Closed before the buffer is read so all written XML is flushed into
                            // the StringWriter.
                            xmlWriter.Close();
                            xmlDom = sw.GetStringBuilder().ToString();
                        }

                    }
                    catch (PsxmlException e)
                    {
                        MessageBox.Show("The file could not be converted.\n" + e.Message, "PS import", MessageBoxButtons.OK, MessageBoxIcon.Stop);
                    }
                    catch (IOException e)
                    {
                        MessageBox.Show("The file could not be read.\n" + e.Message, "PS import", MessageBoxButtons.OK, MessageBoxIcon.Stop);
                    }
                    catch (Exception e)
                    {
                        MessageBox.Show("The file could not be imported.\n" + e.Message, "PS import", MessageBoxButtons.OK, MessageBoxIcon.Stop);
                    }
                }
            }
        }
    }
}
