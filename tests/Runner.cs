using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

/// <summary>
/// Runs an exe of the build under Mono as a user starts it, with a home of its own:
/// XDG_CONFIG_HOME points at a temp folder, so the certificate store, the key component's state
/// and the regsvr32 list are the run's own.
/// </summary>
class Runner
{
    public static readonly string BinFolder = Path.GetDirectoryName(new Uri(typeof(Runner).Assembly.CodeBase).LocalPath);
    public static readonly string Program = Path.Combine(BinFolder, "ConsoleApplication4.exe");

    public readonly string Home = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    public Runner()
    {
        Directory.CreateDirectory(Home);
    }

    public string InHome(string name)
    {
        return Path.Combine(Home, name);
    }

    public (string Output, string Error) Start(string file, string input, params string[] args)
    {
        var info = new ProcessStartInfo(file, string.Join(" ", args.Select(a => "\"" + a + "\"")))
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = Home
        };
        info.EnvironmentVariables["XDG_CONFIG_HOME"] = Home;
        info.EnvironmentVariables["PATH"] = Path.GetFullPath(Path.Combine(BinFolder, "../../../../stubs")) + ":" + Environment.GetEnvironmentVariable("PATH");
        using (Process process = Process.Start(info))
        {
            process.StandardInput.Write(input);
            process.StandardInput.Close();
            var error = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (output, error.Result);
        }
    }

    public (string Output, string Error) Run(string input, params string[] args)
    {
        return Start("mono", input, new[] { Program }.Concat(args).ToArray());
    }

    /// <summary>
    /// Makes a certificate and its key as the README says (makecert, certmgr -add and -importKey)
    /// and gives the PKCS#12 file, whose password is "pass".
    /// </summary>
    public string AddCertificate(string subject, string notBefore = "01/01/2020", string notAfter = "12/31/2039")
    {
        string pfx = InHome(Guid.NewGuid().ToString("N") + ".pfx");
        Start("makecert", "", "-r", "-n", "CN=" + subject, "-b", notBefore, "-e", notAfter, "-sv", pfx + ".pvk", "-p12", pfx, "pass", pfx + ".cer");
        Start("certmgr", "", "-add", "-c", "-p", "pass", "My", pfx);
        Start("certmgr", "", "-importKey", "-c", "-p", "pass", "My", pfx);
        return pfx;
    }
}
