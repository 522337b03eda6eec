/*
 * Runs the built program as a separate `dotnet` process and checks its exit code and exact
 * single-line JSON output for each case. Each test first sets up the stub driver's state: it
 * writes a state file, or deletes it so the stub has none. The child process finds that file
 * through ADLX_STUB_FILE and loads the stub library through LD_LIBRARY_PATH. Some tests then read
 * the state file back to see what the driver recorded. xUnit creates a new class instance for
 * every test, so each test gets its own temporary file, and Dispose removes it.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// Runs the built program as its own process, as the program that calls it does: arguments in,
// one JSON line out, exit code 0 or 1. The driver is the ADLX stand-in in stubs/bin, whose
// state each test keeps in a temporary file of its own.
public sealed class AmdTuningTests : IDisposable
{
    /// <summary>
    /// This is the fourth argument every apply call needs; the "WRONG" case below shows any other
    /// value is rejected.
    /// </summary>
    private const string Confirm = "ELNEREX-AMD-APPLY";
    /// <summary>
    /// GetTempFileName creates the file, empty, when the instance is constructed, so tests that
    /// want no driver state must delete it first.
    /// </summary>
    private readonly string stateFile = Path.GetTempFileName();

    public void Dispose()
    {
        File.Delete(stateFile);
    }

    // Two discrete GPUs with different tuning state, so a call that reaches the wrong GPU or
    // none shows in the answer or in the file.
    private string WriteState(string presets)
    {
        // The second discrete GPU starts with the opposite preset flags and already has "applied
        // rage", so a reset of GPU 0 can be shown to leave it alone.
        string state = "gpu 2 Radeon Test\npresets " + presets + "\nturbo 1\nrage 0\napplied none\ngpu 1 Radeon Graphics\n"
            + "gpu 2 Radeon Second\npresets " + presets + "\nturbo 0\nrage 1\napplied rage\n";
        File.WriteAllText(stateFile, state);
        // The exact text is returned so refusal tests can compare the file character for character
        // after the run.
        return state;
    }

    /// <summary>
    /// Returns the process exit code and gives back standard output with trailing newlines trimmed,
    /// so it can be compared against one JSON line.
    /// </summary>
    private int Run(out string output, params string[] args)
    {
        // The test output lies in tests/bin/<configuration>/<framework>, four folders below the root.
        string root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", ".."));
        ProcessStartInfo start = new ProcessStartInfo("dotnet");
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ELNEREX.AmdTuning.dll"));
        foreach (string arg in args)
        {
            start.ArgumentList.Add(arg);
        }
        // On Linux the dynamic loader searches LD_LIBRARY_PATH, so the program picks up the stub
        // library instead of a real driver.
        start.Environment["LD_LIBRARY_PATH"] = Path.Combine(root, "stubs", "bin");
        start.Environment["ADLX_STUB_FILE"] = stateFile;
        start.RedirectStandardOutput = true;
        using (Process process = Process.Start(start))
        {
            // Standard output is read to the end before WaitForExit, so a full pipe buffer cannot
            // block the child while the parent waits.
            output = process.StandardOutput.ReadToEnd().TrimEnd('\n');
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    /// <summary>
    /// The presets flag sets both GPU 0's turbo and GPU 2's rage, and factory sets GPU 0's
    /// atFactory; for example, WriteState("1") followed by status matches Gpus(true, true).
    /// </summary>
    private static string Gpus(bool presets, bool factory)
    {
        return "\"gpus\":[{\"index\":0,\"name\":\"Radeon Test\",\"discrete\":true,\"turbo\":" + (presets ? "true" : "false") + ",\"rage\":false,\"atFactory\":" + (factory ? "true" : "false") + "},"
            + "{\"index\":1,\"name\":\"Radeon Graphics\",\"discrete\":false,\"turbo\":false,\"rage\":false,\"atFactory\":false},"
            + "{\"index\":2,\"name\":\"Radeon Second\",\"discrete\":true,\"turbo\":false,\"rage\":" + (presets ? "true" : "false") + ",\"atFactory\":false}]";
    }

    /// <summary>
    /// The last case passes only three arguments and expects the usage text; "x" as the index
    /// produces the integer parse error.
    /// </summary>
    [Theory]
    [InlineData("Explicit confirmation is required for AMD tuning.", "apply", "turbo", "0", "WRONG")]
    [InlineData("Invalid AMD GPU selection.", "apply", "turbo", "16", Confirm)]
    [InlineData("Invalid AMD GPU selection.", "apply", "turbo", "-1", Confirm)]
    [InlineData("Unsupported AMD tuning action.", "apply", "boost", "0", Confirm)]
    [InlineData("The input string 'x' was not in a correct format.", "apply", "turbo", "x", Confirm)]
    [InlineData("Usage: status | apply <turbo|rage|reset> <gpu-index> <confirmation>", "apply", "turbo", "0")]
    public void InputChecksFailBeforeTheDriverLoads(string message, params string[] args)
    {
        // No state file is written, so a check that let the request reach the driver would
        // answer with the initialization error instead.
        File.Delete(stateFile);
        string output;
        Assert.Equal(1, Run(out output, args));
        Assert.Equal("{\"ok\":false,\"message\":\"" + message + "\"}", output);
    }

    [Fact]
    public void StatusListsEveryGpuWithItsPresets()
    {
        WriteState("1");
        string output;
        Assert.Equal(0, Run(out output, "status"));
        Assert.Equal("{\"provider\":\"AMD ADLX\",\"supported\":true," + Gpus(true, true) + ",\"message\":\"AMD driver-reported tuning controls are available.\"}", output);

        WriteState("0");
        Assert.Equal(0, Run(out output, "status"));
        Assert.Equal("{\"provider\":\"AMD ADLX\",\"supported\":false," + Gpus(false, false) + ",\"message\":\"No supported AMD desktop tuning preset was reported by this driver.\"}", output);
    }

    [Fact]
    public void ApplyTurboThenResetToFactory()
    {
        WriteState("1");
        string output;
        Assert.Equal(0, Run(out output, "apply", "turbo", "0", Confirm));
        Assert.Equal("{\"ok\":true,\"action\":\"turbo\",\"gpu\":\"Radeon Test\",\"message\":\"AMD turbo preset was applied by the driver.\"}", output);
        Assert.Contains("applied turbo", File.ReadAllText(stateFile));
        // Applying turbo to GPU 0 must not touch GPU 2's earlier rage entry.
        Assert.Contains("applied rage", File.ReadAllText(stateFile));
        Run(out output, "status");
        // After turbo, GPU 0 is no longer reported at factory defaults.
        Assert.Contains(Gpus(true, false), output);

        Assert.Equal(0, Run(out output, "apply", "reset", "0", Confirm));
        Assert.Equal("{\"ok\":true,\"action\":\"reset\",\"gpu\":\"Radeon Test\",\"message\":\"AMD tuning was reset to the driver factory defaults.\"}", output);
        // Reset clears GPU 0's applied entry only, and status reports it at factory defaults
        // again.
        Assert.DoesNotContain("applied turbo", File.ReadAllText(stateFile));
        Assert.Contains("applied rage", File.ReadAllText(stateFile));
        Run(out output, "status");
        Assert.Contains(Gpus(true, true), output);
    }

    /// <summary>
    /// The cases cover index 1, the non-discrete GPU; index 5, past all three GPUs; rage requested
    /// on GPU 0; and a state whose presets line is 0.
    /// </summary>
    [Theory]
    [InlineData("AMD tuning is available only for a driver-reported supported discrete GPU.", "1", "turbo", "1")]
    [InlineData("AMD tuning is available only for a driver-reported supported discrete GPU.", "1", "reset", "5")]
    [InlineData("The AMD driver does not support the requested rage preset for this GPU.", "1", "rage", "0")]
    [InlineData("The AMD driver does not support tuning presets for this GPU.", "0", "turbo", "0")]
    public void DriverRefusalsLeaveTheTuningAsItWas(string message, string presets, string action, string gpuIndex)
    {
        string state = WriteState(presets);
        string output;
        Assert.Equal(1, Run(out output, "apply", action, gpuIndex, Confirm));
        Assert.Equal("{\"ok\":false,\"message\":\"" + message + "\"}", output);
        Assert.Equal(state, File.ReadAllText(stateFile));
    }

    [Fact]
    public void StatusWithoutDriverStateFails()
    {
        // With no state file the stub refuses initialization, and the program reports ADLX result
        // 1.
        File.Delete(stateFile);
        string output;
        Assert.Equal(1, Run(out output, "status"));
        Assert.Equal("{\"ok\":false,\"message\":\"AMD tuning initialization was not accepted by the AMD driver (ADLX result 1).\"}", output);
    }
}
