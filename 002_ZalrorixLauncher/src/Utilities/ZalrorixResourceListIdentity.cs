/*
 * Tells whether two resource lists describe the same downloads. Their version keys must match
 * ordinally, and the sets built from all four zip collections must be equal. Each set entry is the
 * resource type, upper-cased pre-download file name, upper-cased hash and size, so order and
 * duplicates are ignored. Any null list, collection or entry, or a file name that cannot be
 * derived, makes the answer false, even when both sides share the same defect.
 */
using Zalrorix.Launcher.Models;

namespace Zalrorix.Launcher.Utilities;

internal static class ZalrorixResourceListIdentity
{
    internal static bool AreEquivalent(ZalrorixResourceList? left, ZalrorixResourceList? right)
    {
        if (left is null
            || right is null
            || !string.Equals(left.VersionKey, right.VersionKey, StringComparison.Ordinal))
        {
            return false;
        }

        if (!TryBuildIdentity(left, out var leftIdentity)
            || !TryBuildIdentity(right, out var rightIdentity))
        {
            return false;
        }

        return leftIdentity.SetEquals(rightIdentity);
    }

    private static bool TryBuildIdentity(
        ZalrorixResourceList resourceList,
        out HashSet<(ZalrorixResourceType Type, string FileName, string Hash, long Size)> identity)
    {
        identity = [];
        return TryAddResources(identity, ZalrorixResourceType.Assets, resourceList.AssetsZip)
            && TryAddResources(identity, ZalrorixResourceType.ClientStatic, resourceList.ClientStaticZip)
            && TryAddResources(identity, ZalrorixResourceType.Dll, resourceList.DllZip)
            && TryAddResources(identity, ZalrorixResourceType.RawFile, resourceList.RawFileZip);
    }

    private static bool TryAddResources(
        HashSet<(ZalrorixResourceType Type, string FileName, string Hash, long Size)> identity,
        ZalrorixResourceType type,
        IReadOnlyCollection<ZalrorixResourceZipInfo>? resources)
    {
        if (resources is null)
        {
            return false;
        }

        foreach (var resource in resources)
        {
            if (resource is null || !TryGetFileName(resource, out var fileName))
            {
                return false;
            }

            // The type is part of the key, so the same file listed under Assets and under Dll
            // counts as two entries. For example, "a.zip" with hash "ab" listed twice adds only
            // one entry.
            identity.Add((
                type,
                fileName.ToUpperInvariant(),
                NormalizeHash(resource.Hash),
                resource.Size));
        }

        return true;
    }

    private static bool TryGetFileName(ZalrorixResourceZipInfo resource, out string? fileName)
    {
        try
        {
            fileName = ResourceZipUtilities.GetPreDownloadFileName(resource);
            return true;
        }
        catch (Exception)
        {
            fileName = null;
            return false;
        }
    }

    private static string NormalizeHash(string? hash)
    {
        // Null and whitespace hashes both become empty, so they compare equal to each other.
        return string.IsNullOrWhiteSpace(hash)
            ? string.Empty
            : hash.ToUpperInvariant();
    }
}
