using System.Diagnostics;
using System.Formats.Tar;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using KubeOps.Commons.Interface.Fio;
using KubeOps.Kosi.KosiLib;

namespace Kosi.Tests;

/// <summary>
/// kosi pull -r/-t against two docker-registry servers on loopback; skopeo trusts them through HOME's registries.conf.
/// </summary>
[Collection("hub")]
public sealed class RetagTests(HubFixture hub) : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("kosi-registries").FullName;
    private readonly List<Process> registries = [];

    private string StartRegistry()
    {
        var port = KosiHome.FreePort();
        var config = Path.Combine(folder, $"{port}.yml");
        File.WriteAllText(config, $"version: 0.1\nlog:\n  level: error\n  accesslog:\n    disabled: true\nstorage:\n  filesystem:\n    rootdirectory: {folder}/{port}\nhttp:\n  addr: 127.0.0.1:{port}\n");
        registries.Add(Process.Start("docker-registry", ["serve", config]));
        for (var i = 0; !Catalog($"127.0.0.1:{port}").Contains("repositories"); i++)
        {
            Assert.True(i < 50, "docker-registry did not start");
            Thread.Sleep(200);
        }

        return $"127.0.0.1:{port}";
    }

    private static string Catalog(string registry)
    {
        try
        {
            return new HttpClient().GetStringAsync($"http://{registry}/v2/_catalog").Result;
        }
        catch (AggregateException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Writes a one-layer OCI image layout and copies it into the registry as image:1.0.
    /// </summary>
    private void PutImage(string registry, string image)
    {
        var layout = Path.Combine(folder, "layout");
        Directory.CreateDirectory(Path.Combine(layout, "blobs", "sha256"));
        string Blob(byte[] data)
        {
            var digest = Convert.ToHexStringLower(SHA256.HashData(data));
            File.WriteAllBytes(Path.Combine(layout, "blobs", "sha256", digest), data);
            return $"\"digest\":\"sha256:{digest}\",\"size\":{data.Length}";
        }

        var tar = new MemoryStream();
        using (var writer = new TarWriter(tar, leaveOpen: true))
        {
            writer.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, "hello.txt") { DataStream = new MemoryStream("hi\n"u8.ToArray()) });
        }

        var layer = new MemoryStream();
        using (var gzip = new GZipStream(layer, CompressionLevel.Optimal))
        {
            gzip.Write(tar.ToArray());
        }

        var config = Blob(Encoding.UTF8.GetBytes($"{{\"architecture\":\"amd64\",\"os\":\"linux\",\"rootfs\":{{\"type\":\"layers\",\"diff_ids\":[\"sha256:{Convert.ToHexStringLower(SHA256.HashData(tar.ToArray()))}\"]}}}}"));
        var manifest = Blob(Encoding.UTF8.GetBytes($"{{\"schemaVersion\":2,\"mediaType\":\"application/vnd.oci.image.manifest.v1+json\",\"config\":{{\"mediaType\":\"application/vnd.oci.image.config.v1+json\",{config}}},\"layers\":[{{\"mediaType\":\"application/vnd.oci.image.layer.v1.tar+gzip\",{Blob(layer.ToArray())}}}]}}"));
        File.WriteAllText(Path.Combine(layout, "index.json"), $"{{\"schemaVersion\":2,\"manifests\":[{{\"mediaType\":\"application/vnd.oci.image.manifest.v1+json\",{manifest},\"annotations\":{{\"org.opencontainers.image.ref.name\":\"1.0\"}}}}]}}");
        File.WriteAllText(Path.Combine(layout, "oci-layout"), "{\"imageLayoutVersion\":\"1.0.0\"}");
        using var skopeo = Process.Start("skopeo", ["copy", "-q", "--dest-tls-verify=false", $"oci:{layout}:1.0", $"docker://{registry}/{image}:1.0"]);
        skopeo.WaitForExit();
        Assert.Equal(0, skopeo.ExitCode);
    }

    /// <summary>
    /// A logged-in kosi whose skopeo trusts the registries, with package app:1.0.0 naming image in source pushed to hub "retag".
    /// </summary>
    private KosiHome Kosi(string source, string image, params string[] insecure)
    {
        var kosi = new KosiHome();
        kosi.WriteConfig(hub.Url);
        var home = Path.Combine(kosi.Work, "home");
        kosi.Write(Path.Combine(home, ".config", "containers", "registries.conf"),
            string.Concat(insecure.Select(registry => $"[[registry]]\nlocation = \"{registry}\"\ninsecure = true\n\n")));
        kosi.Environment["HOME"] = home;
        Assert.Equal(0, kosi.Run("login", "-u", "bob", "-p", "secret").Code);
        var package = kosi.Build("app", $"apiversion: kosi/v1\nname: {image.Replace('/', '-')}\nversion: 1.0.0\nincludes:\n  containers:\n    web: {{registry: \"{source}\", image: {image}, tag: \"1.0\"}}\n");
        Assert.Equal(0, kosi.RunIn(Path.GetDirectoryName(package)!, null, "push", "--hub", "retag").Code);
        return kosi;
    }

    private static string PulledRegistry(KosiHome kosi, string file)
    {
        var yaml = PackageArchive.Read(File.ReadAllBytes(Path.Combine(kosi.Work, file)))["package.yaml"];
        return Tree.FromYaml(Encoding.UTF8.GetString(yaml)).GetElement("includes.containers.web.registry");
    }

    [Fact]
    public void Pull_WithRegistry_CopiesTheImagesAndRetagsThePackage()
    {
        var (source, destination) = (StartRegistry(), StartRegistry());
        PutImage(source, "library/web");
        using var kosi = Kosi(source, "library/web", source, destination);

        var (code, output) = kosi.Run("pull", "--hub", "retag", "library-web:1.0.0", "-o", "out.tgz", "-r", destination);
        Assert.True(code == 0, output);
        Assert.Contains("library/web", Catalog(destination));
        Assert.Equal(destination, PulledRegistry(kosi, "out.tgz"));

        Assert.Equal(0, kosi.Run("pull", "--hub", "retag", "library-web:1.0.0", "-o", "air.tgz", "-r", destination, "-t", "registry.internal:5000").Code);
        Assert.Equal("registry.internal:5000", PulledRegistry(kosi, "air.tgz"));

        (code, output) = kosi.Run("pull", "--hub", "retag", "library-web:1.0.0", "-o", "t.tgz", "-t", "registry.internal:5000");
        Assert.Equal(1, code);
        Assert.Contains("-t can only be used in combination with -r", output);
    }

    [Fact]
    public void Pull_WithAnImageMissingFromTheSource_Fails()
    {
        var (source, destination) = (StartRegistry(), StartRegistry());
        using var kosi = Kosi(source, "library/missing", source, destination);
        var (code, output) = kosi.Run("pull", "--hub", "retag", "library-missing:1.0.0", "-o", "out.tgz", "-r", destination);
        Assert.Equal(1, code);
        Assert.Contains("manifest unknown", output);
        Assert.Contains("Package or image pull failed.", output);
        Assert.False(File.Exists(Path.Combine(kosi.Work, "out.tgz")));
    }

    public void Dispose()
    {
        foreach (var registry in registries)
        {
            registry.Kill();
            registry.Dispose();
        }

        Directory.Delete(folder, true);
    }
}
