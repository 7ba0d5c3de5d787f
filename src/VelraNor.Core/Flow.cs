/*
 * Runs one file pipeline from a source location through a stream processor to a target location.
 * StartWatching resolves the connexion profiles, subscribes to the source's detection event,
 * starts the source and then runs a first pass at once. Every later detection runs another pass.
 * An interlocked flag makes any pass that overlaps a running one return false instead of waiting.
 * A pass lists the source files, and for each one it downloads, transforms into a temp file,
 * uploads, backs up and deletes, then writes that file's log through the static DatabaseManager
 * and emails on success.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using static VelraNor.ISourceStorageLocation;

namespace VelraNor
{
    public class Flow
    {
        private ObservableCollection<ConnexionProfile> ConnexionProfiles { get; set; }
        public bool Active { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Static, so every Flow shares it; FlowManager.LoadSettings assigns it. When it is null,
        /// nothing is logged anywhere.
        /// </summary>
        public static DatabaseManager? DatabaseManager { get; set; }
        public static EmailManager? EmailManager { get; set; }
        public ISourceStorageLocation Source { get; set; }
        public IStreamProcessor StreamProcessor { get; set; }
        public ITargetStorageLocation Target { get; set; }
        /// <summary>
        /// Raised after each pass that a source detection triggered, with the source's event args
        /// passed on unchanged.
        /// </summary>
        public event NewFileDetectedEventHandler NewFileDetected;
        /// <summary>
        /// 0 when idle and 1 while a pass runs; it is changed only through Interlocked in Process.
        /// </summary>
        private int processing;
        public Flow()
        {
        }

        /// <summary>
        /// An inactive flow returns false and leaves its source untouched. A missing profile, or
        /// any exception while starting, is logged as KO and returns false with no pass run;
        /// otherwise the result of the first pass is returned.
        /// </summary>
        public async Task<bool> StartWatching(ObservableCollection<ConnexionProfile> iConnexionProfiles)
        {
            if (!Active)
            {
                return false;
            }
            
            try
            {
                // Only locations that implement IStorageLocation need a profile; any other source
                // or target is used as configured.
                if (Source is IStorageLocation stor && !stor.setConnexionProfile(iConnexionProfiles))
                {
                    throw new Exception("can't find profile name");
                }
                if (Target is IStorageLocation targ && !targ.setConnexionProfile(iConnexionProfiles))
                {
                    throw new Exception("can't find profile name");
                }
                // The handler is attached before the source starts, so any detection raised once
                // watching begins reaches this flow.
                Source.NewFileDetected += newFileDetected;
                Source.StartWatching();
                if (DatabaseManager != null)
                {
                    DatabaseManager.LogProcessedFile(Name, "Start Watching", new LogEntry("OK", LogEntry.LogLevel.Info));
                }
            }
            catch (Exception ex)
            {
                if (DatabaseManager != null)
                {
                    DatabaseManager.LogProcessedFile(Name, "Start Watching", new LogEntry("KO : " + ex.Message, LogEntry.LogLevel.Error));
                }
                return false;
            }
			// This first pass picks up files already waiting, without waiting for the source's
			// first detection.
			return await Process();
        }

        /// <summary>
        /// Mirrors StartWatching: an inactive flow returns false. Removing a handler that was never
        /// added has no effect in C#.
        /// </summary>
        public bool StopWatching()
        {
            if (!Active)
            {
                return false;
            }

            Source.NewFileDetected -= newFileDetected;
            Source.StopWatching();
            if (DatabaseManager != null)
            {
                DatabaseManager.LogProcessedFile(Name, "Stop Watching", new LogEntry("OK", LogEntry.LogLevel.Info));
            }

			return true;
        }

        /// <summary>
        /// An async void handler has no caller that could observe an exception, so every failure is
        /// caught and printed to the console. NewFileDetected is still raised when Process returned
        /// false because another pass was running.
        /// </summary>
        private async void newFileDetected(object sender, NewFileDetectedEventArgs file)
        {
            try
            {
                await Process();
                if (NewFileDetected != null)
                {
                    NewFileDetected(this, file);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Erreur lors du traitement du flux " + Name + " : " + ex.Message);
            }
        }

        public async Task<bool> Process()
        {
            // CompareExchange stores 1 only if the value was 0 and returns the old value. A
            // nonzero result means a pass is already running, so this call gives up at once.
            if (Interlocked.CompareExchange(ref processing, 1, 0) != 0)
            {
                return false;
            }

            try
            {
                return await ProcessInternal();
            }
            finally
            {
                // The reset runs in finally so that a pass which throws does not leave the flow
                // refusing every later pass.
                Interlocked.Exchange(ref processing, 0);
            }
        }

        private async Task<bool> ProcessInternal()
        {
            // Used as the file-name column of the log when listing fails, since there is no file
            // name yet.
            string currentFileName = "Content";
            List<string> fileNames;
            try
            {
                fileNames = await Source.getContent();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Erreur lors de la récupération du contenu pour " + Name + " : " + ex.Message);
                if (DatabaseManager != null)
                {
                    DatabaseManager.LogProcessedFile(Name, currentFileName, new LogEntry($"Error {ex}", LogEntry.LogLevel.Error));
                }
                // Only a listing failure makes the pass return false; a failure on a single file
                // is logged, and the loop goes on to the next file.
                return false;
            }
            foreach (string fileName in fileNames)
            {
                // Each file gets its own log list, which the source, processor and target calls
                // append to.
                List<LogEntry> log = new List<LogEntry>();
                bool flowSucceeded = false;
                try
                {
                    // The temp name keeps the source extension, so "data.csv" becomes the temp
                    // folder plus a new GUID plus ".csv".
                    String localTempFile = Path.GetTempPath() + Guid.NewGuid().ToString() + Path.GetExtension(fileName);
                    string localSourceFullPath = await Source.getSourceFullLocalPath(fileName, log);
                    log.Add(new LogEntry($"Retrieved " + localSourceFullPath + " from " + fileName
                        , LogEntry.LogLevel.Info));
                    // The writer takes the reader's CurrentEncoding, which at this point is still
                    // the encoding the processor supplied.
                    using (StreamReader reader = new StreamReader(localSourceFullPath, StreamProcessor.getEncoding()))
                    {
                        using (StreamWriter writer = new StreamWriter(localTempFile, false, reader.CurrentEncoding))
                        {
                            // Both using blocks close the streams before the target reads the temp
                            // file back.
                            await StreamProcessor.processStream(reader, writer, log, DatabaseManager);
                        }
                    }
                    log.Add(new LogEntry($"Proceeded " + localSourceFullPath + " to " + localTempFile
                        , LogEntry.LogLevel.Info));

                    string newFileName = StreamProcessor.getFileName(fileName);
                    await Target.putFile(localTempFile, newFileName, log, DatabaseManager);
                    log.Add(new LogEntry("Put " + localTempFile + " to " + newFileName
                        , LogEntry.LogLevel.Info));

                    // The steps run in order: upload, treated copy, backup, then source delete. If
                    // one throws, the later steps are skipped. The source file then stays in place
                    // for a later pass, and the local temp files are not deleted.
                    await Source.putTreatedFile(localTempFile, newFileName, log);
                    log.Add(new LogEntry("Put treated" + localTempFile + " to " + newFileName
                        , LogEntry.LogLevel.Info));

                    await Source.moveToBackupFile(localSourceFullPath, newFileName, log);
                    log.Add(new LogEntry("Moved " + localSourceFullPath + " to " + newFileName
                        , LogEntry.LogLevel.Info));

                    await Source.deleteSourceFile(fileName, log);
                    log.Add(new LogEntry("Deleted " + fileName
                        , LogEntry.LogLevel.Info));

                    File.Delete(localTempFile);
                    log.Add(new LogEntry("Deleted " + localTempFile
                        , LogEntry.LogLevel.Info));

                    File.Delete(localSourceFullPath);
                    log.Add(new LogEntry("Deleted " + localSourceFullPath
                        , LogEntry.LogLevel.Info));

                    // Reached only when every step above has completed.
                    flowSucceeded = true;
                }
                catch (Exception ex)
                {
                    flowSucceeded = false;
                    Console.WriteLine($"Erreur lors du traitement du fichier {Name} {fileName} : {ex.Message}");
                    log.Add(new($"Error {ex}" 
                        ,LogEntry.LogLevel.Error));

                }


                // Each file's log always ends with a single Success or Failed entry.
                if (flowSucceeded)
                {
                    log.Add(new("Success"
                        , LogEntry.LogLevel.Success));
                }
                else
                {
                    log.Add(new("Failed"
                        , LogEntry.LogLevel.Error));
                }
                if (DatabaseManager != null)
                {
                    foreach (LogEntry logEntry in log)
                    {
                        // Each entry is stored under the flow name and the original source file
                        // name.
                        DatabaseManager.LogProcessedFile(Name, fileName, logEntry);
                    }
                }
                if (EmailManager != null)
                {
                    // A mail with an empty body is sent only for a file that succeeded.
                    if (flowSucceeded) EmailManager.SendEmail("Fichier " + Name + " traité avec succès", "");
                }
            }
            // The result is true even when some files failed.
            return true;
        }
    }
}
