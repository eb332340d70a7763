/*
 * Appends a timestamped message to a text file in the Pictures library and reports any failure in
 * a dialog rather than throwing.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.UI.Popups;

namespace SelleNex
{
    internal sealed class SelleNexLog
    {
        public async Task<int> saveLogMsg(String msg)
        {

            // 파일 저장
            try {
                DateTime date_now = System.DateTime.Now;
                // HH is the 24-hour clock, so 01:00 and 13:00 stay apart.
                string logMsg = String.Format("[ {0:yyyy-MM-dd HH:mm:ss.fffffff} ]   {1}\n", date_now, msg);

                // OpenIfExists keeps earlier entries and creates the file only when it is missing.
                StorageFile myFile = await KnownFolders.PicturesLibrary.CreateFileAsync("sellenexlog.txt", CreationCollisionOption.OpenIfExists);
                Stream writeStream = await myFile.OpenStreamForWriteAsync();
                // Seeking to the end makes the write append instead of overwriting from the start.
                writeStream.Seek(0, SeekOrigin.End);
                using (StreamWriter streamWriter = new StreamWriter(writeStream))
                {
                    // WriteLineAsync adds a terminator after logMsg's own "\n", so each entry ends
                    // with a blank line.
                    await streamWriter.WriteLineAsync(logMsg);
                }
            }
            catch (Exception e)
            {

                // show err msg box
                var dialog = new MessageDialog(e.Message);
                await dialog.ShowAsync();
            }

            // Returns 0 whether or not the write succeeded.
            return 0;
        }
    }
}
