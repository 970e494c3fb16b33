/*
 * Exposes the Unity Package Manager as a tool that is driven by JSON commands. ToolDefinition
 * publishes the accepted arguments. HandleCommand reads "action", checks that the argument the
 * action needs is present, and dispatches to one of five private methods. Each of those methods
 * starts a Client request, stores it in a static field, and blocks the calling thread polling it
 * until it completes or times out. It then turns the request's Status into a Response.Success
 * carrying projected package data, or a Response.Error carrying a message. Update and add both go
 * through Client.Add and share the addRequest field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZalveLia.UnityMcp.Editor.Helpers;
using ZalveLia.UnityMcp.Editor.Models;
using UnityEditor.PackageManager;
using UnityEditor.PackageManager.Requests;
using UnityEditor;

namespace ZalveLia.UnityMcp.Editor.Tools
{
    /// <summary>
    /// Holds no instance state: every call enters through HandleCommand and reuses the static
    /// request fields below.
    /// </summary>
    public static class ManagePackageManager
    {
        /// <summary>
        /// Each field holds the latest request of its kind. Every call overwrites its field and
        /// polls it to completion before returning, so no request is left pending between calls
        /// unless it outlasted RequestTimeoutSeconds.
        /// </summary>
        private static ListRequest listRequest;
        private static SearchRequest searchRequest;
        private static AddRequest addRequest;
        private static RemoveRequest removeRequest;

        /// <summary>
        /// How long a call waits for its request; a request still running then is reported as an
        /// error, so the editor is not blocked for ever.
        /// </summary>
        private const int RequestTimeoutSeconds = 300;

        /// <summary>
        /// A new definition object is built on every access. The schema only marks "action" as
        /// required; the per-action need for search_term or package_id is stated only in the
        /// descriptions and is enforced by HandleCommand.
        /// </summary>
        public static ToolDefinition ToolDefinition => new ToolDefinition
        {
            Name = "manage_packagemanager",
            Description = "Manages Unity packages using the Package Manager API. This tool allows for listing installed packages, searching for new ones, and adding, updating, or removing packages from the project.",
            InputSchema = JObject.FromObject(new
            {
                type = "object",
                properties = new
                {
                    action = new
                    {
                        type = "string",
                        description = "The operation to perform.",
                        @enum = new[] { "list_packages", "search_packages", "update_package", "add_package", "remove_package" }
                    },
                    search_term = new
                    {
                        type = "string",
                        description = "The term to search for in the package registry. Required for 'search_packages'."
                    },
                    package_id = new
                    {
                        type = "string",
                        description = "The identifier of the package (e.g., 'com.unity.vectorgraphics', a git URL, or a local file path). Required for 'update_package', 'add_package', and 'remove_package'."
                    }
                },
                required = new[] { "action" }
            })
        };

        /// <summary>
        /// Validates before any Package Manager work starts, so a missing argument never reaches
        /// Client. For example, {"action":"add_package"} with no package_id returns "Package ID not
        /// specified for add_package." straight away.
        /// </summary>
        public static object HandleCommand(JObject @params)
        {
            // A missing key gives null, which falls to the default branch and reports "Unknown
            // action: ''". A non-string token such as 5 becomes "5" and is also rejected there.
            var action = @params["action"]?.ToString();

            switch (action)
            {
                case "list_packages":
                    return ListPackages();
                case "search_packages":
                    // IsNullOrEmpty rejects both an absent key and "", but a whitespace-only term
                    // like " " passes through to Client.Search unchanged.
                    var searchTerm = @params["search_term"]?.ToString();
                    if (string.IsNullOrEmpty(searchTerm))
                        return Response.Error("Search term not specified for search_packages.");
                    return SearchPackages(searchTerm);
                // update_package and add_package are validated the same way and both end in
                // Client.Add; they differ only in the wording of their messages.
                case "update_package":
                    var updatePackageId = @params["package_id"]?.ToString();
                    if (string.IsNullOrEmpty(updatePackageId))
                        return Response.Error("Package ID not specified for update_package.");
                    return UpdatePackage(updatePackageId);
                case "add_package":
                    var addPackageId = @params["package_id"]?.ToString();
                    if (string.IsNullOrEmpty(addPackageId))
                        return Response.Error("Package ID not specified for add_package.");
                    return AddPackage(addPackageId);
                case "remove_package":
                    var removePackageId = @params["package_id"]?.ToString();
                    if (string.IsNullOrEmpty(removePackageId))
                        return Response.Error("Package ID not specified for remove_package.");
                    return RemovePackage(removePackageId);
                default:
                    return Response.Error($"Unknown action: '{action}'. Supported actions are 'list_packages', 'search_packages', 'update_package', 'add_package', 'remove_package'.");
            }
        }

        /// <summary>
        /// Returns every package Client.List reports, each flattened to plain fields so the
        /// response serializes without Unity types.
        /// </summary>
        private static object ListPackages()
        {
            try
            {
                // Polling every 10 ms blocks the caller until the Package Manager finishes, so the
                // tool reports a final outcome rather than an in-flight request; a request still
                // running after RequestTimeoutSeconds is reported as an error. The other actions
                // wait the same way.
                listRequest = Client.List();
                // The deadline is taken in UTC right after the request starts, so local clock
                // changes do not move it. With 300 seconds, a request started at 12:00:00 UTC is
                // abandoned at the first check after 12:05:00, which is at most about one 10 ms
                // sleep later.
                var deadline = DateTime.UtcNow.AddSeconds(RequestTimeoutSeconds);
                while (!listRequest.IsCompleted)
                {
                    if (DateTime.UtcNow > deadline)
                        return Response.Error($"Failed to list packages: the Package Manager did not finish within {RequestTimeoutSeconds} seconds.");
                    // Wait for the request to complete
                    System.Threading.Thread.Sleep(10);
                }

                // Any completed status other than Success is treated as failure. The request's
                // Error can be null, hence the "Unknown error" fallback below.
                if (listRequest.Status == StatusCode.Success)
                {
                    // The source enum is turned into its name string. A missing author becomes
                    // "Unknown", so the projection never dereferences a null author. count mirrors
                    // the list length so callers need not count the entries.
                    var packages = listRequest.Result.Select(package => new
                    {
                        name = package.name,
                        displayName = package.displayName,
                        version = package.version,
                        description = package.description,
                        source = package.source.ToString(),
                        isDirectDependency = package.isDirectDependency,
                        author = package.author?.name ?? "Unknown"
                    }).ToList();

                    return Response.Success("Retrieved package list", new
                    {
                        packages = packages,
                        count = packages.Count
                    });
                }
                else
                {
                    return Response.Error($"Failed to list packages: {listRequest.Error?.message ?? "Unknown error"}");
                }
            }
            catch (Exception e)
            {
                // Exceptions from starting the request or from the projection get the same "Failed
                // to list packages" prefix as Package Manager errors, so callers see one message
                // shape.
                return Response.Error($"Failed to list packages: {e.Message}");
            }
        }

        /// <summary>
        /// Sends the caller's term to Client.Search as is and waits for the results the same way
        /// ListPackages does.
        /// </summary>
        private static object SearchPackages(string searchTerm)
        {
            try
            {
                searchRequest = Client.Search(searchTerm);
                var deadline = DateTime.UtcNow.AddSeconds(RequestTimeoutSeconds);
                while (!searchRequest.IsCompleted)
                {
                    if (DateTime.UtcNow > deadline)
                        return Response.Error($"Failed to search packages: the Package Manager did not finish within {RequestTimeoutSeconds} seconds.");
                    // Wait for the request to complete
                    System.Threading.Thread.Sleep(10);
                }

                if (searchRequest.Status == StatusCode.Success)
                {
                    // datePublished is nullable. When present it is formatted with the current
                    // culture's DateTime.ToString; when null it becomes "Unknown".
                    var packages = searchRequest.Result.Select(package => new
                    {
                        name = package.name,
                        displayName = package.displayName,
                        version = package.version,
                        description = package.description,
                        author = package.author?.name ?? "Unknown",
                        publishedDate = package.datePublished?.ToString() ?? "Unknown"
                    }).ToList();

                    // The message embeds the result count. For example, three matches for "vector"
                    // give "Found 3 packages matching 'vector'", and zero matches still count as
                    // success.
                    return Response.Success($"Found {packages.Count} packages matching '{searchTerm}'", new
                    {
                        searchTerm = searchTerm,
                        packages = packages,
                        count = packages.Count
                    });
                }
                else
                {
                    return Response.Error($"Failed to search packages: {searchRequest.Error?.message ?? "Unknown error"}");
                }
            }
            catch (Exception e)
            {
                // Keeps the same prefix as the status-based failure above, so callers cannot tell
                // a thrown exception from a reported failure by the message prefix.
                return Response.Error($"Failed to search packages: {e.Message}");
            }
        }

        /// <summary>
        /// Performs the update by calling Client.Add with the given identifier, so the version
        /// installed is whatever that identifier resolves to. A bare name and a name with an
        /// explicit version take the same path.
        /// </summary>
        private static object UpdatePackage(string packageId)
        {
            try
            {
                // Overwrites the addRequest field that AddPackage also uses.
                addRequest = Client.Add(packageId);
                var deadline = DateTime.UtcNow.AddSeconds(RequestTimeoutSeconds);
                while (!addRequest.IsCompleted)
                {
                    if (DateTime.UtcNow > deadline)
                        return Response.Error($"Failed to update package '{packageId}': the Package Manager did not finish within {RequestTimeoutSeconds} seconds.");
                    // Wait for the request to complete
                    System.Threading.Thread.Sleep(10);
                }

                if (addRequest.Status == StatusCode.Success)
                {
                    // On success the message uses the installed package's displayName, not the
                    // identifier the caller passed.
                    var package = addRequest.Result;
                    return Response.Success(
                        $"Successfully updated package '{package.displayName}'",
                        new
                        {
                            name = package.name,
                            displayName = package.displayName,
                            version = package.version,
                            description = package.description
                        }
                    );
                }
                else
                {
                    // On failure there is no resulting package, so the message falls back to the
                    // caller's packageId.
                    return Response.Error($"Failed to update package '{packageId}': {addRequest.Error?.message ?? "Unknown error"}");
                }
            }
            catch (Exception e)
            {
                return Response.Error($"Failed to update package '{packageId}': {e.Message}");
            }
        }

        /// <summary>
        /// Follows exactly the same steps as UpdatePackage, including the shared addRequest field;
        /// only the message wording differs.
        /// </summary>
        private static object AddPackage(string packageId)
        {
            try
            {
                addRequest = Client.Add(packageId);
                var deadline = DateTime.UtcNow.AddSeconds(RequestTimeoutSeconds);
                while (!addRequest.IsCompleted)
                {
                    if (DateTime.UtcNow > deadline)
                        return Response.Error($"Failed to add package '{packageId}': the Package Manager did not finish within {RequestTimeoutSeconds} seconds.");
                    // Wait for the request to complete
                    System.Threading.Thread.Sleep(10);
                }

                if (addRequest.Status == StatusCode.Success)
                {
                    // The returned fields mirror UpdatePackage's, so callers can read both
                    // responses the same way.
                    var package = addRequest.Result;
                    return Response.Success(
                        $"Successfully added package '{package.displayName}'",
                        new
                        {
                            name = package.name,
                            displayName = package.displayName,
                            version = package.version,
                            description = package.description
                        }
                    );
                }
                else
                {
                    return Response.Error($"Failed to add package '{packageId}': {addRequest.Error?.message ?? "Unknown error"}");
                }
            }
            catch (Exception e)
            {
                return Response.Error($"Failed to add package '{packageId}': {e.Message}");
            }
        }

        /// <summary>
        /// Receives the package_id argument from HandleCommand under the name packageName, and
        /// passes it to Client.Remove unchanged.
        /// </summary>
        private static object RemovePackage(string packageName)
        {
            try
            {
                removeRequest = Client.Remove(packageName);
                var deadline = DateTime.UtcNow.AddSeconds(RequestTimeoutSeconds);
                while (!removeRequest.IsCompleted)
                {
                    if (DateTime.UtcNow > deadline)
                        return Response.Error($"Failed to remove package '{packageName}': the Package Manager did not finish within {RequestTimeoutSeconds} seconds.");
                    // Wait for the request to complete
                    System.Threading.Thread.Sleep(10);
                }

                // The success data only echoes the name that was passed in; nothing about the
                // removed package is read back from the request.
                if (removeRequest.Status == StatusCode.Success)
                {
                    return Response.Success(
                        $"Successfully removed package '{packageName}'",
                        new { name = packageName }
                    );
                }
                else
                {
                    // As in the other actions, a null Error still yields a message through the
                    // "Unknown error" fallback.
                    return Response.Error($"Failed to remove package '{packageName}': {removeRequest.Error?.message ?? "Unknown error"}");
                }
            }
            catch (Exception e)
            {
                return Response.Error($"Failed to remove package '{packageName}': {e.Message}");
            }
        }
    }
}
