/*
 * Runs kosi commands that need no hub: version and config loading, create and build, lint of
 * package.kosi and package.yaml, hash check and encryption. Each test uses a fresh KosiHome, and
 * built archives are opened with PackageArchive to check which files were packed.
 */
using KubeOps.Kosi.KosiLib;

namespace Kosi.Tests;

public class LocalJobsTests
{
    /// <summary>
    /// This is a package in the kosi language. It names values.yaml under files, and its install
    /// task uses the kosi plug-in.
    /// </summary>
    private const string PackageKosi = """
        languageversion = "1.0.0";
        apiversion = "kosi/v1";
        name = "demo-app";
        version = "0.1.0";
        files = {
          values = "values.yaml";
        }
        install {
          kosi(command = "login", hub = "http://localhost:5080");
        }
        """;

    [Fact]
    public void Version_WithoutConfig_PrintsDefaults()
    {
        // Without config.yaml, version shows the default hub and the plugins folder under the
        // root.
        using var kosi = new KosiHome();
        var (code, output) = kosi.Run("version");
        Assert.Equal(0, code);
        Assert.Contains("KOSI version: ", output);
        Assert.Contains("Hub: http://localhost:5080/", output);
        Assert.Contains("Plugins: " + Path.Combine(kosi.Root, "plugins"), output);
    }

    [Fact]
    public void Start_WithConfig_UsesItsValues()
    {
        using var kosi = new KosiHome();
        // With logging debug1, the output also shows the housekeeping cleanup and the proxy
        // setting read from config. With logging error, version prints nothing.
        kosi.WriteConfig("http://127.0.0.1:5999/", "/opt/kosi-plugins", housekeeping: true, logging: "debug1", proxy: true);
        var output = kosi.Run("version").Output;
        Assert.Contains("Hub: http://127.0.0.1:5999/", output);
        Assert.Contains("Plugins: /opt/kosi-plugins", output);
        Assert.Contains("Pre cleanup workspaces started.", output);
        Assert.Contains("config SpecProxy: True", output);

        kosi.WriteConfig("http://127.0.0.1:5999/", logging: "error");
        Assert.Equal(string.Empty, kosi.Run("version").Output.Trim());
    }

    [Fact]
    public void Create_ThenBuild_GivesPackage()
    {
        using var kosi = new KosiHome();
        Assert.Equal(0, kosi.Run("create").Code);
        var (code, output) = kosi.Run("build");
        Assert.Equal(0, code);
        var package = Path.Combine(kosi.Work, "package.tgz");
        Assert.Contains(PackageArchive.Sha256(package), output);
        // build packs exactly these two files, and its output shows the archive's hash.
        Assert.Equal(["package.yaml", "template.yaml"], PackageArchive.Read(File.ReadAllBytes(package)).Keys.Order());
    }

    [Fact]
    public void Build_FromPackageKosi_WritesYamlAndPackage()
    {
        using var kosi = new KosiHome();
        kosi.InstallPlugin();
        kosi.Write("package.kosi", PackageKosi);
        kosi.Write("values.yaml", "a: 1");
        // build writes package.yaml from package.kosi and packs it with values.yaml, the file
        // named under files.
        Assert.Equal(0, kosi.Run("build").Code);
        Assert.Contains("name: \"demo-app\"", File.ReadAllText(Path.Combine(kosi.Work, "package.yaml")));
        var entries = PackageArchive.Read(File.ReadAllBytes(Path.Combine(kosi.Work, "package.tgz")));
        Assert.Equal(["package.yaml", "values.yaml"], entries.Keys.Order());
    }

    [Fact]
    public void Lint_PackageKosi_ReportsSyntaxAndLanguageVersion()
    {
        using var kosi = new KosiHome();
        kosi.Write("package.kosi", PackageKosi);
        Assert.Contains("Kosi syntax validation was successful.", kosi.Run("lint").Output);

        // Language version 2.0.0 is rejected with a nonzero exit code, and an unquoted name is a
        // syntax error.
        kosi.Write("package.kosi", PackageKosi.Replace("\"1.0.0\"", "\"2.0.0\""));
        var (code, output) = kosi.Run("lint");
        Assert.NotEqual(0, code);
        Assert.Contains("KOSI Language version 2.0.0 not supportet", output);

        kosi.Write("package.kosi", PackageKosi.Replace("name = \"demo-app\"", "name = demo"));
        (code, output) = kosi.Run("lint");
        Assert.NotEqual(0, code);
        Assert.Contains("kosi syntax error", output);
    }

    [Fact]
    public void Lint_PackageYaml_ReportsMissingName()
    {
        using var kosi = new KosiHome();
        kosi.Write("package.yaml", "apiversion: kosi/v1\nversion: 1.0.0\n");
        var (code, output) = kosi.Run("lint");
        Assert.NotEqual(0, code);
        Assert.Contains("Required key 'name' is missing", output);
    }

    [Fact]
    public void Check_ComparesHash()
    {
        using var kosi = new KosiHome();
        // The hash covers the file's bytes, whatever they are. A wrong value such as 0123 makes
        // check exit nonzero.
        var package = kosi.Write("package.tgz", "content");
        Assert.Equal(0, kosi.Run("check", "-p", package, PackageArchive.Sha256(package)).Code);
        Assert.NotEqual(0, kosi.Run("check", "-p", package, "0123").Code);
    }

    [Fact]
    public void Encrypt_AsksPassword_WritesFilesThatOnlyItDecrypts()
    {
        using var kosi = new KosiHome();
        kosi.Write("a.yaml", "user: bob\n");
        kosi.Write("b.yaml", "password: secret\n");
        // encrypt writes a .enc file beside each input. Crypto.Decrypt with the same password
        // returns the plain text, and a different password throws AppException.
        var (code, output) = kosi.RunWithPassword("pa55", "encrypt", "-f", "a.yaml", "b.yaml");
        Assert.True(code == 0, output);
        var encrypted = File.ReadAllBytes(Path.Combine(kosi.Work, "b.yaml.enc"));
        Assert.Equal("password: secret\n", System.Text.Encoding.UTF8.GetString(Crypto.Decrypt(encrypted, "pa55")));
        Assert.True(File.Exists(Path.Combine(kosi.Work, "a.yaml.enc")));
        Assert.Throws<AppException>(() => Crypto.Decrypt(encrypted, "other"));
    }
}
