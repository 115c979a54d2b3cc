/*
 * Installs and removes a loose replacement for the game's radio DeviceData class file inside the
 * Project Zomboid folder. A replacement is written only when the JAR's own copy of that class
 * matches a known stock build by size and SHA-256. Install and Remove are reached through the
 * argument entry points, which turn any exception into an exit code plus a small error file; both
 * refuse to act while the game is running. Install finds exactly one supported game folder through
 * Steam's registry entries and library index, picks a profile from the JAR, writes the embedded
 * payload through a staged file, and records ownership in a JSON state file that Remove and
 * IsGameIntegrationReady read back. When the JAR signs its DeviceData entry, no payload is written
 * and any recognised loose getter is moved into a backup folder beside the game root instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace LanmeFen.CryoRadio;

internal static class DeviceDataGetterProvisioning
{
    /// <summary>
    /// Zip entry names use forward slashes as stored in the JAR; the backslash form below is for
    /// joining onto a Windows game root, and Remove also checks that a stored target ends with it.
    /// </summary>
    private const string JarTargetEntry =
        "zombie/radio/devices/DeviceData.class";
    private const string TargetRelativePath =
        @"zombie\radio\devices\DeviceData.class";
    /// <summary>
    /// Each profile pairs a stock class (JAR entry size and hash) with the getter payload built for
    /// it and the manifest resource holding that payload. VerifyCompatibleGameJar selects a profile
    /// by the stock pair, while ProfileForGetter and BackUpLooseGetter recognise an on-disk getter
    /// by the getter pair.
    /// </summary>
    private static readonly GetterProfile[] SupportedProfiles =
    {
        new(
            StockBytes: 39_676,
            StockSha256: "e1c6392c268862b74f90402b5779e1aeea3ede5acfbfd1f53d8b8dadf6dbb2d6",
            GetterBytes: 39_727,
            GetterSha256: "33720dd15d4430963a46f5112e2896863b15d9462951d9be2d69bedb54c9556b",
            ResourceName: "LanmeFen.CryoRadio.DeviceData.class"),
        new(
            StockBytes: 39_994,
            StockSha256: "492af532cddfe49908a5f479e2749b8dc08334a6b661ab81eb81892926cdb102",
            GetterBytes: 40_045,
            GetterSha256: "3938d6fa7f4c2fb13f1d80113dd508a2f6ae5cf2065adea33d5caaf3315aad57",
            ResourceName: "LanmeFen.CryoRadio.DeviceData.42.21.class"),
    };

    /// <summary>
    /// Matches a getter hash case-insensitively, so upper-case hex from Convert.ToHexString still
    /// matches. A null hash matches no profile, and SingleOrDefault would throw if two profiles
    /// shared a getter hash.
    /// </summary>
    private static GetterProfile? ProfileForGetter(string? sha) =>
        SupportedProfiles.SingleOrDefault(
            profile => string.Equals(
                profile.GetterSha256,
                sha,
                StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Both files live under the app's local root; the schema value 1 that ReadInstallState demands
    /// is the one Install writes.
    /// </summary>
    private static string StatePath => Path.Combine(
        AppPaths.LocalAppRoot,
        "device-data-getter-install-v1.json");
    private static string ErrorPath => Path.Combine(
        AppPaths.LocalAppRoot,
        "device-data-getter-error.txt");

    /// <summary>
    /// Returns 0 on success and clears any earlier error file. On failure it returns 71 after
    /// writing the exception message for the caller to read.
    /// </summary>
    internal static int InstallFromArguments(string[] args)
    {
        try
        {
            Install();
            DeleteErrorFile();
            return 0;
        }
        catch (Exception exception)
        {
            WriteErrorFile("install", exception);
            return 71;
        }
    }

    /// <summary>
    /// Follows the same pattern as install, but uses 72 as the failure code so a caller can tell
    /// which operation failed.
    /// </summary>
    internal static int RemoveFromArguments(string[] args)
    {
        try
        {
            Remove();
            DeleteErrorFile();
            return 0;
        }
        catch (Exception exception)
        {
            WriteErrorFile("remove", exception);
            return 72;
        }
    }

    /// <summary>
    /// The running-game check comes before discovery and before any file under the game root is
    /// touched; base directories must exist before the state file is written.
    /// </summary>
    private static void Install()
    {
        AppPaths.EnsureBaseDirectories();
        EnsureProjectZomboidClosed();
        InstallAtGameRoot(DiscoverSupportedGameRoot());
    }

    /// <summary>
    /// Returns true only when the JAR matches a stock profile, the state names this exact target
    /// and getter hash, and the file on disk has that getter's size and hash. For a signed JAR it
    /// is true only if no loose class is present. Any exception, including failed discovery or an
    /// unsupported JAR, yields false.
    /// </summary>
    internal static bool IsGameIntegrationReady()
    {
        try
        {
            GetterInstallState? state = TryReadInstallState();
            string gameRoot = state?.game_root ?? string.Empty;
            // Uses the recorded game root while its JAR still exists. Otherwise discovery runs
            // again, which throws (and so returns false) unless exactly one supported installation
            // is found.
            if (string.IsNullOrWhiteSpace(gameRoot) || !File.Exists(
                    Path.Combine(gameRoot, "projectzomboid.jar")))
            {
                gameRoot = DiscoverSupportedGameRoot();
            }
            GetterProfile? profile = VerifyCompatibleGameJar(
                Path.Combine(gameRoot, "projectzomboid.jar"));
            string target = Path.Combine(gameRoot, TargetRelativePath);
            // A null profile means the JAR signs DeviceData, since an unsupported stock class
            // throws instead. Readiness here means no loose getter is left in place.
            if (profile is null) return !File.Exists(target);
            // ReadInstallState has already rejected a blank target_path. GetFullPath normalises
            // both sides so differently written forms of the same path still compare equal.
            if (state is null || !string.Equals(
                    Path.GetFullPath(state.target_path!),
                    Path.GetFullPath(target),
                    StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(
                    state.getter_sha256,
                    profile.GetterSha256,
                    StringComparison.OrdinalIgnoreCase)) return false;
            VerifyFile(
                target,
                profile.GetterBytes,
                profile.GetterSha256,
                "Installed DeviceData getter");
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns null without changes when the loose class or the JAR is missing, the JAR lacks the
    /// entry, or the JAR does not sign DeviceData. Otherwise it requires the game to be closed and
    /// returns the path the loose getter was moved to.
    /// </summary>
    internal static string? PrepareForGameLaunch(string gameRoot)
    {
        string jar = Path.Combine(gameRoot, "projectzomboid.jar");
        if (!File.Exists(Path.Combine(gameRoot, TargetRelativePath)) ||
            !File.Exists(jar)) return null;
        using var archive = ZipFile.OpenRead(jar);
        if (archive.GetEntry(JarTargetEntry) is null ||
            !HasSignedDeviceData(archive)) return null;
        EnsureProjectZomboidClosed();
        return BackUpLooseGetter(gameRoot);
    }

    private static string? BackUpLooseGetter(string gameRoot)
    {
        // Normalising and trimming the root lets the upward walk below end on a string equal to
        // it. For example, C:\G\PZ\ becomes C:\G\PZ, which is what GetDirectoryName yields from
        // C:\G\PZ\zombie.
        gameRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(gameRoot));
        string target = Path.Combine(gameRoot, TargetRelativePath);
        if (!File.Exists(target)) return null;
        // Backups go to a sibling of the game root, named by appending a suffix, so they sit
        // outside the game folder.
        string backupRoot = gameRoot + "-CryoRadio-Backups";
        try
        {
            string current = target;
            // Checks the class file, then devices, radio, zombie, and finally the root itself,
            // refusing any reparse point on the way so the move below is not made through a link.
            while (true)
            {
                RejectReparsePoint(current);
                if (string.Equals(current, gameRoot, StringComparison.OrdinalIgnoreCase))
                    break;
                current = Path.GetDirectoryName(current)!;
            }
            using FileStream input = new(
                target,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Delete);
            // The size test runs first so only files with a profile's getter length are hashed;
            // the hash reads the open stream from its start.
            bool known = SupportedProfiles.Any(
                    candidate => candidate.GetterBytes == input.Length) &&
                ProfileForGetter(Convert.ToHexString(
                    SHA256.HashData(input))) is not null;
            if (!known)
            {
                // An unrecognised loose class is left where it is, and the exception stops the
                // caller.
                throw new InvalidDataException(
                    "CryoRadio left an unrecognized DeviceData.class in " +
                    "place: " + target);
            }
            Directory.CreateDirectory(backupRoot);
            RejectReparsePoint(backupRoot);
            // A new GUID per backup keeps earlier backups, since File.Move without overwrite would
            // fail on an existing name.
            string backup = Path.Combine(
                backupRoot,
                $"DeviceData-{Guid.NewGuid():N}.class.bak");
            File.Move(target, backup);
            return backup;
        }
        catch (FileNotFoundException) when (!File.Exists(target))
        {
            return null;
        }
    }

    /// <summary>
    /// Throws when the path has the reparse-point attribute. File.GetAttributes itself throws for a
    /// missing path.
    /// </summary>
    private static void RejectReparsePoint(string path)
    {
        if ((File.GetAttributes(path) &
             FileAttributes.ReparsePoint) != 0)
        {
            throw new IOException(
                "CryoRadio could not safely back up the radio patch " +
                "through a link: " + path);
        }
    }

    /// <summary>
    /// For a signed JAR this only moves any known loose getter aside. Otherwise there are three
    /// cases: no target writes a fresh file and claims ownership; a target already matching this
    /// profile is only verified and recorded; a target from another profile is replaced while its
    /// old bytes are kept for rollback.
    /// </summary>
    private static void InstallAtGameRoot(string gameRoot)
    {
        string jar = Path.Combine(gameRoot, "projectzomboid.jar");
        GetterProfile? profile = VerifyCompatibleGameJar(jar);
        if (profile is null)
        {
            BackUpLooseGetter(gameRoot);
            return;
        }
        byte[] getterBytes = ReadAndVerifyPayload(profile);
        string target = Path.Combine(gameRoot, TargetRelativePath);
        GetterInstallState? existingState = TryReadInstallState();
        byte[]? previousTargetBytes = null;
        // Becomes the inverse of target_existed_before_command in the state, which Remove uses to
        // decide whether to delete the file.
        bool receiverOwnsTarget = false;
        bool wroteTarget = false;
        bool stagedCreated = false;
        // The staged file sits beside the target so the final move is a rename within one
        // directory.
        string staged = target + ".cryoradio-installing";
        if (File.Exists(target))
        {
            string existingSha = GetSha256(target);
            GetterProfile? existingProfile = ProfileForGetter(existingSha);
            // A loose class whose hash matches no profile is never overwritten.
            if (existingProfile is null)
            {
                throw new InvalidDataException(
                    "A different loose DeviceData.class already exists. " +
                    "CryoRadio will not overwrite an unknown class. Path: " +
                    target + "; SHA-256: " + existingSha);
            }
            VerifyFile(
                target,
                existingProfile.GetterBytes,
                existingProfile.GetterSha256,
                "Existing DeviceData getter");
            // An existing getter counts as owned only if the state says an install created it at
            // the same path with the same hash. Otherwise it is recorded as pre-existing and
            // Remove will leave it.
            receiverOwnsTarget = StateShowsReceiverOwnership(
                existingState,
                target,
                existingSha);
            // Both profiles come from the same array, so a difference means an upgrade between
            // builds. The old bytes are kept for the change check and for rollback.
            if (existingProfile != profile)
            {
                previousTargetBytes = File.ReadAllBytes(target);
            }
        }
        try
        {
            // Skipped when the target already holds this profile's getter; then only verification
            // and the state write run.
            if (!File.Exists(target) || previousTargetBytes is not null)
            {
                Directory.CreateDirectory(
                    Path.GetDirectoryName(target)!);
                // CreateNew throws if a staged file already exists. stagedCreated is set only
                // after creation, so the finally block never deletes a staged file this call did
                // not make.
                using (FileStream output = new(
                           staged,
                           FileMode.CreateNew,
                           FileAccess.Write,
                           FileShare.None))
                {
                    stagedCreated = true;
                    output.Write(getterBytes);
                }
                VerifyFile(
                    staged,
                    profile.GetterBytes,
                    profile.GetterSha256,
                    "Staged DeviceData getter");
                // Re-reads the target right before replacing it and aborts the upgrade if its
                // bytes differ from those captured earlier.
                if (previousTargetBytes is not null &&
                    !File.ReadAllBytes(target).SequenceEqual(
                        previousTargetBytes))
                {
                    throw new IOException(
                        "DeviceData getter changed during upgrade.");
                }
                // Overwrite is used only for an upgrade; for a fresh install the move throws if a
                // target appeared in the meantime.
                File.Move(staged, target, overwrite: previousTargetBytes is not null);
                wroteTarget = true;
                // Ownership is claimed only for a fresh install; an upgrade keeps whatever the
                // earlier state showed.
                if (previousTargetBytes is null)
                {
                    receiverOwnsTarget = true;
                }
            }
            VerifyFile(
                target,
                profile.GetterBytes,
                profile.GetterSha256,
                "Installed DeviceData getter");
            // The state is written only after the final verification of the installed target.
            WriteJsonAtomically(
                StatePath,
                new GetterInstallState
                {
                    schema = 1,
                    installed_at =
                        DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    receiver_version =
                        "0.5.15-unified-pz-dayz-r22-" +
                        "signed-game-compatibility",
                    game_root = gameRoot,
                    game_jar_sha256 = GetSha256(jar),
                    target_path = target,
                    getter_sha256 = profile.GetterSha256,
                    target_existed_before_command =
                        !receiverOwnsTarget,
                });
        }
        catch
        {
            // Rolls back only if this call wrote the target and it still holds the new getter, so
            // a file changed by anything else is left alone. A fresh install is deleted; an
            // upgrade gets its previous bytes back through the staged path.
            if (wroteTarget && File.Exists(target) &&
                string.Equals(
                    GetSha256(target),
                    profile.GetterSha256,
                    StringComparison.OrdinalIgnoreCase))
            {
                if (previousTargetBytes is null)
                {
                    File.Delete(target);
                }
                else
                {
                    File.WriteAllBytes(staged, previousTargetBytes);
                    File.Move(staged, target, overwrite: true);
                }
            }
            throw;
        }
        finally
        {
            // Runs after the rethrow as well, removing a staged file left by a failed write or
            // verification.
            if (stagedCreated && File.Exists(staged))
                File.Delete(staged);
        }
    }

    private static void Remove()
    {
        AppPaths.EnsureBaseDirectories();
        EnsureProjectZomboidClosed();
        // With no state file nothing is recorded as installed, so removal succeeds without
        // changes.
        if (!File.Exists(StatePath)) return;
        GetterInstallState state = ReadInstallState();
        string target = Path.GetFullPath(state.target_path!);
        // Only a path ending in the game's relative class path is ever deleted, whatever the state
        // file claims.
        if (!target.EndsWith(TargetRelativePath, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "Stored DeviceData target path is unsafe.");
        }
        // A getter that was present before install stays on disk; only the state record is
        // dropped.
        if (state.target_existed_before_command)
        {
            File.Delete(StatePath);
            return;
        }
        // If the target is already gone, only the state file is deleted. If it is present, it is
        // deleted only when its hash is the recorded one; on a mismatch the state is kept and the
        // call throws.
        if (File.Exists(target))
        {
            string currentSha = GetSha256(target);
            if (!string.Equals(
                    currentSha,
                    state.getter_sha256,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    "CryoRadio will not remove a DeviceData.class that " +
                        "does not match its exact installed getter. " +
                        "Path: " + target + "; SHA-256: " + currentSha);
            }
            File.Delete(target);
            if (File.Exists(target))
                throw new IOException("DeviceData getter remained after removal.");
        }
        File.Delete(StatePath);
    }

    /// <summary>
    /// Any read or validation failure counts as no state, so callers treat an existing getter as
    /// not owned.
    /// </summary>
    private static GetterInstallState? TryReadInstallState()
    {
        try
        {
            return File.Exists(StatePath)
                ? ReadInstallState()
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Throws for a JSON null, a schema other than 1, a blank target path, or a getter hash no
    /// profile knows. Default deserialization matches property names case-sensitively against the
    /// lower-case names in GetterInstallState.
    /// </summary>
    private static GetterInstallState ReadInstallState()
    {
        GetterInstallState state = JsonSerializer.Deserialize<GetterInstallState>(
                File.ReadAllText(StatePath, Encoding.UTF8)) ??
            throw new InvalidDataException(
                "DeviceData getter state is invalid.");
        if (state.schema != 1 ||
            string.IsNullOrWhiteSpace(state.target_path) ||
            ProfileForGetter(state.getter_sha256) is null)
        {
            throw new InvalidDataException(
                "DeviceData getter state has an unsupported or invalid " +
                    "schema.");
        }
        return state;
    }

    /// <summary>
    /// Returns true only when the state says an install created the file, at the same normalised
    /// path, with the expected hash. A path GetFullPath cannot handle yields false.
    /// </summary>
    private static bool StateShowsReceiverOwnership(
        GetterInstallState? state,
        string target,
        string expectedSha)
    {
        if (state is null || state.target_existed_before_command ||
            string.IsNullOrWhiteSpace(state.target_path) ||
            !string.Equals(
                state.getter_sha256,
                expectedSha,
                StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        try
        {
            return string.Equals(
                Path.GetFullPath(state.target_path),
                Path.GetFullPath(target),
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Looks for ProjectZomboid under steamapps\common in each library and collects every JAR that
    /// fails verification along with its error message. A signed JAR returns null without throwing,
    /// so it counts as supported here.
    /// </summary>
    private static string DiscoverSupportedGameRoot()
    {
        List<string> libraries = DiscoverSteamLibraryRoots();
        List<string> supportedRoots = [];
        List<string> rejectedRoots = [];
        foreach (string library in libraries)
        {
            string root = Path.Combine(
                library,
                "steamapps",
                "common",
                "ProjectZomboid");
            string jar = Path.Combine(root, "projectzomboid.jar");
            if (!File.Exists(jar))
                continue;
            try
            {
                VerifyCompatibleGameJar(jar);
                if (!supportedRoots.Contains(
                        root,
                        StringComparer.OrdinalIgnoreCase))
                {
                    supportedRoots.Add(root);
                }
            }
            catch (Exception exception)
            {
                rejectedRoots.Add(
                    jar + "|" + exception.Message);
            }
        }
        // Exactly one supported root is returned. With several it throws rather than choose, and
        // with none the message lists the rejected JARs or says none was found.
        if (supportedRoots.Count == 1)
            return supportedRoots[0];
        if (supportedRoots.Count > 1)
        {
            throw new InvalidDataException(
                "More than one supported Project Zomboid installation was " +
                    "found. CryoRadio will not select one by guesswork: " +
                    string.Join("; ", supportedRoots));
        }
        string rejected = rejectedRoots.Count == 0
            ? "No Project Zomboid installation was found in discovered " +
              "Steam libraries."
            : "Unsupported Project Zomboid installations: " +
              string.Join("; ", rejectedRoots);
        throw new DirectoryNotFoundException(
            "The supported Project Zomboid installation could not be " +
            "found. " + rejected);
    }

    /// <summary>
    /// Steam roots come from the user's SteamPath and the folder of SteamExe, from the machine
    /// InstallPath in both registry views, and from the default Program Files folders. Each root
    /// that exists is itself a library, as is every "path" value in its
    /// steamapps\libraryfolders.vdf.
    /// </summary>
    internal static List<string> DiscoverSteamLibraryRoots()
    {
        List<string> steamRoots = [];
        using (RegistryKey? user = Registry.CurrentUser.OpenSubKey(
                   @"Software\Valve\Steam"))
        {
            AddDirectoryCandidate(
                steamRoots,
                user?.GetValue("SteamPath") as string);
            string? executable = user?.GetValue("SteamExe") as string;
            if (!string.IsNullOrWhiteSpace(executable))
            {
                AddDirectoryCandidate(
                    steamRoots,
                    Path.GetDirectoryName(
                        executable.Replace('/', '\\')));
            }
        }
        foreach (RegistryView view in new[]
                     { RegistryView.Registry64, RegistryView.Registry32 })
        {
            using RegistryKey machine = RegistryKey.OpenBaseKey(
                RegistryHive.LocalMachine,
                view);
            using RegistryKey? steam = machine.OpenSubKey(
                @"Software\Valve\Steam");
            AddDirectoryCandidate(
                steamRoots,
                steam?.GetValue("InstallPath") as string);
        }
        AddDirectoryCandidate(
            steamRoots,
            Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.ProgramFilesX86),
                "Steam"));
        AddDirectoryCandidate(
            steamRoots,
            Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.ProgramFiles),
                "Steam"));

        List<string> libraries = [];
        foreach (string steamRoot in steamRoots)
        {
            if (!Directory.Exists(steamRoot)) continue;
            AddDirectoryCandidate(libraries, steamRoot);
            string index = Path.Combine(
                steamRoot,
                "steamapps",
                "libraryfolders.vdf");
            if (!File.Exists(index)) continue;
            string text = File.ReadAllText(index, Encoding.UTF8);
            // Matches "path", whitespace, then a quoted value. For example, "path"
            // "D:\\SteamLibrary" captures D:\\SteamLibrary, which the replacements below turn into
            // D:\SteamLibrary.
            foreach (Match match in Regex.Matches(
                         text,
                         "\\\"path\\\"\\s+\\\"(?<path>[^\\\"]+)\\\"",
                         RegexOptions.CultureInvariant | RegexOptions.IgnoreCase))
            {
                string value = match.Groups["path"].Value
                    .Replace("\\\\", "\\")
                    .Replace("\\/", "/");
                AddDirectoryCandidate(libraries, value);
            }
        }
        return libraries;
    }

    /// <summary>
    /// Turns forward slashes into backslashes, makes the path absolute and trims trailing
    /// backslashes, so C:\Steam\ and C:/Steam end up as one entry. Blank or invalid values are
    /// dropped silently.
    /// </summary>
    private static void AddDirectoryCandidate(
        List<string> values,
        string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        string full;
        try
        {
            full = Path.GetFullPath(
                    value.Replace('/', '\\'))
                .TrimEnd('\\');
        }
        catch
        {
            return;
        }
        if (!values.Contains(full, StringComparer.OrdinalIgnoreCase))
            values.Add(full);
    }

    /// <summary>
    /// Gathers every process under either name as name:id for the error message. Each Process
    /// object is disposed in a finally block even if reading it fails.
    /// </summary>
    private static void EnsureProjectZomboidClosed()
    {
        string[] names = { "ProjectZomboid64", "ProjectZomboid" };
        List<string> running = [];
        foreach (string name in names)
        {
            foreach (Process process in Process.GetProcessesByName(name))
            {
                try { running.Add($"{process.ProcessName}:{process.Id}"); }
                finally { process.Dispose(); }
            }
        }
        if (running.Count > 0)
        {
            throw new InvalidOperationException(
                "Close Project Zomboid before installing or removing the " +
                    "CryoRadio DeviceData getter. Running processes: " +
                    string.Join(", ", running));
        }
    }

    /// <summary>
    /// Checks the embedded payload's size and then its hash before anything is written, so a
    /// damaged resource fails before game files change.
    /// </summary>
    private static byte[] ReadAndVerifyPayload(GetterProfile profile)
    {
        using Stream stream = typeof(DeviceDataGetterProvisioning).Assembly
            .GetManifestResourceStream(profile.ResourceName) ??
            throw new FileNotFoundException(
                "The embedded DeviceData getter payload is missing.");
        using MemoryStream memory = new();
        stream.CopyTo(memory);
        byte[] bytes = memory.ToArray();
        if (bytes.Length != profile.GetterBytes)
        {
            throw new InvalidDataException(
                "The embedded DeviceData getter payload has unexpected " +
                    $"size: {bytes.Length} bytes.");
        }
        string sha = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        if (!string.Equals(
                sha,
                profile.GetterSha256,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "The embedded DeviceData getter payload has unexpected " +
                    "SHA-256: " + sha);
        }
        return bytes;
    }

    private sealed record GetterProfile(
        long StockBytes,
        string StockSha256,
        long GetterBytes,
        string GetterSha256,
        string ResourceName);

    /// <summary>
    /// Returns null when the JAR signs DeviceData, returns the profile when the entry matches a
    /// stock size and hash, and throws otherwise. The open sharing flags allow reading a JAR that
    /// another process holds for writing or deletion.
    /// </summary>
    private static GetterProfile? VerifyCompatibleGameJar(string path)
    {
        if (!File.Exists(path))
            throw new FileNotFoundException(
                "Project Zomboid JAR is missing.",
                path);
        using FileStream stream = new(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete);
        using ZipArchive archive = new(
            stream,
            ZipArchiveMode.Read,
            leaveOpen: false);
        List<ZipArchiveEntry> matches = [];
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            if (string.Equals(
                    entry.FullName,
                    JarTargetEntry,
                    StringComparison.Ordinal))
            {
                matches.Add(entry);
            }
        }
        // Requires exactly one entry with this exact ordinal name; a missing or duplicated entry
        // throws.
        if (matches.Count != 1)
        {
            throw new InvalidDataException(
                $"Expected exactly one {JarTargetEntry} entry; " +
                    $"found {matches.Count}.");
        }
        ZipArchiveEntry targetEntry = matches[0];
        // The cap of 1,048,576 bytes applies to the entry's declared uncompressed length and is
        // checked before hashing.
        if (targetEntry.Length > 1_048_576)
        {
            throw new InvalidDataException(
                "DeviceData.class exceeds the supported size limit.");
        }
        // The signature check comes before hashing, so a signed JAR yields null even if its entry
        // matches no stock profile.
        if (HasSignedDeviceData(archive))
            return null;
        using Stream entryStream = targetEntry.Open();
        string sha = Convert.ToHexString(
                SHA256.HashData(entryStream))
            .ToLowerInvariant();
        GetterProfile? profile = SupportedProfiles.SingleOrDefault(
            candidate => candidate.StockBytes == targetEntry.Length &&
                string.Equals(
                    candidate.StockSha256,
                    sha,
                    StringComparison.OrdinalIgnoreCase));
        if (profile is null)
        {
            throw new InvalidDataException(
                "Project Zomboid DeviceData.class is not a supported " +
                    $"stock class. Found {targetEntry.Length} bytes; " +
                    $"SHA-256={sha}. CryoRadio requires a compatibility " +
                    "update for this game build.");
        }
        return profile;
    }

    /// <summary>
    /// Counts as signed only if both META-INF/PROJECTZ.SF and META-INF/PROJECTZ.EC exist and a line
    /// of the .SF equals the DeviceData Name line exactly.
    /// </summary>
    private static bool HasSignedDeviceData(ZipArchive archive)
    {
        ZipArchiveEntry? signature =
            archive.GetEntry("META-INF/PROJECTZ.SF");
        if (signature is null ||
            archive.GetEntry("META-INF/PROJECTZ.EC") is null)
            return false;
        using StreamReader reader = new(signature.Open());
        while (reader.ReadLine() is { } line)
        {
            if (line == "Name: zombie/radio/devices/DeviceData.class")
                return true;
        }
        return false;
    }

    /// <summary>
    /// Checks size first, then hash. The label starts each error message so callers can tell which
    /// file failed.
    /// </summary>
    private static void VerifyFile(
        string path,
        long expectedBytes,
        string expectedSha,
        string label)
    {
        if (!File.Exists(path))
            throw new FileNotFoundException(label + " is missing.", path);
        FileInfo info = new(path);
        if (info.Length != expectedBytes)
        {
            throw new InvalidDataException(
                $"{label} has unexpected size: {info.Length} bytes.");
        }
        string sha = GetSha256(path);
        if (!string.Equals(sha, expectedSha, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                label + " has unexpected SHA-256: " + sha);
        }
    }

    /// <summary>
    /// Returns lower-case hex; comparisons elsewhere are case-insensitive anyway. The sharing flags
    /// let it hash a file that others hold open.
    /// </summary>
    private static string GetSha256(string path)
    {
        using FileStream stream = new(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete);
        return Convert.ToHexString(SHA256.HashData(stream))
            .ToLowerInvariant();
    }

    /// <summary>
    /// Serialized property names are these lower-case member names; installed_at holds Unix
    /// milliseconds.
    /// </summary>
    private sealed class GetterInstallState
    {
        public int schema { get; init; }
        public long installed_at { get; init; }
        public string? receiver_version { get; init; }
        public string? game_root { get; init; }
        public string? game_jar_sha256 { get; init; }
        public string? target_path { get; init; }
        public string? getter_sha256 { get; init; }
        public bool target_existed_before_command { get; init; }
    }

    /// <summary>
    /// Writes to a .tmp file and moves it over the target, so a reader sees either the old file or
    /// the complete new one. Any leftover .tmp file is deleted first; the encoding writes no BOM
    /// and throws on invalid characters.
    /// </summary>
    private static void WriteJsonAtomically(string path, object value)
    {
        Directory.CreateDirectory(
            Path.GetDirectoryName(path) ??
            throw new InvalidOperationException(
                "JSON state has no parent directory."));
        string temporary = path + ".tmp";
        File.Delete(temporary);
        string json = JsonSerializer.Serialize(
            value,
            new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(
            temporary,
            json,
            new UTF8Encoding(false, true));
        File.Move(temporary, path, overwrite: true);
    }

    /// <summary>
    /// Replaces the error file with the operation and message. Any failure while writing it is
    /// swallowed so the exit code is still returned.
    /// </summary>
    private static void WriteErrorFile(
        string operation,
        Exception exception)
    {
        try
        {
            AppPaths.EnsureBaseDirectories();
            File.WriteAllText(
                ErrorPath,
                $"operation={operation}{Environment.NewLine}" +
                    $"message={exception.Message}{Environment.NewLine}",
                new UTF8Encoding(false));
        }
        catch
        {
        }
    }

    /// <summary>
    /// A failure to delete the error file is ignored.
    /// </summary>
    private static void DeleteErrorFile()
    {
        try { File.Delete(ErrorPath); } catch { }
    }
}
