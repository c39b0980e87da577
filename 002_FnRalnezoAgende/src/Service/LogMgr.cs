/*
 * Appends timestamped lines to FnRalnezoAgende.txt in the folder given to Init. Init must run
 * first, because every write builds the file path from that stored folder. Failures to open or
 * write are swallowed, so logging never interrupts the caller.
 */
using System;
using System.IO;

namespace FnRalnezoAgende.Service
{
    public static class LogMgr
    {
        private static string _fnPath;

        /// <summary>
        /// Inizializzazione percorso di Finwork
        /// </summary>
        /// <param name="fnPath"></param>
        public static void Init(string fnPath)
        {
            _fnPath = fnPath;
        }

        /// <summary>
        /// Inserimento testo nel file di log ora, data e testo
        /// </summary>
        /// <param name="szLogStr"></param>
        public static void ScriviLog(string szLogStr)
        {
            StreamWriter myStreamWriter = null;
            try
            {
                myStreamWriter = new StreamWriter(new FileStream(_fnPath + "\\FnRalnezoAgende.txt",
                                                                  FileMode.OpenOrCreate,
                                                                  FileAccess.Write));
                // OpenOrCreate keeps the existing content, and seeking to the end makes each call
                // append rather than overwrite.
                myStreamWriter.BaseStream.Seek(0, SeekOrigin.End);

                // Date and time use the current culture's short formats and are placed after the
                // message text.
                szLogStr += " - " + DateTime.Now.ToShortDateString() + " ora: " + DateTime.Now.ToShortTimeString();

                myStreamWriter.WriteLine(szLogStr);
                myStreamWriter.Flush();
                myStreamWriter.Close();
            }
            catch (Exception)
            {
            }
            finally
            {
                // Also runs when an exception occurs before the explicit Close; closing an already
                // closed writer again has no effect.
                myStreamWriter?.Close();
            }
        }
    }
}
