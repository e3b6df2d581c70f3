using System.Diagnostics;

namespace IsoDungeons.Launcher;

/// <summary>
/// Owns one install folder. "game" holds the game's files, "staging" holds downloads named by their
/// hash, and installed.json records each file's size, timestamp and hash along with the complete
/// build.
/// </summary>
internal sealed class Install
{
    private readonly Platform platform;
    private readonly string game;
    private readonly string staging;
    private readonly string installedPath;
    private readonly Installed installed;

    public Install(string folder, Platform platform)
    {
        this.platform = platform;
        game = Path.Combine(folder, "game");
        staging = Path.Combine(folder, "staging");
        installedPath = Path.Combine(folder, "installed.json");

        // With no installed.json the record starts empty, so every existing file gets hashed once.
        installed = JsonFiles.Load<Installed>(installedPath, JsonFiles.Default.Installed) ?? new Installed();
    }

    // The installed version, or null when no complete build is installed.
    public string? Version => this.installed.Build is null ? null : this.installed.Version;

    // Brings the game folder in line with the manifest, downloading only what
    // changed.
    public async Task Update(Server server, Manifest manifest, bool verify)
    {
        List<ManifestFile> stale = await Stale(manifest, verify);
        // An empty stale list is not enough to stop here. Swap must still run when the recorded
        // build differs, for example after an interrupted swap or a manifest that only drops
        // files.
        if (stale.Count == 0 && this.installed.Build == manifest.Commit)
        {
            Console.WriteLine(Describe(manifest) + " is up to date.");
            return;
        }

        // The same content appears under several names, and only one copy
        // needs downloading.
        var files = stale
            .GroupBy(f => f.Sha256)
            .Select(g => g.First())
            .OrderByDescending(f => f.Size)
            .ToList();

        // Each hash is counted once, matching what is actually downloaded.
        long wanted = files.Sum(f => f.Size);
        if (files.Count > 0)
        {
            Console.WriteLine(this.installed.Build is null
                ? $"Installing {Describe(manifest)}: {Sizes.Text(wanted)}."
                : $"Updating to {Describe(manifest)}: {stale.Count} of {manifest.Files.Count} files changed, {Sizes.Text(wanted)}.");

            Directory.CreateDirectory(this.staging);
            long free = new DriveInfo(Path.GetFullPath(this.staging)).AvailableFreeSpace;
            // Keeps 1 GiB spare on top of the download: 3 GB wanted needs at least 4 GB free.
            if (free < wanted + 1024L * 1024 * 1024)
            {
                throw new LauncherException($"Not enough disk space: the update needs {Sizes.Text(wanted)} and {Sizes.Text(free)} is free.");
            }

            using Progress progress = new Progress("Downloading", wanted, true);

            // Four transfers at a time, largest first, so the longest ones start early. Staged
            // files are named by hash, so one finished by an interrupted run is skipped.
            await Parallel.ForEachAsync(files,
                new ParallelOptions { MaxDegreeOfParallelism = 4 },
                (file, cancel) => new ValueTask(server.Download(
                    $"{this.platform.Name}/{manifest.Commit}/{file.Path}",
                    file.Size, file.Sha256, Staged(file.Sha256), progress, cancel)));
        }

        // Runs even when nothing was downloaded, to delete dropped files and record the new build.
        Swap(manifest, stale);
    }

    // Runs the game with the given arguments, without waiting for it to exit.
    public void Launch(IReadOnlyList<string> arguments)
    {
        string executable = GamePath(this.platform.Executable);

        var info = new ProcessStartInfo(executable);

        // Each argument is passed on its own, so spaces inside one need no quoting.
        for (int i = 0; i < arguments.Count; i++)
        {
            info.ArgumentList.Add(arguments[i]);
        }

        info.WorkingDirectory = this.game;
        info.UseShellExecute = false;

        Console.WriteLine("Starting " + Describe(this.installed.Version, this.installed.Build) + ".");

        using Process? process = Process.Start(info);
    }

    // What has to be downloaded: files that are missing, the wrong size, or
    // whose contents don't match the manifest's hash.
    private async Task<List<ManifestFile>> Stale(Manifest manifest, bool verify)
    {
        var stale = new List<ManifestFile>();
        var unclear = new List<ManifestFile>();

        foreach (ManifestFile file in manifest.Files)
        {
            var info = new FileInfo(GamePath(file.Path));
            if (!info.Exists)
            {
                stale.Add(file);
                continue;
            }

            // With verify set, this shortcut is skipped and every existing file of the right size
            // gets hashed.
            if (!verify && this.installed.Files.TryGetValue(file.Path, out var record) && record.Size == info.Length && record.Modified == info.LastWriteTimeUtc.Ticks)
            {
                // Same size and same timestamp mean the file has not been
                // touched since it was last hashed.
                if (record.Sha256 != file.Sha256)
                {
                    stale.Add(file);
                }

                continue;
            }

            // A wrong size is stale without spending time on a hash.
            if (info.Length != file.Size)
            {
                stale.Add(file);
                continue;
            }

            unclear.Add(file);
        }

        if (unclear.Count == 0)
        {
            return stale;
        }

        // Whatever cannot be vouched for is hashed, which is everything when
        // verifying.
        using (var progress = new Progress("Checking installed files", unclear.Sum(f => f.Size), true))
        {
            foreach (ManifestFile file in unclear)
            {
                string sha256 = await Hashing.File(GamePath(file.Path));
                progress.Add(file.Size);
                // Recording the hash just computed lets later runs skip this file while its size
                // and timestamp stay the same.
                Record(file.Path, sha256);

                if (sha256 != file.Sha256)
                {
                    stale.Add(file);
                }
            }
        }

        // Saved even when files turned out stale, so a failed download doesn't cost the hashing
        // again.
        Save();
        return stale;
    }

