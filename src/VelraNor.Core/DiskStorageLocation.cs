/*
 * Exposes a local folder as both a file source and a file target. StartWatching starts a 30-second
 * timer. On each tick, the handler lists matching files through getContent and raises
 * NewFileDetected if at least one is present, so the event repeats on every tick until those files
 * are gone. Source files are read through temporary copies from getSourceFullLocalPath and are
 * removed only by deleteSourceFile. Files are copied into the target, processed and backup
 * folders, replacing any file of the same name.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using System.Timers;

namespace VelraNor
{
    public class DiskStorageLocation : ISourceStorageLocation, ITargetStorageLocation, IStorageLocation
    {
        /// <summary>
        /// Created anew by each StartWatching call; StopWatching stops it but does not dispose it.
        /// </summary>
        private System.Timers.Timer _folderTimer;

        public string SourceFolder { get; set; }
        public string LocalBackupFolder { get; set; }
        /// <summary>
        /// Compared against Path.GetExtension, so it must include the leading dot, as in ".xml";
        /// the comparison ignores case.
        /// </summary>
        public string FileExtension { get; set; }
        public string ProcessedFolder { get; set; }

        public string TargetFolder { get; set; }

        public event ISourceStorageLocation.NewFileDetectedEventHandler NewFileDetected;

        public DiskStorageLocation() 
        {
         
        }
            
        /// <summary>
        /// Returns true and keeps nothing from the profiles it receives.
        /// </summary>
        public bool setConnexionProfile(ObservableCollection<ConnexionProfile> iConnexionProfiles)
        {
            //Not used: a local folder needs no connection profile.
            return true;
        }

        /// <summary>
        /// The timer starts before SourceFolder is created, and its first tick comes 30 seconds
        /// later. The method returns true in every case.
        /// </summary>
        public bool StartWatching()
        {
            
              _folderTimer = new System.Timers.Timer();
              _folderTimer.Elapsed += OnFolderTimedEvent;
              _folderTimer.Interval = 30 * 1000; //30 seconds 
              _folderTimer.Start();

              if (!Path.Exists(SourceFolder))
              {
                  Directory.CreateDirectory(SourceFolder);
              }

              Console.WriteLine("Surveillance du répertoire " + SourceFolder + " démarrée.");
              return true;
          }
        /// <summary>
        /// Runs on a thread-pool thread at each tick. Because the method is async void, an
        /// exception that escaped could not reach a caller, so the try block prints failures
        /// instead. The event arguments carry no file names; getContent is how the current list is
        /// read.
        /// </summary>
        private async void OnFolderTimedEvent(object source, ElapsedEventArgs e)
        {
            try
            {
                // Check for new files
                if ((await getContent())?.Count >0 && NewFileDetected != null)
                {
                    NewFileDetected(this,new ISourceStorageLocation.NewFileDetectedEventArgs());
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Erreur lors de la surveillance du répertoire " + SourceFolder + " : " + ex.Message);
            }
        }

        public bool StopWatching()
        {
            if (_folderTimer != null)
            {
                _folderTimer.Stop();
            }
            Console.WriteLine("Surveillance du répertoire " + SourceFolder + " arrêtée.");
            return true;
        }

        private void OnCreated(object sender, FileSystemEventArgs e)
        {
            Console.WriteLine("Nouveau fichier détecté : " + e.Name);
            if (NewFileDetected != null)
            {
                NewFileDetected(this, new ISourceStorageLocation.NewFileDetectedEventArgs());
            }

        }

        /// <summary>
        /// Returns file names, not full paths, from the top level of SourceFolder whose extension
        /// matches FileExtension regardless of case. With ".xml", "a.XML" is returned and
        /// "a.xml.bak" is not.
        /// </summary>
        public async Task<List<string>> getContent(string filter = null)
        {
            if (!Path.Exists(SourceFolder))
            {
                Directory.CreateDirectory(SourceFolder);
            }

            string[] AllFiles = Directory.GetFiles(SourceFolder);
            var fileNames = new List<string>();

            await Task.Run(() =>
            {
                for (int i = 0; i < AllFiles.Length; i++)
                {
                    if (Path.GetExtension(AllFiles[i]).ToLower() == FileExtension.ToLower())
                    {
                        fileNames.Add(Path.GetFileName(AllFiles[i]));
                    }
                }
            });
            return fileNames;
        }

        /// <summary>
        /// Copies the local file into TargetFolder under fileName, creating the folder first if
        /// needed and replacing any file with that name.
        /// </summary>
        public async Task<bool> putFile(string localFullPathName, string fileName, List<LogEntry> log, DatabaseManager dbm)
        {
            await Task.Run(() =>
            {
                if (! Path.Exists(TargetFolder))
                {
                    Directory.CreateDirectory(TargetFolder);
                }
                File.Copy(localFullPathName, TargetFolder + Path.DirectorySeparatorChar + fileName, true);
            });
        
            return true;
        }

        /// <summary>
        /// Works like putFile but writes into ProcessedFolder.
        /// </summary>
        public async Task<bool> putTreatedFile(string localFullPathName, string fileName, List<LogEntry> log)
        {
            await Task.Run(() =>
            {
                if (!Path.Exists(ProcessedFolder))
                {
                    Directory.CreateDirectory(ProcessedFolder);
                }
                File.Copy(localFullPathName, ProcessedFolder + Path.DirectorySeparatorChar + fileName, true);
            }
            );
            return true;
        }

        /// <summary>
        /// Copies rather than moves. The source stays in place, and the backup name is prefixed
        /// with the local time as year, month, day, hour, minute and second, each followed by a
        /// hyphen. Two backups of the same file within one second therefore replace each other.
        /// </summary>
        public async Task<bool> moveToBackupFile(string localFullPathName, string fileName, List<LogEntry> log)
        {
            await Task.Run(() =>
            {
                if (!Path.Exists(LocalBackupFolder))
                {
                    Directory.CreateDirectory(LocalBackupFolder);
                }
                File.Copy(localFullPathName, LocalBackupFolder + Path.DirectorySeparatorChar + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss-") + fileName, true);
            });
            return true;
        }

        /// <summary>
        /// File.Delete does not throw when the file is already gone, but it does throw when
        /// SourceFolder itself is missing.
        /// </summary>
        public async Task<bool> deleteSourceFile(string fileName, List<LogEntry> log)
        {
            await Task.Run(() =>
            {
                File.Delete(SourceFolder + Path.DirectorySeparatorChar + fileName);
            });
            return true;
        }

        /// <summary>
        /// Copies the source file to a new temporary file, named by a GUID and keeping the original
        /// extension, and returns that path. Processing works on the copy while the original stays
        /// in SourceFolder.
        /// </summary>
        public async Task<string> getSourceFullLocalPath(string fileName, List<LogEntry> log)
        {
        	string localTempFile = Path.GetTempPath()+ Guid.NewGuid().ToString() + Path.GetExtension(fileName);

            await Task.Run(() =>
            {
                File.Copy(SourceFolder + Path.DirectorySeparatorChar + fileName, localTempFile);
            });
            return localTempFile;
        }
    }
}
