/*
 * Checks that the view model's tool detection reports a runnable keytool and the highest-versioned
 * build-tools folder that holds apksigner. It also checks that a failed keytool run returns a
 * result with its password masked. The first test points ANDROID_HOME at a temporary SDK tree and
 * restores the earlier value in finally, because environment variables are shared by the whole
 * process.
 */
using System.Text.RegularExpressions;
using AndroidKeystoreManager.App;
using AndroidKeystoreManager.Infrastructure;

namespace AndroidKeystoreManager.Tests;

public sealed class KeytoolTests
{
    [Fact]
    public async Task DetectTools_NamesThisMachinesKeytoolAndTheNewestApkSigner()
    {
        var sdk = TestKeystores.NewFolder();
        // As strings, 9.0.0 would sort above 34.0.0, so expecting 34.0.0 shows that versions are
        // compared as numbers.
        foreach (var version in new[] { "9.0.0", "34.0.0" })
        {
            Directory.CreateDirectory(Path.Combine(sdk, "build-tools", version));
            File.WriteAllText(Path.Combine(sdk, "build-tools", version, "apksigner"), string.Empty);
        }

        // The newer 35.0.0 folder has no apksigner, so detection must skip folders that lack the
        // tool.
        Directory.CreateDirectory(Path.Combine(sdk, "build-tools", "35.0.0"));
        var previous = Environment.GetEnvironmentVariable("ANDROID_HOME");
        Environment.SetEnvironmentVariable("ANDROID_HOME", sdk);
        try
        {
            var viewModel = ApplicationHost.CreateViewModel();
            var text = await viewModel.DetectToolsAsync(CancellationToken.None);

            // With no "keytool: " line the group value is empty, File.Exists fails, and the whole
            // text appears in the failure message.
            var keytool = Regex.Match(text, "^keytool: (.+)$", RegexOptions.Multiline).Groups[1].Value;
            Assert.True(File.Exists(keytool), text);
            // Single throws if the Version line is missing or repeated.
            Assert.Matches("^Version: .*version \"\\d+", text.Split('\n').Single(line => line.StartsWith("Version: ")));
            Assert.Contains("Build tools: 34.0.0", text);
            Assert.Contains($"apksigner: {Path.Combine(sdk, "build-tools", "34.0.0", "apksigner")}", text);
            Assert.Contains(keytool, viewModel.ActivityLog);
        }
        finally
        {
            Environment.SetEnvironmentVariable("ANDROID_HOME", previous);
        }
    }

    [Fact]
    public async Task Execute_FailureReturnsAResultWithThePasswordMasked()
    {
        var missing = Path.Combine(TestKeystores.NewFolder(), "missing.jks");

        // The second array lists the values to mask in the command. A missing keystore makes
        // keytool fail at once instead of prompting.
        var result = await new KeytoolService().ExecuteAsync(["-list", "-keystore", missing, "-storepass", "topsecret1"], ["topsecret1"], CancellationToken.None);

        Assert.False(result.Succeeded);
        Assert.Contains("does not exist", result.StandardOutput + result.StandardError);
        Assert.Contains($"-list -keystore {missing} -storepass ********", result.SanitizedCommand);
        Assert.DoesNotContain("topsecret1", result.SanitizedCommand);
    }
}