    // Puts the new files in place, removes what the manifest no longer lists,
    // and only then records that the game is complete. A failure anywhere leaves
    // the recorded build telling the truth, so the next run finishes the job.
    private void Swap(Manifest manifest, List<ManifestFile> stale)
    {
        // Until the build is recorded again, a failure anywhere below leaves a
        // folder the launcher knows to finish.
        this.installed.Build = null;
        // Signed is cleared along with the build; nothing in this class sets it back.
        this.installed.Signed = false;
        Save();

        foreach (var group in stale.GroupBy(f => f.Sha256))
        {
            string staged = Staged(group.Key);
            var targets = group.ToList();

            for (int i = 0; i < targets.Count; i++)
            {
                string destination = GamePath(targets[i].Path);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);

                // Files sharing a hash share one staged copy. Earlier targets get copies, and the
                // last one takes the staged file by move, since the move uses it up.
                if (i == targets.Count - 1)
                {
                    File.Move(staged, destination, overwrite: true);
                }
                else
                {
                    File.Copy(staged, destination, overwrite: true);
                }

                // Recorded after placing, because Record reads the new file's size and timestamp.
                Record(targets[i].Path, targets[i].Sha256);
            }
        }

        var kept = manifest.Files.Select(f => f.Path).ToHashSet();
        // ToList takes a snapshot, since removing keys while enumerating the dictionary would
        // throw.
        foreach (string removed in this.installed.Files.Keys.Where(p => !kept.Contains(p)).ToList())
        {
            if (File.Exists(GamePath(removed)))
            {
                File.Delete(GamePath(removed));
            }

            this.installed.Files.Remove(removed);
        }

        RemoveEmptyFolders(this.game);

        this.installed.Build = manifest.Commit;
        this.installed.Version = manifest.Version;
        Save();

        if (Directory.Exists(this.staging))
        {
            // Staging goes only after the build is saved. An interruption before that leaves
            // staged files for the next run to reuse.
            Directory.Delete(this.staging, recursive: true);
        }
    }

    // Deleting files that are no longer shipped can leave folders empty.
    private static void RemoveEmptyFolders(string folder)
    {
        foreach (string sub in Directory.EnumerateDirectories(folder))
        {
            RemoveEmptyFolders(sub);
            // Children are pruned first, so a folder holding only empty folders goes too. The game
            // folder itself is never deleted.
            if (!Directory.EnumerateFileSystemEntries(sub).Any())
            {
                Directory.Delete(sub);
            }
        }
    }

    private void Record(string path, string sha256)
    {
        var info = new FileInfo(GamePath(path));
        // Modified is the UTC write time in ticks, and Stale compares it exactly.
        this.installed.Files[path] = new InstalledFile(info.Length, info.LastWriteTimeUtc.Ticks, sha256);
    }

    private void Save()
    {
        JsonFiles.Save(this.installedPath, this.installed, JsonFiles.Default.Installed);
    }

    private string GamePath(string path)
    {
        return Inside(this.game, path);
    }

    private string Staged(string sha256)
    {
        return Inside(this.staging, sha256);
    }

    // Resolves a path against a folder, refusing anything that leads out of it.
    private static string Inside(string folder, string path)
    {
        string root = Path.GetFullPath(folder);
        string full = Path.GetFullPath(Path.Combine(root, path));
        string relative = Path.GetRelativePath(root, full);
        // ".." alone or followed by either separator climbs out; "..foo" is an ordinary name. A
        // rooted path makes Combine drop root, and on Windows another drive yields a rooted
        // relative path, which is refused too.
        if (relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar) || relative.StartsWith(".." + Path.AltDirectorySeparatorChar) || Path.IsPathRooted(relative))
        {
            throw new LauncherException($"The path {path} lies outside {folder}.");
        }

        return full;
    }

    private static string Describe(Manifest manifest)
    {
        return Describe(manifest.Version, manifest.Commit);
    }

    private static string Describe(string? version, string? build)
    {
        // Shows the first seven characters of the commit.
        string? revision = build?[..7];
        return $"IsoDungeons v{version} ({revision})";
    }

}
