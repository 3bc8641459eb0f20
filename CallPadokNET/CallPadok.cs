/*
 * Runs an external executable on an XML command document and returns what it reports. The
 * synchronous path loads the command from a file or a string and makes sure it has a result_file
 * path, using a temp file if none is given. It swaps any sync_event for a fresh named event and
 * saves the document to a temp file. It then starts the program and waits for that event, reads
 * last_error from the result file, removes its temp files and finally signals the caller's own
 * event. The asynchronous path only saves the command if needed, starts the process and returns.
 * Failures become an error code and text, shown in a message box unless running in service mode.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Xml;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace FENMETRO.CallPadokNET
{
    /// <summary>
    /// Result of a waited run: ErrorCode is the result file's last_error code, or the stage code
    /// left when an exception was caught; ErrorText is set only for a nonzero code or an exception;
    /// ResultXml stays null if the result file was never read.
    /// </summary>
    public class ExecCmdRet
    {
        public uint ErrorCode;
        public string ErrorText;
        public string ResultXml;
    }

    /// <summary>
    /// Result of a start without waiting: ErrorCode 0 only means the process was started.
    /// </summary>
    public class ExecCmdRetAsync
    {
        public uint ErrorCode;
        public string ErrorText;
    }

    public class CallPadok
    {
        /// <summary>
        /// Besides success, these codes mark the stage at which an exception was caught, since
        /// ErrorCode is set before each stage and left as is by the catch blocks.
        /// </summary>
        private const uint PADOK_ERROR_SUCCESS = 0;
        private const uint PADOK_ERROR_UNKNOWN = 99;
        private const uint PADOK_ERROR_CMD_UNKNOWN = 131;
        private const uint PADOK_ERROR_CMD_INVALID = 132;
        private const uint PADOK_ERROR_CMD_SVC_NOT_SUPPORTED = 133;
        private const uint PADOK_ERROR_OUT_OF_MEMORY = 199;

        public ExecCmdRet ExecuteCommandFile(string sPadokFilePath, string sCmdFilePath, bool bServiceMode)
        {
            return ExecuteCommand(sPadokFilePath, sCmdFilePath, true, bServiceMode);
        }

        public ExecCmdRet ExecuteCommandXml(string sPadokFilePath, string sCmdXml, bool bServiceMode)
        {
            return ExecuteCommand(sPadokFilePath, sCmdXml, false, bServiceMode);
        }

        /// <summary>
        /// These overloads return once the process has started, without reading any result.
        /// </summary>
        public ExecCmdRetAsync ExecuteCommandFileAsync(string sPadokFilePath, string sCmdFilePath, bool bServiceMode)
        {
            return ExecuteCommandAsync(sPadokFilePath, sCmdFilePath, true, bServiceMode);
        }

        public ExecCmdRetAsync ExecuteCommandXmlAsync(string sPadokFilePath, string sCmdXml, bool bServiceMode)
        {
            return ExecuteCommandAsync(sPadokFilePath, sCmdXml, false, bServiceMode);
        }

        protected ExecCmdRet ExecuteCommand(string sPadokFilePath, string sCommand, bool bCommandFile, bool bServiceMode)
        {
            ExecCmdRet rc = new ExecCmdRet();
            // The local copy is also switched on when the first command has exec_mode V="2", but
            // it only controls whether message boxes appear; the /svc argument follows the
            // parameter.
            bool bServiceModeLoc = bServiceMode;
            string sCmdFilePath = null;
            string sResultFilePath = null;
            bool bTempResultFile = false;
            string sEventName = null;
            EventWaitHandle evWaitHandle = null;

            // A caught exception keeps the current ErrorCode; an ExternalException's text gets its
            // ErrorCode appended as eight hex digits, so a message "X" with code 5 gives "X
            // (0x00000005).".
            try
            {
                rc.ErrorCode = PADOK_ERROR_CMD_INVALID;  // error code if creating XML command file fails
                XmlDocument xmlDoc = new XmlDocument();
                // Without a resolver, external DTDs and entities are not fetched while parsing.
                xmlDoc.XmlResolver = null;
                if (bCommandFile)
                    xmlDoc.Load(sCommand);
                else
                    xmlDoc.LoadXml(sCommand);

                // If the root is not mcc_cmd_file this is null, and the next member access throws,
                // which the catch blocks report with code 132.
                XmlNode mcc_cmd_file = xmlDoc.SelectSingleNode("/mcc_cmd_file");
                if (!bServiceModeLoc)
                {
                    if (mcc_cmd_file.SelectSingleNode("command_list/*[1]/exec_mode[@V = \"2\"]") != null)
                        bServiceModeLoc = true;
                }

                XmlNode result_file = mcc_cmd_file.SelectSingleNode("result_file");
                if (result_file != null)
                {
                    // A missing path attribute throws here; an empty path drops the element so
                    // that a temp result file is appended instead.
                    sResultFilePath = result_file.Attributes["path"].Value;
                    if (string.IsNullOrEmpty(sResultFilePath))
                        mcc_cmd_file.RemoveChild(result_file);
                }
                if (string.IsNullOrEmpty(sResultFilePath))
                {
                    rc.ErrorCode = PADOK_ERROR_UNKNOWN; // general error code (used when creating tempfile)
                    // GetTempFileName creates an empty file; only such a temp result file is
                    // deleted afterwards, while a caller-supplied one is kept.
                    sResultFilePath = Path.GetTempFileName();
                    bTempResultFile = true;
                    AppendNodeAndAttrib(xmlDoc, mcc_cmd_file, "result_file", "path", sResultFilePath);
                }

                rc.ErrorCode = PADOK_ERROR_CMD_INVALID;  // error code if creating XML command file fails
                // The caller's event is removed from the command and set only at the very end, so
                // a waiter wakes after this method has read the result and removed its temp files.
                XmlNode sync_event = mcc_cmd_file.SelectSingleNode("sync_event");
                if (sync_event != null)
                {
                    sEventName = sync_event.Attributes["name"].Value;
                    mcc_cmd_file.RemoveChild(sync_event);
                }

                rc.ErrorCode = PADOK_ERROR_UNKNOWN; // general error code
                // A new GUID per call keeps concurrent runs from sharing an event.
                string sCmdEventName = string.Format("CALL_PADOK_CMD_{0}", Guid.NewGuid());
                AppendNodeAndAttrib(xmlDoc, mcc_cmd_file, "sync_event", "name", sCmdEventName);

                // The document is always saved to a new temp file, even when the caller passed a
                // file, because it now holds the modified result_file and sync_event.
                sCmdFilePath = Path.GetTempFileName();
                xmlDoc.Save(sCmdFilePath);

                if(!File.Exists(sPadokFilePath))
                {
                    rc.ErrorCode = PADOK_ERROR_CMD_INVALID; // error code if padok file can not be found
                    throw new FileNotFoundException(string.Format("Das System kannn die angegebene Datei \"{0}\" nicht finden!", sPadokFilePath));
                }

                // Created before the process starts, so the event exists when the program opens it
                // by name; manual reset keeps it signaled once set.
                evWaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset, sCmdEventName);
                string sArguments;
                if (bServiceMode)
                    sArguments = string.Format("/cmdFile:\"{0}\" /svc", sCmdFilePath);
                else
                    sArguments = string.Format("/cmdFile:\"{0}\"", sCmdFilePath);
                Process padok = Process.Start(sPadokFilePath, sArguments);
                // wait for PaDok's event, or until PaDok has exited without setting it
                while (!evWaitHandle.WaitOne(100) && !padok.HasExited) { }

                XmlDocument xmlResultDoc = new XmlDocument();
                xmlResultDoc.XmlResolver = null;
                xmlResultDoc.Load(sResultFilePath);
                rc.ResultXml = xmlResultDoc.OuterXml;
                XmlAttributeCollection attribs = xmlResultDoc.SelectSingleNode("/mcc_result_file/last_error").Attributes;
                // The text attribute is read only for a nonzero code, so a success leaves
                // ErrorText null.
                rc.ErrorCode = uint.Parse(attribs["code"].Value);
                if (rc.ErrorCode != PADOK_ERROR_SUCCESS)
                    rc.ErrorText = attribs["text"].Value;
            }
            catch (ExternalException e)
            {
                // prepare error info (native Windows error)
                rc.ErrorText = string.Format("{0}  (0x{1:X08}).", e.Message, e.ErrorCode);
                // show error message (if not started in service mode)
                if(!bServiceModeLoc)
                    MessageBox.Show(rc.ErrorText, "FENMETRO PaDok", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception e)
            {
                // prepare error info (.NET error)
                rc.ErrorText = e.Message;
                // show error message (if not started in service mode)
                if (!bServiceModeLoc)
                    MessageBox.Show(rc.ErrorText, "FENMETRO PaDok", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            // Cleanup runs after both success and a caught exception, since neither catch block
            // returns.
            if (evWaitHandle != null)
                evWaitHandle.Close();
            if (!string.IsNullOrEmpty(sCmdFilePath))
            {
                try { File.Delete(sCmdFilePath); }
                catch { }
            }
            if (bTempResultFile && !string.IsNullOrEmpty(sResultFilePath))
            {
                try { File.Delete(sResultFilePath); }
                catch { }
            }

            if (!string.IsNullOrEmpty(sEventName))
            {
                // If no event with that name exists, OpenExisting throws and the exception is
                // ignored.
                try { EventWaitHandle.OpenExisting(sEventName).Set(); }
                catch { }
            }
            return rc;
        }

        /// <summary>
        /// A command file path is passed to the program as is; an XML string is saved to a temp
        /// file that is deleted once the process exits.
        /// </summary>
        protected ExecCmdRetAsync ExecuteCommandAsync(string sPadokFilePath, string sCommand, bool bCommandFile, bool bServiceMode)
        {
            ExecCmdRetAsync rc = new ExecCmdRetAsync();
            string sCmdFilePath = null;
            bool bTempCmdFile = false;

            try
            {
                rc.ErrorCode = PADOK_ERROR_CMD_INVALID;  // error code if creating XML command file fails
                // The executable is checked before any parsing, so a missing file reports code
                // 132.
                if (!File.Exists(sPadokFilePath))
                    throw new FileNotFoundException(string.Format("Das System kannn die angegebene Datei \"{0}\" nicht finden!", sPadokFilePath));

                if (bCommandFile)
                    sCmdFilePath = sCommand;
                else
                { 
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.XmlResolver = null;
                    xmlDoc.LoadXml(sCommand);
                    // Reached only after the XML parsed, so failures from here on report 99.
                    rc.ErrorCode = PADOK_ERROR_UNKNOWN; // general error code
                    sCmdFilePath = Path.GetTempFileName();
                    xmlDoc.Save(sCmdFilePath);
                    bTempCmdFile = true;
                }

                rc.ErrorCode = PADOK_ERROR_UNKNOWN; // general error code
                string sArguments;
                if (bServiceMode)
                    sArguments = string.Format("/cmdFile:{0} /svc", QuoteArgument(sCmdFilePath));
                else
                    sArguments = string.Format("/cmdFile:{0}", QuoteArgument(sCmdFilePath));
                Process padok = Process.Start(sPadokFilePath, sArguments);
                if (bTempCmdFile)
                {
                    // the started PaDok reads the temp command file: delete it when PaDok has exited
                    padok.EnableRaisingEvents = true;
                    // Exited is raised only with EnableRaisingEvents set; clearing the flag keeps
                    // the cleanup below from deleting a file the running program still needs.
                    padok.Exited += delegate { try { File.Delete(sCmdFilePath); } catch { } };
                    bTempCmdFile = false;
                }

                rc.ErrorCode = PADOK_ERROR_SUCCESS;
            }
            catch (ExternalException e)
            {
                // prepare error info (native Windows error)
                rc.ErrorText = string.Format("{0}  (0x{1:X08}).", e.Message, e.ErrorCode);
                // show error message (if not started in service mode)
                if (!bServiceMode)
                    MessageBox.Show(rc.ErrorText, "FENMETRO PaDok", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception e)
            {
                // prepare error info (.NET error)
                rc.ErrorText = e.Message;
                // show error message (if not started in service mode)
                if (!bServiceMode)
                    MessageBox.Show(rc.ErrorText, "FENMETRO PaDok", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            // Deletes the temp command file only when something failed after it was created but
            // before the Exited handler took it over.
            if (bTempCmdFile && !string.IsNullOrEmpty(sCmdFilePath))
            {
                try { File.Delete(sCmdFilePath); }
                catch { }
            }

            return rc;
        }

        // quotes a command line argument so that a quote in it can't end it: the quote is escaped, backslashes before it or at the end are doubled
        private string QuoteArgument(string sArgument)
        {
            // A quote and the backslashes before it are escaped: `a"b` becomes `a\"b` and `x\"`
            // becomes `x\\\"`.
            sArgument = Regex.Replace(sArgument, @"(\\*)""", @"$1$1\""");
            // Trailing backslashes are doubled so they can't escape the closing quote: `C:\dir\`
            // becomes `"C:\dir\\"`.
            return "\"" + Regex.Replace(sArgument, @"(\\+)$", @"$1$1") + "\"";
        }

        /// <summary>
        /// Appends to parent, as its last child, a new element carrying one attribute with the
        /// given value.
        /// </summary>
        private void AppendNodeAndAttrib(XmlDocument doc, XmlNode parent, string sNodeName, string sAttribName, string sAttribValue)
        {
            XmlAttribute attrib = doc.CreateAttribute(sAttribName);
            attrib.Value = sAttribValue;
            XmlNode newNode = doc.CreateElement(sNodeName);
            newNode.Attributes.Append(attrib);
            parent.AppendChild(newNode);
        }
    }
}
