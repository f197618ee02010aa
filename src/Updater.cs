/*
 * A self-updater that reads a version string from a main server, falls back to a mirror, and
 * fetches a list of file names with sizes. It downloads each file asynchronously under a
 * "_"-prefixed temporary name, then moves the files into place and restarts the application.
 * Shared static state drives the process. CurrentServer switches to the mirror on the first
 * failure and nothing here switches it back. The file list and its total size are cached on first
 * use. НомерФайла and TotalDownload carry progress through the chain of completion callbacks. The
 * running executable is moved aside under a "__" prefix, and IsLastVersion deletes that leftover
 * on a later start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Gold_Manager
{
    class Updater
    {
        private static string ServerMain = "https://updates.example/GoldManager/";
        private static string ServerMirror = "https://mirror.example/GoldManager/";
        private static string MainModule = "GoldManager.exe";

        private static  string CurrentServer = ServerMain;
        private static string AppModule =>  Path.GetFileName(Application.ExecutablePath);

        private static WebClient wClient;

        //Номер загружаемого файла
        static int НомерФайла = 0;

        //Сколько уже загружено
        static int TotalDownload = 0;

        //Проверка последней версии
        public static bool IsLastVersion(string CurentVer)
        {
            // This removes the old executable that the previous update moved aside.
            if(File.Exists("__" + AppModule))
            { File.Delete("__" + AppModule);}

            // An empty result counts as up to date, so an unreachable server never starts an
            // update. Because of short-circuiting, the second request is made only when the first
            // returned a non-empty version.
            return GetLastVersion() == "" || GetLastVersion() == CurentVer;
        }

        //Получаем последнюю версию
        public static string GetLastVersion()
        {
            try
            {
                string ver = GetResponse(CurrentServer, "version.txt");
                // Only a response exactly 13 characters long is accepted. Any other length is
                // handled like a failure and moves to the mirror.
                if (ver != null && ver.Length == 13)
                {return ver.Trim();}
                else
                {
                    // The recursion is bounded: after one switch to the mirror, a further failure
                    // returns an empty string.
                    if (CurrentServer != ServerMirror)
                    {
                        CurrentServer = ServerMirror; //Переходим на зеркало
                        return GetLastVersion();
                    }
                    return "";
                }
            }
            catch
            {
                if (CurrentServer != ServerMirror)
                {
                    CurrentServer = ServerMirror; //Переходим на зеркало
                    return GetLastVersion();
                }
                return "";
            }
        }

        //Получаем ответ от сервера
        private static string GetResponse(string server, string file)
        {
            // This clears the process-wide default proxy, not just this request's proxy, so later
            // WebRequest calls in the application go without a proxy too.
            WebRequest.DefaultWebProxy = null;
            var request = (HttpWebRequest)WebRequest.Create(server + file);
            request.Timeout = 5000;
            // Ответ закрывается: иначе соединение занято и следующие запросы к серверу ждут
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                var sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8);
                return sr.ReadToEnd().Trim();
            }
        }

        //Размер всех файлов для закачки
        static int _TotalFilesSize;
        /// <summary>
        /// Zero doubles as "not yet summed", so an empty list is summed again on each access and
        /// the getter returns 0.
        /// </summary>
        private static int TotalFilesSize
        {
            get
            {
                if(_TotalFilesSize == 0)
                {
                    foreach (FileNameSize file in FilesToUpdate)
                    {
                        _TotalFilesSize += file.Size;
                    }
                }
                return _TotalFilesSize;
            }
            set { _TotalFilesSize = value; }
        }

        private class FileNameSize
        {
            public string Name;
            public int Size;

            /// <summary>
            /// Each line has the form name/size and is split on every "/". For example,
            /// "Data\x.dat/2048" gives the name "Data\x.dat" and the size 2048, but
            /// "Data/x.dat/2048" gives the name "Data" and fails to parse "x.dat" as a number. Any
            /// parts after the second are ignored.
            /// </summary>
            public FileNameSize(string NameSize)
            {
                string[] params_ = NameSize.Split(new string[] { "/" }, StringSplitOptions.RemoveEmptyEntries);
                Name = params_[0];
                Size = Convert.ToInt32( params_[1] );
                // A rooted name, or one that leaves the working folder through "..", throws. The
                // exception aborts loading the whole list.
                if (!IsInsideAppFolder(Name))
                {
                    throw new InvalidDataException(Name);
                }
            }
        }

        private static bool IsInsideAppFolder(string name)
        {
            if (string.IsNullOrEmpty(name) || Path.IsPathRooted(name))
            { return false; }
            // The trailing separator stops a sibling folder with the same prefix from matching.
            // For example, "C:\App\" does not match "C:\AppOld\f". The base is the current
            // directory, not the executable's folder.
            string baseDir = Path.GetFullPath(".").TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(baseDir, name));
            return full.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
        }

        static List<FileNameSize> _FilesToUpdate = new List<FileNameSize>();
        private static List<FileNameSize> FilesToUpdate
        {
            get
            {
                // An empty cache means the list is fetched now, so a failed or empty list is
                // requested again on the next access.
                if (_FilesToUpdate.Count == 0)
                {
                    try
                    {
                        string FileList = GetResponse(CurrentServer, "updlist.txt").Replace("\r\n", "\n");
                        foreach (string fileNameSize in FileList.Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            _FilesToUpdate.Add(new FileNameSize(fileNameSize));
                        }
                        return _FilesToUpdate;
                    } 
                    catch
                    {
                        try
                        {
                            // The partly filled list from the failed main-server attempt is
                            // cleared before the mirror is tried. From here on, the mirror is used
                            // for the rest of the update.
                            _FilesToUpdate.Clear();
                            CurrentServer = ServerMirror;
                            string FileList = GetResponse(CurrentServer, "updlist.txt").Replace("\r\n", "\n");
                            foreach (string fileNameSize in FileList.Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries))
                            {
                                _FilesToUpdate.Add(new FileNameSize(fileNameSize));
                            }
                            return _FilesToUpdate;
                        }
                        catch
                        {
                            // When both servers fail, the list is empty, and Updade reports that
                            // the file list could not be loaded.
                            _FilesToUpdate =new List<FileNameSize>();
                        }
                    }
                }
                return _FilesToUpdate;
            }
        }

        public static void Updade()
        {
            // Reading FilesToUpdate may perform a blocking download on the calling thread.
            if (FilesToUpdate.Count != 0)
            {
                НомерФайла = 0;
                TotalDownload = 0;
                wClient = new WebClient();
                // A new WebClient with new handlers is created for each run. The downloads then
                // chain through the completion handler.
                wClient.DownloadDataCompleted += new DownloadDataCompletedEventHandler(wClient_DownloadDataCompleted);
                wClient.DownloadProgressChanged +=new DownloadProgressChangedEventHandler(wClient_DownloadProgressChanged);
                ЗагрузкаФайла();
            }
            else
            {
                MessageBox.Show(GlobalSet.Language.UpdFileListErr);
            }
        }

        private static void wClient_DownloadDataCompleted(object sender, System.Net.DownloadDataCompletedEventArgs e)
        {
            string content_type = "";
            if (e.Error == null)
            {
                WebClient myWebClient = sender as WebClient;
                content_type = myWebClient.ResponseHeaders["content-type"];
            }

            // A response with a text/ content type counts as a failure even without an error, so a
            // text page is never saved in place of a file.
            if (e.Error != null || content_type.StartsWith("text/"))
            {
                // After a failure on the main server, the same file index is retried from the
                // mirror. Files already fetched from the main server are kept.
                if (CurrentServer == ServerMain)
                {
                    CurrentServer = ServerMirror;
                    ЗагрузкаФайла();
                }
                else
                {
                    // After a failure on the mirror, the temporary copies of files 0 to
                    // НомерФайла-1 are deleted. The failed file's copy was already removed before
                    // its download started.
                    for (int i = 0; i < НомерФайла; i++)
                    {
                        string pathDir = Path.GetDirectoryName(FilesToUpdate[i].Name);
                        string file = Path.GetFileName(FilesToUpdate[i].Name);
                        if (pathDir != "")
                        {
                            if (File.Exists(pathDir + @"\_" + file))
                            {
                                File.Delete(pathDir + @"\_" + file);
                            }
                        }
                        else
                        {
                            if (File.Exists("_" + file))
                            {
                                File.Delete("_" + file);
                            }
                        }
                    }
                    MessageBox.Show(GlobalSet.Language.UpdFileErr);
                }
            }
            else
            {
                // Files in a subfolder get the "_" prefix on the file part only. For example,
                // "Data\x.dat" is saved as "Data\_x.dat".
                if (Path.GetDirectoryName(FilesToUpdate[НомерФайла].Name) != "")
                {
                    File.WriteAllBytes(
                        Path.GetDirectoryName(
                            FilesToUpdate[НомерФайла].Name) + @"\_" + Path.GetFileName(
                                FilesToUpdate[НомерФайла].Name),
                        e.Result);
                }
                else
                {
                    File.WriteAllBytes("_" + FilesToUpdate[НомерФайла].Name, e.Result);
                }

                // Progress adds the size listed in the file list, not the number of bytes actually
                // received.
                TotalDownload += FilesToUpdate[НомерФайла].Size;

                НомерФайла++;
                if (НомерФайла >= FilesToUpdate.Count)
                {
                    foreach (FileNameSize f in FilesToUpdate)
                    {
                        // The main executable is skipped here and swapped separately below,
                        // because it is the running program.
                        if (f.Name != MainModule)
                        {
                            string pathDir = Path.GetDirectoryName(f.Name);
                            string file = Path.GetFileName(f.Name);

                            if (pathDir != "")
                            {
                                if (File.Exists(pathDir + @"\_" + file))
                                {
                                    if (File.Exists(pathDir + @"\" + file))
                                    {
                                        File.Delete(pathDir + @"\" + file);
                                    }
                                    File.Move(pathDir + @"\_" + file, pathDir + @"\" + file);
                                }
                            }
                            else
                            {
                                if (File.Exists("_" + file))
                                {
                                    if (File.Exists(file))
                                    {
                                        File.Delete(file);
                                    }
                                    File.Move("_" + file, file);
                                }
                            }
                        }
                    }

                    if (File.Exists("_" + MainModule))
                    {
                        // The running executable is renamed rather than deleted. The new main
                        // module then takes the name the application currently runs under, which
                        // may differ from MainModule.
                        File.Move(AppModule, "__" + AppModule);
                        File.Move("_" + MainModule, AppModule);
                        wClient.Dispose();
                    }

                    MessageBox.Show(GlobalSet.Language.UpdSuccess);
                    // On restart the new executable runs, and IsLastVersion deletes the "__" copy.
                    Application.Restart();
                }
                else
                {
                    ЗагрузкаФайла();
                }
            }
        }

        private static void ЗагрузкаФайла()
        {
            // Missing subfolders are created, and any "_" copy left from an earlier attempt is
            // deleted before the download begins.
            if (Path.GetDirectoryName(FilesToUpdate[НомерФайла].Name) != "")
            {
                string dir = Path.GetDirectoryName(FilesToUpdate[НомерФайла].Name);
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                if (File.Exists(dir + @"\_" + Path.GetFileName(FilesToUpdate[НомерФайла].Name)))
                {
                    File.Delete(dir + @"\_" + Path.GetFileName(FilesToUpdate[НомерФайла].Name));
                }
            }
            else
            {
                if (File.Exists("_" + FilesToUpdate[НомерФайла].Name))
                {
                    File.Delete("_" + FilesToUpdate[НомерФайла].Name);
                }
            }

            string address = CurrentServer + FilesToUpdate[НомерФайла].Name;
            Uri uri = new Uri(address);
            // This returns at once. The completion handler writes the file and then calls this
            // method again for the next index, or finishes the update.
            wClient.DownloadDataAsync(uri);

        }

        public delegate void Progress(int percent);
        public static event Progress ProgressGhangedTotal;

        private static void wClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // The percentage is (finished bytes + bytes of the current file) × 100 / total. For
            // example, 3000 + 1000 out of 8000 gives 50.
            ProgressGhangedTotal((int)((TotalDownload + e.BytesReceived) * 100 / TotalFilesSize));
        }
    }
}
