/*
 * Wraps WPF file dialogs and gzip for the configuration tool. An open dialog returns the chosen
 * path, a save dialog writes text to the chosen file, and a file can be gzipped into a byte array.
 * The filter constants use the dialogs' "description|pattern" form.
 */
using System.IO;
using System.IO.Compression;
using System.Windows;
using Microsoft.Win32;

namespace Belbeno.SincomD.Util
{
    public static class FileUtil
    {
        public const string FilterFileText = "Текстовые файлы (*.txt)|*.txt";
        public const string FilterFileFirmwareGzip = "Файлы прошивки (*.gz)|*.gz";
        public const string FilterFileBootGzip = "Файлы загрузчика (*.gz)|*.gz";

        // null - если выбор отменен
        public static string GetLoadFileDialogName(string filter)
        {
            var dialog = new OpenFileDialog { Filter = filter };
            // ShowDialog returns bool?, so comparing with true treats both false and null as a
            // cancel.
            return dialog.ShowDialog() == true ? dialog.FileName : null;
        }

        public static bool SaveToFileDialog(string content, string filter)
        {
            var dialog = new SaveFileDialog { Filter = filter };
            // Конфигурация приходит в потоке WebSocket: диалог показываем в потоке окна
            if (Application.Current.Dispatcher.Invoke(() => dialog.ShowDialog()) != true)
            {
                return false;
            }

            File.WriteAllText(dialog.FileName, content);
            return true;
        }

        // Контроллер распаковывает каждый файл после 'U'
        public static void CompressFileToBytes(string fileName, ref byte[] bytes)
        {
            using (var output = new MemoryStream())
            {
                // The gzip stream is disposed before ToArray so its last block and footer reach
                // the MemoryStream. ToArray still works after GZipStream has closed it.
                using (var gzip = new GZipStream(output, CompressionMode.Compress))
                using (var input = File.OpenRead(fileName))
                {
                    input.CopyTo(gzip);
                }

                bytes = output.ToArray();
            }
        }
    }
}
