/*
 * Turns a configured PKI directory into four OPC UA certificate store descriptors: own, trusted
 * peers, issuers and rejected, each a subfolder of one absolute base path. The base is found
 * through the adapter's lookup, then special-folder replacement, then full-path expansion. An
 * empty result at any step yields no stores.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TalroTix.Routes.Base.Certificates;
using TalroTix.Routes.OT;
using Opc.Ua;

namespace TalroTix.Routes.OT
{
    internal static class OpcUaCertificateStores
    {
        public static IReadOnlyList<CertStoreInfo> Build(string pkiDir)
        {
            var resolved = ResolveAbsolutePkiBase(pkiDir);
            // Returning an empty list keeps store paths from being built on an empty base.
            if (string.IsNullOrEmpty(resolved))
                return Array.Empty<CertStoreInfo>();

            // Subfolder names are fixed, and only the rejected store is marked read-only.
            return new List<CertStoreInfo>
            {
                new CertStoreInfo
                {
                    Id = CertStoreId.Own,
                    DisplayName = "Own",
                    Path = Path.Combine(resolved, "own"),
                    ReadOnly = false,
                },
                new CertStoreInfo
                {
                    Id = CertStoreId.Trusted,
                    DisplayName = "Trusted peers",
                    Path = Path.Combine(resolved, "trusted"),
                    ReadOnly = false,
                },
                new CertStoreInfo
                {
                    Id = CertStoreId.Issuer,
                    DisplayName = "Trusted issuers (CA)",
                    Path = Path.Combine(resolved, "issuer"),
                    ReadOnly = false,
                },
                new CertStoreInfo
                {
                    Id = CertStoreId.Rejected,
                    DisplayName = "Rejected",
                    Path = Path.Combine(resolved, "rejected"),
                    ReadOnly = true,
                },
            };
        }

        private static string ResolveAbsolutePkiBase(string pkiDir)
        {
            var baseDir = OpcUaAdapter.ResolvePkiBase(pkiDir);
            if (string.IsNullOrEmpty(baseDir))
                return "";

            // Special folder names in the path are expanded by the OPC UA stack before the path is
            // made absolute.
            baseDir = Utils.ReplaceSpecialFolderNames(baseDir);
            if (string.IsNullOrEmpty(baseDir))
                return "";

            // A relative base is resolved against the current working directory.
            return Path.GetFullPath(baseDir);
        }
    }
}
