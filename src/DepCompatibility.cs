/*
 * Adds or removes the client's DEP exception by running PowerShell's Set-ProcessMitigation. Apply
 * requires an elevated administrator and a client that passes the licence check. No process named
 * main may be running from the same path. When adding, the system DEP policy must not be either of
 * the two rejected values.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Text;

public static class DepCompatibility
{
    [DllImport("kernel32.dll")]
    static extern uint GetSystemDEPPolicy();

    public static string BuildScript(string executable, bool add)
    {
        // PowerShell single-quoted strings escape a quote by doubling it. For example,
        // C:\O'Neil\main.exe becomes 'C:\O''Neil\main.exe', so the path cannot end the literal
        // early.
        string literal = "'" + executable.Replace("'", "''") + "'";
        return "$ErrorActionPreference='Stop';Import-Module ProcessMitigations -ErrorAction Stop;"
            + "Set-ProcessMitigation -Name " + literal + (add ? " -Disable DEP" : " -Remove -Disable DEP") + " -ErrorAction Stop;";
    }

    public static void Apply(string root, bool add)
    {
        var principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
        // Under UAC, an unelevated token does not count as Administrator, so this passes only when
        // elevated.
        if (!principal.IsInRole(WindowsBuiltInRole.Administrator))
            throw new Exception("Permissão de administrador necessária.");
        string executable = Launcher.ClientExecutable(root);
        ServerLicense ignored;
        string ignoredError;
        if (!Licensing.Check(root, executable, out ignored, out ignoredError))
            throw new Exception("Cliente oficial não validado.");
        foreach (Process candidate in Process.GetProcessesByName("main"))
        using (candidate)
        {
            try
            {
                // This exception is not a Win32Exception, so it escapes the catch below unchanged.
                if (string.Equals(candidate.MainModule.FileName, executable, StringComparison.OrdinalIgnoreCase))
                    throw new Exception("Feche o MU BRASAREN antes de configurar o DEP.");
            }
            catch (System.ComponentModel.Win32Exception)
            {
                throw new Exception("Confira e feche o jogo antes de configurar o DEP.");
            }
        }
        uint policy = GetSystemDEPPolicy();
        if (add && policy == 1)
            throw new Exception("A política do Windows exige DEP ativo. Nenhuma alteração aplicada.");
        if (add && policy == 0)
            throw new Exception("O DEP já está desativado pela política do Windows. Nenhuma exceção adicional foi criada.");
        // The full system path is used instead of resolving powershell.exe through PATH.
        string powershell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0\powershell.exe");
        string script = BuildScript(executable, add);
        // EncodedCommand takes base64 of UTF-16LE text, which Encoding.Unicode produces, so the
        // script needs no command-line quoting.
        var info = new ProcessStartInfo(powershell, "-NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script))) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true };
        using (Process process = Process.Start(info))
        {
            string error = process.StandardError.ReadToEnd();
            process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // With ErrorActionPreference set to Stop, a failing cmdlet gives a nonzero exit code,
            // and its stderr text is added to the message.
            if (process.ExitCode != 0) throw new Exception("O Windows não aplicou a configuração DEP: " + error);
        }
    }
}
