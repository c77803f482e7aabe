using System;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using MihomoLauncher.Models;

namespace MihomoLauncher.Services
{
    public class UpdateCheckResult
    {
        public UpdateManifest Remote { get; set; }
        public bool AppUpdate { get; set; }
        public bool MihomoUpdate { get; set; }
        public bool GeoUpdate { get; set; }
        public string LocalApp { get; set; }
        public string LocalMihomo { get; set; }
        public string RemoteApp { get; set; }
        public string RemoteMihomo { get; set; }
        public string LocalGeo { get; set; }
        public string RemoteGeo { get; set; }
        public string MihomoZipUrl { get; set; }   // как скачать ядро
        public bool Any { get { return AppUpdate || MihomoUpdate || GeoUpdate; } }
    }

    public class MihomoSource
    {
        public string Version { get; set; }
        public string ZipUrl { get; set; }
    }

    public static class UpdateService
    {
        public static Task<UpdateCheckResult> CheckAsync(CancellationToken ct) => throw new NotImplementedException();

        public static Task<MihomoSource> ResolveMihomoSourceAsync(CancellationToken ct) => throw new NotImplementedException();

        public static Task UpdateMihomoAsync(AppConfig cfg, string version, string zipUrl, Action<int> percent, CancellationToken ct) => throw new NotImplementedException();

        public static Task UpdateGeoAsync(string version, Action<int> percent, CancellationToken ct) => throw new NotImplementedException();

        public static Task StartAppUpdateAsync(Action<string> status, Action<int> percent, CancellationToken ct) => throw new NotImplementedException();
    }
}
