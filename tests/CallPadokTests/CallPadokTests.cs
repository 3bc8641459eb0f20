/*
 * Checks the PaDok web service and CallPadok from the outside. The first class posts hand-built
 * SOAP requests to a running service, reads named elements from the replies and, for asynchronous
 * calls, polls for the result file that PaDok writes. That file must hold last_error code 0 and an
 * element for each command sent. The second class calls CallPadok directly with an executable path
 * that does not exist. Its synchronous and asynchronous calls must both return error 132 that
 * names the path, rather than throw.
 */
using System;
using System.IO;
using System.Net;
using System.Security;
using System.Threading;
using System.Xml;
using FENMETRO.CallPadokNET;
using Xunit;

namespace FENMETRO.CallPadokTests
{
    // The web methods are called by SOAP on the service that start.sh started (PADOK_URL, else port 8080).
    public class FENMETROPadokServiceTests
    {
        /// <summary>
        /// Read once per test run; setting PADOK_URL points every test at another host or port.
        /// </summary>
        static readonly string Url = Environment.GetEnvironmentVariable("PADOK_URL") ?? "http://127.0.0.1:8080/FENMETROPadokService.asmx";

        static XmlDocument Soap(string method, string paramName, string value)
        {
            string body = string.Format("<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><{0} xmlns=\"http://padok-service.example/\">{1}</{0}></soap:Body></soap:Envelope>",
                method, paramName == null ? "" : string.Format("<{0}>{1}</{0}>", paramName, SecurityElement.Escape(value)));
            using (WebClient client = new WebClient())
            {
                client.Headers["Content-Type"] = "text/xml; charset=utf-8";
                client.Headers["SOAPAction"] = string.Format("\"http://padok-service.example/{0}\"", method);
                XmlDocument response = new XmlDocument();
                response.LoadXml(client.UploadString(Url, body));
                return response;
            }
        }

        static string Result(XmlDocument response, string name)
        {
            // local-name() matches regardless of the namespace the service puts on its reply
            // elements. The first match in document order wins, and null means the element is
            // absent.
            XmlNode node = response.SelectSingleNode(string.Format("//*[local-name()='{0}']", name));
            return node == null ? null : node.InnerText;
        }

        static string CommandXml(string resultPath)
        {
            // Two commands, so the result file can be checked for one element per command.
            return string.Format("<mcc_cmd_file><result_file path=\"{0}\"/><command_list><open_doc/><print_doc/></command_list></mcc_cmd_file>", resultPath);
        }

        // PaDok runs on its own after an asynchronous call: wait for its result file
        static XmlDocument WaitForResultFile(string path)
        {
            // Polls for at most 300 × 100 ms = 30 s. If the file still does not exist, the Load
            // below throws and fails the test.
            for (int i = 0; i < 300 && !File.Exists(path); i++)
                Thread.Sleep(100);
            XmlDocument result = new XmlDocument();
            result.Load(path);
            return result;
        }

        static void AssertPadokRan(string resultPath)
        {
            XmlDocument result = WaitForResultFile(resultPath);
            Assert.Equal("0", result.SelectSingleNode("/mcc_result_file/last_error/@code").Value);
            Assert.NotNull(result.SelectSingleNode("/mcc_result_file/open_doc"));
            Assert.NotNull(result.SelectSingleNode("/mcc_result_file/print_doc"));
        }

        [Fact]
        public void IsAliveAnswersTrue()
        {
            Assert.Equal("true", Result(Soap("IsAlive", null, null), "IsAliveResult"));
        }

