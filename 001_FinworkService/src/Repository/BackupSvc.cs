/*
 * Backs up the database file: it copies the file into a tmp folder beside it, gzips the copy and
 * uploads it to the finwork container in Azure Storage, using the connection string from
 * application settings. The copy is named after the installation name plus A on even days of the
 * month and B on odd ones, so each upload replaces the earlier blob with the same letter. Any
 * error is logged and swallowed, so the scheduled job itself completes.
 */
using FinworkService.Model;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Blob;
using Serilog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.OleDb;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;

namespace FinworkService.Repository
{
    public interface IBackupSvc
    {
        Task InitAsync();
        Task EseguiBackupAsync();
    }

    public class BackupSvc : IBackupSvc
    {
        ILogger _log;
        ILocalDBSvc _localDb;

        public BackupSvc(ILogger log, ILocalDBSvc localDb)
        {
            _log = log;
            _localDb = localDb;
        }

        public Task InitAsync()
        {
            return Task.CompletedTask;
        }

        public async Task EseguiBackupAsync()
        {
            try
            {
                // An empty name skips the backup; LocalDBSvc also returns an empty name when the
                // read fails.
                if (string.IsNullOrEmpty(_localDb.GetNomeInstallazione()))
                    return;

                var tmpFolder = Path.GetDirectoryName(DataServer.GetDbPath()) + "\\tmp\\";
                string szTempFile = tmpFolder +  _localDb.GetNomeInstallazione();

                // For example, on day 14 the copy is named <name>A, and on day 15 <name>B.
                if (DateTime.Now.Day % 2 == 0)
                    szTempFile += "A";
                else
                    szTempFile += "B";

                // The tmp folder is cleared first to remove leftovers of an earlier run. A failure
                // here, such as the folder not existing yet, is ignored.
                try
                {
                    Directory.Delete(tmpFolder, true);
                }
                catch (Exception ex)
                {

                }

                Directory.CreateDirectory(tmpFolder);

                File.Copy(DataServer.GetDbPath(), szTempFile, true);

                var compressedFile = ComprimiFile(szTempFile);
                if(string.IsNullOrEmpty(compressedFile))
                {
                    _log.Error("Errore durante la compressione del file per il backup");
                    return;
                }

                var azureConn = ConfigurationManager.AppSettings["StorageConnectionString"];
                var account = CloudStorageAccount.Parse(azureConn);
                var blobClient = account.CreateCloudBlobClient();
                var container = blobClient.GetContainerReference("finwork");
                // The blob takes the archive's file name, such as <name>A.gz, which is why uploads
                // with the same letter overwrite each other.
                var blob = container.GetBlockBlobReference(Path.GetFileName(compressedFile));
                blob.Properties.ContentType = "application/gzip";

                using (var fileToUpload = new FileStream(compressedFile, FileMode.Open))
                {
                    fileToUpload.Position = 0;
                    await blob.UploadFromStreamAsync(fileToUpload);                    
                    fileToUpload.Close();
                }

                // Cleanup runs only after a successful upload. The final non-recursive
                // Directory.Delete needs the tmp folder empty, which holds after both files are
                // deleted.
                File.Delete(szTempFile);
                File.Delete(compressedFile);
                Directory.Delete(Path.GetDirectoryName(szTempFile));

                _log.Information("Backup completato con successo");
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Errore durante il backup");
            }
        }


        /// <summary>
        /// Gzips the file at Path into Path.gz and returns that name, or logs and returns an empty
        /// string when reading or writing fails. A hidden file, or one already ending in .gz, is
        /// not compressed, but its name plus .gz is still returned.
        /// </summary>
        private string ComprimiFile(string Path, string OutPath = null)
        {
            try
            {
                FileInfo fi = new FileInfo(Path);
                using (FileStream fs = fi.OpenRead())
                {
                    if ((File.GetAttributes(fi.FullName) & FileAttributes.Hidden) != FileAttributes.Hidden & fi.Extension != ".gz")
                    {
                        using (FileStream compFile = File.Create(fi.FullName + ".gz"))
                        {
                            using (GZipStream compress = new GZipStream(compFile, CompressionMode.Compress))
                            {
                                // The GZipStream is disposed before the file stream, so the gzip
                                // trailer is written before the file closes.
                                fs.CopyTo(compress);
                            }
                        }
                    }

                    return fi.FullName + ".gz";
                }
            }
            catch(Exception ex)
            {
                _log.Error(ex.Message);   
                return "";
            }
        }
    }
}
