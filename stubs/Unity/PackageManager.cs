// Stand-in of Unity's Package Manager (UnityEditor.PackageManager): the project's Packages/manifest.json, its embedded packages and a small registry index file (package-index.json).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEditor.PackageManager.Requests;

namespace UnityEditor.PackageManager
{
    public enum StatusCode { InProgress, Success, Failure }

    public enum ErrorCode { Unknown, NotFound, Forbidden, InvalidParameter, Conflict }

    public enum PackageSource { Unknown, Registry, BuiltIn, Embedded, LocalTarball, Local, Git }

    public partial class Error
    {
        internal Error(ErrorCode errorCode, string message) { this.errorCode = errorCode; this.message = message; }

        public ErrorCode errorCode { get; }
        public string message { get; }
    }

    public partial class AuthorInfo
    {
        public string name { get; internal set; }
    }

    public partial class GitInfo
    {
        public string hash { get; internal set; }
        public string revision { get; internal set; }
    }

    public partial class PackageInfo
    {
        public string name { get; internal set; }
        public string displayName { get; internal set; }
        public string version { get; internal set; }
        public string description { get; internal set; }
        public string packageId { get; internal set; }
        public string resolvedPath { get; internal set; }
        public PackageSource source { get; internal set; }
        public bool isDirectDependency { get; internal set; }
        public AuthorInfo author { get; internal set; }
        public DateTime? datePublished { get; internal set; }
        public GitInfo git { get; internal set; }

        /// <summary>The package that holds an asset path of the form Packages/NAME/..., or null.</summary>
        public static PackageInfo FindForAssetPath(string assetPath)
        {
            var parts = (assetPath ?? "").Replace('\\', '/').Split('/');
            return parts.Length > 1 && parts[0] == "Packages" && File.Exists(Client.ManifestPath) ? Client.ReadPackages().FirstOrDefault(p => p.name == parts[1]) : null;
        }
    }

    public sealed partial class PackageCollection : IEnumerable<PackageInfo>
    {
        private readonly List<PackageInfo> _packages;

        internal PackageCollection(List<PackageInfo> packages) { _packages = packages; }

        public IEnumerator<PackageInfo> GetEnumerator() => _packages.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => _packages.GetEnumerator();
    }

    /// <summary>
    /// Every request is completed when returned. A git dependency takes its hash from the URL's
    /// fragment and its package.json from the folder of the same name under Packages/, which stands
    /// in for the checked-out copy; registry packages take their details from the index file.
    /// </summary>
    public static partial class Client
    {
        internal static string ManifestPath => Path.Combine(Directory.GetCurrentDirectory(), "Packages", "manifest.json");

        private static string IndexPath => Path.Combine(AppContext.BaseDirectory, "package-index.json");

        public static ListRequest List() => Run(new ListRequest(), r => r.Result = new PackageCollection(ReadPackages()));

        /// <summary>
        /// Matches every index entry whose name or display name contains the text, ignoring case,
        /// whereas Unity's Search looks up the single package with that name or id.
        /// </summary>
        public static SearchRequest Search(string packageIdOrName) => Run(new SearchRequest { PackageIdOrName = packageIdOrName }, r =>
            r.Result = ReadIndex().Select(FromIndex).Where(p => p.name.Contains(packageIdOrName, StringComparison.OrdinalIgnoreCase)
                || (p.displayName ?? "").Contains(packageIdOrName, StringComparison.OrdinalIgnoreCase)).ToArray());

        public static AddRequest Add(string identifier) => Run(new AddRequest(), r =>
        {
            var manifest = ReadManifest();
            PackageInfo package;
            if (identifier.StartsWith("file:"))
            {
                package = FromFolder(Path.Combine(Path.GetDirectoryName(ManifestPath), identifier.Substring(5)))
                    ?? throw new PackageException(ErrorCode.NotFound, $"Unable to add package [{identifier}]: no package.json found at {identifier.Substring(5)}");
                package.source = PackageSource.Local;
                Dependencies(manifest)[package.name] = identifier;
            }
            else
            {
                int at = identifier.IndexOf('@');
                string name = at < 0 ? identifier : identifier.Substring(0, at);
                var entry = ReadIndex().FirstOrDefault(e => (string)e["name"] == name)
                    ?? throw new PackageException(ErrorCode.NotFound, $"Unable to add package [{identifier}]: package '{name}' cannot be found in the registry");
                var versions = entry["versions"].Values<string>().ToList();
                string version = at < 0 ? versions.Last() : identifier.Substring(at + 1);
                if (!versions.Contains(version))
                {
                    throw new PackageException(ErrorCode.NotFound, $"Unable to add package [{identifier}]: version '{version}' of '{name}' cannot be found in the registry");
                }
                package = FromIndex(entry);
                package.version = version;
                Dependencies(manifest)[name] = version;
            }
            package.isDirectDependency = true;
            package.packageId = $"{package.name}@{Dependencies(manifest)[package.name]}";
            WriteManifest(manifest);
            r.Result = package;
        });

        public static RemoveRequest Remove(string packageName) => Run(new RemoveRequest { PackageIdOrName = packageName }, r =>
        {
            var manifest = ReadManifest();
            if (!Dependencies(manifest).Remove(packageName))
            {
                throw new PackageException(ErrorCode.NotFound, $"Unable to remove package [{packageName}]: it is not a direct dependency of the project");
            }
            WriteManifest(manifest);
        });

