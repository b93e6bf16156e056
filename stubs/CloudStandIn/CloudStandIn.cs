// Stand-in for the product's cloud API (a server that cannot be had here). It serves the endpoints
// that RenlaRio.Utils.WebClient.Client calls, the outbox ingest endpoint and the report a device sends
// when it joins Wi-Fi, on an HttpListener loopback prefix. Every answer is computed from the data
// folder (users.json, devices.json, devices/<serial>/ files) and from what was uploaded, which is
// stored under <data folder>/uploads.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CloudStandIn
{
    /// <summary>
    /// A background loop takes each HttpListener request and hands it to the thread pool, where
    /// Handle reads the whole body and calls Route under one lock, so requests are answered one at
    /// a time against shared state. Users and devices are read from the data folder once, at
    /// construction; logins, Wi-Fi setups, device reports and update statuses change the in-memory
    /// objects and token tables but never users.json or devices.json, so a restart loses those
    /// changes. Route lets login and the device Wi-Fi report through without a token and answers
    /// 401 to any other call whose Bearer token was not issued by Login in this process. JSON,
    /// format, argument and overflow errors become 400, any other exception 500, and a failure
    /// while writing the response is ignored.
    /// </summary>
    public class CloudStandIn
    {
        private readonly string _dataFolder;
        private readonly string _prefix;
        private readonly HttpListener _listener = new HttpListener();
        private readonly object _lock = new object();
        private readonly JArray _users;
        private readonly JArray _devices;
        private readonly Dictionary<string, string> _sessionTokens = new Dictionary<string, string>();
        private readonly HashSet<string> _authTokens = new HashSet<string>();

        public CloudStandIn(string dataFolder, string prefix)
        {
            _dataFolder = dataFolder;
            _prefix = prefix.EndsWith("/") ? prefix : prefix + "/";
            _users = ReadArray("users.json");
            _devices = ReadArray("devices.json");
            _listener.Prefixes.Add(_prefix);
        }

        public static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: CloudStandIn.exe <data folder> http://127.0.0.1:<port>/");
                Environment.Exit(2);
            }
            var server = new CloudStandIn(args[0], args[1]);
            server.Start();
            Console.WriteLine("Cloud stand-in listening on " + args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(() => Loop());
        }

        public void Stop()
        {
            _listener.Close();
        }

        private async Task Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    return;
                }
                var _ = Task.Run(() => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            Reply reply;
            try
            {
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
                lock (_lock)
                {
                    reply = Route(context.Request, body);
                }
            }
            catch (JsonException)
            {
                reply = Reply.Status(400);
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException)
            {
                reply = Reply.Status(400);
            }
            catch (Exception)
            {
                reply = Reply.Status(500);
            }
            try
            {
                context.Response.StatusCode = reply.StatusCode;
                context.Response.ContentType = reply.ContentType;
                context.Response.ContentLength64 = reply.Body.Length;
                context.Response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
                context.Response.Close();
            }
            catch (Exception)
            {
                // The client went away.
            }
        }

        private Reply Route(HttpListenerRequest request, string body)
        {
            string basePath = new Uri(_prefix).AbsolutePath;
            string path = request.Url.AbsolutePath;
            if (!path.StartsWith(basePath))
                return Reply.Status(404);
            string[] parts = path.Substring(basePath.Length).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            string route = request.HttpMethod + " " + string.Join("/", parts.Take(2));

            if (route == "POST login")
                return Login(JObject.Parse(body));
            if (route == "POST device-report/wifi" && parts.Length == 3)
                return DeviceWifiReport(parts[2], JObject.Parse(body));

            var auth = request.Headers["Authorization"];
            if (auth == null || !auth.StartsWith("Bearer ") || !_authTokens.Contains(auth.Substring(7)))
                return Reply.Status(401);

            string last = parts.Length > 0 ? parts[parts.Length - 1] : "";
            switch (route)
            {
                case "GET version":
                    return VersionReply(false);
                case "GET usb-sync/version":
                    return VersionReply(true);
                case "GET devices":
                    return Reply.Json(new JArray(_devices.Select(d => PublicDevice((JObject)d))));
                case "POST devices/unlock-key":
                    return UnlockKey(JObject.Parse(body));
                case "POST episodes":
                    return Upload(JObject.Parse(body), "episodes", "episode_id");
                case "POST tests":
                    return Upload(JObject.Parse(body), "tests", "test_id");
                case "POST configurations":
                    return Upload(JObject.Parse(body), "configurations", "configuration_id");
                case "GET devices/sync-capabilities":
                    return DeviceSection(last, "sync_capabilities");
                case "GET devices/check-update":
                    return DeviceSection(last, "pending_updates");
                case "GET devices/update-required":
                    return UpdateRequired();
                case "GET files/configuration":
                    return DeviceFile(last, "R100.cfg", "application/octet-stream");
                case "GET files/software":
                    return DeviceFile(last, "firmware.srec", "application/octet-stream");
                case "GET files/audio":
                    return DeviceFile(last, "audio.zip", "application/zip");
                case "POST devices/check-software":
                    return CheckSoftware(JObject.Parse(body));
                case "POST devices/check-config":
                    return CheckConfig(JObject.Parse(body));
                case "POST devices/update-status":
                    return UpdateStatus(JObject.Parse(body));
                case "GET devices/viewer-info":
                    return ViewerInfo(last);
                case "POST wifi/setup":
                    return WifiSetup(last, JObject.Parse(body));
                case "GET wifi/setup":
                    return Device(last) == null ? Reply.Status(404) : Reply.Json(PublicDevice(Device(last)));
                case "POST wifi/check-cfg":
                    return CheckCfg(JObject.Parse(body));
                case "POST events":
                    return Outbox(body);
            }
            if (request.HttpMethod == "GET" && parts.Length == 3 && parts[0] == "emergency-episodes")
                return parts[2] == "list" ? EpisodeList(parts[1]) : parts[2] == "pdf" ? EpisodePdf(parts[1]) : Reply.Status(404);
            return Reply.Status(404);
        }

        private Reply Login(JObject request)
        {
            string username = (string)request["username"];
            var user = _users.OfType<JObject>().FirstOrDefault(u => (string)u["username"] == username);
            if (user == null)
                return Reply.Status(401);

            if (request["password"] != null)
            {
                if ((string)user["password"] != (string)request["password"])
                    return Reply.Status(401);
                if ((bool?)user["first_login_pending"] == true)
                    return Reply.Status(412);
                _sessionTokens[username] = NewToken();
            }
            else
            {
                string stored;
                if (!_sessionTokens.TryGetValue(username, out stored) || stored != (string)request["session_token"])
                    return Reply.Status(401);
            }

            string authToken = NewToken();
            _authTokens.Add(authToken);
            return Reply.Json(new JObject
            {
                ["first_name"] = user["first_name"],
                ["last_name"] = user["last_name"],
                ["roles"] = user["roles"],
                ["session_token"] = _sessionTokens[username],
                ["auth_token"] = authToken
            });
        }

        private Reply VersionReply(bool usbSync)
        {
            var version = ReadObject("version.json");
            if (version == null)
                return Reply.Status(404);
            if (usbSync)
                return Reply.Json(version);
            var number = Version.Parse((string)version["version"]);
            return Reply.Json(new JObject
            {
                ["VersionMajor"] = number.Major,
                ["VersionMinor"] = number.Minor,
                ["ReleaseNotes"] = version["release_notes"]
            });
        }

        private Reply UnlockKey(JObject request)
        {
            var device = Device((string)request["serial"]);
            if (device == null)
                return Reply.Status(404);
            if ((bool?)device["unlock_allowed"] != true)
                return Reply.Status(405);
            return Reply.Json(new JObject { ["unlock_key"] = device["unlock_key"] });
        }

        private Reply Upload(JObject request, string kind, string idField)
        {
            string serial = (string)request["serial"];
            string id = (string)request[idField];
            if (Device(serial) == null)
                return Reply.Status(404);
            if (string.IsNullOrEmpty(id) || id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || request["data"] == null)
                return Reply.Status(400);

            byte[] data = Convert.FromBase64String((string)request["data"]);
            string folder = Directory.CreateDirectory(Path.Combine(_dataFolder, "uploads", serial, kind)).FullName;
            File.WriteAllBytes(Path.Combine(folder, id + ".bin"), data);
            return Reply.Json(new JObject { ["success"] = 1 });
        }

        private Reply DeviceSection(string serial, string section)
        {
            var device = Device(serial);
            if (device == null)
                return Reply.Status(404);
            return Reply.Json(device[section] ?? JValue.CreateNull());
        }

        private Reply UpdateRequired()
        {
            var updates = _devices.Select(d => d["pending_updates"]).Where(u => u != null && u.Type == JTokenType.Object).ToList();
            return Reply.Json(new JObject
            {
                ["ConfiguratonUpdate"] = updates.Any(u => (bool?)u.SelectToken("ConfigSoft.IsNeccesary") == true),
                ["SoftwareUpdate"] = updates.Any(u => (bool?)u.SelectToken("update_soft.IsNeccesary") == true)
            });
        }

        private Reply DeviceFile(string serial, string name, string contentType)
        {
            string file = DevicePath(serial, name);
            if (Device(serial) == null || !File.Exists(file))
                return Reply.Status(404);
            return new Reply(200, contentType, File.ReadAllBytes(file));
        }

        /// <summary>
        /// The device runs the pending software when the 4 ASCII digits at offset 128 of its
        /// USB.cfg equal the pending version.
        /// </summary>
        private Reply CheckSoftware(JObject request)
        {
            var device = Device((string)request["serial"]);
            if (device == null)
                return Reply.Status(404);
            byte[] cfg = Convert.FromBase64String((string)request["data"] ?? "");
            string pending = (string)device.SelectToken("pending_updates.update_soft.Version");
            bool updated = cfg.Length >= 132 && pending != null && Encoding.ASCII.GetString(cfg, 128, 4) == pending;
            return Reply.Text(updated ? "true" : "false");
        }

        /// <summary>
        /// The device holds the expected configuration when its USB.cfg equals devices/serial/USB.cfg.
        /// </summary>
        private Reply CheckConfig(JObject request)
        {
            string serial = (string)request["serial"];
            if (Device(serial) == null)
                return Reply.Status(404);
            return Reply.Text(SameAsExpectedConfig(serial, request) == true ? "true" : "false");
        }

        private Reply UpdateStatus(JObject request)
        {
            string serial = (string)request["serial"];
            var device = Device(serial);
            if (device == null)
                return Reply.Status(404);
            string folder = Directory.CreateDirectory(Path.Combine(_dataFolder, "uploads", serial)).FullName;
            File.AppendAllText(Path.Combine(folder, "update_status.json"), request.ToString(Formatting.None) + "\n");

            var applied = new[] { "software_status", "update_soft", "has_new_soft", "config_status", "ConfigSoft", "has_new_cfg", "audio_status", "AudioS", "has_new_audio" };
            for (int i = 0; i < applied.Length; i += 3)
            {
                if ((bool?)request.SelectToken(applied[i] + ".applies") == true && (bool?)request.SelectToken(applied[i] + ".status") == true)
                {
                    if (device.SelectToken("pending_updates." + applied[i + 1]) is JObject pending)
                        pending["IsNeccesary"] = false;
                    if (device["updates_status"] is JObject status)
                        status[applied[i + 2]] = false;
                }
            }
            return Reply.Text("true");
        }

        private Reply ViewerInfo(string serial)
        {
            var device = Device(serial);
            if (device == null)
                return Reply.Status(404);
            var info = (JObject)(device["viewer_info"]?.DeepClone() ?? new JObject());
            info["success"] = 1;
            info["serial"] = serial;
            return Reply.Json(info);
        }

        private Reply WifiSetup(string serial, JObject request)
        {
            var device = Device(serial);
            if (device == null)
                return Reply.Status(404);
            if (request["ssid"] == null || request["mac"] == null)
                return Reply.Status(400);
            string folder = Directory.CreateDirectory(Path.Combine(_dataFolder, "uploads", serial)).FullName;
            File.WriteAllText(Path.Combine(folder, "wifi_setup.json"), request.ToString());
            device["comms"] = new JObject { ["wifi"] = new JObject { ["ssid"] = request["ssid"], ["mac"] = request["mac"], ["is_waitting"] = true } };
            return Reply.Json(new JObject { ["ssid"] = request["ssid"], ["mac"] = request["mac"] });
        }

        /// <summary>
        /// What the device itself sends once it has joined the network it was set up for.
        /// </summary>
        private Reply DeviceWifiReport(string serial, JObject request)
        {
            var device = Device(serial);
            if (device == null)
                return Reply.Status(404);
            if (request["ssid"] == null)
                return Reply.Status(400);
            device["last_wifi_synchronization"] = DateTime.UtcNow;
            device["comms"] = new JObject { ["wifi"] = new JObject { ["ssid"] = request["ssid"], ["is_waitting"] = false } };
            return Reply.Json(new JObject { ["success"] = 1 });
        }

        /// <summary>
        /// updateCFG is true when the device's configuration is up to date: the posted USB.cfg
        /// equals the expected one, or no expected file is held. The Wi-Fi fields come from the
        /// device's wifi_check data.
        /// </summary>
        private Reply CheckCfg(JObject request)
        {
            string serial = (string)request["serial"];
            var device = Device(serial);
            if (device == null)
                return Reply.Status(404);
            var check = device["wifi_check"] as JObject ?? new JObject();
            return Reply.Json(new JObject
            {
                ["sn"] = serial,
                ["updateCFG"] = SameAsExpectedConfig(serial, request) != false,
                ["hasWifi"] = check["hasWifi"] ?? false,
                ["priority"] = check["priority"] ?? 0,
                ["status"] = check["status"] ?? 0
            });
        }

        /// <summary>
        /// Whether the posted USB.cfg equals devices/serial/USB.cfg; null when there is no
        /// expected file.
        /// </summary>
        private bool? SameAsExpectedConfig(string serial, JObject request)
        {
            byte[] cfg = Convert.FromBase64String((string)request["data"] ?? "");
            string expected = DevicePath(serial, "USB.cfg");
            if (!File.Exists(expected))
                return null;
            return File.ReadAllBytes(expected).SequenceEqual(cfg);
        }

        private IEnumerable<FileInfo> Episodes()
        {
            var uploads = new DirectoryInfo(Path.Combine(_dataFolder, "uploads"));
            if (!uploads.Exists)
                return Enumerable.Empty<FileInfo>();
            return uploads.GetDirectories().SelectMany(d => d.GetDirectories("episodes")).SelectMany(d => d.GetFiles("*.bin"));
        }

        private Reply EpisodeList(string serial)
        {
            var device = Device(serial);
            if (device == null)
                return Reply.Status(404);
            var episodes = new JArray(Episodes()
                .Where(f => f.Directory.Parent.Name == serial)
                .OrderBy(f => f.LastWriteTime)
                .Select(f => new JObject
                {
                    ["episode_id"] = Path.GetFileNameWithoutExtension(f.Name),
                    ["serial"] = serial,
                    ["episode_datetime"] = f.LastWriteTime,
                    ["updaload_datetime"] = f.LastWriteTime,
                    ["model"] = device["model"],
                    ["data_length"] = f.Length,
                    ["duration"] = 0
                }));
            return Reply.Json(new JObject { ["success"] = 1, ["episodes"] = episodes });
        }

        /// <summary>
        /// A one-page PDF naming the episode, its serial, upload time and size.
        /// </summary>
        private Reply EpisodePdf(string episodeId)
        {
            var file = Episodes().FirstOrDefault(f => Path.GetFileNameWithoutExtension(f.Name) == episodeId);
            if (file == null)
                return Reply.Status(404);
            string text = string.Format("Episode {0} - device {1} - uploaded {2:yyyy-MM-dd HH:mm:ss} - {3} bytes",
                episodeId, file.Directory.Parent.Name, file.LastWriteTime, file.Length);
            string stream = "BT /F1 11 Tf 40 800 Td (" + text.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ") Tj ET";
            var objects = new[]
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
                "<< /Length " + stream.Length + " >>\nstream\n" + stream + "\nendstream",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(objects.Length + 1).Append("\n0000000000 65535 f \n");
            foreach (int offset in offsets)
                pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objects.Length + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return new Reply(200, "application/pdf", Encoding.ASCII.GetBytes(pdf.ToString()));
        }

        private Reply Outbox(string body)
        {
            JToken.Parse(body);
            string folder = Directory.CreateDirectory(Path.Combine(_dataFolder, "uploads", "outbox")).FullName;
            File.WriteAllText(Path.Combine(folder, DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "_" + Guid.NewGuid().ToString("N") + ".json"), body);
            return new Reply(202, "application/json", Encoding.UTF8.GetBytes("{\"accepted\":true}"));
        }

        private JObject Device(string serial)
        {
            return _devices.OfType<JObject>().FirstOrDefault(d => string.Equals((string)d["serial"], serial, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The device as the API lists it, without the stand-in's own data.
        /// </summary>
        private static JObject PublicDevice(JObject device)
        {
            var copy = (JObject)device.DeepClone();
            foreach (var key in new[] { "unlock_key", "unlock_allowed", "sync_capabilities", "pending_updates", "viewer_info", "wifi_check" })
                copy.Remove(key);
            return copy;
        }

        private string DevicePath(string serial, string name)
        {
            return Path.Combine(_dataFolder, "devices", serial, name);
        }

        private JArray ReadArray(string name)
        {
            string file = Path.Combine(_dataFolder, name);
            return File.Exists(file) ? JArray.Parse(File.ReadAllText(file)) : new JArray();
        }

        private JObject ReadObject(string name)
        {
            string file = Path.Combine(_dataFolder, name);
            return File.Exists(file) ? JObject.Parse(File.ReadAllText(file)) : null;
        }

        private static string NewToken()
        {
            var bytes = new byte[24];
            using (var random = RandomNumberGenerator.Create())
                random.GetBytes(bytes);
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private sealed class Reply
        {
            public Reply(int statusCode, string contentType, byte[] body)
            {
                StatusCode = statusCode;
                ContentType = contentType;
                Body = body;
            }

            public int StatusCode { get; }
            public string ContentType { get; }
            public byte[] Body { get; }

            public static Reply Status(int statusCode)
            {
                return new Reply(statusCode, "text/plain", new byte[0]);
            }

            public static Reply Json(JToken json)
            {
                return new Reply(200, "application/json", Encoding.UTF8.GetBytes(json.ToString(Formatting.None)));
            }

            public static Reply Text(string text)
            {
                return new Reply(200, "text/plain", Encoding.UTF8.GetBytes(text));
            }
        }
    }
}
