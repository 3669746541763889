/*
 * Refreshes downloaded filter lists kept under lib/Blocking/Filters beside the executable. Each
 * *.metadata file there is JSON holding a source URL plus the ETag and Last-Modified values of the
 * last download. Load sends a conditional GET with those values and leaves both files alone on
 * 304. Otherwise it writes the body to a matching .txt file and rewrites the metadata with the new
 * values. The whole pass sits in one try block, so the first failure is logged and the remaining
 * metadata files are not processed in that call.
 */
using System.Threading.Tasks;
using Newtonsoft.Json;
using Serilog;
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;

namespace FenreNix.Blocking.Filters
{
    public static class FiltersLoader
    {
        private const string ADULT_CDN = @"https://cdn.filters.example/category-filters/adult.txt";
        private const string METADATA_EXTENSION = ".metadata";

        public static async Task Load()
        {
            try
            {
                string filtersDirectory = Path.Combine(AppContext.BaseDirectory, "lib", "Blocking", "Filters");

                if (Directory.Exists(filtersDirectory))
                {
                    var filterFiles = Directory.GetFiles(filtersDirectory, $"*{METADATA_EXTENSION}");

                    foreach (var metadataFile in filterFiles)
                    {
                        var metadataFilePath = Path.Combine(filtersDirectory, metadataFile);

                        var fileContent = File.ReadAllText(metadataFilePath);

                        var metadata = JsonConvert.DeserializeObject<MetadataFile>(fileContent);

                        using (var httpClient = new HttpClient())
                        {
                            var request = new HttpRequestMessage(HttpMethod.Get, metadata.Url);

                            // Each validator is sent only when stored; with neither, the request
                            // is unconditional and always downloads.
                            if (metadata.LastModified.HasValue)
                            {

                                request.Headers.IfModifiedSince = metadata.LastModified;
                            }

                            if (!string.IsNullOrEmpty(metadata?.ETag))
                            {
                                request.Headers.IfNoneMatch.Add(new EntityTagHeaderValue(metadata.ETag));
                            }

                            var response = await httpClient.SendAsync(request);

                            // A 304 means the stored .txt is current, so neither file is rewritten
                            // for this entry.
                            if (response.StatusCode == System.Net.HttpStatusCode.NotModified)
                            {
                                continue;
                            }

                            response.EnsureSuccessStatusCode();

                            var responseBytes = await response.Content.ReadAsByteArrayAsync();

                            // The metadata file's base name picks the target, e.g. adult.metadata
                            // is written out as adult.txt in the same directory, replacing it
                            // whole.
                            File.WriteAllBytes(Path.Combine(filtersDirectory, Path.GetFileNameWithoutExtension(metadataFile) + ".txt"), responseBytes);

                            // Url is carried forward unchanged; Tag keeps its surrounding quotes,
                            // the form the EntityTagHeaderValue constructor above accepts on the
                            // next run.
                            var newMetadataFile = new MetadataFile
                            {
                                LastModified = response.Content.Headers.LastModified,
                                ETag = response.Headers.ETag?.Tag,
                                Url = metadata.Url
                            };

                            File.WriteAllText(metadataFilePath, JsonConvert.SerializeObject(newMetadataFile));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Exception when loading filteers");
            }
        }
    }

    /// <summary>
    /// JSON shape of a .metadata file; the two validators come from the last successful response.
    /// </summary>
    class MetadataFile
    {
        public DateTimeOffset? LastModified { get; set; }
        public string ETag { get; set; }
        public string Url { get; set; }
    }
}
