/*
 * Wraps a GraphQL client with typed cloud calls for firmware lookups, product catalog data and
 * images, device registration, client credentials, key exchange, tenant invitations, call
 * analytics, public IP and global settings. Each public method builds a request text with its
 * variables, then goes through ExecuteQueryAsync, ExecuteMutationAsync or
 * ExecuteRegistrationMutationAsync. Those executors pause while the cloud is flagged unavailable,
 * run the send under one of two Polly retry policies, turn GraphQL errors into
 * GraphQlQueryException and deserialize the data node into the requested model. Query results are
 * read from and written to an injected memory cache keyed from the request, while mutations bypass
 * it. Cloud availability is shared state: bus events flip a volatile flag and a
 * ManualResetEventSlim that every executor checks before sending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using GraphQL;
using GraphQL.Client.Abstractions;
using GraphQL.Client.Http;
using LensControlService.CloudConnectivity.GraphQl.DataModel;
using LensControlService.CloudConnectivity.GraphQl.DataModel.ClientCredentialsFromTenantTokenModel;
using LensControlService.CloudConnectivity.GraphQl.DataModel.ExchangePublicKeyModel;
using static LensControlService.CloudConnectivity.GraphQl.DataModel.RegisteredDeviceModel;
using LensControlService.CloudConnectivity.GraphQl.MemoryCache;
using LensControlService.Events;
using LensControlService.Interfaces;
using LensControlService.Utilities;
using LensControlService.Utilities.ConfigurationOptions;
using LensControlService.Utilities.Json;
using LensControlService.Utilities.Logging;
using LensControlService.Utilities.Retry;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Polly;
using Polly.Retry;

namespace LensControlService.CloudConnectivity.GraphQl
{
    /// <summary>
    /// Service that performs GraphQl queries to cloud.
    /// </summary>
    public sealed class GraphQlQuery : IGraphQlQuery, IDisposable
    {
        /// <summary>
        /// Base delay in seconds given to the backoff planner for both policies. The constructor
        /// forces it to 1.0 when configuration gives zero or a negative value.
        /// </summary>
        private readonly double retryInterval;
        private readonly ILogger<GraphQlQuery> logger;
        private readonly IGraphQLClient graphQLClient;
        /// <summary>
        /// Read once from the channel provider and sent as a query variable by the firmware
        /// lookups. When it is non-null, those lookups may repeat the query with a null channel.
        /// </summary>
        private readonly string? releaseChannel;
        private readonly LensOptions lensOptions;
        /// <summary>
        /// ExecuteQueryAsync reads and writes entries here under a key generated from the request.
        /// The mutation executors never touch it.
        /// </summary>
        private readonly ITrackableMemoryCache cache;
        private readonly ISubscription subscription;
        /// <summary>
        /// Cancelled in Dispose to stop the background subscription loop started in the
        /// constructor.
        /// </summary>
        private readonly CancellationTokenSource eventLoopCancellation = new ();
        /// <summary>
        /// Read without a lock by all three executors and by WaitForAvailabilityAsync, and written
        /// only by the bus handlers. volatile keeps those reads from seeing a stale value when the
        /// handlers run on the event-loop thread.
        /// </summary>
        private volatile bool isCloudAvailable = true;
        /// <summary>
        /// Starts signalled to match isCloudAvailable starting as true, so no request waits until a
        /// CloudUnavailable event resets it.
        /// </summary>
        private readonly ManualResetEventSlim availabilityEvent = new(true);
        /// <summary>
        /// Selected when a caller passes useLoginPolicy true: device registration, end-user
        /// registration, client credentials, key exchange and the registration executor. It is
        /// built from GraphQlLoginRetryWindowInHours.
        /// </summary>
        private readonly AsyncRetryPolicy<GraphQLResponse<object>> loginRetryPolicy;
        /// <summary>
        /// Selected by every other query and mutation. It is built from
        /// GraphQlGeneralRetryWindowInHours, with all other settings the same as the login policy.
        /// </summary>
        private readonly AsyncRetryPolicy<GraphQLResponse<object>> generalRetryPolicy;

        /// <summary>
        /// Raised from the retry callback with the failure's message, once for each scheduled
        /// retry. Subscribers therefore hear about transient failures while the call is still
        /// retrying. It is not raised for errors classified as permanent, because those never
        /// schedule a retry.
        /// </summary>
        public event Action<string>? QueryFailed;

        /// <summary>
        /// Constructor for GraphqlQuery
        /// </summary>
        public GraphQlQuery(
            ILogger<GraphQlQuery> logger,
            IOptions<LensOptions> lensOptions,
            IGraphQLClient graphQLClient,
            IChannelProvider channelProvider,
            ITrackableMemoryCache cache,
            IBus eventBus)
        {
            this.logger = logger;
            this.graphQLClient = graphQLClient;
            this.cache = cache;
            releaseChannel = channelProvider.Channel;
            this.lensOptions = lensOptions.Value;

            // Subscribe to cloud availability events
            subscription = eventBus.Subscribe(nameof(GraphQlQuery));
            // Both handlers are registered before the background loop below starts waiting, so the
            // loop has them from its first delivered event. Together they keep isCloudAvailable
            // and availabilityEvent in step.
            subscription.RegisterBlocking<CloudAvailable>(OnCloudAvailable);
            subscription.RegisterBlocking<CloudUnavailable>(OnCloudUnavailable);

            // Start async event loop in background
            _ = Task.Run(async () => await subscription.WaitForEventsAsync(eventLoopCancellation.Token));

            retryInterval = this.lensOptions.GraphQlRetryIntervalInSeconds;
            if (retryInterval <= 0)
            {
                retryInterval = 1.0; // sensible minimum
            }

            // retryInterval must already hold its final value here, because BuildRetryPolicy reads
            // the field as the planner's base delay. The per-attempt timeout is only logged by the
            // builder and is not applied by the policy itself.
            int timeoutInSeconds = this.lensOptions.GraphQlTimeoutInSeconds;
            // Two separate policy instances are built from the same options, so a login call and a
            // general call each follow their own retry schedule.
            loginRetryPolicy = BuildRetryPolicy(timeoutInSeconds, this.lensOptions.GraphQlLoginRetryWindowInHours, "Login");
            generalRetryPolicy = BuildRetryPolicy(timeoutInSeconds, this.lensOptions.GraphQlGeneralRetryWindowInHours, "General");
        }

        /// <summary>
        /// Turns LensOptions into a Polly retry policy over GraphQLResponse&lt;object&gt;. The
        /// planner's list decides both how many retries run and the base delay before each one, and
        /// random jitter is added on top. Responses with only non-permanent GraphQL errors, and
        /// exceptions without a permanent message, are retried. Anything classified as permanent
        /// ends the attempt at once.
        /// </summary>
        private AsyncRetryPolicy<GraphQLResponse<object>> BuildRetryPolicy(int timeoutSeconds, double retryWindowHours, string policyName)
        {
            double cap = lensOptions.GraphQlMaxBackoffSeconds;
            // Unset or non-positive values fall back to defaults: a 600-second backoff cap and a
            // 168-hour (7-day) retry window.
            if (cap <= 0) cap = 600; // default 10 minutes cap
            if (retryWindowHours <= 0) retryWindowHours = 24 * 7; // fallback 7 days

            TimeSpan finalWindow = TimeSpan.FromHours(retryWindowHours);

            // A non-positive exponent becomes 2.0, and a negative jitter maximum becomes 0, which
            // disables jitter entirely.
            double exponent = lensOptions.GraphQlBackoffExponent <= 0 ? 2.0 : lensOptions.GraphQlBackoffExponent;
            int jitterMaxMs = lensOptions.GraphQlRetryJitterMaxMilliseconds < 0 ? 0 : lensOptions.GraphQlRetryJitterMaxMilliseconds;

            // The cap is never below 5 seconds. For example, a configured cap of 3 becomes 5,
            // while an unset cap becomes 600 and stays 600.
            double capSeconds = Math.Max(cap, 5.0);
            var planner = new ExponentialRetryWindowPlanner(
                baseDelaySeconds: retryInterval,
                exponent: exponent,
                capSeconds: capSeconds,
                window: finalWindow);

            // The plan is materialized once and captured by the delay lambda below. The retry
            // count equals the number of planned entries, and the logged cumulative delay comes
            // from the last entry. An empty plan gives 0 retries and 0 seconds, so the call is
            // attempted exactly once.
            var retryDelayList = planner.GetPlan().ToList();
            int computedRetryCount = retryDelayList.Count;
            var cumulativeDelay = retryDelayList.Any() ? retryDelayList[^1].CumulativeDelaySeconds : 0;

            logger.LogDebug("Configured {PolicyName} GraphQL retry policy: baseInterval={BaseInterval}s exponent={Exponent} cap={Cap}s retries={Retries} cumulativeDelaySeconds={CumulativeDelay}s timeoutPerAttempt={Timeout}s targetWindowHours={WindowHours} jitterMaxMs={JitterMax}",
                policyName, retryInterval, exponent, capSeconds, computedRetryCount, Math.Round(cumulativeDelay, 2), timeoutSeconds, retryWindowHours, jitterMaxMs);

            // Result predicate: returning true means retry. A response is retried only when it has
            // errors and none of them is classified as permanent, so a single permanent error
            // among several stops retries for the whole response.
            return Policy.HandleResult<GraphQLResponse<object>>(response =>
            {
                if (response.Errors == null || response.Errors.Length == 0)
                {
                    // An error-free response is a success and goes straight back to the executor.
                    return false;
                }

                foreach (var graphQLError in response.Errors)
                {
                    if (GraphQlErrorMessages.IsPermanentError(graphQLError.Message, out PermanentErrorType? errorType))
                    {
                        // Maps the classified type to a word for the log only. A null or
                        // unrecognised type is logged as "unknown".
                        string errorTypeString = errorType switch
                        {
                            PermanentErrorType.Authentication => "authentication",
                            PermanentErrorType.NotFound => "not found",
                            PermanentErrorType.Validation => "validation",
                            _ => "unknown"
                        };

                        logger.LogInformation("Detected permanent {ErrorType} error in GraphQL response, will not retry: {ErrorMessage}",
                            errorTypeString, graphQLError.Message);
                        // Returning false hands the error response back to the executor, where
                        // ThrowIfResponseHasErrors converts it into a GraphQlQueryException.
                        return false;
                    }
                }

                logger.LogTrace("GraphQL response contains transient errors, will retry with exponential backoff");
                return true;
            })
            .Or<Exception>(ex =>
            {
                // Exceptions are classified by message text, the same way as response errors. This
                // also covers GraphQlQueryException and plain exceptions thrown inside the
                // delegate of ExecuteRegistrationMutationAsync.
                if (GraphQlErrorMessages.IsPermanentError(ex.Message, out PermanentErrorType? errorType))
                {
                    string errorTypeString = errorType switch
                    {
                        PermanentErrorType.Authentication => "authentication",
                        PermanentErrorType.NotFound => "not found",
                        PermanentErrorType.Validation => "validation",
                        _ => "unknown"
                    };

                    logger.LogError(ex, "Detected permanent {ErrorType} error in exception, will not retry: {ErrorMessage}",
                        errorTypeString, ex.Message);
                    return false;
                }

                // Every exception whose message is not classified as permanent is retried,
                // including transport failures and the transient registration errors raised by the
                // registration executor.
                return true;
            })
            .WaitAndRetryAsync(
                computedRetryCount,
                attempt => {
                    // Map attempt number to planned base delay (attempt starts at 1)
                    int index = attempt - 1;
                    // Polly numbers retries from 1, so retry 1 waits
                    // retryDelayList[0].DelayBeforeAttempt. With a planned delay of 4 s and
                    // jitterMaxMs 500, the wait falls between 4.0 s and about 4.5 s.
                    TimeSpan baseDelay = index < retryDelayList.Count
                        ? retryDelayList[index].DelayBeforeAttempt
                        : TimeSpan.FromSeconds(capSeconds);
                    // Add random jitter (0..jitterMaxMs)
                    TimeSpan jitter = jitterMaxMs > 0
                        ? TimeSpan.FromMilliseconds(Jitterer.Next(0, jitterMaxMs))
                        : TimeSpan.Zero;
                    // Because jitter is drawn separately for each retry, concurrent callers that
                    // fail together spread out their next attempts.
                    return baseDelay + jitter;
                },
                (response, timeSpan, attempt, context) =>
                {
                    // For result-triggered retries response.Exception is null, so a placeholder
                    // exception carries the log message and the QueryFailed text.
                    var exception = response.Exception ?? new Exception("GraphQL response contains errors");
                    // For HTTP failures this adds the server's body to the log line, which helps
                    // tell transport problems from GraphQL-level errors.
                    var responseContent = GetExceptionContent(exception);
                    // context.OperationKey is the query or mutation id the executors pass in
                    // through new Context(id), so every retry line can be matched to its starting
                    // log line.
                    logger.LogError(exception,
                        "[{QueryOrMutationId}] Retry {Attempt}/{MaxAttempts} scheduled after {Delay}s (cap={Cap}s base={Base}s exponent={Exponent} windowHours={WindowHours} jitterMaxMs={JitterMax}) due to {ExceptionMessage} {ExceptionContent}",
                        context.OperationKey,
                        attempt,
                        computedRetryCount,
                        Math.Round(timeSpan.TotalSeconds, 2),
                        capSeconds,
                        retryInterval,
                        exponent,
                        retryWindowHours,
                        jitterMaxMs,
                        exception.Message,
                        responseContent);
                    // Invoked after logging and before Polly waits, on whatever thread runs the
                    // retry.
                    QueryFailed?.Invoke(exception.Message);
                });
        }

        /// <summary>
        /// Returns the body text only for GraphQLHttpRequestException, which may be null when that
        /// exception carries no content. Every other exception type yields a fixed placeholder
        /// string.
        /// </summary>
        private static string? GetExceptionContent(Exception exception)
        {
            return exception is GraphQLHttpRequestException httpRequestException
                ? httpRequestException.Content?.ToString()
                : "No content available";
        }

        /// <summary>
        /// Fetches per-app call durations for the current user in the given tenant, in daily
        /// increments over timeStart to timeEnd. It goes through the cached query path with the
        /// general policy.
        /// </summary>
        public async Task<CallDurationResponse> GetCallUsageAsync(
            string jwt,
            string tenantId,
            DateTime timeStart,
            DateTime timeEnd,
            CancellationToken cancellationToken)
        {
            // The Authentication property carries a Bearer value built from jwt, letting this
            // request authenticate as the user rather than as the device.
            var query = new GraphQLHttpRequestWithAuthSupport
            {
                Authentication = new AuthenticationHeaderValue("Bearer", jwt),
                Query = @"query CallDuration($tenantId: ID!, $timeRange: TimeRange!) {
            tenant(id: $tenantId) {
                analytics {
                    callDuration(
                        timeRange: $timeRange,
                        increment: DAY,
                        filterCurrentUser: true
                    ) {
                        byApp {
                            appName
                            timeSeries {
                                totalSeconds
                                datetime
                            }
                            totalSeconds
                        }
                    }
                }
            }
        }",
                Variables = new
                {
                    tenantId,
                    timeRange = new
                    {
                        start = timeStart,
                        end = timeEnd
                    }
                }
            };

            return await ExecuteQueryAsync<CallDurationResponse>(query, cancellationToken);
        }

        /// <inheritdoc />
        public async Task<FirmwareResponse> GetNewestFirmwareVersionAsync(string? pid, CancellationToken cancellationToken)
        {
            // Asks for the newest software available for the hardware product in the configured
            // release channel.
            var query = new GraphQLRequest
            {
                Query = @"query HardwareProduct($id: ID!, $releaseChannel: String) {
            hardwareProduct(id: $id) {
                availableProductSoftware(releaseChannel: $releaseChannel) {
                    id
                    version
                    productBuild {
                        archiveUrl
                        rules {
                            releaseNotes
                        }
                    }
                }
            }
        }",
                Variables = new { id = pid, releaseChannel }
            };

            // The first query uses releaseChannel as configured, which may already be null.
            FirmwareResponse? firmware = await ExecuteQueryAsync<FirmwareResponse>(query, cancellationToken);

            // fallback execution
            // if the software has a releaseChannel but it cannot be found, we execute a new query 
            // without the releaseChannel value. the next available value will be returned
            if (firmware.HardwareProduct.AvailableProductSoftware == null && releaseChannel != null)
            {
                // Reached only when a channel was set and the server returned no available
                // software for it. The query text is identical and only the channel variable is
                // nulled.
                logger.LogDebug("Fallback execution of GetNewestFirmwareVersionAsync for pid: {Pid}", pid);
                query = new GraphQLRequest
                {
                    Query = @"query HardwareProduct($id: ID!, $releaseChannel: String) {
            hardwareProduct(id: $id) {
                availableProductSoftware(releaseChannel: $releaseChannel) {
                    id
                    version
                    productBuild {
                        archiveUrl
                        rules {
                            releaseNotes
                        }
                    }
                }
            }
        }",
                    Variables = new { id = pid, releaseChannel = (string?)null }
                };

                // Replaces the first result. If the channel-less query also finds nothing, the
                // response is returned with AvailableProductSoftware still null.
                firmware = await ExecuteQueryAsync<FirmwareResponse>(query, cancellationToken);
            }

            // Uses null-conditionals so the log line itself cannot throw on a missing product or
            // software.
            logger.LogDebug("Result for latest software for pid: {Pid} is version: {Version}", pid, firmware.HardwareProduct?.AvailableProductSoftware?.Version);

            return firmware;
        }

        /// <summary>
        /// Asks the server for the stepped upgrade from currentVersion toward targetVersion,
        /// including the version list and whether the target was explicit or software was found.
        /// </summary>
        public async Task<FirmwareResponse> GetSteppedFirmwareInfoAsync(string? pid, string currentVersion, string targetVersion, CancellationToken cancellationToken)
        {
            var query = new GraphQLRequest
            {
                Query = @"query GetSteppedProductSoftwareByDeviceId(
                $pid: String!,
                $currentVersion: String,
                $targetVersion: String,
                $releaseChannel: String
                ) {
                getSteppedProductSoftwareByDeviceId(
                    query: {
                        pid: $pid
                        currentVersion: $currentVersion
                        targetVersion: $targetVersion
                        releaseChannel: $releaseChannel
                        }
                        )
                    {
                    productSoftware {
                    id
                    version
                    productBuild {
                        archiveUrl
                        version
                        url
                        rules {
                        document
                        releaseNotes
                        }
                    }
                    }
                    steppedUpgradeVersionList
                    isExplicitTarget
                    foundSoftware
                }
               }",
                Variables = new { pid, currentVersion, targetVersion, releaseChannel }
            };

            FirmwareResponse firmware = await ExecuteQueryAsync<FirmwareResponse>(query, cancellationToken);

            // The fallback runs only when the server returned a payload with no productSoftware
            // and FoundSoftware false, and a channel was used. A null payload, or FoundSoftware
            // true without software, returns the first result as is.
            if (firmware?.GetSteppedProductSoftwareByDeviceId?.ProductSoftware == null &&
                firmware.GetSteppedProductSoftwareByDeviceId != null &&
                !firmware.GetSteppedProductSoftwareByDeviceId.FoundSoftware &&
                releaseChannel != null)
            {
                query = new GraphQLRequest
                {
                    Query = @"query GetSteppedProductSoftwareByDeviceId(
                $pid: String!,
                $currentVersion: String,
                $targetVersion: String,
                $releaseChannel: String
                ) {
                getSteppedProductSoftwareByDeviceId(
                    query: {
                        pid: $pid
                        currentVersion: $currentVersion
                        targetVersion: $targetVersion
                        releaseChannel: $releaseChannel
                        }
                        )
                    {
                    productSoftware {
                    id
                    version
                    productBuild {
                        archiveUrl
                        version
                        url
                        rules {
                        document
                        releaseNotes
                        }
                    }
                    }
                    steppedUpgradeVersionList
                    isExplicitTarget
                    foundSoftware
                }
               }",
                    Variables = new { pid, currentVersion, targetVersion, releaseChannel = (string?)null }
                };

                // The repeat keeps pid and both versions and differs only in the null channel, so
                // the server can answer from outside the configured channel.
                firmware = await ExecuteQueryAsync<FirmwareResponse>(query, cancellationToken);
            }

            return firmware;
        }

        /// <summary>
        /// Sends the device's component names and versions, with pid and version, and asks the
        /// server for the matched firmware version.
        /// </summary>
        public async Task<MatchedFirmwareResponse?> GetMatchedFirmwareVersionAsync(List<DeviceComponentInput> deviceComponentsJson, string? pid, string? version, CancellationToken cancellationToken)
        {
            // Only Name and Version are copied into anonymous objects, so the variables serialize
            // as name/version pairs under deviceComponents.components.
            var mappedComponents = deviceComponentsJson.Select(component => new
            {
                name = component.Name,
                version = component.Version
            }).ToList();

            var query = new GraphQLRequest
            {
                Query = @"query GetSoftServeMatchedVersion(
            $deviceComponents: DeviceComponents,
            $pid: String!,
            $version: String
            ) {
                getSoftServeMatchedVersion(
                    query: {
                    deviceComponents: $deviceComponents,
                    pid: $pid,
                    version: $version
                    }
                )
                }",
                Variables = new
                {
                    deviceComponents = new { components = mappedComponents },
                    pid,
                    version
                }
            };

            // The result goes through the query path, so an identical later request may be
            // answered from the cache.
            MatchedFirmwareResponse? firmware = await ExecuteQueryAsync<MatchedFirmwareResponse>(query, cancellationToken);

            return firmware;
        }

        /// <summary>
        /// Collects every software release of the product by following cursor pages of 50 until the
        /// server reports no next page. The first page's response object is returned with all later
        /// pages' edges appended to its list.
        /// </summary>
        public async Task<FirmwareResponse> GetAllFirmwareVersionsAsync(string pid, CancellationToken cancellationToken)
        {
            // finalResult stays null until the first page arrives, endCursor starts null to
            // request the first page, and firstIteration limits the channel fallback to that page.
            FirmwareResponse? finalResult = null;
            string? endCursor = null;
            bool firstIteration = true;

            FirmwareResponse response;

            do
            {
                var request = new GraphQLRequest
                {
                    Query = @"query HardwareProducts($id: ID!, $cursor: Cursor, $releaseChannel: String) {
            hardwareProduct(id: $id) {
                softwareReleases(
                    params: {
                        limit: 50
                        cursor: $cursor
                    }
                ) {
                    pageInfo {
                        endCursor
                        hasNextPage
                    }
                    edges {
                        node {
                            id
                            version
                            productBuild {
                                archiveUrl
                                rules {
                                    releaseNotes
                                    document
                                }
                            }
                        }
                    }
                }
                availableProductSoftware(releaseChannel: $releaseChannel) {
                    version
                }
            }
        }",
                    Variables = new { id = pid, cursor = endCursor, releaseChannel }
                };

                // Each page is a separate query, so each page goes through the cache and the retry
                // policy on its own.
                response = await ExecuteQueryAsync<FirmwareResponse>(request, cancellationToken);

                // fallback execution
                // if the software has a releaseChannel but it cannot be found, we execute a new query 
                // without the releaseChannel value. the next available value will be returned
                if (firstIteration && response.HardwareProduct.AvailableProductSoftware == null && releaseChannel != null)
                {
                    logger.LogDebug("Fallback execution of GetAllFirmwareVersionsAsync for pid: {Pid}", pid);
                    request = new GraphQLRequest
                    {
                        Query = @"query HardwareProducts($id: ID!, $cursor: Cursor, $releaseChannel: String) {
            hardwareProduct(id: $id) {
                softwareReleases(
                    params: {
                        limit: 50
                        cursor: $cursor
                    }
                ) {
                    pageInfo {
                        endCursor
                        hasNextPage
                    }
                    edges {
                        node {
                            id
                            version
                            productBuild {
                                archiveUrl
                                rules {
                                    releaseNotes
                                    document
                                }
                            }
                        }
                    }
                }
                availableProductSoftware(releaseChannel: $releaseChannel) {
                    version
                }
            }
        }",
                        Variables = new { id = pid, cursor = endCursor, releaseChannel = (string?)null }
                    };
                    response = await ExecuteQueryAsync<FirmwareResponse>(request, cancellationToken);
                }

                // The cursor is read before merging so the next loop pass requests the page after
                // this one.
                endCursor = response.HardwareProduct.SoftwareReleases.PageInfo.EndCursor;

                if (finalResult == null)
                {
                    // The first page's object becomes the result, so its availableProductSoftware
                    // and pageInfo are the ones the caller sees.
                    finalResult = response;
                }
                else
                {
                    // Later pages contribute only their edges, and their pageInfo is used solely
                    // to continue the loop.
                    finalResult.HardwareProduct.SoftwareReleases.Edges.AddRange(response.HardwareProduct.SoftwareReleases.Edges);
                }

                // Cleared after the first page so later pages skip the fallback check.
                firstIteration = false;

            } while (response.HardwareProduct.SoftwareReleases.PageInfo.HasNextPage);

            // When the first page reports no next page, the loop runs once and this is the single
            // response.
            return finalResult;
        }

        /// <summary>
        /// Looks up one release by exact version match through an EQUAL filter on the version
        /// field.
        /// </summary>
        public async Task<FirmwareResponse> GetFirmwareInfoByVersionAsync(string pid, string? firmwareVersion, CancellationToken cancellationToken)
        {
            var query = new GraphQLRequest
            {
                Query = @"query HardwareProducts($id: ID!, $version: String!) {
            hardwareProduct(id: $id) {
                softwareReleases(
                    params: {
                        filter: [
                            { value: $version, field: version, comparisonOperator: EQUAL }
                        ]
                    }
                ) {
                    edges {
                        node {
                            id
                            version
                            productBuild {
                                archiveUrl
                                rules {
                                    releaseNotes
                                }
                            }
                        }
                    }
                }
            }
        }",
                Variables = new { id = pid, version = firmwareVersion }
            };

            return await ExecuteQueryAsync<FirmwareResponse>(query, cancellationToken);
        }

        public async Task<FirmwareResponse> GetMetadataRulesJsonDocumentForFirmwareVersionAsync(string pid, string? firmwareVersion, CancellationToken cancellationToken)
        {
            // Same filter as GetFirmwareInfoByVersionAsync, but only the version and rules
            // document are requested.
            var query = new GraphQLRequest()
            {
                Query = @"query HardwareProducts($id: ID!, $version: String!) {
            hardwareProduct(id: $id) {
                softwareReleases(
                    params: {
                        filter: [
                            { value: $version, field: version, comparisonOperator: EQUAL }
                        ]
                    }
                ) {
                    edges {
                        node {
                            version
                            productBuild {
                                rules {
                                    document
                                }
                            }
                        }
                    }
                }}}",
                Variables = new { id = pid, version = firmwareVersion }
            };

            return await ExecuteQueryAsync<FirmwareResponse>(query, cancellationToken);
        }

        public async Task<RootGetMyIp> GetMyPublicIpAsync(CancellationToken cancellationToken)
        {
            // Takes no variables, so every call produces the same request and can be answered from
            // the cache after the first success.
            var query = new GraphQLRequest
            {
                Query = @"query {
            getMyIp {
                ip
            }
        }"
            };

            return await ExecuteQueryAsync<RootGetMyIp>(query, cancellationToken);
        }

        /// <inheritdoc />
        public async Task<RegisteredDeviceModelRootObject> RegisterDeviceAsync(string deviceId,
            string deviceName, string sipMailbox, string token, string tenantToken, string roomType, CancellationToken cancellationToken)
        {
            // Registers the device with the device and tenant tokens supplied. Being a mutation,
            // it is never cached.
            var query = new GraphQLRequest
            {
                Query = @"mutation registerMTRDevice($deviceId: String!, $deviceName: String!, $sipMailbox: String!, $token: String!, $tenantToken: String!, $roomType: String!) {
            registerMTRDevice(device: { deviceId: $deviceId, deviceName: $deviceName, sipMailbox: $sipMailbox, token: $token, tenantToken: $tenantToken, roomType: $roomType}) {
                error
                success
                deviceId
                deviceKey
                idScope
                tenantId
            }
        }",
                Variables = new { deviceId, deviceName, sipMailbox, token, tenantToken, roomType }
            };

            // Uses the login policy, so its retry window is GraphQlLoginRetryWindowInHours instead
            // of the general one.
            return await ExecuteMutationAsync<RegisteredDeviceModelRootObject>(query, cancellationToken, useLoginPolicy: true);
        }

        /// <summary>
        /// Fetches the product name, guide links, up to 50 images, and model dates with supporting
        /// clients. Cancellation and GraphQlQueryException are logged and turned into a null
        /// return, while any other exception type reaches the caller.
        /// </summary>
        public async Task<ProductCatalogResponse?> GetDeviceCatalogDataAsync(string pid, CancellationToken cancellationToken)
        {
            try
            {
                var query = new GraphQLRequest
                {
                    Query = @"query HardwareProduct($hardwareProductId: ID!, $parameters: CatalogImageConnectionParams!) {
            hardwareProduct(id: $hardwareProductId) {
                name
                metadata {
                    quickStartUrl
                    userGuideUrl
                }
                productImages(params: $parameters) {
                    edges {
                        node {
                            url
                            tags {
                                key
                                value
                            }
                        }
                    }
                }
                hardwareModel {
                    launchDate
                    endOfLifeDate
                    supportedByClients {
                          productId
                          version
                        }
                } 
            }
        }",
                    Variables = new { hardwareProductId = pid, parameters = new { limit = 50 } }
                };

                var productResponse = await ExecuteQueryAsync<ProductCatalogResponse>(query, cancellationToken);

                // A missing name is only logged as an error, and the response is still returned to
                // the caller.
                if (productResponse.HardwareProduct.Name == null)
                {
                    logger.LogError("GetDeviceCatalogDataAsync failed for pid: {Pid}", pid);
                }
                else
                {
                    logger.LogDebug("Result name for device with pid: {Pid} is: {Name}", pid, productResponse.HardwareProduct.Name);
                }

                return productResponse;
            }
            catch (OperationCanceledException)
            {
                logger.LogDebug("GetDeviceCatalogDataAsync timed out for device with LensProductId: {Pid}", pid);
            }
            catch (GraphQlQueryException ex)
            {
                logger.LogError(ex, "GetDeviceCatalogDataAsync error executing query: {Error}", ex.Message);
            }

            // Reached only after one of the two catches above, so null means cancelled or failed.
            return null;
        }

        /// <summary>
        /// Registers an end-user device with a tenant token through the registration executor. That
        /// executor can also retry a response whose payload reports failure.
        /// </summary>
        public async Task<DataModel.RegisteredEndUserDeviceForTenantModel.RegisteredEndUserDeviceForTenantModelRootObject> RegisterEndUserDeviceForTenantAsync(string deviceId, string tenantToken, CancellationToken cancellationToken)
        {
            var query = new GraphQLRequest
            {
                Query = @"mutation registerEndUserDeviceForTenant($deviceId: String, $tenantToken: String) {
            registerEndUserDeviceForTenant(registerRequest: { deviceId: $deviceId, tenantToken: $tenantToken }) {
                success
                error
                deviceId
                deviceKey
                idScope
                tenantId
            }
        }",
                Variables = new { deviceId, tenantToken }
            };

            return await ExecuteRegistrationMutationAsync<DataModel.RegisteredEndUserDeviceForTenantModel.RegisteredEndUserDeviceForTenantModelRootObject>(query, response =>
            {
                // The extractor treats a null response or a null payload as not successful. The
                // executor decides from the error text whether that failure is retried.
                bool success = response?.RegisterEndUserDeviceForTenant?.Success == true;
                string? error = response?.RegisterEndUserDeviceForTenant?.Error;
                return (success, error);
            }, cancellationToken);
        }

        /// <summary>
        /// Registers an end-user device as the user identified by jwt, under the login policy.
        /// Unlike the tenant-token variant, a payload that reports failure is returned without
        /// retry.
        /// </summary>
        public async Task<DataModel.RegisteredEndUserDeviceModel.RegisteredEndUserDeviceModelRootObject> RegisterEndUserDeviceAsync(
            string jwt, string deviceId, string tenantId,
            CancellationToken cancellationToken)
        {
            var query = new GraphQLHttpRequestWithAuthSupport
            {
                Authentication = new AuthenticationHeaderValue("Bearer", jwt),
                Query = @"mutation registerEndUserDevice($deviceId: String, $tenantId: String) {
            registerEndUserDevice(device: { deviceId: $deviceId, tenantId: $tenantId }) {
                success
                error
                deviceId
                deviceKey
                idScope
                tenantId
            }
        }",
                Variables = new { deviceId, tenantId }
            };

            return await ExecuteMutationAsync<DataModel.RegisteredEndUserDeviceModel.RegisteredEndUserDeviceModelRootObject>(query, cancellationToken, useLoginPolicy: true);
        }

        public async Task<ClientCredentialsFromTenantTokenModelRootObject> ClientCredentialsFromTenantTokenAsync(
            string tenantToken, CancellationToken cancellationToken)
        {
            // Exchanges a tenant token for a client id and secret. As a mutation, the result is
            // never cached.
            var query = new GraphQLRequest
            {
                Query = @"mutation clientCredentialsFromTenantToken($tenantToken: String!) {
            clientCredentialsFromTenantToken(tenantToken: $tenantToken) {
                id
                secret
            }
        }",
                Variables = new { tenantToken }
            };

            return await ExecuteMutationAsync<ClientCredentialsFromTenantTokenModelRootObject>(query, cancellationToken, useLoginPolicy: true);
        }

        public async Task<ExchangePublicKeyModelRootObject> ExchangePublicKeyAsync(
            string clientVector, string clientPublicKey, string userOID, string tenantToken, CancellationToken cancellationToken)
        {
            // Sends the client's public key and vector with the user id and tenant token, and
            // returns the server's key, vector and success flag. It uses the login policy.
            var query = new GraphQLRequest
            {
                Query = @"mutation exchangePublicKey($clientVector: String!, $clientPublicKey: String!, $userOID: String!, $tenantToken: String!) {
            exchangePublicKey(clientVector: $clientVector, clientPublicKey: $clientPublicKey, userOID: $userOID, tenantToken: $tenantToken) {
                success
                serverPublicKey
                serverVector
            }
        }",
                Variables = new { clientVector, clientPublicKey, userOID, tenantToken }
            };

            return await ExecuteMutationAsync<ExchangePublicKeyModelRootObject>(query, cancellationToken, useLoginPolicy: true);
        }

        /// <summary>
        /// Lists the user's pending invites using the jwt as Bearer. Any exception, including
        /// cancellation, is logged and turned into a null return.
        /// </summary>
        public async Task<UserInvites?> GetTenantAccesorInvitationsAsync(string jwt, CancellationToken cancellationToken)
        {
            var query = new GraphQLHttpRequestWithAuthSupport
            {
                Authentication = new AuthenticationHeaderValue("Bearer", jwt),
                Query = @"
        query {
            userInvites {
                invites {
                    id
                    email
                    created_at
                    resource_id
                    resource_type
                    role_name
                    invited_by_accessor_id
                    invited_by_email
                    tenant_name
                    accepted_at
                }
            }
        }"
            };

            try
            {
                var result = await ExecuteQueryAsync<UserInvitesResponse>(query, cancellationToken);
                // Null when deserialization produced no response object.
                return result?.UserInvites;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error occurred while getting pending invites");
                return null;
            }
        }

        public async Task<InvitationResult?> AcceptTenantAccesorInvitationAsync(string jwt, string id, CancellationToken cancellationToken)
        {
            // Accepts the invite whose id is sent as the code variable. On success the result
            // holds the server's invite id and no error; on any exception it holds the requested
            // id and the exception message.
            var query = new GraphQLHttpRequestWithAuthSupport
            {
                Authentication = new AuthenticationHeaderValue("Bearer", jwt),
                Query = @"
        mutation acceptUserInvite($code: ID!) {
            acceptUserInvite(code: $code) {
                invite {
                    id
                    resource_id
                }
            }
        }",
                Variables = new
                {
                    code = id
                }
            };

            try
            {
                // Runs under the general policy, even though invitation handling uses a user
                // token.
                var response = await ExecuteMutationAsync<TenantAccessorAcceptUserInviteResponse>(query, cancellationToken);
                string? acceptedInviteId = response.UserInviteData.Invite.Id;
                return new InvitationResult(acceptedInviteId != null ? acceptedInviteId : null, null);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error accepting invite with id: {Id}", id);
                // The requested id is echoed back so the caller can tell which invite failed.
                return new InvitationResult(id, ex.Message);
            }
        }

        public async Task<InvitationResult?> DeclineTenantAccesorInvitationAsync(string jwt, string id, CancellationToken cancellationToken)
        {
            // Declines the invite identified by id. The result mirrors the accept path, except the
            // error text is a fixed message containing the id rather than the exception message.
            var query = new GraphQLHttpRequestWithAuthSupport
            {
                Authentication = new AuthenticationHeaderValue("Bearer", jwt),
                Query = @"
        mutation rejectUserInvite($code: ID!) {
            rejectUserInvite(code: $code) {
                invite {
                    id
                }
            }   
        }",
                Variables = new
                {
                    code = id
                }
            };

            try
            {
                var response = await ExecuteMutationAsync<TenantAccessorDeclineUserInviteResponse>(query, cancellationToken);
                // With null-conditionals, a response missing the invite yields a result with a
                // null id and no error instead of an exception.
                string? declinedInviteId = response?.UserInviteData?.Invite?.Id;
                return new InvitationResult(declinedInviteId != null ? declinedInviteId : null, null);
            }
            catch (Exception ex)
            {
                string errorMessage = $"Error declining invite with id: {id}";
                logger.LogError(ex, errorMessage);
                return new InvitationResult(id, errorMessage);
            }
        }

        /// <summary>
        /// Same pattern as GetDeviceCatalogDataAsync but limited to name and up to 50 images.
        /// Cancellation and GraphQlQueryException become null, while other exception types
        /// propagate.
        /// </summary>
        public async Task<ProductImagesCatalogResponse?> GetProductImagesDataAsync(string pid, CancellationToken cancellationToken)
        {
            try
            {
                var query = new GraphQLRequest
                {
                    Query = @"
        query HardwareProduct($hardwareProductId: ID!, $parameters: CatalogImageConnectionParams!) {
            hardwareProduct(id: $hardwareProductId) {
                name
                productImages(params: $parameters) {
                    edges {
                        node {
                            url
                            tags {
                                key
                                value
                            }
                        }
                    }
                }
            }
        }",
                    Variables = new { hardwareProductId = pid, parameters = new { limit = 50 } }
                };

                var productResponse = await ExecuteQueryAsync<ProductImagesCatalogResponse>(query, cancellationToken);

                if (productResponse.HardwareProduct.Name == null)
                {
                    logger.LogError("GetProductImagesDataAsync failed for pid: {Pid}", pid);
                }
                else
                {
                    logger.LogDebug("Result name for device with pid: {Pid} is: {Name}", pid, productResponse.HardwareProduct.Name);
                }

                return productResponse;
            }
            catch (OperationCanceledException)
            {
                logger.LogDebug("GetProductImagesDataAsync timed out for device with LensProductId: {Pid}", pid);
            }
            catch (GraphQlQueryException ex)
            {
                logger.LogError(ex, "GetProductImagesDataAsync error executing query: {Error}", ex.Message);
            }

            return null;
        }

        public async Task<GlobalSettingsResponse> GetCloudSupportedSettingsForDeviceAsync(
            string pid, string? firmwareVersion, CancellationToken cancellationToken)
        {
            // Fetches the label texts of global settings the cloud supports for this pid and
            // firmware version. Both variables may be sent as null.
            var query = new GraphQLRequest
            {
                Query = @"
        query GlobalSettings($pid: String, $version: String) {
            globalSettings(pid: $pid, version: $version) {
                label {
                    text
                }
            }
        }",
                Variables = new { pid, version = firmwareVersion }
            };

            return await ExecuteQueryAsync<GlobalSettingsResponse>(query, cancellationToken);
        }

        /// <summary>
        /// Every plain query uses the general policy. Only callers that pass the flag explicitly
        /// can select the login policy.
        /// </summary>
        private async Task<T> ExecuteQueryAsync<T>(GraphQLRequest request, CancellationToken cancellationToken)
        {
            return await ExecuteQueryAsync<T>(request, cancellationToken, useLoginPolicy: false);
        }

        /// <summary>
        /// Executes a GraphQL query with Polly-based retries using exponential backoff.
        /// </summary>
        private async Task<T> ExecuteQueryAsync<T>(GraphQLRequest request, CancellationToken cancellationToken, bool useLoginPolicy)
        {
            // Only the policy and the label used in logs depend on the flag. Caching and error
            // handling are the same for both.
            var selectedRetryPolicy = useLoginPolicy ? loginRetryPolicy : generalRetryPolicy;
            string policyType = useLoginPolicy ? "Login" : "General";
            // Short id tying together this call's start, retry, success and failure log lines. It
            // is also passed to Polly as the operation key.
            string queryId = Identifier.New(8);
            string cacheKey = CacheConfigurationProvider.GenerateCacheKey(request);
            // A cache hit returns before the availability check, before the try block and without
            // logging a network call. Cached answers are therefore served even while the cloud is
            // flagged unavailable.
            if (cache.TryGetValue(cacheKey, out T? cachedData))
            {
                logger.LogTrace("[{QueryId}] Cache exists for query starting with: {Query}", queryId,
                    CacheConfigurationProvider.ExtractTwoFirstWordsPartFromQuery(request.Query));
                return cachedData!;
            }

            try
            {
                logger.LogDebug("[{QueryId}] Starting execution of GraphQL query using {PolicyName} retry policy: {Query} using variables: {Variables}", queryId, policyType, request.Query, request.Variables);

                // Wait for cloud to be available if currently unavailable (no timeout)
                if (!isCloudAvailable)
                {
                    // The availability check runs once, before the policy starts. Retries already
                    // in progress are not paused by a later CloudUnavailable event.
                    logger.LogInformation("[{QueryId}] Cloud unavailable before query execution, pausing indefinitely until network recovery...", queryId);

                    // A false result means either the caller cancelled or availability was lost
                    // again after the wake-up. Both cases are reported as cancellation.
                    if (!await WaitForAvailabilityAsync(cancellationToken))
                    {
                        logger.LogInformation("[{QueryId}] Query cancelled while waiting for cloud recovery", queryId);
                        throw new OperationCanceledException("Query cancelled while waiting for cloud availability", cancellationToken);
                    }

                    logger.LogInformation("[{QueryId}] Cloud recovered, proceeding with query execution", queryId);
                }

                // The policy gets the caller's token as well as a Context carrying queryId. The
                // token is forwarded to the send through ct, so cancellation can stop both a send
                // in flight and the waits between retries.
                var response = await selectedRetryPolicy.ExecuteAsync(
                    async (context, ct) =>
                    {
                        return await graphQLClient.SendQueryAsync<object>(request, ct);
                    },
                    new Context(queryId),
                    cancellationToken);

                // After the policy returns, the response can still carry errors: a permanent
                // error, or the last transient one once retries ran out. This turns them into an
                // exception.
                ThrowIfResponseHasErrors(response);

                // Deserialize the response into the model type
                T? data = DeserializeResponse<T>(response);
                // Null data is not cached, so a null answer is fetched again on the next identical
                // request.
                if (data != null)
                {
                    cache.Set(request.Query, cacheKey, data);
                }

                logger.LogDebug("[{QueryId}] Query executed successfully with response[{PrintableResponse}]",
                    queryId, PrintableResponse(response));

                // Null data is returned as is despite the non-nullable signature, so callers
                // receive null.
                return data!;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged and rethrown unchanged, so callers can tell it apart from
                // GraphQlQueryException.
                logger.LogWarning("[{QueryId}] GraphQL query execution canceled", queryId);
                throw;
            }
            catch (Exception e)
            {
                string msg = $"[{queryId}] GraphQL response contains errors or cannot be parsed: {e.Message}";
                logger.LogError(e, msg);
                // Every other failure, including the GraphQlQueryException from
                // ThrowIfResponseHasErrors and deserialization errors, is wrapped again. The final
                // message therefore nests the inner message after the id prefix.
                throw new GraphQlQueryException(msg, e);
            }
        }

        private async Task<T> ExecuteMutationAsync<T>(GraphQLRequest mutation, CancellationToken cancellationToken)
        {
            // Mutations default to the general policy, and registration-style callers opt into the
            // login policy.
            return await ExecuteMutationAsync<T>(mutation, cancellationToken, useLoginPolicy: false);
        }

        /// <summary>
        /// Executes a GraphQL mutation with Polly-based retries using exponential backoff.
        /// </summary>
        private async Task<T> ExecuteMutationAsync<T>(GraphQLRequest mutation, CancellationToken cancellationToken, bool useLoginPolicy)
        {
            // Same flow as ExecuteQueryAsync, except there is no cache lookup or store and the
            // request goes through SendMutationAsync.
            var selectedRetryPolicy = useLoginPolicy ? loginRetryPolicy : generalRetryPolicy;
            string policyType = useLoginPolicy ? "Login" : "General";
            string mutationId = Identifier.New(8);

            try
            {
                logger.LogDebug("[{MutationId}] Starting execution of GraphQL mutation using {PolicyName} retry policy: {Mutation}", mutationId, policyType, mutation.Query);

                // Wait for cloud to be available if currently unavailable (no timeout)
                if (!isCloudAvailable)
                {
                    logger.LogInformation("[{MutationId}] Cloud unavailable before mutation execution, pausing indefinitely until network recovery...", mutationId);

                    if (!await WaitForAvailabilityAsync(cancellationToken))
                    {
                        logger.LogInformation("[{MutationId}] Mutation cancelled while waiting for cloud recovery", mutationId);
                        throw new OperationCanceledException("Mutation cancelled while waiting for cloud availability", cancellationToken);
                    }

                    logger.LogInformation("[{MutationId}] Cloud recovered, proceeding with mutation execution", mutationId);
                }

                // Polly receives the mutation id as its operation key, so retry logs show the same
                // id as the start line here.
                var response = await selectedRetryPolicy.ExecuteAsync(
                    async (context, ct) =>
                    {
                        return await graphQLClient.SendMutationAsync<object>(mutation, ct);
                    },
                    new Context(mutationId),
                    cancellationToken);

                // Errors left after the retries end are raised here and then wrapped by the catch
                // below, as in the query path.
                ThrowIfResponseHasErrors(response);

                T data = DeserializeResponse<T>(response);
                logger.LogDebug("[{MutationId}] Mutation executed successfully with response[{PrintableResponse}]", mutationId, PrintableResponse(response));
                return data;
            }
            catch (OperationCanceledException)
            {
                logger.LogWarning("[{MutationId}] GraphQL mutation execution canceled", mutationId);
                throw;
            }
            catch (Exception e)
            {
                string msg = $"[{mutationId}] GraphQL response contains errors or cannot be parsed: {e.Message}";
                logger.LogError(e, msg);
                throw new GraphQlQueryException(msg, e);
            }
        }

        /// <summary>
        /// Executes a registration-related mutation with exponential backoff retry specifically for network/server issues.
        /// </summary>
        private async Task<T> ExecuteRegistrationMutationAsync<T>(GraphQLRequest mutation, Func<T?, (bool success, string? error)> getBusinessLogicResult, CancellationToken cancellationToken)
        {
            // attemptCount is incremented inside the policy delegate, so it counts every send,
            // including retries, and appears in the final error message.
            string mutationId = Identifier.New(8);
            int attemptCount = 0;

            try
            {
                // Always uses the login policy, whatever the caller's mutation is.
                logger.LogDebug("[{MutationId}] Starting execution of registration mutation using Login retry policy", mutationId);

                // Wait for cloud to be available if currently unavailable (no timeout)
                if (!isCloudAvailable)
                {
                    logger.LogInformation("[{MutationId}] Cloud unavailable before mutation execution, pausing indefinitely until network recovery...", mutationId);

                    if (!await WaitForAvailabilityAsync(cancellationToken))
                    {
                        logger.LogInformation("[{MutationId}] Mutation cancelled while waiting for cloud recovery", mutationId);
                        throw new OperationCanceledException("Mutation cancelled while waiting for cloud availability", cancellationToken);
                    }

                    logger.LogInformation("[{MutationId}] Cloud recovered, proceeding with mutation execution", mutationId);
                }

                // Use Login policy specifically for registration mutations
                var response = await loginRetryPolicy.ExecuteAsync(
                    async (context, ct) =>
                    {
                        // Counted before sending, so an attempt that throws during the send is
                        // still included.
                        attemptCount++;
                        var graphQlResponse = await graphQLClient.SendMutationAsync<object>(mutation, ct);
                        
                        // Throwing inside the delegate moves GraphQL errors onto the policy's
                        // exception path, where they are retried unless their message is
                        // classified as permanent.
                        ThrowIfResponseHasErrors(graphQlResponse);
                        
                        // Deserialized here so the business result can be checked inside the retry
                        // loop, and deserialized again after the loop for the caller.
                        var data = DeserializeResponse<T>(graphQlResponse);
                        
                        // Extract business logic result using provided function
                        var (success, error) = getBusinessLogicResult(data);
                        
                        // Check if this is a business logic failure vs server/network issue
                        if (!success && GraphQlErrorMessages.IsTransientRegistrationError(error))
                        {
                            // The registration error text becomes the exception message, so the
                            // policy's permanent-message check still applies to it. Non-transient
                            // business failures are not thrown and reach the caller with success
                            // false.
                            throw new Exception(error);
                        }
                        
                        // The raw response is returned so the policy's result predicate still sees
                        // any GraphQL errors, although ThrowIfResponseHasErrors above has already
                        // handled them.
                        return graphQlResponse;
                    },
                    new Context(mutationId),
                    cancellationToken);

                // Deserialize the final result for the caller
                T result = DeserializeResponse<T>(response);

                // Also logged when the payload reports a non-transient failure, because that case
                // is returned normally.
                logger.LogDebug("[{MutationId}] Registration mutation executed successfully with response[{PrintableResponse}]", mutationId, PrintableResponse(response));
                return result;
            }
            catch (OperationCanceledException)
            {
                logger.LogWarning("[{MutationId}] Registration mutation execution canceled", mutationId);
                throw;
            }
            catch (Exception e)
            {
                // The attempt count shows whether failure came on the first try or after retries
                // were exhausted.
                string msg = $"[{mutationId}] Registration mutation response contains errors or cannot be parsed after {attemptCount} attempts: {e.Message}";
                logger.LogError(e, msg);
                throw new GraphQlQueryException(msg, e);
            }
        }

        /// <summary>
        /// Reads the product metadata property selected by the key variable and exposes it under
        /// the alias analyticsKey. Cancellation and GraphQlQueryException become null, while other
        /// exception types propagate.
        /// </summary>
        public async Task<AnalyticsKeyResponse?> GetAnalyticsKeyAsync(string pid, CancellationToken cancellationToken)
        {
            logger.LogDebug("GetAnalyticsKeyAsync called for pid: {Pid}", pid);
            try
            {
                var query = new GraphQLRequest
                {
                    Query = @"
        query AnalyticsKey($hardwareProductId: ID!, $key: String!) {
            hardwareProduct(id: $hardwareProductId) {
                metadata {
                    analyticsKey: property(key: $key) 
                }
            }
         }",
                    Variables = new
                    {
                        hardwareProductId = pid,
                        key = "ANALYTICS_KEY"
                    }
                };

                var productResponse = await ExecuteQueryAsync<AnalyticsKeyResponse>(query, cancellationToken);

                // A missing key is logged as an error, but the response is still returned, so
                // callers must check the value themselves.
                if (productResponse.HardwareProduct.Metadata.AnalyticsKey == null)
                {
                    logger.LogError("GetAnalyticsKeyAsync failed for pid: {Pid}", pid);
                }

                return productResponse;
            }
            catch (OperationCanceledException)
            {
                logger.LogDebug("GetAnalyticsKeyAsync timed out for device with LensProductId: {Pid}", pid);
            }
            catch (GraphQlQueryException ex)
            {
                logger.LogError(ex, "GetAnalyticsKeyAsync error executing query: {Error}", ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Does nothing for a null or empty error list. Otherwise it throws one
        /// GraphQlQueryException whose message is "Errors:" followed by each error message on its
        /// own line. For example, errors "A" and "B" give "Errors:", "A" and "B" on three lines,
        /// trimmed at both ends.
        /// </summary>
        private void ThrowIfResponseHasErrors(GraphQLResponse<object> response)
        {
            if ((response.Errors == null) || (response.Errors.Length == 0))
            {
                return;
            }

            var sb = new StringBuilder();
            sb.AppendLine("Errors:");

            foreach (var error in response.Errors)
            {
                sb.AppendLine(error.Message);
            }

            // There is no inner exception. Callers in this class wrap this exception again with
            // their query or mutation id.
            throw new GraphQlQueryException(sb.ToString().Trim(), null);
        }

        /// <summary>
        /// Deserializes response and throws exception in case of error.
        /// </summary>
        private static T DeserializeResponse<T>(GraphQLResponse<object> response)
        {
            // Relies on response.Data.ToString() producing the JSON text of the data node. That
            // text is then deserialized into T with the shared DefaultJsonOptions.Deserialize
            // settings.
            return JsonSerializer.Deserialize<T>(response.Data.ToString()!, DefaultJsonOptions.Deserialize)!;
        }

        private static string PrintableResponse(GraphQLResponse<object> response)
        {
            // The options are built on every call and used only for log text. The masking
            // converter receives SensitiveDataProperties.PropertiesToMask and the literal
            // "******".
            var options = new JsonSerializerOptions
            {
                // Make JSON pretty good for log printing
                WriteIndented = true,
                Converters = { new JsonPropertyMaskingConverter(SensitiveDataProperties.PropertiesToMask, "******") }
            };

            // The whole response is serialized, including errors and extensions, not just the data
            // node.
            return JsonSerializer.Serialize(response, options);
        }

        /// <summary>
        /// Callback when cloud becomes available - signals waiting requests.
        /// </summary>
        private void OnCloudAvailable(CloudAvailable evt)
        {
            // Called by the subscription loop for each CloudAvailable event.
            logger.LogInformation("[GraphQlQuery] Cloud became available");
            // The flag is set before signalling, so a waiter woken by Set reads true when it
            // rechecks isCloudAvailable.
            isCloudAvailable = true;
            availabilityEvent.Set();  // Signal waiting requests
        }

        /// <summary>
        /// Callback when cloud becomes unavailable - pauses requests.
        /// </summary>
        private void OnCloudUnavailable(CloudUnavailable evt)
        {
            // Called by the subscription loop for each CloudUnavailable event.
            logger.LogInformation("[GraphQlQuery] Cloud became unavailable - pausing GraphQL requests");
            // The flag is cleared before the reset, so an executor that reads the flag as false
            // will wait on an event that is already reset or about to be.
            isCloudAvailable = false;
            availabilityEvent.Reset();  // Pause new requests
        }

        /// <summary>
        /// Waits indefinitely for cloud to become available (no timeout).
        /// Returns false if cancelled or if availability was lost during wait.
        /// </summary>
        private async Task<bool> WaitForAvailabilityAsync(CancellationToken cancellationToken)
        {
            // Fast path: the event is not touched when the flag already says available.
            if (isCloudAvailable)
            {
                return true;
            }

            logger.LogDebug("[GraphQlQuery] Waiting indefinitely for cloud availability (no timeout)...");
            
            // ManualResetEventSlim.Wait blocks, so it runs on a thread-pool thread through
            // Task.Run. Cancelling the token ends the wait or keeps the task from starting, and
            // both surface as OperationCanceledException caught below.
            try
            {
                // Wait indefinitely for availability signal - no timeout
                // CancellationToken will still abort if caller cancels
                await Task.Run(() => availabilityEvent.Wait(cancellationToken), cancellationToken);
                
                // If cloud availability was lost during wait, return false
                if (!isCloudAvailable)
                {
                    // The event was set, but a CloudUnavailable event cleared the flag again
                    // before this check. The executors then throw OperationCanceledException
                    // instead of waiting again.
                    logger.LogDebug("[GraphQlQuery] Cloud state changed after wait, rechecking...");
                    return false;
                }
                
                logger.LogDebug("[GraphQlQuery] Cloud became available");
                return true;
            }
            catch (OperationCanceledException)
            {
                logger.LogDebug("[GraphQlQuery] Wait for cloud availability cancelled");
                // Cancellation is reported as false rather than rethrown, so the executors raise
                // their own OperationCanceledException with a message naming the wait.
                return false;
            }
        }

        /// <summary>
        /// Resources cleanup.
        /// </summary>
        public void Dispose()
        {
            // The loop is cancelled before its token source is disposed, then the subscription and
            // the wait handle are released. The event is disposed after the handlers' subscription
            // so no handler touches it once it is gone.
            eventLoopCancellation?.Cancel();
            eventLoopCancellation?.Dispose();
            subscription?.Dispose();
            availabilityEvent?.Dispose();
        }
    }
}
