// Stand-in for the PowerShell host (System.Management.Automation) on this Linux machine: the members RNFILauncher calls.
// There is no script engine here: AddScript runs nothing. Get-AuthenticodeSignature is handed on to osslsigncode.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

[assembly: AssemblyVersion("3.0.0.0")]

namespace System.Management.Automation
{
    public enum SignatureStatus
    {
        Valid,
        UnknownError,
        NotSigned,
        HashMismatch,
        NotTrusted,
        NotSupportedFileFormat,
        Incompatible
    }

    public class Signature
    {
        public X509Certificate2 SignerCertificate { get; internal set; }
        public SignatureStatus Status { get; internal set; }
    }

    public class PSObject
    {
        public object BaseObject { get; private set; }

        public PSObject(object obj)
        {
            BaseObject = obj;
        }

        public override string ToString()
        {
            return BaseObject.ToString();
        }
    }

    public sealed class PowerShell : IDisposable
    {
        private string command;
        private Dictionary<string, object> parameters = new Dictionary<string, object>();

        private PowerShell()
        {
        }

        public static PowerShell Create()
        {
            return new PowerShell();
        }

        /// <summary>
        /// The script is dropped and never run, unlike PowerShell, where Invoke runs the added
        /// script.
        /// </summary>
        public PowerShell AddScript(string script)
        {
            return this;
        }

        /// <summary>
        /// Each call replaces the one stored command and ignores useLocalScope, unlike PowerShell,
        /// which chains the added commands into a pipeline.
        /// </summary>
        public PowerShell AddCommand(string cmdlet, bool useLocalScope)
        {
            command = cmdlet;
            return this;
        }

        public PowerShell AddParameter(string parameterName, object value)
        {
            parameters[parameterName] = value;
            return this;
        }

        public Collection<PSObject> Invoke()
        {
            Collection<PSObject> output = new Collection<PSObject>();
            if (command == "Get-AuthenticodeSignature")
            {
                output.Add(new PSObject(GetAuthenticodeSignature(parameters["FilePath"].ToString())));
            }
            else if (command != null)
            {
                throw new NotSupportedException("Command " + command + " is not in this stand-in");
            }
            return output;
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// The status comes from osslsigncode checking against a CA bundle, not from Windows
        /// Authenticode. Only NotSigned, Valid, HashMismatch or NotTrusted are ever given.
        /// </summary>
        private static Signature GetAuthenticodeSignature(string filePath)
        {
            string cafile = Environment.GetEnvironmentVariable("SSL_CERT_FILE") ?? "/etc/ssl/certs/ca-certificates.crt";
            Signature signature = new Signature();
            int exitcode;
            string output = Osslsigncode("verify -in \"" + filePath + "\" -CAfile \"" + cafile + "\"", out exitcode);
            if (output.Contains("No signature found"))
            {
                signature.Status = SignatureStatus.NotSigned;
                return signature;
            }
            if (exitcode == 0)
            {
                signature.Status = SignatureStatus.Valid;
            }
            else if (output.Contains("MISMATCH"))
            {
                signature.Status = SignatureStatus.HashMismatch;
            }
            else
            {
                signature.Status = SignatureStatus.NotTrusted;
            }
            string sigfile = Path.GetTempFileName();
            try
            {
                File.Delete(sigfile);
                Osslsigncode("extract-signature -in \"" + filePath + "\" -out \"" + sigfile + "\"", out exitcode);
                SignedCms cms = new SignedCms();
                cms.Decode(File.ReadAllBytes(sigfile));
                signature.SignerCertificate = cms.SignerInfos[0].Certificate;
            }
            finally
            {
                File.Delete(sigfile);
            }
            return signature;
        }

        private static string Osslsigncode(string arguments, out int exitcode)
        {
            ProcessStartInfo info = new ProcessStartInfo("osslsigncode", arguments);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            using (Process p = Process.Start(info))
            {
                System.Threading.Tasks.Task<string> stderr = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                exitcode = p.ExitCode;
                return output + stderr.Result;
            }
        }
    }
}
