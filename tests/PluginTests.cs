/*
 * Starts a host process on a temporary game folder and checks its output to test how the plugin
 * patches the teto model, with the strict hash check on and off and with the target mod removed.
 * Each test gets its own folder, filled by the constructor from the host's ready plugins folder
 * and deleted by Dispose. One test installs the plugin in this process instead and calls the
 * patched loader directly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using BepInEx.Logging;
using RepoTeto;
using TetoEyesFix;
using Xunit;

public class PluginTests : IDisposable
{
    /// <summary>
    /// From tests/bin/&lt;configuration&gt;/net10.0/, going up four levels reaches the repository
    /// root.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    // The host's output mirrors this one: stubs/Host/bin/<configuration>/net10.0/.
    static readonly string HostDir = Path.Combine(Root, "stubs/Host", Path.GetRelativePath(Path.Combine(Root, "tests"), AppContext.BaseDirectory));
    static readonly string ReadyPlugins = Path.Combine(HostDir, "game/BepInEx/plugins");
    static readonly byte[] Patch = File.ReadAllBytes(Path.Combine(Root, "src/teto.rpm.eyesfix"));
    /// <summary>
    /// The 32 bytes at offset 40 of the patch file, as lowercase hex, are the SHA-256 that the
    /// fixed model must have.
    /// </summary>
    static readonly string FixedHash = Convert.ToHexStringLower(Patch, 40, 32);

    /// <summary>
    /// xUnit makes a new instance for each test, so no two tests share a game folder.
    /// </summary>
    readonly string game = Directory.CreateTempSubdirectory().FullName;
    string Plugins => Path.Combine(game, "BepInEx/plugins");
    string CfgPath => Path.Combine(game, "BepInEx/config", TetoEyesFixPlugin.PluginGuid + ".cfg");

    public PluginTests()
    {
        Directory.CreateDirectory(Plugins);
        // Only top-level files are copied; subfolders of the ready plugins folder are not.
        foreach (string f in Directory.GetFiles(ReadyPlugins)) File.Copy(f, Path.Combine(Plugins, Path.GetFileName(f)));
    }

    public void Dispose() => Directory.Delete(game, true);

    // Starts the host on the game folder in a process of its own, as a user does.
    string StartHost()
    {
        // Output must be read to the end before WaitForExit, or the host could block once the pipe
        // fills.
        Process p = Process.Start(new ProcessStartInfo("dotnet") { ArgumentList = { Path.Combine(HostDir, "Host.dll"), game }, RedirectStandardOutput = true });
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    [Fact]
    public void StartLoadsTheFixedModelAndLeavesTetoRpmOnDisk()
    {
        // Taken before the run, to prove the fix happens in memory and the file on disk stays the
        // same.
        byte[] onDisk = File.ReadAllBytes(Path.Combine(Plugins, "teto.rpm"));
        string output = StartHost();
        Assert.Contains("Found Teto & Pearto 0.3.2 at", output);
        Assert.Contains("Teto Eyes Fix ready (2 patch(es) applied).", output);
        Assert.Contains("Loaded the teto model: 512 bytes, SHA-256 " + FixedHash, output);
        Assert.Equal(onDisk, File.ReadAllBytes(Path.Combine(Plugins, "teto.rpm")));
    }

    [Fact]
    public void SkipBaseModHashCheckDefaultsOnAndFalseRestoresTheStrictCheck()
    {
        Assert.Contains("Loaded the teto model", StartHost());
        Assert.Contains("SkipBaseModHashCheck = true", File.ReadAllText(CfgPath));

        // Flips every "= true" entry in the config, which includes SkipBaseModHashCheck.
        File.WriteAllText(CfgPath, File.ReadAllText(CfgPath).Replace("= true", "= false"));
        string output = StartHost();
        Assert.Contains("(1 patch(es) applied)", output);
        Assert.Contains("InvalidOperationException: The inspected UmamusumeSemibots.dll", output);
        Assert.DoesNotContain("Loaded the teto model", output);
    }

    [Fact]
    public void WithoutTheTargetNothingIsPatched()
    {
        // With TetoAddon.dll gone, the target mod is absent from the folder.
        File.Delete(Path.Combine(Plugins, "TetoAddon.dll"));
        string output = StartHost();
        Assert.Contains("Teto & Pearto (local.repo.tetoaddon) is not loaded; nothing to fix.", output);
        Assert.DoesNotContain("patch(es) applied", output);
    }

    [Fact]
    public void OpenTetoFixesOnlyTheExpectedTetoRpm()
    {
        // Here the plugin runs inside the test process, so its static Log is set by hand before
        // Install.
        TetoEyesFixPlugin.Log = new ManualLogSource("test");
        // CreateTeto now opens its file through OpenTeto.
        TetoEyesFixPlugin.Install(typeof(RuntimeModelFactory).Assembly, false);
        // Every call goes through CreateTeto and so through the installed patch.
        Func<string, byte[]> Open = RuntimeModelFactory.CreateTeto;
        byte[] source = File.ReadAllBytes(Path.Combine(Plugins, "teto.rpm"));

        // Any other file name passes through; teto.rpm matches in any letter case.
        File.Copy(Path.Combine(Plugins, "teto.rpm"), Path.Combine(game, "teto.bak"));
        // The name teto.bak doesn't match, so the bytes come back unchanged.
        Assert.Equal(source, Open(Path.Combine(game, "teto.bak")));
        // After the move, Plugins holds no teto.rpm, which the last check relies on.
        File.Move(Path.Combine(Plugins, "teto.rpm"), Path.Combine(game, "TETO.RPM"));
        byte[] fixedModel = Open(Path.Combine(game, "TETO.RPM"));
        Assert.Equal(FixedHash, Convert.ToHexStringLower(SHA256.HashData(fixedModel)));

        // A file that already holds the fix, and an unexpected one, are returned as they are.
        string teto = Path.Combine(game, "teto.rpm");
        File.WriteAllBytes(teto, fixedModel);
        Assert.Equal(fixedModel, Open(teto));
        // Changing one byte makes the file unexpected, so it must come back as written.
        source[0x84] ^= 0xFF;
        File.WriteAllBytes(teto, source);
        Assert.Equal(source, Open(teto));

        // A missing teto.rpm still throws as File.OpenRead does.
        Assert.Throws<FileNotFoundException>(() => Open(Path.Combine(Plugins, "teto.rpm")));
    }
}