        /// <summary>Re-reads the manifest and the packages it names.</summary>
        public static void Resolve() => ReadPackages();

        private static T Run<T>(T request, Action<T> work) where T : Request
        {
            try
            {
                work(request);
                request.Status = StatusCode.Success;
            }
            catch (Exception e)
            {
                request.Status = StatusCode.Failure;
                request.Error = e is PackageException p ? new Error(p.Code, p.Message) : new Error(ErrorCode.Unknown, e.Message);
            }
            return request;
        }

        /// <summary>
        /// Lists only manifest entries and embedded folders, each marked as a direct dependency;
        /// Unity's List also returns the packages these depend on, marked as indirect.
        /// </summary>
        internal static List<PackageInfo> ReadPackages()
        {
            var packages = new List<PackageInfo>();
            string packagesFolder = Path.GetDirectoryName(ManifestPath);
            foreach (var dependency in Dependencies(ReadManifest()).Properties())
            {
                string value = (string)dependency.Value;
                var package = FromFolder(Path.Combine(packagesFolder, dependency.Name));
                // Both hash and revision take the URL fragment, whereas in Unity the hash is the
                // commit that was actually checked out.
                if (value.Contains(".git"))
                {
                    package ??= new PackageInfo { name = dependency.Name };
                    int hash = value.IndexOf('#');
                    package.source = PackageSource.Git;
                    package.git = new GitInfo { hash = hash < 0 ? null : value.Substring(hash + 1), revision = hash < 0 ? "" : value.Substring(hash + 1) };
                }
                else if (value.StartsWith("file:"))
                {
                    package = FromFolder(Path.Combine(packagesFolder, value.Substring(5))) ?? new PackageInfo { name = dependency.Name };
                    package.source = PackageSource.Local;
                }
                else
                {
                    // A name missing from the index still becomes a Registry package, including
                    // built-in modules, which Unity lists with source BuiltIn.
                    var entry = ReadIndex().FirstOrDefault(e => (string)e["name"] == dependency.Name);
                    package = entry != null ? FromIndex(entry) : new PackageInfo { name = dependency.Name, displayName = dependency.Name, source = PackageSource.Registry };
                    package.version = value;
                }
                package.isDirectDependency = true;
                package.packageId = $"{package.name}@{value}";
                packages.Add(package);
            }

            // Embedded packages that the manifest does not name are listed as well.
            foreach (var folder in Directory.GetDirectories(packagesFolder))
            {
                var package = FromFolder(folder);
                if (package != null && packages.All(p => p.name != package.name))
                {
                    package.isDirectDependency = true;
                    package.packageId = $"{package.name}@file:{Path.GetFileName(folder)}";
                    packages.Add(package);
                }
            }
            return packages;
        }

        private static JObject ReadManifest()
        {
            if (!File.Exists(ManifestPath))
            {
                throw new PackageException(ErrorCode.NotFound, $"Cannot read the project manifest: {ManifestPath} does not exist");
            }
            return JObject.Parse(File.ReadAllText(ManifestPath));
        }

        private static void WriteManifest(JObject manifest) => File.WriteAllText(ManifestPath, manifest.ToString(Formatting.Indented));

        private static JObject Dependencies(JObject manifest) => manifest["dependencies"] as JObject ?? (JObject)(manifest["dependencies"] = new JObject());

        private static List<JObject> ReadIndex() => File.Exists(IndexPath) ? JArray.Parse(File.ReadAllText(IndexPath)).Cast<JObject>().ToList() : new List<JObject>();

        private static PackageInfo FromIndex(JObject entry) => new PackageInfo
        {
            name = (string)entry["name"],
            displayName = (string)entry["displayName"],
            version = entry["versions"].Values<string>().Last(),
            description = (string)entry["description"],
            author = new AuthorInfo { name = (string)entry["author"] },
            datePublished = (DateTime?)entry["datePublished"],
            source = PackageSource.Registry
        };

        private static PackageInfo FromFolder(string folder)
        {
            string file = Path.Combine(folder, "package.json");
            if (!File.Exists(file))
            {
                return null;
            }
            var json = JObject.Parse(File.ReadAllText(file));
            return new PackageInfo
            {
                name = (string)json["name"],
                displayName = (string)json["displayName"],
                version = (string)json["version"],
                description = (string)json["description"],
                author = json["author"] is JObject author ? new AuthorInfo { name = (string)author["name"] } : null,
                resolvedPath = Path.GetFullPath(folder),
                source = PackageSource.Embedded
            };
        }

        private class PackageException : Exception
        {
            public PackageException(ErrorCode code, string message) : base(message) { Code = code; }

            public ErrorCode Code { get; }
        }
    }
}

namespace UnityEditor.PackageManager.Requests
{
    public abstract partial class Request
    {
        public bool IsCompleted => Status != StatusCode.InProgress;
        public StatusCode Status { get; internal set; }
        public Error Error { get; internal set; }
    }

    public abstract partial class Request<T> : Request
    {
        public T Result { get; internal set; }
    }

    public sealed partial class ListRequest : Request<PackageCollection> { }

    public sealed partial class AddRequest : Request<PackageInfo> { }

    public sealed partial class SearchRequest : Request<PackageInfo[]>
    {
        public string PackageIdOrName { get; internal set; }
    }

    public sealed partial class RemoveRequest : Request
    {
        public string PackageIdOrName { get; internal set; }
    }
}
