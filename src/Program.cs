/*
 * Launches a per-user updater PowerShell script after collecting machine and user details,
 * fetching server configuration and checking code signatures. Main reads the local script version,
 * user ids from the registry, installed component versions and the machine UUID, then sends them
 * as a query string to a configuration service through GetJson. The returned JSON can name a patch
 * script to run, a list of supported script versions, and a URL for a replacement script. Every
 * script is checked with CompareCertificatesUsedForSigning, falling back to
 * VerifyAuthenticodeSignature, and is run only on result 1. Log appends each step to a log file in
 * the temp directory, and the static path fields must be set before any helper is called.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management;
using System.Management.Automation;
using System.Runtime.InteropServices;
using System.IO;
using System.Net;
using System.Resources;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;
using System.IdentityModel.Tokens.Jwt;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace RNFILauncher
{
    /// <summary>
    /// Holds all launcher logic as static members; the path fields below are filled in by Main, and
    /// GetJson and Log depend on them.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Win32 call used to bring the window of an updater process that is already running to the
        /// front.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr hWnd);
        /// <summary>
        /// Reassigned on every Log call to a new append stream, which Log closes again, so no file
        /// handle stays open between log lines.
        /// </summary>
        private static System.IO.StreamWriter swLogfile;
        /// <summary>
        /// Per-user working folder under the local application data directory; it holds cached JSON
        /// replies, the copy of the updater script that is run, an optional shortcut and rnfi.json.
        /// </summary>
        private static String MyAppdata;
        /// <summary>
        /// Base directory of the executable, which ends with a separator, so "updater\\..." is
        /// appended directly; paths built with an extra backslash resolve to the same files.
        /// </summary>
        private static String CurrentDir;
        /// <summary>
        /// Folder under the temp directory that is deleted recursively, ignoring errors, just
        /// before the updater script is started.
        /// </summary>
        private static String TempPS;
        /// <summary>
        /// User temp directory, which holds the log file and the downloaded candidate script
        /// rnfitmp.ps1.
        /// </summary>
        private static String TempDir;
        /// <summary>
        /// Set by LoadLangage; Main reads the "Running" message from it when an updater is already
        /// running.
        /// </summary>
        public static ResourceManager res_man;



        /// <summary>
        /// Picks the UI language for localized strings, supporting only English and French and
        /// using English for any other UI culture.
        /// </summary>
        public static void LoadLangage()
        {
            string[] arrCultures = new string[] { "en", "fr" };
            string Culture = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            if (!arrCultures.Contains(Culture))
            {
                Culture = "en";
            }
            // Assembly info variable
            Assembly a = Assembly.GetExecutingAssembly();
            // For a French UI this loads the "RNFILauncher.Lang.lang_fr" resources, and a German
            // UI falls back to "RNFILauncher.Lang.lang_en"; lookups fail at GetString time if the
            // embedded resource is absent.
            res_man = new ResourceManager("RNFILauncher.Lang.lang_" + Culture, a);
        }

        /// <summary>
        /// Runs the whole launch sequence once and in a fixed order: gather data, fetch config,
        /// apply a patch, replace an unsupported script, then start the updater unless in manual
        /// mode.
        /// </summary>
        private static void Main(string[] args)
        {
            String RNFIUpdaterVersion, RNFIOptionsVersion, RNFIParaVersion, IdxVersion, SafeNetVersion, UUID, BirID, userid, country;
            UUID = "";
            BirID = "";
            userid = "";
            country = "";
            // Normalizes switches so "/MENU" and "-menu" compare equal; every argument is
            // lowercased and has every '/' replaced, and these normalized arguments are later
            // passed on to the updater script.
            args = Array.ConvertAll(args, x => x.Replace("/", "-").ToLower());
            // "0" marks an unknown script version; it stays unless a version line is found, and it
            // is then looked up in the server's supported list like any other version, so it
            // triggers an update unless that list contains "0".
            RNFIUpdaterVersion = "0";
            RNFIOptionsVersion = "";
            RNFIParaVersion = "";
            SafeNetVersion = "";
            IdxVersion = "";
            object launcherurlps1, psscriptsupported, RNFIPilot, launcherurlpatch;
            int updatefile = 0;
            bool AlreadyRunning = false;
            bool menu = false;
            bool manual = false;
            // Base address of the configuration service; the -re7 switch selects the
            // pre-production host instead.
            string DfpUrl = "https://config.launcher.example";
            if (args.Contains("-re7"))
            {
                DfpUrl = "https://config.preprod.launcher.example";
            }
            if (args.Contains("-menu"))
            {
                menu = true;
            }
            if (args.Contains("-manual"))
            {
                manual = true;
            }
            // Loaded early so that res_man is ready before any message box can be shown.
            LoadLangage();
            CurrentDir = AppDomain.CurrentDomain.BaseDirectory;
            if (!Directory.Exists(CurrentDir + "updater"))
            {
                Directory.CreateDirectory(CurrentDir + "updater");
            }
            MyAppdata = Environment.GetEnvironmentVariable("localappdata") + "\\Jalberex";
            if (!Directory.Exists(MyAppdata))
            {
                Directory.CreateDirectory(MyAppdata);
            }
            // TempDir must be assigned before the first Log call, because Log builds its file path
            // from it.
            TempDir = Environment.GetEnvironmentVariable("temp");
            TempPS = Environment.GetEnvironmentVariable("temp") + "\\" +"Quest Software";
            // Removes the previous run's log so each run starts a fresh file; File.Delete does not
            // throw when the file is missing.
            File.Delete(TempDir + "\\RNFILauncher.log");
            Log("Start Launcher", "INFO");
            Log("Appdata:" + MyAppdata, "INFO");
            string fullargs = string.Join(" ",  args);
            Log("Arguments: " + fullargs, "INFO");
            Log("Read Local Values", "INFO");
            try
            {
                if (File.Exists(CurrentDir + "updater\\RNFIUpdater.ps1"))
                {
                    // Scans for the first line setting $ScriptVersion that does not start with
                    // '#'; for example $ScriptVersion = "2.4.1" splits on '=', and the last piece,
                    // trimmed and unquoted, gives 2.4.1.
                    foreach (var line in File.ReadLines(CurrentDir + "updater\\RNFIUpdater.ps1"))
                    {
                        if (line.Contains("$ScriptVersion = ") & !line.StartsWith("#"))
                        {
                            string[] scriptversion = line.Split('=');
                            RNFIUpdaterVersion = scriptversion[scriptversion.Length - 1].Trim().Replace("\"", String.Empty);
                            Log("Current ScriptVersion = " + RNFIUpdaterVersion, "INFO");
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log("Read ScriptVersion error", "ERROR");
                Log(e.Message, "ERROR");
            }

            try
            {
                if (RNFIUpdaterVersion == "0")
                {
                    Log("Unknown Current ScriptVersion", "INFO");
                }
                // The registry key is opened only to test whether the Installer_IPN value exists;
                // if the key or the value is missing, the local updater script is run once with
                // -getuser to obtain user details.
                RegistryKey RNFIUpdater = Registry.CurrentUser.OpenSubKey("Software\\\\Jalberex\\\\RNFIUpdater", true);
                if (RNFIUpdater == null || !RNFIUpdater.GetValueNames().Contains("Installer_IPN"))
                {
                    Log("Try getting user info", "INFO");
                    if (File.Exists(CurrentDir + "\\updater\\RNFIUpdater.ps1"))
                    {
                        Log("file found in updater, Check File", "INFO");
                        // Every script is checked in two stages: the certificate check first, and
                        // if it does not return 1, the PowerShell signature check; 1 means run, 0
                        // means reject, while 2 (error) and 3 (file missing) lead to neither.
                        updatefile = CompareCertificatesUsedForSigning(CurrentDir + "\\updater\\RNFIUpdater.ps1");
                        Log("CheckFile result x509=" + updatefile.ToString(), "INFO");
                        if (updatefile != 1)
                        {
                            Log("Try with PS", "INFO");
                            updatefile = VerifyAuthenticodeSignature(CurrentDir + "\\updater\\RNFIUpdater.ps1");
                            Log("CheckFile result PS=" + updatefile.ToString(), "INFO");
                        }
                        if (updatefile == 0)
                        {
                            Log("Invalid Certificat", "INFO");
                        }
                        else if (updatefile == 1)
                        {
                            Log("run file", "INFO");
                            var info = new System.Diagnostics.ProcessStartInfo();
                            info.UseShellExecute = true;
                            info.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                            info.FileName = "powershell.exe";
                            // Runs the script hidden, with policy bypass, from the updater folder,
                            // passing -getuser -link.
                            info.Arguments = "-windowstyle hidden -executionpolicy bypass -file \"" + CurrentDir + "\\updater\\RNFIUpdater.ps1\" -getuser -link";
                            Log("Run : " + info.FileName, "INFO");
                            Log("Run with arguments : " + info.Arguments, "INFO");
                            info.WorkingDirectory = (CurrentDir + "\\updater");
                            System.Diagnostics.Process.Start(info);
                            // Gives the started script ten seconds before the registry values are
                            // read below; the launcher does not otherwise wait for that process.
                            Thread.Sleep(10000);
                        }
                    }
                }
                // Closes the handle opened for writing before the key is opened again read-only.
                RNFIUpdater?.Close();
                // Reads the ids and the country written for the current user; a missing key or
                // value leaves the matching string empty, which then becomes an empty query
                // parameter.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Jalberex\RNFIUpdater"))
                {
                    if (key != null)
                    {
                        Object o = key.GetValue("Installer_RRF");
                        if (o != null)
                        {
                            BirID = o.ToString();
                        }
                        o = key.GetValue("Installer_IPN");
                        if (o != null)
                        {
                            userid = o.ToString();
                        }
                        o = key.GetValue("Installer_COUNTRY");
                        if (o != null)
                        {
                            country = o.ToString();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log("Read Installer RRF IPN error", "ERROR");
                Log(e.Message, "ERROR");
            }
            try
            {
                // Reads two component versions from the machine-wide key; any that are absent stay
                // empty.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\Jalberex\Jalberex.Net Full Internet"))
                {
                    if (key != null)
                    {
                        Object o = key.GetValue("Version_BrowserSettings");
                        if (o != null)
                        {
                            RNFIOptionsVersion = o.ToString();
                        }
                        o = key.GetValue("Version_Master_RNFI");
                        if (o != null)
                        {
                            RNFIParaVersion = o.ToString();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log("Read RNFI Versions error", "ERROR");
                Log(e.Message, "ERROR");
            }
            try
            {
                // Takes the UUID of the first Win32_ComputerSystemProduct instance only; if the
                // property is null, ToString throws, the error is logged and UUID stays empty.
                ManagementClass mc = new ManagementClass("Win32_ComputerSystemProduct");
                ManagementObjectCollection moc = mc.GetInstances();
                foreach (ManagementObject mo in moc)
                {
                    UUID = mo.Properties["UUID"].Value.ToString();
                    break;
                }
            }
            catch (Exception e)
            {
                Log("Read UUID error", "ERROR");
                Log(e.Message, "ERROR");
            }

            try
            {
                using (System.Management.Automation.PowerShell powerShellInstance = System.Management.Automation.PowerShell.Create())
                {
                    // Runs an encoded PowerShell command in-process and keeps the string form of
                    // its first non-null output object as SafeNetVersion; with no output or on
                    // error the value stays empty.
                    powerShellInstance.AddScript("Invoke-Expression -Command ([System.Text.Encoding]::Unicode.GetString([System.Convert]::FromBase64String(\"JABQAGEAdABoAHMAIAA9ACAAQAAoACIASABLAEwATQA6AFwAUwBvAGYAdAB3AGEAcgBlAFwATQBpAGMAcgBvAHMAbwBmAHQAXABXAGkAbgBkAG8AdwBzAFwAQwB1AHIAcgBlAG4AdABWAGUAcgBzAGkAbwBuAFwAVQBuAGkAbgBzAHQAYQBsAGwAXAAqACIALAAiAEgASwBDAFUAOgBcAFMAbwBmAHQAdwBhAHIAZQBcAE0AaQBjAHIAbwBzAG8AZgB0AFwAVwBpAG4AZABvAHcAcwBcAEMAdQByAHIAZQBuAHQAVgBlAHIAcwBpAG8AbgBcAFUAbgBpAG4AcwB0AGEAbABsAFwAKgAiACkADQAKAGkAZgAgACgAVABlAHMAdAAtAFAAYQB0AGgAIAAiAEgASwBMAE0AOgBcAFMAbwBmAHQAdwBhAHIAZQBcAFcAbwB3ADYANAAzADIATgBvAGQAZQBcAE0AaQBjAHIAbwBzAG8AZgB0AFwAVwBpAG4AZABvAHcAcwBcAEMAdQByAHIAZQBuAHQAVgBlAHIAcwBpAG8AbgBcAFUAbgBpAG4AcwB0AGEAbABsACIAKQB7ACQAUABhAHQAaABzACAAKwA9ACAAIgBIAEsATABNADoAXABTAG8AZgB0AHcAYQByAGUAXABXAG8AdwA2ADQAMwAyAE4AbwBkAGUAXABNAGkAYwByAG8AcwBvAGYAdABcAFcAaQBuAGQAbwB3AHMAXABDAHUAcgByAGUAbgB0AFYAZQByAHMAaQBvAG4AXABVAG4AaQBuAHMAdABhAGwAbABcACoAIgB9AA0ACgBpAGYAIAAoAFQAZQBzAHQALQBQAGEAdABoACAAIgBIAEsAQwBVADoAXABTAG8AZgB0AHcAYQByAGUAXABXAG8AdwA2ADQAMwAyAE4AbwBkAGUAXABNAGkAYwByAG8AcwBvAGYAdABcAFcAaQBuAGQAbwB3AHMAXABDAHUAcgByAGUAbgB0AFYAZQByAHMAaQBvAG4AXABVAG4AaQBuAHMAdABhAGwAbAAiACkAewAkAFAAYQB0AGgAcwAgACsAPQAgACIASABLAEMAVQA6AFwAUwBvAGYAdAB3AGEAcgBlAFwAVwBvAHcANgA0ADMAMgBOAG8AZABlAFwATQBpAGMAcgBvAHMAbwBmAHQAXABXAGkAbgBkAG8AdwBzAFwAQwB1AHIAcgBlAG4AdABWAGUAcgBzAGkAbwBuAFwAVQBuAGkAbgBzAHQAYQBsAGwAXAAqACIAfQANAAoAJABmAGkAbAB0AGUAcgAgAD0AIAAiAFMAYQBmAGUAbgBlAHQAIABBAHUAdABoAGUAbgB0AGkAYwBhAHQAaQBvAG4AIABDAGwAaQBlAG4AdAAqACIADQAKACQAQQBwAHAAdwBpAHoAIAA9ACAARwBlAHQALQBJAHQAZQBtAFAAcgBvAHAAZQByAHQAeQAgAC0AUABhAHQAaAAgACQAUABhAHQAaABzACAAfABXAGgAZQByAGUALQBPAGIAagBlAGMAdAAgAHsAIAAoACQAXwAuAEQAaQBzAHAAbABhAHkATgBhAG0AZQAgAC0AbABpAGsAZQAgACQAZgBpAGwAdABlAHIAKQB9ACAAfAAJAFMAZQBsAGUAYwB0AC0ATwBiAGoAZQBjAHQAIABEAGkAcwBwAGwAYQB5AE4AYQBtAGUALABEAGkAcwBwAGwAYQB5AFYAZQByAHMAaQBvAG4ALABQAHUAYgBsAGkAcwBoAGUAcgAgAC0ARgBpAHIAcwB0ACAAMQANAAoAaQBmACgAJABBAHAAcAB3AGkAegAuAEQAaQBzAHAAbABhAHkATgBhAG0AZQAgAC0AbgBvAHQAbABpAGsAZQAgACIAUwBhAGYAZQBuAGUAdAAgAEEAdQB0AGgAZQBuAHQAaQBjAGEAdABpAG8AbgAgAEMAbABpAGUAbgB0ACoAUgBOAEYASQAiACkAIAB7ACAAJABBAHAAcAB3AGkAegAuAEQAaQBzAHAAbABhAHkAVgBlAHIAcwBpAG8AbgAgACsAPQAgACIAIABOAG8AdAAgAFIATgBGAEkAIgB9AA0ACgAkAEEAcABwAHcAaQB6AC4ARABpAHMAcABsAGEAeQBWAGUAcgBzAGkAbwBuAA==\")))");
                    Collection<PSObject> psOutput = powerShellInstance.Invoke();
                    if (psOutput != null)
                    {
                        foreach (PSObject psObject in psOutput)
                        {
                            if (psObject != null)
                            {
                                String strout = psObject.ToString();
                                Log(String.Format("SafeNet Version: '{0}' ", strout), "INFO");
                                if (strout != null)
                                {
                                    SafeNetVersion = strout;
                                }
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log("Read SAC error", "ERROR");
                Log(e.Message, "ERROR");
            }
            try
            {
                using (System.Management.Automation.PowerShell powerShellInstance = System.Management.Automation.PowerShell.Create())
                {
                    // Same pattern as the previous block with a different encoded command; the
                    // first non-null output becomes IdxVersion.
                    powerShellInstance.AddScript("Invoke-Expression -Command ([System.Text.Encoding]::Unicode.GetString([System.Convert]::FromBase64String(\"JABQAGEAdABoAHMAIAA9ACAAQAAoACIASABLAEwATQA6AFwAUwBvAGYAdAB3AGEAcgBlAFwATQBpAGMAcgBvAHMAbwBmAHQAXABXAGkAbgBkAG8AdwBzAFwAQwB1AHIAcgBlAG4AdABWAGUAcgBzAGkAbwBuAFwAVQBuAGkAbgBzAHQAYQBsAGwAXAAqACIALAAiAEgASwBDAFUAOgBcAFMAbwBmAHQAdwBhAHIAZQBcAE0AaQBjAHIAbwBzAG8AZgB0AFwAVwBpAG4AZABvAHcAcwBcAEMAdQByAHIAZQBuAHQAVgBlAHIAcwBpAG8AbgBcAFUAbgBpAG4AcwB0AGEAbABsAFwAKgAiACkADQAKAGkAZgAgACgAVABlAHMAdAAtAFAAYQB0AGgAIAAiAEgASwBMAE0AOgBcAFMAbwBmAHQAdwBhAHIAZQBcAFcAbwB3ADYANAAzADIATgBvAGQAZQBcAE0AaQBjAHIAbwBzAG8AZgB0AFwAVwBpAG4AZABvAHcAcwBcAEMAdQByAHIAZQBuAHQAVgBlAHIAcwBpAG8AbgBcAFUAbgBpAG4AcwB0AGEAbABsACIAKQB7ACQAUABhAHQAaABzACAAKwA9ACAAIgBIAEsATABNADoAXABTAG8AZgB0AHcAYQByAGUAXABXAG8AdwA2ADQAMwAyAE4AbwBkAGUAXABNAGkAYwByAG8AcwBvAGYAdABcAFcAaQBuAGQAbwB3AHMAXABDAHUAcgByAGUAbgB0AFYAZQByAHMAaQBvAG4AXABVAG4AaQBuAHMAdABhAGwAbABcACoAIgB9AA0ACgBpAGYAIAAoAFQAZQBzAHQALQBQAGEAdABoACAAIgBIAEsAQwBVADoAXABTAG8AZgB0AHcAYQByAGUAXABXAG8AdwA2ADQAMwAyAE4AbwBkAGUAXABNAGkAYwByAG8AcwBvAGYAdABcAFcAaQBuAGQAbwB3AHMAXABDAHUAcgByAGUAbgB0AFYAZQByAHMAaQBvAG4AXABVAG4AaQBuAHMAdABhAGwAbAAiACkAewAkAFAAYQB0AGgAcwAgACsAPQAgACIASABLAEMAVQA6AFwAUwBvAGYAdAB3AGEAcgBlAFwAVwBvAHcANgA0ADMAMgBOAG8AZABlAFwATQBpAGMAcgBvAHMAbwBmAHQAXABXAGkAbgBkAG8AdwBzAFwAQwB1AHIAcgBlAG4AdABWAGUAcgBzAGkAbwBuAFwAVQBuAGkAbgBzAHQAYQBsAGwAXAAqACIAfQANAAoAJABBAHAAcAB3AGkAegAgAD0AIABHAGUAdAAtAEkAdABlAG0AUAByAG8AcABlAHIAdAB5ACAALQBQAGEAdABoACAAJABQAGEAdABoAHMAIAB8AFcAaABlAHIAZQAtAE8AYgBqAGUAYwB0ACAAewAgACgAJABfAC4ARABpAHMAcABsAGEAeQBOAGEAbQBlACAALQBsAGkAawBlACAAIgAqAEkARABYAF8AUwBDAE0AKgAiACkAIAAtAG8AcgAgACgAJABfAC4ARABpAHMAcABsAGEAeQBOAGEAbQBlACAALQBsAGkAawBlACAAIgBPAHAAZQBuAHQAcgB1AHMAdAAqACIAKQB9ACAAfABTAGUAbABlAGMAdAAtAE8AYgBqAGUAYwB0ACAARABpAHMAcABsAGEAeQBWAGUAcgBzAGkAbwBuACAALQBGAGkAcgBzAHQAIAAxAA0ACgAkAEEAcABwAHcAaQB6AC4ARABpAHMAcABsAGEAeQBWAGUAcgBzAGkAbwBuAA==\")))");
                    Collection<PSObject> psOutput = powerShellInstance.Invoke();
                    if (psOutput != null)
                    {
                        foreach (PSObject psObject in psOutput)
                        {
                            if (psObject != null)
                            {
                                String strout = psObject.ToString();
                                Log(String.Format("IDX Version: '{0}' ", strout), "INFO");
                                if (strout != null)
                                {
                                    IdxVersion = strout;
                                }
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log("Read IDX error", "ERROR");
                Log(e.Message, "ERROR");
            }

            // Builds the query string sent with both configuration requests; every value is
            // escaped, and empty values still appear as empty parameters, for example
            // "&birId=&userId=".
            String DfpParam = "?serverId=" + Uri.EscapeUriString(UUID) + "&birId=" + Uri.EscapeUriString(BirID) + "&userId=" + Uri.EscapeUriString(userid) + "&rnfiSettingsVersion=" + Uri.EscapeUriString(RNFIParaVersion) + "&browserSettingsVersion=" + Uri.EscapeUriString(RNFIOptionsVersion) + "&rnfiUpdaterVersion=" + Uri.EscapeUriString(RNFIUpdaterVersion) + "&openTrustVersion=" + Uri.EscapeUriString(IdxVersion) + "&safenetVersion=" + Uri.EscapeUriString(SafeNetVersion);
            // The country parameter is added only when a non-empty country was read from the
            // registry.
            if (country != null & country != "")
            {
                DfpParam += "&country=" + Uri.EscapeUriString(country);
            }
            Log("Dfp param: " + DfpParam, "INFO");
            // Requests "/rnfi" and caches the reply in MyAppdata as rnfi.json; on failure GetJson
            // falls back to that cached file from an earlier run, or returns null if there is
            // none.
            var jsonmachine = GetJson(DfpUrl + "/rnfi" + DfpParam);
            if (jsonmachine != null)
            {
                // A missing key leaves the out variable null, so each value is tested for null
                // before it is used.
                jsonmachine.TryGetValue("LauncherUpdaterPSURL", out launcherurlps1);
                jsonmachine.TryGetValue("LauncherUpdaterPatchUrl", out launcherurlpatch);
                jsonmachine.TryGetValue("RNFIUpdaterPSVersion", out psscriptsupported);
                jsonmachine.TryGetValue("RNFIPilot", out RNFIPilot);
                // The pilot list is split on ';' and matched exactly against the user id or the id
                // read from Installer_RRF; for example "A1;B2" matches userid "B2". An empty id
                // matches only if the list has an empty entry, such as from a trailing ';'.
                if (RNFIPilot != null && (Array.IndexOf(RNFIPilot.ToString().Split(';'), userid) > -1 || Array.IndexOf(RNFIPilot.ToString().Split(';'), BirID) > -1))
                {
                    Log("Pilot detected", "INFO");
                    // The pilot reply is cached separately as rnfi_pilote.json because GetJson
                    // names its cache file after the URL path.
                    var jsonpilot = GetJson(DfpUrl + "/rnfi/pilote" + DfpParam);
                    if (jsonpilot != null)
                    {
                        Log("Use Pilot values", "INFO");
                        object pilotpsurl, pilotpsversions, pilotpatchurl;
                        jsonpilot.TryGetValue("LauncherUpdaterPatchUrl", out pilotpatchurl);
                        jsonpilot.TryGetValue("LauncherUpdaterPSURL", out pilotpsurl);
                        jsonpilot.TryGetValue("RNFIUpdaterPSVersion", out pilotpsversions);
                        // Pilot values override the main ones only for the keys present in the
                        // pilot reply; missing keys keep the main values.
                        if (pilotpsversions != null)
                        {
                            psscriptsupported = pilotpsversions;
                        }
                        if (pilotpsurl != null)
                        {
                            launcherurlps1 = pilotpsurl;
                        }
                        if (pilotpatchurl != null)
                        {
                            launcherurlpatch = pilotpatchurl;
                        }
                    }
                }
            }
            else
            {
                //try to get default values
                launcherurlps1 = "https://downloads.launcher.example/masterkit/RNFIUpdater.ps1";
                // With an empty supported list, the version check below logs an error and skips
                // the update, so the default script URL set here is only written to the log.
                psscriptsupported = "";
                launcherurlpatch = "";
            }

            // A non-empty patch URL triggers a download, a signature check and a hidden run of the
            // patch script.
            if (launcherurlpatch != null && launcherurlpatch.ToString() != "")
            {
                Log("Patch Detected", "INFO");
                Log(String.Format("Patch url: {0}", launcherurlpatch), "INFO");
                // Deleting the old patch first ensures that a failed download leaves no earlier
                // patch to verify and run.
                File.Delete(CurrentDir + "updater\\RNFIPatch.ps1");
                UpdateFile(launcherurlpatch.ToString(), CurrentDir  + "updater\\RNFIPatch.ps1");
                Log("Check Patch File", "INFO");
                updatefile = CompareCertificatesUsedForSigning(CurrentDir + "updater\\RNFIPatch.ps1");
                Log("CheckFile result x509=" + updatefile.ToString(), "INFO");
                if (updatefile != 1)
                {
                    Log("Try with PS", "INFO");
                    updatefile = VerifyAuthenticodeSignature(CurrentDir + "updater\\RNFIPatch.ps1");
                    Log("CheckFile result PS=" + updatefile.ToString(), "INFO");
                }
                if (updatefile == 0)
                {
                    Log("Invalid Certificat", "INFO");
                    File.Delete(CurrentDir + "updater\\RNFIPatch.ps1");
                }
                else if (updatefile == 1 && File.Exists(CurrentDir + "updater\\RNFIPatch.ps1"))
                {
                    var info = new System.Diagnostics.ProcessStartInfo();
                    info.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                    info.UseShellExecute = true;
                    info.FileName = "powershell.exe";
                    info.Arguments = "-windowstyle hidden -executionpolicy bypass -file \"" + CurrentDir + "updater\\RNFIPatch.ps1\" ";
                    Log("Run : " + info.FileName, "INFO");
                    Log("Run with arguments : " + info.Arguments, "INFO");
                    // The patch runs with MyAppdata as its working directory and is not awaited;
                    // the launcher carries on straight away.
                    info.WorkingDirectory = MyAppdata;
                    System.Diagnostics.Process.Start(info);
                }
            }

            Log("PS Script version supported list: " + psscriptsupported, "INFO");
            Log(String.Format("PS url: {0}", launcherurlps1), "INFO");
            // The supported list is split on ';' and must contain the exact local version; for
            // example with "3.1;3.2", version 3.2 is kept while 3.0 or the "0" sentinel causes a
            // download.
            if (psscriptsupported == null || psscriptsupported.ToString() == "")
            {
                Log("Error getting supported versions", "ERROR");
            }
            else if (Array.IndexOf(psscriptsupported.ToString().Split(';'), RNFIUpdaterVersion) > -1)
            {
                Log("PS Script version is in supported list", "INFO");
            }
            else
            {
                Log("PS Script need to be updated", "INFO");
                // Clears any earlier candidate so that the existence check below reflects only
                // this download.
                File.Delete(TempDir + "\\rnfitmp.ps1");
                UpdateFile(launcherurlps1.ToString(), TempDir + "\\rnfitmp.ps1");

                try
                {
                    if (File.Exists(TempDir + "\\rnfitmp.ps1"))
                    {
                        Log("Check PS File", "INFO");
                        updatefile = CompareCertificatesUsedForSigning(TempDir + "\\rnfitmp.ps1");
                        Log("CheckFile result x509=" + updatefile.ToString(), "INFO");
                        if (updatefile != 1)
                        {
                            Log("Try with PS", "INFO");
                            updatefile = VerifyAuthenticodeSignature(TempDir + "\\rnfitmp.ps1");
                            Log("CheckFile result PS=" + updatefile.ToString(), "INFO");
                        }
                        if (updatefile == 0)
                        {
                            Log("Invalid Certificat", "INFO");
                            File.Delete(TempDir + "\\rnfitmp.ps1");
                        }
                        else if (updatefile == 1)
                        {
                            Log("Update file", "INFO");
                            // File.Move throws if the target exists, so any earlier .old backup is
                            // removed before the current script is moved aside.
                            if (File.Exists(CurrentDir + "updater\\RNFIUpdater.ps1.old"))
                            {
                                File.Delete(CurrentDir + "updater\\RNFIUpdater.ps1.old");
                            }
                            Log("Backup old file " + CurrentDir + "\\updater\\RNFIUpdater.ps1", "INFO");
                            if (File.Exists(CurrentDir + "updater\\RNFIUpdater.ps1"))
                            {
                                File.Move(CurrentDir + "updater\\RNFIUpdater.ps1", CurrentDir + "updater\\RNFIUpdater.ps1.old");
                            }
                            Log("Copy tmp file " + TempDir + "\\rnfitmp.ps1", "INFO");
                            // Copy without overwrite succeeds here because the move above has just
                            // vacated the destination.
                            File.Copy(TempDir + "\\rnfitmp.ps1", CurrentDir + "updater\\RNFIUpdater.ps1");
                            Log("Delete tmp file", "INFO");
                            File.Delete(TempDir + "\\rnfitmp.ps1");
                        }
                    }
                    else
                    {
                        Log("file not found in appdata", "INFO");
                    }
                }
                catch (Exception ee)
                {
                    Log("Update error", "ERROR");
                    Log(ee.Message, "ERROR");
                }
            }

            // Manual mode skips the process check, the copy to MyAppdata and the start of the
            // updater.
            if (manual)
            {
                Log("Mode Manual: No update", "INFO");
            }
            else
            {
                // Lists all processes through WMI to detect an updater script that is already
                // running.
                ManagementClass mcw = new ManagementClass("Win32_Process");
                ManagementObjectCollection moc = mcw.GetInstances();

                foreach (ManagementObject mo in moc)
                {
                    // Equals compares the process name exactly, so only a process named
                    // "powershell.exe" in that case is inspected, and only when its command line
                    // is readable.
                    if (mo["Name"].Equals("powershell.exe") && mo["CommandLine"] != null)
                    {
                        Log(mo["Name"]?.ToString() + " [" + mo["CommandLine"]?.ToString() + "]", "INFO");
                        if (mo["CommandLine"].ToString().Contains("RNFIUpdater.ps1"))
                        {
                            Log("Process Already Running", "INFO");
                            MessageBox.Show(res_man.GetString("Running"), "RNFI Updater", MessageBoxButtons.OK);
                            AlreadyRunning = true;
                            // Brings the found process's main window forward using its WMI
                            // ProcessId; the loop keeps going, so several matches each show the
                            // message.
                            SetForegroundWindow(System.Diagnostics.Process.GetProcessById(Convert.ToInt32(mo["ProcessId"].ToString())).MainWindowHandle);
                        }
                        else
                        {
                            Log("NOT My Script", "INFO");
                        }
                    }
                }
                // The updater is started only when no running instance was found.
                if (!AlreadyRunning)
                {
                   if (Directory.Exists(TempPS))
                    {
                        try
                        {
                        // Errors while removing this temp folder are ignored so they cannot block
                        // the launch.
                        Directory.Delete(TempPS, true);
                        }catch(Exception)
                        {

                        }
                    }
                    // Removes earlier copies in MyAppdata so only a fresh copy of the current
                    // script can be verified and run.
                    File.Delete(MyAppdata + "\\RNFIUpdater.ps1");
                    File.Delete(MyAppdata + "\\RNFIUpdater.exe");
                    File.Delete(MyAppdata + "\\RNFIUpdater.exe.config");
                    if (File.Exists(CurrentDir + "\\updater\\RNFIUpdater.ps1"))
                    {
                        // Copies the script to MyAppdata with overwrite and runs it from there
                        // rather than from the updater folder.
                        File.Copy(CurrentDir + "updater\\RNFIUpdater.ps1", MyAppdata + "\\RNFIUpdater.ps1", true);
                    }
                    else
                    {
                        Log("Source File Not Found. Unable to copy to appdata", "INFO");
                    }
                    Log("Exec:   " + MyAppdata + "\\RNFIUpdater.ps1", "INFO");
                    try
                    {
                        // The copy in MyAppdata is verified again, since that copy is the file
                        // that is executed.
                        if (File.Exists(MyAppdata + "\\RNFIUpdater.ps1"))
                        {
                            Log("file found in appdata, Check File", "INFO");
                            updatefile = CompareCertificatesUsedForSigning(MyAppdata + "\\RNFIUpdater.ps1");
                            Log("CheckFile result x509=" + updatefile.ToString(), "INFO");
                            if (updatefile != 1)
                            {
                                Log("Try with PS", "INFO");
                                updatefile = VerifyAuthenticodeSignature(MyAppdata + "\\RNFIUpdater.ps1");
                                Log("CheckFile result PS=" + updatefile.ToString(), "INFO");
                            }
                            if (updatefile == 0)
                            {
                                Log("Invalid Certificat", "INFO");
                                File.Delete(MyAppdata + "\\RNFIUpdater.ps1");
                            }
                            else if (updatefile == 1)
                            {
                                Log("run file", "INFO");
                                var info = new System.Diagnostics.ProcessStartInfo();
                                info.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                                // If a cached rnfi.json exists, its path is passed to the script
                                // as -FixCatalog.
                                if (File.Exists(MyAppdata + "\\rnfi.json"))
                                {
                                    fullargs = fullargs + " -FixCatalog \"" + MyAppdata + "\\rnfi.json\" ";
                                }
                               
                                // A shortcut in MyAppdata, when present, is used as the program to
                                // start instead of powershell.exe, and -link is added once to the
                                // script arguments.
                                if (File.Exists(MyAppdata + "\\powershellexe.lnk"))
                                {
                                    info.FileName = MyAppdata + "\\powershellexe.lnk";
                                    if (!fullargs.Contains("-link"))
                                    {
                                        fullargs += " -link";
                                    }
                                    Log("Run with Link", "INFO");
                                }
                                else
                                {
                                    info.UseShellExecute = true;
                                    info.FileName = "powershell.exe";
                                }
                                // The normalized launcher arguments are forwarded after the script
                                // path; for example, starting with "/Menu" passes "-menu" to the
                                // script.
                                info.Arguments = "-windowstyle hidden -executionpolicy bypass -file \"" + MyAppdata + "\\RNFIUpdater.ps1\" " + fullargs;
                                Log("Run : " + info.FileName, "INFO");
                                Log("Run with arguments : " + info.Arguments, "INFO");
                                info.WorkingDirectory = MyAppdata;
                                System.Diagnostics.Process.Start(info);
                               
                                // With -menu, a modal wait form blocks Main until it is closed,
                                // after the updater has been started.
                                if (menu)
                                {
                                    Log("Launch Wait Form", "INFO");
                                    FormWait f_win = new FormWait();
                                    f_win.ShowDialog();
                                    f_win.Dispose();
                                }
                            }
                        }
                        else
                        {
                            Log("file not found in appdata", "INFO");
                        }
                    }
                    catch (Exception ee)
                    {
                        Log("exec error", "ERROR");
                        Log(ee.Message, "ERROR");
                    }
                }
                // Removes any leftover candidate script, including one that failed a check with
                // result 2 or 3 and so was not deleted earlier.
                if (File.Exists(TempDir + "\\rnfitmp.ps1"))
                {
                    File.Delete(TempDir + "\\rnfitmp.ps1");
                }
 
            }          
            Log("End Launcher", "INFO");
            swLogfile.Dispose();
        }
        public static void DoNothing()
        {
            //empty function
        }
        /// <summary>
        /// Downloads strURI to strPath using the system default proxy; any failure is logged and
        /// not thrown, so callers check whether the file exists afterward.
        /// </summary>
        private static void UpdateFile(string strURI, string strPath)
        {
            Log("UpdateFile: "+strURI, "INFO");
            using (var wb = new WebClient())
            {
                try
                {
                    // Asks the default proxy which address serves this URI and logs it when it
                    // differs from the target itself.
                    var strProxy = WebRequest.DefaultWebProxy.GetProxy(new Uri(strURI));
                    if (strProxy.AbsolutePath != string.Empty)
                    {
                        if (Uri.EscapeUriString(strProxy.ToString()) != strURI)
                        {
                            Log("Proxy found: " + strProxy.ToString(), "INFO");
                        }
                        wb.Proxy = WebRequest.DefaultWebProxy;
                    }
                    // DownloadFile uses the TLS setting that GetJson sets for the whole process.
                    wb.DownloadFile(strURI, strPath);
                }
                catch (Exception e)
                {
                    Log("Download File error", "ERROR");
                    Log(e.Message, "ERROR");
                }
            }
        }
        /// <summary>
        /// Fetches a configuration reply, saves its JSON payload to a cache file in MyAppdata, and
        /// then loads that file, so a failed request still returns the last saved reply. It returns
        /// null only when no cache file exists.
        /// </summary>
        private static Dictionary<string, object> GetJson(string strURI)
        {
            JwtSecurityTokenHandler tokenHandler = new JwtSecurityTokenHandler();
            Uri mdx = new Uri(strURI);
            // The cache name comes from the URL path with slashes replaced: "/rnfi?serverId=..."
            // gives rnfi.json and "/rnfi/pilote?..." gives rnfi_pilote.json, so the query string
            // never affects the name.
            String filename = MyAppdata + "\\"+ mdx.AbsolutePath.Substring(1).Replace("/","_") + ".json";
            Log("GetJson from " + mdx.AbsoluteUri, "INFO");
            // Sets TLS 1.2 for every later request in the process, not only this one.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var request = WebRequest.Create(strURI);
            // Ten-second limit for the request; a timeout is caught below and the cached file is
            // used.
            request.Timeout = 10000;
            request.Headers.Add("Cache-Control", "no-cache");
            request.Method = "GET";

            var scriptSerializer = new JavaScriptSerializer();
            try
            {
                var strProxy = WebRequest.DefaultWebProxy.GetProxy(mdx);
                if (strProxy.AbsolutePath != string.Empty)
                {
                    if (Uri.EscapeUriString(strProxy.ToString()) != strURI)
                    {
                        Log("Proxy found: " + strProxy.ToString(), "INFO");
                    }
                    request.Proxy = WebRequest.DefaultWebProxy;
                }
                string responseFromMdx;
                using (var response = request.GetResponse())
                {
                    Console.WriteLine(((HttpWebResponse)response).StatusDescription);
                    var dataStream = response.GetResponseStream();
                    var reader = new StreamReader(dataStream);
                    responseFromMdx = reader.ReadToEnd();
                    Console.WriteLine(responseFromMdx);
                    reader.Close();
                    dataStream.Close();
                }
                // The response body is read as a compact JWT, and the second claim of its payload,
                // index 1, carries the data; fewer than two claims throws and falls through to the
                // cache.
                var token = tokenHandler.ReadJwtToken(responseFromMdx);
                var data = token.Payload.Claims.ToList()[1].Value;
                // The claim value is parsed as a JSON string literal, so the text saved is its
                // unquoted content, which must itself be JSON.
                data = scriptSerializer.Deserialize<string>(data);
                Log("Save file " + filename, "INFO");
                File.WriteAllText(filename, data, Encoding.UTF8);
            }
            catch (Exception e)
            {
                Log("Download File error", "ERROR");
                Log(e.Message, "ERROR");
            }
            // Reached after both success and failure; the file is either the one just written or a
            // copy kept from an earlier run.
            if (File.Exists(filename))
            {
                Log("Load file " + filename, "INFO");
                string text = File.ReadAllText(filename);
                dynamic jsonval = scriptSerializer.Deserialize<object>(text);
                // A JSON object is deserialized as a dictionary; reading "jsonversion" throws if
                // that key is absent.
                Log("Json version :" + jsonval["jsonversion"]);
                return jsonval;
            }
            Log("Unable to load json file", "INFO");
            return null;
        }

        /// <summary>
        /// Returns 3 if the file is missing, 0 if the signer certificate fails chain validation or
        /// lacks the expected subject, 2 on any exception, and otherwise the result of
        /// VerifyAuthenticodeSignature.
        /// </summary>
        private static int CompareCertificatesUsedForSigning(string txtExecutablePath)
        {
            int retour = 3;
            if (File.Exists(txtExecutablePath))
            {
                try
                {
                    // Reads the signer certificate embedded in the file's Authenticode signature;
                    // an unsigned file throws and gives result 2.
                    X509Certificate objCertificate_signed_file = X509Certificate.CreateFromSignedFile(txtExecutablePath);
                    X509Certificate2 objX509Certificate2_file = new X509Certificate2(objCertificate_signed_file);
                    string xSubject = objX509Certificate2_file.Subject;
                    // Lowercases the subject and removes dots before the match, so "CN=Example
                    // S.A.S., O=X" becomes "cn=example sas, o=x".
                    string cleansubject = xSubject.ToLower().Replace(".", "");
                    Log(String.Format("File Cert Subject: '{0}' ", cleansubject), "INFO");
                    if (objX509Certificate2_file.Verify() && cleansubject.Contains("cn=jalberex sas"))
                    {
                        Log("Certificate Match", "INFO");
                        // A matching certificate still needs the PowerShell status check, so a
                        // result of 1 from here means both checks passed.
                        retour = VerifyAuthenticodeSignature(txtExecutablePath);
                    }
                    else
                    {
                        Log("Certificate Not Match or not X509 Valid: " + cleansubject, "WARN");
                        retour = 0;
                    }
                }
                catch (Exception strErrMsg)
                {
                    Log("Test cert error", "INFO");
                    Log(strErrMsg.ToString(), "INFO");
                    // An exception rethrown by VerifyAuthenticodeSignature inside this try also
                    // ends up as 2.
                    retour = 2;
                }
            }
            return retour;
        }
        /// <summary>
        /// Returns 1 when Get-AuthenticodeSignature reports Valid and the signer subject matches, 0
        /// for any other status or subject, and 3 when the file is missing or no output comes back;
        /// exceptions are logged and rethrown.
        /// </summary>
        private static int VerifyAuthenticodeSignature(String providedFilePath)
        {
            int retour = 3;
            String fileName = System.IO.Path.GetFileName(providedFilePath);
            String filePath = System.IO.Path.GetFullPath(providedFilePath);
            if (File.Exists(filePath))
            {
                try
                {
                    Log(String.Format("Verifying file '{0}'", filePath), "INFO");

                    using (PowerShell ps = PowerShell.Create())
                    {
                        // Runs the cmdlet in an in-process PowerShell instance and passes the full
                        // path of the file.
                        ps.AddCommand("Get-AuthenticodeSignature", true);
                        ps.AddParameter("FilePath", filePath);

                        Collection<PSObject> psOutput = ps.Invoke();

                        // Only the first output object is examined, because both branches break
                        // out of the loop.
                        foreach (PSObject psObject in psOutput)
                        {

                            System.Management.Automation.Signature signature = (System.Management.Automation.Signature)psObject.BaseObject;
                            // A signature without a signer certificate gives an empty subject,
                            // which cannot match, so the result is 0.
                            String cleansubject = signature.SignerCertificate == null ? "" : signature.SignerCertificate.Subject.ToLower().Replace(".", "");
                            Log(String.Format("File Cert Subject: '{0}' ", cleansubject), "INFO");
                            if (signature.Status.Equals(SignatureStatus.Valid) && cleansubject.Contains("cn=jalberex sas"))
                            {
                                retour = 1;
                                Log(String.Format("!!!AuthenticodeSignature status is '{0}' for file '{1}' !!!", signature.Status.ToString(), filePath), "INFO");
                                break;
                            }
                            else
                            {
                                retour = 0;
                                Log(String.Format("!!!AuthenticodeSignature status is '{0}' for file '{1}' !!!", signature.Status.ToString(), filePath), "WARN");
                                break;
                            }
                        }
                    }
                }
                catch (Exception strErrMsg)
                {
                    Log("Test PS cert error", "ERROR");
                    Log(strErrMsg.ToString(), "ERROR");
                    retour = 2;
                    // The error propagates to the caller, so the value 2 set above is not returned
                    // from this method.
                    throw;
                }
            }
            else
            {
                Log(String.Format("File '{0}' does not exist. Unable to verify AuthenticodeSignature", filePath), "WARN");
            }
            return retour;
        }

        /// <summary>
        /// Writes one line of the form "date time | LEVEL | message" to RNFILauncher.log in TempDir
        /// and echoes it to the console; the level defaults to INFO.
        /// </summary>
        public static void Log(string logMessage, string level = "INFO")
        {
            DateTime localDate = DateTime.Now;
            String logheader = localDate.ToShortDateString() + " " + localDate.ToLongTimeString();
            String logline = " | " + level + " | " + logMessage;
            // Opens the log for appending on every call and closes it after the write, so each
            // line is on disk before the next step runs.
            swLogfile = File.AppendText(TempDir + "\\RNFILauncher.log");
            swLogfile.WriteLine(logheader + logline);
            swLogfile.Close();
            Console.WriteLine(logheader + logline);
        }
    }
}
