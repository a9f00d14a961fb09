/*
 * When housekeeping is on, empties the kosiDir/tmp workspace by deleting each subdirectory with
 * its contents and then each file; the tmp directory itself is kept.
 */
namespace KubeOps.Kosi.KosiLib.FileHandling;

public static class WorkspaceCleanup
{
    /// <summary>
    /// With housekeeping, deletes the workspaces left under kosiDir/tmp.
    /// </summary>
    public static void PreCleanup(string kosiDir, bool housekeeping)
    {
        var workspace = new DirectoryInfo(Path.Combine(kosiDir, "tmp"));
        if (!housekeeping || !workspace.Exists)
        {
            return;
        }

        foreach (var directory in workspace.GetDirectories())
        {
            directory.Delete(true);
        }

        foreach (var file in workspace.GetFiles())
        {
            file.Delete();
        }
    }
}