        [Fact]
        public void ExecuteCommandFileAsyncRunsTheCommandFileInPadok()
        {
            // GetTempFileName creates the command file on disk, and the result path is built from
            // its name so each run gets its own.
            string cmdFile = Path.GetTempFileName(), resultFile = cmdFile + ".result.xml";
            File.WriteAllText(cmdFile, CommandXml(resultFile));

            XmlDocument response = Soap("ExecuteCommandFileAsync", "sCmdFilePath", cmdFile);

            Assert.Equal("0", Result(response, "ErrorCode"));
            AssertPadokRan(resultFile);
            // Executing a caller-supplied file must not delete or move it.
            Assert.True(File.Exists(cmdFile), "the caller's command file stays");

            // a quote in the path stays part of PaDok's /cmdFile argument
            string quotedCmdFile = cmdFile + "\" x.xml", quotedResultFile = cmdFile + ".quoted.result.xml";
            File.WriteAllText(quotedCmdFile, CommandXml(quotedResultFile));
            Assert.Equal("0", Result(Soap("ExecuteCommandFileAsync", "sCmdFilePath", quotedCmdFile), "ErrorCode"));
            AssertPadokRan(quotedResultFile);
        }

        [Fact]
        public void ExecuteCommandXmlAsyncRunsTheCommandsInPadok()
        {
            // Only the unique temp name is used; PaDok writes the file with the .result.xml
            // suffix.
            string resultFile = Path.GetTempFileName() + ".result.xml";

            XmlDocument response = Soap("ExecuteCommandXmlAsync", "sCmdXml", CommandXml(resultFile));

            Assert.Equal("0", Result(response, "ErrorCode"));
            AssertPadokRan(resultFile);
        }

        [Fact]
        public void ExecuteCommandXmlAnswersPadoksResult()
        {
            // no result_file: CallPadok names a temp file; the call returns once PaDok has exited
            XmlDocument response = Soap("ExecuteCommandXml", "sCmdXml", "<mcc_cmd_file><command_list><open_doc/><print_doc/></command_list></mcc_cmd_file>");

            Assert.Equal("0", Result(response, "ErrorCode"));
            XmlDocument result = new XmlDocument();
            // ResultXml carries the result document as text, so it is parsed a second time here.
            result.LoadXml(Result(response, "ResultXml"));
            Assert.NotNull(result.SelectSingleNode("/mcc_result_file/open_doc"));
            Assert.NotNull(result.SelectSingleNode("/mcc_result_file/print_doc"));
        }

        [Fact]
        public void SynchronousCallsAnswer132ForBadCommands()
        {
            // The unclosed document makes the XML parse fail. The error text is expected to
            // mention the element left open.
            XmlDocument badXml = Soap("ExecuteCommandXml", "sCmdXml", "<mcc_cmd_file><command_list>");
            Assert.Equal("132", Result(badXml, "ErrorCode"));
            Assert.Contains("command_list", Result(badXml, "ErrorText"));

            XmlDocument missingFile = Soap("ExecuteCommandFile", "sCmdFilePath", "/nonexistent/padok-commands.xml");
            Assert.Equal("132", Result(missingFile, "ErrorCode"));
            Assert.Contains("/nonexistent/padok-commands.xml", Result(missingFile, "ErrorText"));
        }
    }

    public class CallPadokTests
    {
        /// <summary>
        /// No file exists at this path, so starting PaDok must fail in both calls.
        /// </summary>
        const string MissingPadok = "/nonexistent/FENMETRO.PaDok.exe";
        const string Commands = "<mcc_cmd_file><command_list><open_doc/></command_list></mcc_cmd_file>";

        [Fact]
        public void MissingPadokGives132NamingThePath()
        {
            ExecCmdRet rc = new CallPadok().ExecuteCommandXml(MissingPadok, Commands, true);
            Assert.Equal(132u, rc.ErrorCode);
            Assert.Contains(MissingPadok, rc.ErrorText);

            // The asynchronous call also reports the start failure in its return value, not later.
            ExecCmdRetAsync rcAsync = new CallPadok().ExecuteCommandXmlAsync(MissingPadok, Commands, true);
            Assert.Equal(132u, rcAsync.ErrorCode);
            Assert.Contains(MissingPadok, rcAsync.ErrorText);
        }
    }
}
