/*
 * Uploads one file to a URL as multipart form data and can then delete files and a folder next to
 * it that share its base name. Main times the whole run around CopyFile. CopyFile takes the file
 * path, the URL and an optional code and action from the arguments, reads the file through
 * ReadAllBytes, posts it by blocking on the task, and prints the response and the timings. Any
 * exception in CopyFile is printed and sets exit code 1. Test1 sends a file as an attachment part
 * typed application/xml, to a URL read from the app settings.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;

namespace ConsoleApp {
    class Program {
        /// <summary>
        /// CopyFile catches its own exceptions, so the global duration is printed even when the
        /// upload fails.
        /// </summary>
        static void Main(string[] args) {

            System.Diagnostics.Stopwatch globalWatch = new System.Diagnostics.Stopwatch();
            globalWatch.Start();

            CopyFile(args);

            globalWatch.Stop();
            Console.WriteLine("Durée globale (ms) : " + globalWatch.ElapsedMilliseconds.ToString());
        }

        /// <summary>
        /// values[0] is the file path and values[1] the URL. With fewer than two arguments the
        /// indexing throws into the catch. Only exactly four arguments replace the default code and
        /// set the action, so a third argument on its own is ignored.
        /// </summary>
        static void CopyFile(string[] values) {
            try {

                HttpClient client = new HttpClient();
                string url = values[1];
                string codeag = "9998";
                string fullpath = values[0];
                FileInfo fi = new FileInfo(fullpath);
                string fileName = fi.Name;
                // The trailing backslash lets the cleanup below append file names directly.
                string parentpath = fi.DirectoryName + @"\";   // on récupère le repertoire parent
                string action = "";

                if (values.Count() == 4 ) {
                    codeag = values[2];
                    action = values[3];
                }

                System.Diagnostics.Stopwatch stopwatch = new System.Diagnostics.Stopwatch();

                Console.WriteLine("Agence: " + codeag);
                Console.WriteLine("URL: " + url + " filename: " + fileName + " full arg: " + fullpath);

                // A missing file skips the upload without any error, and the TS2Log cleanup below
                // still runs.
                if (File.Exists(fullpath))
                {
                    using (var content = new MultipartFormDataContent())
                    {

                        // The file is read completely and its stream closed before the request is
                        // sent.
                        FileStream fileStream = new FileStream(values[0], FileMode.Open);
                        BinaryReader reader = new BinaryReader(fileStream);
                        byte[] b = ReadAllBytes(reader);
                        reader.Close();
                        fileStream.Close();

                        // The code travels as a header on the multipart container, not as a form
                        // field.
                        content.Headers.Add("codeag", codeag);
                        // The part name and file name are passed already wrapped in quotes.
                        content.Add(new ByteArrayContent(b), "\"file\"", "\"" + fileName + "\"");

                    Console.WriteLine("before POST");
                    stopwatch.Start();
                    // Blocking on Result turns network failures into an AggregateException, which
                    // the catch handles.
                    var result = client.PostAsync(url, content).Result;
                    stopwatch.Stop();
                    // The response body is printed before the status check, so error bodies from
                    // the server still appear.
                    Console.WriteLine(result.ToString() + Environment.NewLine + result.Content.ReadAsStringAsync().Result + Environment.NewLine + "Durée PostAsync (ms) : " + stopwatch.ElapsedMilliseconds.ToString());
                    // An error status ends in the catch below, so TS2Log deletes nothing the server
                    // did not store.
                    result.EnsureSuccessStatusCode();
                }
    }

                // The comparison is case-sensitive. The action is empty unless four arguments were
                // given.
                if (action.Equals("TS2Log")) {
                    string filenameWithoutExt = fileName;
                    // Only the last dot is cut: "report.v2.xml" gives "report.v2", and a name with
                    // no dot is kept whole.
                    int idx = filenameWithoutExt.LastIndexOf(".");
                    if (idx >= 0) {
                        filenameWithoutExt = filenameWithoutExt.Substring(0, idx);
                    }
                    Console.WriteLine("filenameWithoutExt: " + filenameWithoutExt);
                    string filepath = parentpath;
                    // Each pass i from 1 to 14 builds one candidate path and deletes it if it
                    // exists. Case 9 is a fixed name that does not depend on the input. The
                    // uploaded file itself is among the candidates when its extension matches:
                    // uploading "a.pdf" deletes "a.pdf" at i = 4.
                    for (int i = 1; i < 15; i++) {
                        switch (i) {
                            case 1:
                                filepath = parentpath + filenameWithoutExt + ".kini";
                                break;
                            case 2:
                                filepath = parentpath + filenameWithoutExt + ".kdt";
                                break;
                            case 3:
                                filepath = parentpath + filenameWithoutExt + ".ktxt";
                                break;
                            case 4:
                                filepath = parentpath + filenameWithoutExt + ".pdf";
                                break;
                            case 5:
                                filepath = parentpath + filenameWithoutExt + ".doc";
                                break;
                            case 6:
                                filepath = parentpath + filenameWithoutExt + ".docx";
                                break;
                            case 7:
                                filepath = parentpath + filenameWithoutExt + ".kmsg";
                                break;
                            case 8:
                                filepath = parentpath + filenameWithoutExt + ".khtm";
                                break;
                            case 9:
                                filepath = parentpath + "consoleapp.zip";
                                break;
                            case 10:
                                filepath = parentpath + filenameWithoutExt + ".kerr";
                                break;
                            case 11:
                                filepath = parentpath + filenameWithoutExt + ".kok";
                                break;
                            case 12:
                                filepath = parentpath + filenameWithoutExt + "Modif.docm";
                                break;
                            case 13:
                                filepath = parentpath + filenameWithoutExt + "Source.docm";
                                break;
                            case 14:
                                filepath = parentpath + filenameWithoutExt + ".docm";
                                break;
                        }
                        // Pauses one second once, before the three .docm candidates are checked.
                        if (i == 12) Thread.Sleep(1000);
                        if (File.Exists(filepath)) {
                            Console.WriteLine("Suppression " + filepath);
                            File.Delete(filepath);
                        }
                    }
                    // Only the files directly inside this folder are deleted. If it holds
                    // subfolders, the non-recursive Directory.Delete throws into the catch and the
                    // exit code becomes 1.
                    string pathdir = parentpath + filenameWithoutExt + @"\";
                    if (Directory.Exists(pathdir)) {
                        Console.WriteLine("Suppression répertoire " + pathdir);
                        DirectoryInfo di = new DirectoryInfo(pathdir);
                        foreach (FileInfo file in di.GetFiles()) {
                            file.Delete();
                        }
                        Directory.Delete(pathdir);
                    }
                }
            }
            catch (Exception e) {
                Console.WriteLine("Exception testprog : " + e.Message + Environment.NewLine + e.StackTrace);
                Environment.ExitCode = 1;
            }

        }
        /// <summary>
        /// Copies the stream in 4096-byte chunks until Read returns 0. A 10000-byte file takes
        /// reads of 4096, 4096 and 1808 bytes, then 0.
        /// </summary>
        public static byte[] ReadAllBytes(BinaryReader reader) {
            const int bufferSize = 4096;
            using (var ms = new MemoryStream()) {
                byte[] buffer = new byte[bufferSize];
                int count;
                while ((count = reader.Read(buffer, 0, buffer.Length)) != 0)
                    ms.Write(buffer, 0, count);
                return ms.ToArray();
            }
        }


        private static void Test2(string[] values) {
        }
        /// <summary>
        /// Same upload as CopyFile, but the URL comes from the "url" app setting and the exception
        /// output omits the stack trace.
        /// </summary>
        private static void Test1(string[] values) {
            try {
                HttpClient client = new HttpClient();
                string url = ConfigurationManager.AppSettings["url"];
                string fullpath = values[0];
                FileInfo fi = new FileInfo(fullpath);
                string fileName = fi.Name;

                Console.WriteLine("URL: " + url + " filename: " + fileName + " full arg: " + fullpath);

                using (var content = new MultipartFormDataContent())
                {

                    // There is no existence check here, so a missing file throws and lands in the
                    // catch.
                    var fileContent = new ByteArrayContent(File.ReadAllBytes(fullpath));

                    fileContent.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment")
                    {
                        FileName = fileName
                    };

                    // The content type is set on the file part; the container keeps its multipart
                    // media type and boundary.
                    fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/xml");
                    content.Add(fileContent);
                    // The status is not checked; only the response's summary line is printed.
                    var result = client.PostAsync(url, content).Result;
                    Console.WriteLine(result.ToString());
                }
            }
            catch (Exception e) {
                Console.WriteLine("Exception testprog : " + e.Message);
                Environment.ExitCode = 1;
            }

        }
    }
}
