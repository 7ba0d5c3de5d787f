/*
 * A stream processor that pipes the whole input through the external Miller executable when
 * MillerArguments is set. Without arguments it copies the input line by line. The executable path
 * is static and comes from FlowManager.LoadSettings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace VelraNor
{
    public class MillerFileProcessor : BasicFileProcessor
    {
        /// <summary>
        /// Returns null, so no extension is set from this processor.
        /// </summary>
        public override string FileExtension { get => null; }
        public String MillerArguments { get; set; }
        public static String MillerExe { get; set; }

        public MillerFileProcessor()
        {

        }

        public bool basicProcessStream(StreamReader reader, StreamWriter writer, List<LogEntry> log)
        {
            string? line;
            // ReadLine and WriteLine rewrite line endings to the writer's NewLine and end the
            // output with one.
            while ((line = reader.ReadLine()) != null)
            {
                writer.WriteLine(line);
            }
            return true;
        }

        public override async Task<bool> processStream(StreamReader reader, StreamWriter writer, List<LogEntry> log, DatabaseManager? dbm)
        {
            if (this.MillerArguments != null && this.MillerArguments.Length > 0)
            {
                using Process process = new Process();
                process.StartInfo.FileName = MillerExe;
                process.StartInfo.Arguments = this.MillerArguments;
                process.StartInfo.RedirectStandardInput = true;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.UseShellExecute = false;
                process.Start();
                // The output read starts before the input is written, so the child process cannot
                // block on a full output pipe while this side is still writing.
                Task<string> output = process.StandardOutput.ReadToEndAsync();
                // Loads the entire input into memory at once.
                process.StandardInput.Write(reader.ReadToEnd());
                process.StandardInput.Flush();
                // Closing stdin signals end of input, so Miller can finish and exit.
                process.StandardInput.Close();
                writer.Write(await output);
                await process.WaitForExitAsync();
                // Throws only after the output has already been written to the writer. Flow
                // catches the error and marks the file Failed.
                if (process.ExitCode != 0)
                    throw new Exception("Miller a échoué avec le code " + process.ExitCode);
            } else
            {
                basicProcessStream(reader, writer, log);
            }
            return true;
        }
    }
}
