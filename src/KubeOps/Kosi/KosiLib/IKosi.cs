using KubeOps.Commons.Interface.Fio;

namespace KubeOps.Kosi.KosiLib;

/// <summary>
/// The jobs of KOSI. Build and Pull return an "error" entry, null on success; the others throw on errors.
/// </summary>
public interface IKosi
{
    /// <summary>
    /// hub is the hub server's URL; logging maps channels to levels; proxy lets HttpClient use the system proxy.
    /// </summary>
    void SetConfig(string kubeopsRoot, string hub, bool housekeeping, IDictionary<string, int> logging, string pluginPath, bool proxy = false);

    ITree Version();

    ITree Create(string directory);

    ITree Lint(string packageFile);

    ITree Build(string packageFile, string workdir);

    ITree Encrypt(string[] files, string password);

    ITree Login(string username, string password);

    ITree Logout();

    ITree List();

    ITree Search(string filter, string hub);

    /// <summary>
    /// Pushes package.tgz to the hub repository; user and isPublic are not used, the login token decides.
    /// </summary>
    ITree Push(string package, string hub, string? user, bool isPublic);

    ITree Pull(string package, string filename, string registry, string targetRegistry, string hub, bool tag);

    /// <summary>
    /// Removes name:version from the hub repository; user, password and isPublic are not used, the login token decides.
    /// </summary>
    ITree Remove(string package, string user, string password, string hub, bool isPublic);

    ITree Install(string package, string registry, string[] valueFiles, string[] encryptedValueFiles, string password, bool local, string hub, string deploymentName, string namespaceName);

    ITree Update(string package, string registry, string[] valueFiles, string[] encryptedValueFiles, string password, bool local, string hub, string deploymentName, string namespaceName);

    ITree Delete(string package, string registry, string[] valueFiles, string[] encryptedValueFiles, string password, bool local, string hub, string deploymentName, string namespaceName);
}
