/*
 * Runs kosi's hub commands as processes against the shared hub server, which keeps packages in
 * memory for the collection's whole run. Each test pushes into a hub repository of its own name,
 * such as search or pull, so packages left by one test never show up in another's results.
 */
using KubeOps.Kosi.KosiLib;

namespace Kosi.Tests;

[Collection("hub")]
public class HubTests(HubFixture hub)
{
    /// <summary>
    /// Returns a fresh home logged in as the fixture's user, so later commands can act on the hub.
    /// </summary>
    private KosiHome LoggedIn()
    {
        var kosi = new KosiHome();
        kosi.WriteConfig(hub.Url);
        Assert.Equal(0, kosi.Run("login", "-u", "bob", "-p", "secret").Code);
        return kosi;
    }

    /// <summary>
    /// Builds a package with only a name and version, then pushes it from its own folder, failing
    /// the test if push fails.
    /// </summary>
    private static string Push(KosiHome kosi, string name, string repository)
    {
        var package = kosi.Build(name, $"apiversion: kosi/v1\nname: {name}\nversion: 1.0.0\n");
        var (code, output) = kosi.RunIn(Path.GetDirectoryName(package)!, null, "push", "--hub", repository);
        Assert.True(code == 0, output);
        return package;
    }

    [Fact]
    public void Login_RefusesWrongPasswordAndAcceptsRightOne()
    {
        using var kosi = new KosiHome();
        kosi.WriteConfig(hub.Url);
        var (code, output) = kosi.Run("login", "-u", "bob", "-p", "wrong");
        Assert.Equal(1, code);
        Assert.Contains("Login failed: wrong username or password.", output);
        Assert.Contains("Login successful.", kosi.Run("login", "-u", "bob", "-p", "secret").Output);
    }

    [Fact]
    public void Logout_ThenListSaysNobodyIsLoggedIn()
    {
        using var kosi = LoggedIn();
        Assert.Contains("Logout successful.", kosi.Run("logout").Output);
        Assert.Contains("Nobody is logged in.", kosi.Run("list").Output);
    }

    [Fact]
    public void Push_WithoutLogin_IsRefused()
    {
        using var kosi = new KosiHome();
        kosi.WriteConfig(hub.Url);
        var package = kosi.Build("lonely", "apiversion: kosi/v1\nname: lonely\nversion: 1.0.0\n");
        var (code, output) = kosi.RunIn(Path.GetDirectoryName(package)!, null, "push", "--hub", "refused");
        Assert.Equal(1, code);
        Assert.Contains("Nobody is logged in", output);
        // The refused push leaves the repository empty.
        Assert.Contains("No packages found", kosi.Run("search", "--hub", "refused").Output);
    }

    [Fact]
    public void Search_ListsMatchingPackagesAndRefusesSpecialCharacters()
    {
        using var kosi = LoggedIn();
        var package = Push(kosi, "webshop", "search");
        Push(kosi, "database", "search");
        var output = kosi.Run("search", "--hub", "search", "--ps", "shop").Output;
        // The line shows name, version and the hub's SHA-256 of the upload. That hash equals the
        // local file's, so push sent package.tgz unchanged.
        Assert.Matches($@"webshop +1\.0\.0 +{PackageArchive.Sha256(package)}", output);
        Assert.DoesNotContain("database", output);
        // A filter containing * is refused with exit 1.
        var (code, refused) = kosi.Run("search", "--hub", "search", "--ps", "shop*");
        Assert.Equal(1, code);
        Assert.Contains("invalid special characters", refused);
    }

    [Fact]
    public void Pull_WritesThePushedPackageAndFailsForAnUnknownOne()
    {
        using var kosi = LoggedIn();
        var package = Push(kosi, "pulled", "pull");
        Assert.Equal(0, kosi.Run("pull", "--hub", "pull", "pulled:1.0.0", "-o", "out.tgz").Code);
        Assert.Equal(File.ReadAllBytes(package), File.ReadAllBytes(Path.Combine(kosi.Work, "out.tgz")));
        // check accepts the pulled file against the pushed file's hash.
        Assert.Equal(0, kosi.Run("check", "-p", "out.tgz", PackageArchive.Sha256(package)).Code);

        var (code, output) = kosi.Run("pull", "--hub", "pull", "unknown:1.0.0", "-o", "unknown.tgz");
        Assert.Equal(1, code);
        Assert.Contains("Package unknown:1.0.0 not found in hub pull.", output);
    }

    [Fact]
    public void Remove_TakesThePackageOffTheHub()
    {
        using var kosi = LoggedIn();
        Push(kosi, "removed", "remove");
        Assert.Contains("Removed removed:1.0.0 from hub remove.", kosi.Run("remove", "--hub", "remove", "removed:1.0.0").Output);
        Assert.Contains("No packages found", kosi.Run("search", "--hub", "remove").Output);
    }

    [Fact]
    public void List_ShowsTheUsersPackagesWithTheirHubs()
    {
        using var kosi = LoggedIn();
        Push(kosi, "listed", "list");
        // list prints the hub repository before the package name and version.
        Assert.Matches(@"list +listed +1\.0\.0", kosi.Run("list").Output);
    }
}
