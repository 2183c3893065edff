using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Ferry.Core;

// A shadow copy is taken by a process running as administrator, which writes the copy's device
// name into a file and keeps the copy alive until it is told to let it go.
public sealed class ShadowSession : IDisposable
{
    private readonly string _volume, _device, _doneFile;
    private readonly Process? _helper;

    private ShadowSession(string volume, string device, string doneFile, Process? helper)
    {
        _volume = volume;
        _device = device;
        _doneFile = doneFile;
        _helper = helper;
    }

    // The shadow copy's own name for a live path, or the path unchanged if it is not somewhere
    // that copy covers.
    public string Map(string path)
    {
        string? folder = Native.FinalPath(Path.GetDirectoryName(path) ?? path);
        string real = folder is not null ? Paths.Join(folder, Path.GetFileName(path)) : path;
        if (!real.StartsWith(_volume, StringComparison.OrdinalIgnoreCase)) return path;
        return Paths.Join(_device, real[_volume.Length..]);
    }

    // Makes the copy, or opens the one that is already there. The work happens in a process
    // running as administrator, because that is the only way to obtain one.
    public static ShadowSession? Open(string folder, out string why)
    {
        why = "";
        string? live = Native.FinalPath(folder) ?? folder;
        if (live.StartsWith(@"\\", StringComparison.Ordinal))
        {
            why = "Shadow copies cannot be made of a network share.";
            return null;
        }
        string volume = Path.GetPathRoot(live) ?? "";
        if (volume.Length < 3) { why = "The drive could not be worked out."; return null; }

        Directory.CreateDirectory(Paths.ShadowDir);
        string name = Guid.NewGuid().ToString("N")[..12];
        string answer = Path.Combine(Paths.ShadowDir, name + ".txt");
        string done = Path.Combine(Paths.ShadowDir, name + ".done");

        Process? helper;
        try
        {
            helper = Process.Start(new ProcessStartInfo(Environment.ProcessPath!)
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
                Arguments = $"--shadow \"{volume.TrimEnd('\\')}\" \"{answer}\" \"{done}\" {Environment.ProcessId}",
            });
        }
        catch (Win32Exception)
        {
            why = "Windows' administrator prompt was declined, so no shadow copy was made.";
            return null;
        }

        for (int i = 0; i < 600 && !File.Exists(answer); i++)
        {
            if (helper is not null && helper.HasExited && !File.Exists(answer)) break;
            Thread.Sleep(200);
        }

        string device = "";
        try { if (File.Exists(answer)) device = File.ReadAllText(answer).Trim(); } catch { }
        try { File.Delete(answer); } catch { }

        if (device == "" || device.StartsWith("error:", StringComparison.Ordinal))
        {
            why = device == "" ? "Windows did not make the shadow copy in time."
                               : "Windows could not make the shadow copy: " + device[6..].Trim();
            try { File.WriteAllText(done, ""); } catch { }
            return null;
        }

        return new ShadowSession(volume, device, done, helper);
    }

    public void Dispose()
    {
        try { File.WriteAllText(_doneFile, ""); } catch { }
        try { _helper?.WaitForExit(15000); } catch { }
        try { File.Delete(_doneFile); } catch { }
    }

    // The elevated helper: take the copy, write down its name, live until told to go.
    public static int Helper(string volume, string answerFile, string doneFile, int parentPid)
    {
        dynamic? copy = null;
        try
        {
            dynamic locator = Activator.CreateInstance(Type.GetTypeFromProgID("WbemScripting.SWbemLocator")!)!;
            dynamic wmi = locator.ConnectServer(".", @"root\cimv2");
            dynamic classObj = wmi.Get("Win32_ShadowCopy");

            dynamic inParams = classObj.Methods_.Item("Create").InParameters.SpawnInstance_();
            inParams.Properties_.Item("Volume").Value = volume.TrimEnd('\\') + "\\";
            inParams.Properties_.Item("Context").Value = "ClientAccessible";

            dynamic result = classObj.ExecMethod_("Create", inParams);
            int code = Convert.ToInt32(result.Properties_.Item("ReturnValue").Value);
            if (code != 0) throw new InvalidOperationException($"Windows returned code {code}.");
            string id = (string)result.Properties_.Item("ShadowID").Value;

            string device = "";
            string safeId = id.Replace("\\", "\\\\").Replace("'", "\\'");
            foreach (dynamic item in wmi.ExecQuery("SELECT * FROM Win32_ShadowCopy WHERE ID = '" + safeId + "'"))
            {
                copy = item;
                device = (string)item.Properties_.Item("DeviceObject").Value;
            }
            if (device == "") throw new InvalidOperationException("The shadow copy was made but could not be found.");
            File.WriteAllText(answerFile, device);
        }
        catch (Exception ex)
        {
            try { File.WriteAllText(answerFile, "error: " + ex.Message); } catch { }
            return 1;
        }

        // The copy is given up once the owner is gone, it says it is done, or six hours pass.
        try
        {
            for (int i = 0; i < 21600 && !File.Exists(doneFile); i++)
            {
                try { using var p = Process.GetProcessById(parentPid); if (p.HasExited) break; } catch { break; }
                Thread.Sleep(1000);
            }
        }
        finally
        {
            try { if (copy is not null) copy.Delete_(); } catch { }
        }
        return 0;
    }
}
