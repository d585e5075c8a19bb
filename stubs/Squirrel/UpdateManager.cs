// Stand-in for Squirrel (not served): no update server is rebuilt, so no release is ever found and nothing is fetched.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Squirrel
{
    public class SemanticVersion
    {
        public SemanticVersion(Version version)
        {
            Version = version;
        }

        public Version Version { get; }
    }

    public class ReleaseEntry
    {
        public ReleaseEntry(SemanticVersion version)
        {
            Version = version;
        }

        public SemanticVersion Version { get; }
    }

    public class UpdateInfo
    {
        public UpdateInfo(ReleaseEntry futureReleaseEntry, List<ReleaseEntry> releasesToApply)
        {
            FutureReleaseEntry = futureReleaseEntry;
            ReleasesToApply = releasesToApply;
        }

        /// <summary>
        /// The release an update would reach; with nothing to apply it is the running version.
        /// </summary>
        public ReleaseEntry FutureReleaseEntry { get; }

        public List<ReleaseEntry> ReleasesToApply { get; }
    }

    /// <summary>
    /// Takes the update address but never calls it.
    /// </summary>
    public class UpdateManager : IDisposable
    {
        public UpdateManager(string url)
        {
        }

        /// <summary>
        /// Finds no releases: ReleasesToApply is empty and FutureReleaseEntry is the running
        /// program's version.
        /// </summary>
        public Task<UpdateInfo> CheckForUpdate()
        {
            var entry = System.Reflection.Assembly.GetEntryAssembly();
            var current = new ReleaseEntry(new SemanticVersion(entry == null ? new Version(0, 0, 0) : entry.GetName().Version));
            return Task.FromResult(new UpdateInfo(current, new List<ReleaseEntry>()));
        }

        /// <summary>
        /// There is nothing to download, so this does nothing.
        /// </summary>
        public Task UpdateApp()
        {
            return Task.FromResult(0);
        }

        /// <summary>
        /// No update was installed, so there is nothing to restart into.
        /// </summary>
        public static void RestartApp()
        {
        }

        public void Dispose()
        {
        }
    }
}
