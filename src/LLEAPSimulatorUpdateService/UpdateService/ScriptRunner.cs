/*
 * Runs encrypted batch scripts: a Base64 script is decrypted, written to a temporary .bat file and
 * run through cmd.exe with a timeout, and its standard output and error are returned. Encrypt and
 * Decrypt share the key and IV from GetAlgorithm and use UTF-16 text, so scripts must come from
 * this Encrypt or an equivalent one. When the timeout passes, the reading thread is aborted and
 * the process tree is killed through WMI parent-process lookups.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Collections.Generic;

namespace LLEAPSimulatorUpdateService.UpdateService
{
    public static class ScriptRunner
    {
        /// <summary>
        /// Key and IV both come from one Rfc2898DeriveBytes stream, in order: the first 32 bytes
        /// are the key and the next 16 the IV. Reordering these calls changes both.
        /// </summary>
        private static SymmetricAlgorithm GetAlgorithm()
        {
            SymmetricAlgorithm algorithm = Rijndael.Create();
            Rfc2898DeriveBytes rdb = new Rfc2898DeriveBytes("SCRIPT_PASSWORD_PLACEHOLDER", new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });

            algorithm.Padding = PaddingMode.ISO10126;
            algorithm.Key = rdb.GetBytes(32);
            algorithm.IV = rdb.GetBytes(16);

            return algorithm;
        }

        // Encrypts a piece of text
        public static string Encrypt(string clearText)
        {
            // Closing the CryptoStream writes the padded final block, which must happen before
            // ms.ToArray.
            SymmetricAlgorithm algorithm = GetAlgorithm();
            byte[] clearBytes = Encoding.Unicode.GetBytes(clearText);
            MemoryStream ms = new MemoryStream();
            CryptoStream cs = new CryptoStream(ms, algorithm.CreateEncryptor(), CryptoStreamMode.Write);

            cs.Write(clearBytes, 0, clearBytes.Length);
            cs.Close();

            return Convert.ToBase64String(ms.ToArray());
        }

        // Decrypts a piece of text
        public static string Decrypt(string cipherText)
        {
            // The decryptor writes into ms, and Close strips the ISO10126 padding. A wrong key or
            // damaged data makes it throw, which Run reports as an error.
            SymmetricAlgorithm algorithm = GetAlgorithm();
            byte[] cipherBytes = Convert.FromBase64String(cipherText);
            MemoryStream ms = new MemoryStream();
            CryptoStream cs = new CryptoStream(ms, algorithm.CreateDecryptor(), CryptoStreamMode.Write);

            cs.Write(cipherBytes, 0, cipherBytes.Length);
            cs.Close();


            return Encoding.Unicode.GetString(ms.ToArray());
        }

        /// <summary>
        /// Kills depth-first: child processes first, found by ParentProcessID, then the process
        /// itself. An ArgumentException for a process that has already exited is ignored.
        /// </summary>
        private static void KillProcessAndChildren(int pid)
        {
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * From Win32_Process Where ParentProcessID=" + pid);
            ManagementObjectCollection moc = searcher.Get();
            foreach (ManagementObject mo in moc)
            {
                KillProcessAndChildren(Convert.ToInt32(mo["ProcessID"]));
            }
            try
            {
                Process proc = Process.GetProcessById(pid);
                proc.Kill();
            }
            catch (ArgumentException)
            {
            }
        }

        /// <summary>
        /// timeout is in milliseconds; zero or less waits without limit. Returns true only when no
        /// error text exists, so any standard-error output from the script means false even if the
        /// script succeeded.
        /// </summary>
        public static bool Run(string script, int timeout, out string result, out string error)
        {
            error = null;
            result = null;

            List<string> errors = new List<string>();

            try
            {
                // decrypt script
                string plainTextScript = Decrypt(script);

                string tempFilename = Path.GetTempFileName();
                // Appending .bat makes cmd run the file as a batch script; both this file and the
                // empty file from GetTempFileName are deleted afterwards.
                string filename = tempFilename + ".bat";
                var sw = new StreamWriter(filename);
                sw.Write(plainTextScript);
                sw.Close();

                var process = new Process();
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.FileName = "cmd.exe";
                process.StartInfo.Arguments = "/C \"" + filename + "\"";
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;
                process.StartInfo.StandardOutputEncoding = Encoding.ASCII;

                string _error = null;
                string _result = null;

                Thread runProcessThread = new Thread(() =>
                {
                    // Standard error is read asynchronously while standard output is read to its
                    // end, so neither pipe can fill and block the child.
                    try
                    {
                        process.Start();
                        var errorTask = process.StandardError.ReadToEndAsync();
                        _result = process.StandardOutput.ReadToEnd();
                        _error = errorTask.Result;
                    }
                    catch (Exception ex) when (!(ex is ThreadAbortException))
                    {
                        errors.Add(string.Format("ScriptRunner.Run() #1: {0}", ex.ToString()));
                    }
                });

                runProcessThread.IsBackground = true;
                runProcessThread.Start();

                var now = DateTime.Now;
                int msElapsed = 0;
                // Polls every 10 ms; with timeout 1000, the loop ends when the thread finishes or
                // msElapsed goes past 1000.
                do
                {
                    Thread.Sleep(10);

                    if (!runProcessThread.IsAlive)
                        break;

                    msElapsed = (int)(DateTime.Now.Subtract(now).TotalMilliseconds);
                }
                while (timeout <= 0 || msElapsed <= timeout);

                // Repeats the loop condition negated, so this is true only when the loop ended by
                // timeout and not because the thread finished.
                if (!(timeout <= 0 || msElapsed <= timeout))
                {
                    errors.Add("ScriptRunner.Run() #2: Process was aborted!");
                    runProcessThread.Abort();
                    KillProcessAndChildren(process.Id);
                }

                File.Delete(filename);
                File.Delete(tempFilename);

                // an aborted run's thread may still be reading the process' output
                if (!runProcessThread.IsAlive)
                    process.Dispose();

                error = _error;
                result = _result;
           }
           catch (Exception ex)
            {
                errors.Add(string.Format("ScriptRunner.Run() #2: {0}", ex.ToString()));
            }

            // The script's standard error comes first, then the internal messages, joined by
            // newlines, e.g. "x" followed by "ScriptRunner.Run() #2: Process was aborted!".
            if (errors.Count > 0)
            {
                if (error != null)
                {
                    errors.Insert(0, error);
                }
                error = string.Join(Environment.NewLine, errors.ToArray());
            }

            return string.IsNullOrEmpty(error);
        }
    }
}
