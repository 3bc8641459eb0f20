using System;
using System.ComponentModel;
using System.Configuration;
using System.Web;
using System.Web.Services;
using FENMETRO.CallPadokNET;

namespace FENMETRO.CallPadokWS
{
    /// <summary>
    /// FENMETRO PaDok WebService zur Kommunikation zwischen der FENMETRO-Instanz in der FAKT
    /// sowie einem ggf. installierten FENMETRO PaDok
    /// </summary>
    [WebService(Namespace = "http://padok-service.example/", Description = "FENMETRO PaDok WebService")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [ToolboxItem(false)]
    public class FENMETROPadokService : System.Web.Services.WebService
    {
        /// <summary>
        /// Test auf Erreichbarkeit des WebService.
        /// </summary>
        /// <version>1.0.0.2</version>
        /// <returns>true</returns>
        [WebMethod(Description = "Test auf Erreichbarkeit des WebService.")]
        public bool IsAlive()
        {
            // Touches neither PaDok nor the configuration. It shows only that the service answers.
            return true;
        }


        /// <summary>
        /// Führt die per Kommandodatei übergebenen FENMETRO PaDok-Kommandos aus und
        /// liefert die Ergebnisse der Kommandoabarbeitung zurück.
        /// </summary>
        /// <version>1.0.0.2</version>
        /// <param name="sCmdFilePath">Pfad der Kommandodatei</param>
        /// <returns>execCmdRet enthält den eigentlichen Rückgabeparameter, das Ergebnis der Kommandoabarbeitung</returns>
        [WebMethod(Description = "Führt die per Kommandodatei übergebenen FENMETRO PaDok-Kommandos aus und liefert die Ergebnisse der Kommandoabarbeitung zurück.")]
        public ExecCmdRet ExecuteCommandFile(string sCmdFilePath)
        {
            // The path is read from appSettings on every call. A missing key gives null, and
            // File.Exists(null) is false, so the call answers 132 naming an empty path.
            string sPadokFilePath = ConfigurationManager.AppSettings.Get("fenmetro_padok_file_path");
            CallPadok callPadok = new CallPadok();
            // Service mode is always on here, so errors never show a message box on the server and
            // come back only in the return value. sCmdFilePath is read on the server's file
            // system.
            return callPadok.ExecuteCommandFile(sPadokFilePath, sCmdFilePath, true);
        }


        /// <summary>
        /// Führt die per XML-String übergebenen FENMETRO PaDok-Kommandos aus und
        /// liefert die Ergebnisse der Kommandoabarbeitung zurück.
        /// </summary>
        /// <version>1.0.0.2</version>
        /// <param name="sCmdXml">XML-Kommandostring</param>
        /// <returns>execCmdRet enthält den eigentlichen Rückgabeparameter, das Ergebnis der Kommandoabarbeitung</returns>
        [WebMethod(Description = "Führt die per XML-String übergebenen FENMETRO PaDok-Kommandos aus und liefert die Ergebnisse der Kommandoabarbeitung zurück.")]
        public ExecCmdRet ExecuteCommandXml(string sCmdXml)
        {
            string sPadokFilePath = ConfigurationManager.AppSettings.Get("fenmetro_padok_file_path");
            CallPadok callPadok = new CallPadok();
            return callPadok.ExecuteCommandXml(sPadokFilePath, sCmdXml, true);
        }


        /// <summary>
        /// Führt die per Kommandodatei übergebenen FENMETRO PaDok-Kommandos aus und
        /// liefert die Ergebnisse der Kommandoabarbeitung zurück.
        /// </summary>
        /// <version>1.0.0.2</version>
        /// <param name="sCmdFilePath">Pfad der Kommandodatei</param>
        /// <returns>execCmdRet enthält den eigentlichen Rückgabeparameter, das Ergebnis der Kommandoabarbeitung</returns>
        [WebMethod(Description = "Führt die per Kommandodatei übergebenen FENMETRO PaDok-Kommandos aus und liefert die Ergebnisse der Kommandoabarbeitung zurück.")]
        public ExecCmdRetAsync ExecuteCommandFileAsync(string sCmdFilePath)
        {
            string sPadokFilePath = ConfigurationManager.AppSettings.Get("fenmetro_padok_file_path");
            CallPadok callPadok = new CallPadok();
            // Returns as soon as PaDok has started. The answer holds no result XML, only whether
            // the start worked.
            return callPadok.ExecuteCommandFileAsync(sPadokFilePath, sCmdFilePath, true);
        }


        /// <summary>
        /// Führt die per XML-String übergebenen FENMETRO PaDok-Kommandos aus und
        /// liefert die Ergebnisse der Kommandoabarbeitung zurück.
        /// </summary>
        /// <version>1.0.0.2</version>
        /// <param name="sCmdXml">XML-Kommandostring</param>
        /// <returns>execCmdRet enthält den eigentlichen Rückgabeparameter, das Ergebnis der Kommandoabarbeitung</returns>
        [WebMethod(Description = "Führt die per XML-String übergebenen FENMETRO PaDok-Kommandos aus und liefert die Ergebnisse der Kommandoabarbeitung zurück.")]
        public ExecCmdRetAsync ExecuteCommandXmlAsync(string sCmdXml)
        {
            string sPadokFilePath = ConfigurationManager.AppSettings.Get("fenmetro_padok_file_path");
            CallPadok callPadok = new CallPadok();
            return callPadok.ExecuteCommandXmlAsync(sPadokFilePath, sCmdXml, true);
        }
    }
}
