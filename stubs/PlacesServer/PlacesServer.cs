// Stands in for the online services the code asks: the places explore/search service, the reverse
// geocoder, and (through BuildingTiles.cs) the building-coverage index and the building tile
// packages. Every answer is computed from a data file of places, cities and buildings; it listens
// on 127.0.0.1 only.
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace Stubs
{
    /// <summary>
    /// HTTP server on 127.0.0.1 answering from a data file. Paths:
    /// /places/... (explore or search: at, q, cat, size), /revgeocode?lat=..&amp;long=..,
    /// /buildings/index/d/d/... (level-15 quadkey), /buildings/package/d/d/... (level-17 quadkey).
    /// </summary>
    public class PlacesServer : IDisposable
    {
        /// <summary>
        /// Mean earth radius in meters, for distances and building meshes
        /// </summary>
        internal const double EarthRadius = 6371000;

        private readonly JsonNode data;
        private HttpListener listener;

        /// <summary>
        /// Loads the data file: samplePosition, cities, places, buildings
        /// </summary>
        /// <param name="dataFile">path of the JSON data file</param>
        public PlacesServer(string dataFile)
        {
            this.data = JsonNode.Parse(File.ReadAllText(dataFile));
        }

        /// <summary>
        /// Runs the server until the process ends: args are the data file and the port
        /// </summary>
        public static void Main(string[] args)
        {
            string dataFile = args.Length > 0 ? args[0]
                : Path.Combine(AppContext.BaseDirectory, "sample.json");
            int port = args.Length > 1 ? int.Parse(args[1], CultureInfo.InvariantCulture) : 8090;
            Console.WriteLine(new PlacesServer(dataFile).Start(port));
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Starts answering on 127.0.0.1
        /// </summary>
        /// <param name="port">port to listen on, 0 for a free one</param>
        /// <returns>the base URL, ending with "/"</returns>
        public string Start(int port)
        {
            if (port == 0)
            {
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }

            string baseUrl = "http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/";
            this.listener = new HttpListener();
            this.listener.Prefixes.Add(baseUrl);
            this.listener.Start();
            new Thread(this.Serve) { IsBackground = true }.Start(this.listener);
            return baseUrl;
        }

        /// <summary>
        /// Stops answering
        /// </summary>
        public void Stop()
        {
            this.listener.Close();
        }

        /// <summary>
        /// Stops answering
        /// </summary>
        public void Dispose()
        {
            this.Stop();
        }

        private void Serve(object listener)
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = ((HttpListener)listener).GetContext();
                }
                catch (Exception)
                {
                    // closed by Stop
                    return;
                }

                this.Answer(context);
            }
        }

        private void Answer(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            NameValueCollection query = context.Request.QueryString;
            JsonArray buildings = this.data["buildings"].AsArray();
            int status = 200;
            byte[] body = new byte[0];
            try
            {
                if (path.StartsWith("/places/"))
                {
                    body = Json(context, this.Places(query));
                }
                else if (path.StartsWith("/revgeocode"))
                {
                    body = Json(context, this.ReverseGeocode(query));
                }
                else if (path.StartsWith("/buildings/index/") || path.StartsWith("/buildings/package/"))
                {
                    // the quadkey: the digits after /buildings/index or /buildings/package, one a segment
                    string quadKey = path.Substring(path.IndexOf('/', "/buildings/".Length)).Replace("/", "");
                    status = BuildingTiles.Covers(buildings, quadKey) ? 200 : 404;
                    if (status == 200 && path.StartsWith("/buildings/package/"))
                    {
                        body = BuildingTiles.Package(buildings, quadKey);
                        context.Response.ContentType = "application/x-gzip";
                    }
                }
                else
                {
                    status = 404;
                }
            }
            catch (Exception e)
            {
                status = 400;
                body = Encoding.UTF8.GetBytes(e.Message);
            }

            context.Response.StatusCode = status;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        /// <summary>
        /// The answer as JSON, gzip'd when the request accepts that
        /// </summary>
        private static byte[] Json(HttpListenerContext context, JsonNode answer)
        {
            byte[] body = Encoding.UTF8.GetBytes(answer.ToJsonString());
            context.Response.ContentType = "application/json; charset=utf-8";
            string encoding = context.Request.Headers["Accept-Encoding"];
            if (encoding == null || !encoding.Contains("gzip"))
            {
                return body;
            }

            MemoryStream zipped = new MemoryStream();
            using (GZipStream gzip = new GZipStream(zipped, CompressionLevel.Optimal))
            {
                gzip.Write(body, 0, body.Length);
            }

            context.Response.AddHeader("Content-Encoding", "gzip");
            return zipped.ToArray();
        }

        /// <summary>
        /// Places nearest first, with their distance from at, filtered by cat (category ids,
        /// comma separated) and q (text in the title or category title), at most size of them
        /// </summary>
        private JsonNode Places(NameValueCollection query)
        {
            // at is "lat,lon", maybe followed by ";cgen=..."
            string[] at = query["at"].Split(';')[0].Split(',');
            double lat = Number(at[0]);
            double lon = Number(at[1]);
            string[] categories = String.IsNullOrEmpty(query["cat"]) ? null : query["cat"].Split(',');
            string text = query["q"] ?? "";
            int size;
            if (!int.TryParse(query["size"], out size))
            {
                size = int.MaxValue;
            }

            JsonArray items = new JsonArray();
            foreach (JsonNode place in this.data["places"].AsArray()
                .Where(p => categories == null || categories.Contains((string)p["category"]["id"]))
                .Where(p => ((string)p["title"]).Contains(text, StringComparison.OrdinalIgnoreCase)
                    || ((string)p["category"]["title"]).Contains(text, StringComparison.OrdinalIgnoreCase))
                .OrderBy(p => Distance(lat, lon, p["position"]))
                .Take(size))
            {
                JsonNode item = place.DeepClone();
                item["distance"] = (int)Math.Round(Distance(lat, lon, place["position"]));
                items.Add(item);
            }

            return new JsonObject
            {
                ["search"] = new JsonObject
                {
                    ["location"] = new JsonObject
                    {
                        ["position"] = new JsonArray(lat, lon),
                        ["address"] = Address(this.NearestCity(lat, lon))
                    }
                },
                ["results"] = new JsonObject { ["items"] = items }
            };
        }

        /// <summary>
        /// The address of the city nearest to lat, long
        /// </summary>
        private JsonNode ReverseGeocode(NameValueCollection query)
        {
            JsonNode city = this.NearestCity(Number(query["lat"]), Number(query["long"]));
            return new JsonObject
            {
                ["resultCode"] = "OK",
                ["resultsTotal"] = 1,
                ["places"] = new JsonArray(new JsonObject
                {
                    ["title"] = (string)city["name"],
                    ["location"] = new JsonObject
                    {
                        ["position"] = new JsonObject
                        {
                            ["latitude"] = (double)city["position"][0],
                            ["longitude"] = (double)city["position"][1]
                        }
                    },
                    ["address"] = Address(city)
                })
            };
        }

        private static JsonObject Address(JsonNode city)
        {
            return new JsonObject
            {
                ["country"] = (string)city["country"],
                ["countryCode"] = (string)city["countryCode"],
                ["state"] = (string)city["state"],
                ["city"] = (string)city["name"],
                ["postCode"] = (string)city["postCode"],
                ["thoroughfare"] = new JsonObject { ["name"] = (string)city["street"] }
            };
        }

        private JsonNode NearestCity(double lat, double lon)
        {
            return this.data["cities"].AsArray()
                .OrderBy(c => Distance(lat, lon, c["position"])).First();
        }

        /// <summary>
        /// Great-circle distance in meters from lat, lon to position [lat, lon]
        /// </summary>
        private static double Distance(double lat, double lon, JsonNode position)
        {
            double lat2 = (double)position[0] * Math.PI / 180;
            double lat1 = lat * Math.PI / 180;
            double a = Math.Pow(Math.Sin((lat2 - lat1) / 2), 2)
                + Math.Cos(lat1) * Math.Cos(lat2) * Math.Pow(Math.Sin(((double)position[1] - lon) * Math.PI / 360), 2);
            return 2 * EarthRadius * Math.Asin(Math.Sqrt(a));
        }

        private static double Number(string text)
        {
            return double.Parse(text, CultureInfo.InvariantCulture);
        }
    }
}
