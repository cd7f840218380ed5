// Example: dotnet run --project example -- HOST:PORT FILE /DIR
// Creates /DIR on the service, uploads FILE into it, lists /DIR as text and downloads the file back.
using System;
using System.IO;
using System.Threading;

using NationalInstruments.Web;

namespace Example
{
    class Program
    {
        private static readonly AutoResetEvent Done = new AutoResetEvent(false);

        static void Main(string[] args)
        {
            string host = args[0];
            FileInfo file = new FileInfo(args[1]);
            string dir = args[2];
            FilesystemClient client = new FilesystemClient(null);

            client.CreateDirAsync("http://", host, dir, Print, "createdir");
            Done.WaitOne();
            client.UploadFileAsync(file, "http://", host, dir, true, Print, "upload");
            Done.WaitOne();
            client.DirectoryListAsync("http://", host, dir, FilesystemClient.ListFormat.Text, string.Empty, Print, "dirlist");
            Done.WaitOne();
            client.DownloadFileAsync("http://", host, dir + "/" + file.Name, Print, "download");
            Done.WaitOne();
        }

        /// <summary>
        /// Prints what the callback hands back, then lets Main go on to the next call.
        /// </summary>
        private static void Print(int responseCode, string errorString, Stream response, Object state)
        {
            Console.WriteLine(state + ": " + responseCode + " (" + errorString + ")");
            if (response != null)
                Console.Write(new StreamReader(response).ReadToEnd());
            Done.Set();
        }
    }
}
