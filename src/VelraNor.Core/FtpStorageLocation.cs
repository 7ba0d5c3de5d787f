/*
 * A source and target location reached over FTP or SFTP, chosen by Secure, which
 * setConnexionProfile sets from the profile type. Each operation opens its own FluentFTP
 * AsyncFtpClient or SSH.NET SftpClient and disposes of it afterwards. The SFTP calls are
 * synchronous and run inside Task.Run. Watching uses a timer that lists the source folder every
 * InspectionInterval minutes and raises NewFileDetected when matching files are there. Downloads
 * go to GUID-named temp files, and backups go to a local folder.
 */
using FluentFTP;
using Renci.SshNet;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using static VelraNor.ISourceStorageLocation;

namespace VelraNor
{
    public class FtpStorageLocation : ISourceStorageLocation, ITargetStorageLocation, IStorageLocation
    {
        private ConnexionProfile connectionProfile { get; set; }
        public string ProfileName { get; set; }
        /// <summary>
        /// Overwritten by setConnexionProfile from the profile type.
        /// </summary>
        public bool Secure { get; set; }
        /// <summary>
        /// Compared without regard to case against Path.GetExtension, which includes the dot, so a
        /// match needs a value such as ".csv".
        /// </summary>
        public string FileExtension { get; set; }
        public string SourceFolder { get; set; }
        public string TargetFolder { get; set; }
        public string LocalBackupFolder { get; set; }
        public event NewFileDetectedEventHandler NewFileDetected;
        private string Hostname { get; set; }
        private int Port { get; set; }
        private string Username { get; set; }
        private string Password { get; set; }
        private System.Timers.Timer? _ftpTimer;
        /// <summary>
        /// In minutes; StartWatching converts it to milliseconds.
        /// </summary>
        public int InspectionInterval { get; set; }

        public FtpStorageLocation()
        {

        }

        /// <summary>
        /// Takes the first profile whose Name equals ProfileName exactly, including case. When none
        /// matches, the result is false and the connection fields are left unchanged.
        /// </summary>
        public bool setConnexionProfile(ObservableCollection<ConnexionProfile> iConnexionProfiles)
        {
            for (int p = 0; p < iConnexionProfiles.Count; p++)
            {
                if (iConnexionProfiles[p].Name == ProfileName)
                {
                    this.Hostname = iConnexionProfiles[p].Server;
                    // Secure is true only for the sFTP profile type.
                    this.Secure = iConnexionProfiles[p].Type == ConnexionProfile.EType.sFTP;
                    this.Port = iConnexionProfiles[p].Port;
                    this.Username = iConnexionProfiles[p].UserName;
                    this.Password = iConnexionProfiles[p].Password;
                    return true;
                }
            }
            return false;
        }

        public bool StartWatching()
        {
            _ftpTimer = new();
            // Five minutes gives 5 * 60 * 1000 = 300000 ms. The int product overflows above 35791
            // minutes, and System.Timers.Timer rejects an interval of zero or less.
            _ftpTimer.Interval = InspectionInterval * 60 * 1000;
            _ftpTimer.Elapsed += OnFtpTimedEvent;
            _ftpTimer.Start();
            return true;
        }

        /// <summary>
        /// Runs on a timer thread as async void, so errors are caught and printed. The event args
        /// carry no file list, and the flow lists the folder again itself.
        /// </summary>
        private async void OnFtpTimedEvent(object source, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                List<string> filesFound = await getContent();
                // Raised once per tick however many files were found.
                if (filesFound.Count > 0 && NewFileDetected != null)
                {
                    NewFileDetected(this, new NewFileDetectedEventArgs());
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Erreur lors de la surveillance FTP {Hostname} {SourceFolder} : {ex.Message}");
            }
        }

        /// <summary>
        /// Only stops the timer; if it was never started, nothing happens.
        /// </summary>
        public bool StopWatching()
        {
            if (_ftpTimer != null)
            {
                _ftpTimer.Stop();
            }
            return true;
        }

        private AsyncFtpClient getConnexion()
        {
            return new AsyncFtpClient(Hostname, Username, Password, Port );

        }

        private SftpClient getSecureConnexion()
        {
            return new SftpClient(Hostname, Port, Username, Password);
        }

        /// <summary>
        /// Plain FTP name listings can carry the folder path, so Path.GetFileName strips it. That
        /// leaves bare names, which later calls join to SourceFolder with "/".
        /// </summary>
        public virtual async Task<List<string>> getContent(string filter = null)
        {
            if (Secure)
            {
                return await sGetContent(filter);
            }
            List<string> fileNames = new List<string>();
            using (AsyncFtpClient ftpClient = getConnexion())
            {
                await ftpClient.AutoConnect();
                string[] files = await ftpClient.GetNameListing(this.SourceFolder);
                foreach (string file in files)
                {
                    if (Path.GetExtension(file).ToLower() == this.FileExtension.ToLower())
                    {
                        fileNames.Add(Path.GetFileName(file));
                    }
                }
            };
            return fileNames;
        }

        /// <summary>
        /// The target-interface entry point, which uploads into TargetFolder.
        /// </summary>
        public virtual async Task<bool> putFile(String localFullPathName, string fileName, List<LogEntry> log, DatabaseManager dbm)
        {
            return await putFile(localFullPathName, fileName, TargetFolder, log);
        }

