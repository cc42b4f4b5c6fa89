/*
 * Queries a GraphQL firmware service for a lens product's firmware releases and turns the
 * responses into SteppedFirmwareInfo or FirmwareInfo objects. Every query gets its own 30-second
 * cancellation token. Each public method catches any exception, logs it and returns a default
 * result instead of throwing. A direct version lookup that comes back without a download URL falls
 * back to fetching all releases and picking the nearest version at or above the device's. The
 * mapping helpers replace every missing field with an empty string, so callers never see null
 * strings from them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LensControlService.CloudConnectivity.GraphQl;
using DataModel = LensControlService.CloudConnectivity.GraphQl.DataModel;
using LensControlService.Utilities;
using Microsoft.Extensions.Logging;

namespace LensControlService.DfuExecution;

public sealed class FirmwareVersionGetter : IFirmwareVersionGetter
{
    /// <summary>
    /// When this span passes, the token cancels the query, and the public methods' catch blocks
    /// turn the resulting exception into a default result.
    /// </summary>
    private static readonly TimeSpan defaultTimeout = TimeSpan.FromSeconds(30);

    private readonly ILogger<FirmwareVersionGetter> logger;
    private readonly IGraphQlQuery graphQlQuery;

    public FirmwareVersionGetter(
        ILogger<FirmwareVersionGetter> logger,
        IGraphQlQuery graphQlQuery)
    {
        this.logger = logger;
        this.graphQlQuery = graphQlQuery;
    }
        
    /// <summary>
    /// Passes an empty string as the target version to the stepped query. On any failure it returns
    /// a newly constructed SteppedFirmwareInfo.
    /// </summary>
    public async Task<SteppedFirmwareInfo> TryGetNewerSteppedFirmwareVersion(string lensProductId, string currentFirmwareVersion)
    {
        logger.LogDebug("TryGetNewerSteppedFirmwareVersion() lensProductId: {LensProductId}, currentFirmwareVersion: {CurrentFirmwareVersion}", lensProductId, currentFirmwareVersion);

        try
        {
            DataModel.FirmwareResponse? firmwareResponse = await graphQlQuery.GetSteppedFirmwareInfoAsync(lensProductId, currentFirmwareVersion, "", CreateTimeoutToken())
                .ConfigureAwait(false);
            logger.LogDebug("Got response from GetSteppedFirmwareInfoAsync()");
                
            // A null response or a missing stepped section passes null on, and
            // MapToSteppedFirmwareInfo then fills each string with "" and the step list with an
            // empty list.
            DataModel.GetSteppedProductSoftwareByDeviceId? stepped = firmwareResponse?.GetSteppedProductSoftwareByDeviceId;

            return MapToSteppedFirmwareInfo(stepped);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error in TryGetNewerSteppedFirmwareVersion()");
            return new SteppedFirmwareInfo();
        }
    }

    /// <summary>
    /// Returns every release of the product paired with the version the service reports as
    /// available, or an empty list and "" on failure.
    /// </summary>
    public async Task<(List<FirmwareInfo>, string)> GetAvailableFirmwareVersions(string lensProductId)
    {
        logger.LogDebug("GetAvailableFirmwareVersions() lensProductId: {LensProductId}", lensProductId);

        try
        {
            DataModel.FirmwareResponse? firmwareResponse = await graphQlQuery.GetAllFirmwareVersionsAsync(lensProductId, CreateTimeoutToken())
                .ConfigureAwait(false);
            logger.LogDebug("Got response from GetAllFirmwareVersionsAsync()");

            // Each edge maps to one FirmwareInfo in response order. A null at any level of the
            // chain yields an empty list rather than null.
            List<FirmwareInfo> firmwareInfoList = firmwareResponse?.HardwareProduct?.SoftwareReleases?.Edges?
                .Select(MapToFirmwareInfo)
                .ToList() ?? [];

            string availableVersion = firmwareResponse?.HardwareProduct?.AvailableProductSoftware?.Version ?? "";

            return (firmwareInfoList, availableVersion);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error in GetAvailableFirmwareVersions()");
            return ([], "");
        }
    }

    /// <summary>
    /// Runs in one of two modes. Direct mode looks up firmwareVersion itself and ignores
    /// targetVersion. Stepped mode asks for the upgrade path from firmwareVersion toward
    /// targetVersion.
    /// </summary>
    public async Task<SteppedFirmwareInfo> GetFirmwareInfoByVersion(string lensProductId, string firmwareVersion, string targetVersion, bool isDirectVersionLookup = false)
    {
        logger.LogDebug("GetFirmwareInfoByVersion() lensProductId: {LensProductId}, firmwareVersion: {FirmwareVersion}, targetVersion: {TargetVersion}, isDirectVersionLookup: {IsDirectVersionLookup}", lensProductId, firmwareVersion, targetVersion, isDirectVersionLookup);

        try
        {
            if (isDirectVersionLookup)
            {
                DataModel.FirmwareResponse? firmwareResponse = await graphQlQuery.GetFirmwareInfoByVersionAsync(lensProductId, firmwareVersion, CreateTimeoutToken())
                    .ConfigureAwait(false);
                logger.LogDebug("Received direct firmware info for Lens product id: {LensProductId}", lensProductId);

                // Only the first edge is used. No edges gives null, which the next line replaces
                // with a default instance.
                SteppedFirmwareInfo? directInfo = firmwareResponse?.HardwareProduct?.SoftwareReleases?.Edges?
                    .Select(MapEdgeToSteppedFirmwareInfo)
                    .FirstOrDefault();

                directInfo ??= new SteppedFirmwareInfo();

                // If direct lookup didn't find a matching edge (no download URL),
                // fall back to the nearest available version among all releases
                if (string.IsNullOrWhiteSpace(directInfo.Url))
                {
                    // The fallback issues a second query, and any exception from it reaches the
                    // catch block below.
                    return await GetFirmwareInfoByPrefixAsync(lensProductId, firmwareVersion)
                        .ConfigureAwait(false);
                }

                return directInfo;
            }
            else
            {
                DataModel.FirmwareResponse? firmwareResponse = await graphQlQuery.GetSteppedFirmwareInfoAsync(lensProductId, firmwareVersion, targetVersion, CreateTimeoutToken())
                    .ConfigureAwait(false);
                logger.LogDebug("Received stepped firmware info for Lens product id: {LensProductId}", lensProductId);

                DataModel.GetSteppedProductSoftwareByDeviceId? stepped = firmwareResponse?.GetSteppedProductSoftwareByDeviceId;

                return MapToSteppedFirmwareInfo(stepped);
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error in GetFirmwareInfoByVersion()");
            return new SteppedFirmwareInfo();
        }
    }

    /// <summary>
    /// Fallback when the exact version query returns no downloadable model.
    /// Fetches ALL firmware versions for the product (GetAllFirmwareVersionsAsync) and picks the
    /// nearest newer version.
    ///
    /// This handles the common case where the device reports an intermediate version
    /// (e.g. "2.23.5.44") between tracked releases ("2.23.5.30" → "2.23.5.70"), so no exact
    /// match exists in the targeted query but a higher release is available.
    ///
    /// Returns the firmware info for the nearest version found, or an empty result if none found.
    /// </summary>
    private async Task<SteppedFirmwareInfo> GetFirmwareInfoByPrefixAsync(string lensProductId, string firmwareVersion)
    {
        logger.LogDebug("Direct firmware lookup returned no result for version {FirmwareVersion}, attempting progressive prefix-based fallback for LensProductId: {LensProductId}", firmwareVersion, lensProductId);
        
        // A null anywhere in this chain leaves edges null, which is handled the same way as an
        // empty list.
        List<DataModel.Edge>? edges = (await graphQlQuery.GetAllFirmwareVersionsAsync(lensProductId, CreateTimeoutToken()).ConfigureAwait(false))
            ?.HardwareProduct?.SoftwareReleases?.Edges;

        if (edges == null || edges.Count == 0)
        {
            logger.LogDebug("No firmware versions available for LensProductId: {LensProductId}", lensProductId);
            return new SteppedFirmwareInfo();
        }

        DataModel.Edge? nearestEdge = FindNearestNewerEdge(edges, firmwareVersion);

        if (nearestEdge != null)
        {
            logger.LogInformation("Matched firmware version \"{MatchedVersion}\" (nearest >= \"{DeviceVersion}\") for LensProductId: {LensProductId}", 
                nearestEdge.Node?.Version, firmwareVersion, lensProductId);
            // Maps with the same node-based helper as the direct path, so callers get the same
            // field layout from either route.
            return MapEdgeToSteppedFirmwareInfo(nearestEdge);
        }

        logger.LogDebug("No firmware version found for LensProductId: {LensProductId}, device version: {FirmwareVersion}", lensProductId, firmwareVersion);
        return new SteppedFirmwareInfo();
    }

    /// <summary>
    /// Finds the edge with the smallest version that is >= <paramref name="deviceVersion"/>.
    /// When no version is >= the device version, returns the edge whose version comparison
    /// against the device version has the smallest absolute value.
    /// </summary>
    private static DataModel.Edge? FindNearestNewerEdge(List<DataModel.Edge> edges, string deviceVersion)
    {
        // Holds the lowest version that compares at or above the device version.
        DataModel.Edge? bestNewer = null;
        // Fallback pick, used only when no candidate is at or above the device version.
        DataModel.Edge? bestByAbsoluteDiff = null;

        foreach (DataModel.Edge edge in edges)
        {
            string? candidateVersion = edge.Node?.Version;
            // Blank versions are skipped here. Both trackers therefore only ever hold edges with
            // non-blank versions, which is what lets the later Node!.Version! dereferences hold.
            if (string.IsNullOrWhiteSpace(candidateVersion))
                continue;

            try
            {
                int cmp = VersionsHelper.Compare(candidateVersion, deviceVersion);

                if (cmp >= 0)
                {
                    if (bestNewer == null || VersionsHelper.Compare(candidateVersion, bestNewer.Node!.Version!) < 0)
                        bestNewer = edge;
                }

                // Track closest by absolute difference (handles both sides of the device version)
                if (bestByAbsoluteDiff == null)
                {
                    // The first edge whose version compares without error seeds the fallback
                    // tracker.
                    bestByAbsoluteDiff = edge;
                }
                else
                {
                    int absDiff = Math.Abs(cmp);
                    int currentAbsDiff = Math.Abs(VersionsHelper.Compare(bestByAbsoluteDiff.Node!.Version!, deviceVersion));
                    // Replacement needs a strictly smaller difference, so on a tie the earlier
                    // edge stays.
                    if (absDiff < currentAbsDiff)
                        bestByAbsoluteDiff = edge;
                }
            }
            catch (ArgumentException)
            {
                // Skip edges with unparseable versions
            }
        }

        // A newer-or-equal match always wins. The result is null only when no edge had a non-blank
        // version that compared without an ArgumentException.
        return bestNewer ?? bestByAbsoluteDiff;
    }

    /// <summary>
    /// Creates a new source on each call, so every query gets the full timeout regardless of
    /// earlier calls.
    /// </summary>
    private static CancellationToken CreateTimeoutToken()
    {
        var cts = new CancellationTokenSource();
        cts.CancelAfter(defaultTimeout);
        return cts.Token;
    }

    /// <summary>
    /// Maps an edge to SteppedFirmwareInfo using the node's version instead of the edge's productSoftware version.
    /// Used for GetFirmwareInfoByVersion() responses.
    /// </summary>
    private static SteppedFirmwareInfo MapEdgeToSteppedFirmwareInfo(DataModel.Edge edge)
    {
        // The null-conditional access tolerates a null entry in the edge list.
        DataModel.Node? node = edge?.Node;

        return new SteppedFirmwareInfo
        {
            Id = node?.Id ?? "",
            Version = node?.Version ?? "",
            Url = node?.ProductBuild?.ArchiveUrl ?? "",
            ReleaseNotes = node?.ProductBuild?.Rules?.ReleaseNotes ?? "",
        };
    }

    /// <summary>
    /// Unlike the edge mapper, Version comes from the product build, while the product software's
    /// own version goes to ProductSoftwareVersion.
    /// </summary>
    private static SteppedFirmwareInfo MapToSteppedFirmwareInfo(DataModel.GetSteppedProductSoftwareByDeviceId? stepped)
    {
        DataModel.ProductBuild? build = stepped?.ProductSoftware?.ProductBuild;

        return new SteppedFirmwareInfo
        {
            Id = stepped?.ProductSoftware?.Id ?? "",
            ProductSoftwareVersion = stepped?.ProductSoftware?.Version ?? "",
            Version = build?.Version ?? "",
            Url = build?.ArchiveUrl ?? "",
            ReleaseNotes = build?.Rules?.ReleaseNotes ?? "",
            SteppedVersionList = stepped?.SteppedUpgradeVersionList ?? [],
        };
    }

    /// <summary>
    /// Uses the same node fields as MapEdgeToSteppedFirmwareInfo but produces a FirmwareInfo for
    /// the release listing.
    /// </summary>
    private static FirmwareInfo MapToFirmwareInfo(DataModel.Edge edge)
    {
        DataModel.Node? node = edge?.Node;

        return new FirmwareInfo
        {
            Id = node?.Id ?? "",
            Version = node?.Version ?? "",
            Url = node?.ProductBuild?.ArchiveUrl ?? "",
            ReleaseNotes = node?.ProductBuild?.Rules?.ReleaseNotes ?? "",
        };
    }
}
