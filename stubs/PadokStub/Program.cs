// Stand-in for FENMETRO PaDok, the Windows program that CallPadok starts; the real one can't be had here.
// It runs no command: it writes the result file named in the command file, with an element for each
// command and last_error code 0, and then sets the command file's sync_event.
using System;
using System.Threading;
using System.Xml;

namespace FENMETRO.PadokStub
{
    class Program
    {
        static int Main(string[] args)
        {
            string sCmdFilePath = null;
            foreach (string arg in args)
                if (arg.StartsWith("/cmdFile:"))
                    sCmdFilePath = arg.Substring("/cmdFile:".Length).Trim('"');
            if (sCmdFilePath == null)
            {
                Console.Error.WriteLine("usage: PadokStub /cmdFile:<command file> [/svc]");
                return 1;
            }

            XmlDocument cmdDoc = new XmlDocument();
            cmdDoc.Load(sCmdFilePath);
            XmlDocument resultDoc = new XmlDocument();
            XmlElement root = resultDoc.CreateElement("mcc_result_file");
            resultDoc.AppendChild(root);
            foreach (XmlNode command in cmdDoc.SelectNodes("/mcc_cmd_file/command_list/*"))
                root.AppendChild(resultDoc.CreateElement(command.Name));
            XmlElement lastError = resultDoc.CreateElement("last_error");
            lastError.SetAttribute("code", "0");
            lastError.SetAttribute("text", "");
            root.AppendChild(lastError);
            resultDoc.Save(cmdDoc.SelectSingleNode("/mcc_cmd_file/result_file/@path").Value);

            XmlNode syncEvent = cmdDoc.SelectSingleNode("/mcc_cmd_file/sync_event/@name");
            if (syncEvent != null)
            {
                try { EventWaitHandle.OpenExisting(syncEvent.Value).Set(); }
                catch (Exception e) { Console.Error.WriteLine("sync_event \"{0}\" can't be opened: {1}", syncEvent.Value, e.Message); }
            }
            return 0;
        }
    }
}