        public virtual async Task<bool> putFile(String localFullPathName, string fileName, string targetFolder, List<LogEntry> log)
        {
            if (Secure)
            {
                return await sPutFile(localFullPathName, fileName, targetFolder, log);
            }

            using (AsyncFtpClient ftpClient = getConnexion())
            {
                await ftpClient.AutoConnect();

                if (!await ftpClient.DirectoryExists(targetFolder))
                {
                    await ftpClient.CreateDirectory(targetFolder);
                }
                // An existing remote file is overwritten, and the upload is not verified.
                await ftpClient.UploadFile(localFullPathName, targetFolder + "/" + fileName, FtpRemoteExists.Overwrite, false, FtpVerify.None);
            };
            return true;
        }

        /// <summary>
        /// Does nothing for this location and always reports success.
        /// </summary>
        public async Task<bool> putTreatedFile(String localFullPathName, string fileName, List<LogEntry> log)
        {
            await Task.Run(() => { });
            return true;
        }

        /// <summary>
        /// Copies rather than moves; Flow deletes the local file afterwards. The copy is named with
        /// a dash-separated local timestamp down to the second, a dash and then the file name.
        /// File.Copy does not overwrite, so the same name twice within one second throws.
        /// </summary>
        public virtual async Task<bool> moveToBackupFile(String localFullPathName, string fileName, List<LogEntry> log)
        {
            await Task.Run(() => { });
            // Path.Exists is true for an existing file or directory at that path.
            if (!Path.Exists(LocalBackupFolder))
            {
                Directory.CreateDirectory(LocalBackupFolder);
            }
            File.Copy(localFullPathName, LocalBackupFolder + Path.DirectorySeparatorChar + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss-") + fileName);
            return true;
        }

        public virtual async Task<bool> deleteSourceFile(string fileName, List<LogEntry> log)
        {
            if (Secure)
            {
                return await sDeleteSourceFile(fileName, log);
            }

            using (AsyncFtpClient ftpClient = getConnexion())
            {
                await ftpClient.AutoConnect();
                await ftpClient.DeleteFile(this.SourceFolder + "/" + fileName);
            };
            return true;
        }

        public virtual async Task<string> getSourceFullLocalPath(string fileName, List<LogEntry> log)
        {
            if (Secure)
            {
                return await sGetSourceFullLocalPath(fileName, log);
            }
            // Same GUID-plus-extension naming as the temp files in Flow.
            String localTempFile = Path.GetTempPath() + Guid.NewGuid().ToString() + Path.GetExtension(fileName);
            using (AsyncFtpClient ftpClient = getConnexion())
            {
                await ftpClient.AutoConnect();
                await ftpClient.DownloadFile(localTempFile, this.SourceFolder + "/" + fileName);
            };
            return localTempFile;
        }

        public async Task<List<string>> sGetContent(string filter = null)
        {
            List<string> fileNames = new List<string>();
            await Task.Run(() => {
                using (SftpClient ftpClient = getSecureConnexion())
                {
                    ftpClient.Connect();
                    foreach (var entry in ftpClient.ListDirectory(this.SourceFolder))
                    {
                        if (Path.GetExtension(entry.Name).ToLower() == FileExtension.ToLower())
                        {
                            fileNames.Add(Path.GetFileName(entry.Name));
                        }
                    }
                };
            });
            return fileNames;
        }

        /// <summary>
        /// Creates each prefix from the root in turn, so "out/a" checks "/out" and then "/out/a".
        /// Empty segments are skipped, which means doubled or leading slashes are ignored and the
        /// path is always built from "/".
        /// </summary>
        public static void sCreateDirectoryRecursively(SftpClient ftpClient, String path)
        {
            String[] folders = path.Split("/");
            String currentPath = "";
            foreach (var folder in folders)
            {
                if (folder.Length > 0)
                {
                    currentPath += "/" + folder;
                    if (!ftpClient.Exists(currentPath))
                    {
                        ftpClient.CreateDirectory(currentPath);
                    }
                }
            }
        }

        public async Task<bool> sPutFile(String localFullPathName, string fileName, string targetFolder, List<LogEntry> log)
        {
            await Task.Run(() => {
                using (SftpClient ftpClient = getSecureConnexion())
                {
                    ftpClient.Connect();
                    sCreateDirectoryRecursively(ftpClient, targetFolder);

                    using (FileStream fs = File.OpenRead(localFullPathName))
                    {
                        ftpClient.UploadFile(fs, targetFolder + "/" + fileName, null);
                        // This return only leaves the lambda; the method still returns true below.
                        return;
                    }
                };
            });
                return true;
        }

        public async Task<bool> sDeleteSourceFile(string fileName, List<LogEntry> log)
        {
            await Task.Run(() => {
                using (SftpClient ftpClient = getSecureConnexion())
                {
                    ftpClient.Connect();
                    // Deletes every entry whose name matches exactly. If none matches, nothing
                    // happens and true is still returned.
                    foreach (var entry in ftpClient.ListDirectory(this.SourceFolder))
                    {
                        if (entry.Name == fileName)
                        {
                            entry.Delete();
                        }
                    }
                };
            });
            return true;
        }

        public async Task<string> sGetSourceFullLocalPath(string fileName, List<LogEntry> log)
        {
            String localTempFile = Path.GetTempPath() + Guid.NewGuid().ToString() + Path.GetExtension(fileName);
            await Task.Run(() => {
                using (SftpClient ftpClient = getSecureConnexion())
                {
                    ftpClient.Connect();
                    // File.OpenWrite does not truncate, but the GUID name means the file is new.
                    using (FileStream fs = File.OpenWrite(localTempFile))
                    {
                        ftpClient.DownloadFile(this.SourceFolder + "/" + fileName, fs);
                        return;
                    }
                };
            });
            return localTempFile;
        }
    }
}
