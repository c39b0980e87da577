/*
 * Updates a set of DLLs and batch files used by the finwork program that is running in the current
 * user's session, then makes sure SharpZipLib sits next to this executable. Main gets the folder
 * of that process, sets up logging there and creates the local folders. It then sends a HEAD
 * request for OMAzure.dll to decide whether anything must change. Only if the server reports a
 * newer copy does it download every file into the SkAzure subfolder and run registra.bat with
 * elevation. It waits for that batch file to finish before it runs CheckSharpZip.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using FnRalnezoAgende.Service;
using System.Net;
using System.Net.Http;
using System.IO;
using System.Diagnostics;
using System.Reflection;

namespace FnRalnezoAgende
{
    class Program
    {
        /// <summary>
        /// Folder of the running finwork executable, set once at the start of Main; every local
        /// path is built by appending backslash-separated parts to it.
        /// </summary>
        private static string _fnPath = null;

        /// <summary>
        /// Shared by the remote folder under BaseAddress and the local subfolder under _fnPath, so
        /// each download uses the same relative name on both sides.
        /// </summary>
        private const string _skAzurePath = "SkAzure";
        private static HttpClient _client;

        static async Task Main(string[] args)
        {
            _fnPath = PercorsoFinwork();
            if (string.IsNullOrEmpty(_fnPath))
                return;

            LogMgr.Init(_fnPath);

            _client = new HttpClient();
            // The trailing slash keeps "Finwork" when relative URLs such as "SkAzure/OMAzure.dll"
            // are resolved; without it the last segment would be replaced.
            _client.BaseAddress = new Uri("http://www.updates.example/Downloads/Finwork/");

            CheckFolders();

            // The date of OMAzure.dll alone decides whether the whole set of files is downloaded
            // again and registered.
            if (await NecessarioAggiornare(_skAzurePath + "/OMAzure.dll", _fnPath + "\\" + _skAzurePath + "\\OMAzure.dll"))
            {
                LogMgr.ScriviLog($"[INFO] - Aggiornamento OMAzure & Dll");
                LogMgr.ScriviLog($"[INFO] - Path rilevata: {(_fnPath + "\\" + _skAzurePath)}");

                // Download
                await DownloadFile(_skAzurePath + "/OMAzure.dll", _fnPath + "\\" + _skAzurePath + "\\OMAzure.dll");
                await DownloadFile(_skAzurePath + "/OMAzure.XmlSerializers.dll", _fnPath + "\\" + _skAzurePath + "\\OMAzure.XmlSerializers.dll");
                await DownloadFile(_skAzurePath + "/OMControls.dll", _fnPath + "\\" + _skAzurePath + "\\OMControls.dll");
                await DownloadFile(_skAzurePath + "/Registra.bat", _fnPath + "\\" + _skAzurePath + "\\Registra.bat");
                await DownloadFile(_skAzurePath + "/RegistraControlli.bat", _fnPath + "\\" + _skAzurePath + "\\RegistraControlli.bat");
                await DownloadFile(_skAzurePath + "/AegisImplicitMail.dll", _fnPath + "\\" + _skAzurePath + "\\AegisImplicitMail.dll");
                await DownloadFile(_skAzurePath + "/ICSharpCode.SharpZipLib.dll", _fnPath + "\\" + _skAzurePath + "\\ICSharpCode.SharpZipLib.dll");
                await DownloadFile(_skAzurePath + "/BouncyCastle.Crypto.dll", _fnPath + "\\" + _skAzurePath + "\\BouncyCastle.Crypto.dll");
                await DownloadFile(_skAzurePath + "/RSSDK.dll", _fnPath + "\\" + _skAzurePath + "\\RSSDK.dll");

                // Registrazione dll
                StartElevatedProcess(_fnPath + "\\" + _skAzurePath + "\\registra.bat", null);
            }

            // Runs whether or not an update took place; the copy is tried only while this
            // executable's folder lacks the DLL.
            CheckSharpZip();
        }

        #region UTILITY



        /// <summary>
        /// Identificazione percorso di Finwork
        /// </summary>
        /// <returns></returns>
        private static string PercorsoFinwork()
        {
            Process[] processes = Process.GetProcessesByName("finwork");
            var currentSessionID = Process.GetCurrentProcess().SessionId;

            if (processes != null && processes.Length > 0)
            {
                // Only instances in the caller's session count, so with several users logged on
                // the path comes from this user's copy; if more than one matches, the first is
                // used. An empty result makes Main stop before logging is set up.
                processes = processes.Where(x => x.SessionId == currentSessionID).ToArray();

                if (processes.Any())
                {
                    return Path.GetDirectoryName(processes[0].MainModule.FileName);
                }
            }

            return "";
        }

        /// <summary>
        /// Creazione cartella occorrenti per il download
        /// </summary>
        private static void CheckFolders()
        {
            if (!Directory.Exists(_fnPath + "\\Temp"))
            {
                Directory.CreateDirectory(_fnPath + "\\Temp");
            }

            if (!Directory.Exists(_fnPath + "\\" + _skAzurePath))
            {
                Directory.CreateDirectory(_fnPath + "\\" + _skAzurePath);
            }
        }


        /// <summary>
        /// Copia del file ICSharpCode.SharpZipLib.dll nella cartella di lavoro
        /// </summary>
        private static void CheckSharpZip()
        {
            string currFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            if (!File.Exists(currFolder + @"\ICSharpCode.SharpZipLib.dll"))
            {
                try
                {
                    File.Copy(_fnPath + "\\" + _skAzurePath + "\\ICSharpCode.SharpZipLib.dll", currFolder + "\\ICSharpCode.SharpZipLib.dll");
                }
                catch (Exception ex)
                {
                    LogMgr.ScriviLog("Errore copia ICSharpCode.SharpZipLib.dll: " + ex.Message);
                }
            }
        }

        private static async Task<bool> NecessarioAggiornare(string url, string refFilePath)
        {
            using (HttpRequestMessage reqMsg = new HttpRequestMessage(HttpMethod.Head, url))
            {
                // For a missing local file, File.GetLastWriteTime returns 1 January 1601, so the
                // server sees the remote file as modified and a first install downloads
                // everything.
                reqMsg.Headers.IfModifiedSince = File.GetLastWriteTime(refFilePath);
                // 200 means the server copy is newer; 304 Not Modified and any other status give
                // false.
                using (HttpResponseMessage response = await _client.SendAsync(reqMsg))
                    return response.StatusCode == HttpStatusCode.OK;
            }
        }

        private static async Task<bool> DownloadFile(string url, string filePath)
        {
            LogMgr.ScriviLog($"Download da Url: '{url}', FilePath: '{filePath}'");
            try
            {
                // The whole file is read before the old copy is replaced, so a broken download
                // leaves the old copy as it was.
                byte[] content = await _client.GetByteArrayAsync(url);
                // FileMode.Create truncates an existing file, so a shorter new version leaves no
                // old bytes behind.
                using (FileStream updFile = new FileStream(filePath, FileMode.Create))
                    await updFile.WriteAsync(content, 0, content.Length);
            }
            catch (Exception ex)
            {
                LogMgr.ScriviLog($"Errore da Url: '{url}', FilePath: '{filePath}' :" + ex.Message);
                return false;
            }
            return true;
        }

        private static void StartElevatedProcess(string fileName, string args)
        {
            var processInfo = new ProcessStartInfo { FileName = fileName };
            if (!string.IsNullOrEmpty(args)) processInfo.Arguments = args;

            //If UAC is enabled, start the process with admin privileges
            if (Environment.OSVersion.Version.Major > 5)
            {
                // The "runas" verb asks Windows for administrator rights; Major > 5 means version
                // 6 or later, where UAC exists.
                processInfo.Verb = "runas";
            }

            //Start the process
            var exeProcess = new Process { StartInfo = processInfo };
            exeProcess.Start();
            // Blocks until the batch file ends, so registration is finished before Main continues.
            exeProcess.WaitForExit();
        }

        private static void DeleteAllFiles(string path)
        {
            // Deletes only the files directly inside path; subfolders and their contents stay.
            Array.ForEach(Directory.GetFiles(path), delegate (string p) { File.Delete(p);});
        }


        #endregion

    }
}
