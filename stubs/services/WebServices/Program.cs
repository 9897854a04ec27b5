// Stand-in web service for the outside services the program names, which can't be reached here:
// Mojang's version manifest and downloads, the Paper, Spigot, Forge, NeoForge, Fabric, Quilt,
// Bedrock and PowerNukkit version lists and downloads, CurseForge and Modrinth, No-IP's update
// service, Cloudflare's DNS API and the external address check. Each host answers in its service's
// public format from the versions, modpacks and accounts in catalogue.json; every server jar,
// installer and BuildTools is the stand-in Minecraft server jar built beside this dll. It listens
// on 127.0.0.1:443 with the certificate given as arguments; ../start points the hosts here.
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

string certificate = args.Length > 1 ? args[0] : "server.crt", key = args.Length > 1 ? args[1] : "server.key";
JsonNode catalogue = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "catalogue.json")))!;
byte[] jar = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "minecraft-server.jar"));
string jarSha1 = Hex(SHA1.HashData(jar));
string bedrockVersion = catalogue["bedrock"]!.GetValue<string>();
byte[] bedrockZip = Zip(("bedrock_server", Encoding.UTF8.GetBytes("#!/bin/sh\n# Stand-in Bedrock server: the stand-in Minecraft server jar beside it.\ncd \"$(dirname \"$0\")\" && exec java -jar bedrock_server.jar \"$@\"\n")),
    ("bedrock_server.jar", jar), ("server.properties", Encoding.UTF8.GetBytes("server-name=Dedicated Server\ngamemode=survival\nserver-port=19132\n")));

var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(options => options.Listen(IPAddress.Loopback, 443,
    listen => listen.UseHttps(X509Certificate2.CreateFromPemFile(certificate, key))));
var app = builder.Build();

string[] Strings(string name) => catalogue[name]!.AsArray().Select(node => node!.GetValue<string>()).ToArray();
IEnumerable<JsonNode> Releases() => catalogue["minecraft"]!.AsArray().Select(node => node!);
IResult Jar() => Results.Bytes(jar, "application/java-archive");
IResult Xml(string text) => Results.Text(text, "application/xml");
string MavenMetadata(string artifact, string[] versions)
    => $"<metadata><groupId>stand-in</groupId><artifactId>{artifact}</artifactId><versioning><latest>{versions[^1]}</latest><release>{versions[^1]}</release><versions>"
        + string.Concat(versions.Select(v => $"<version>{v}</version>")) + "</versions></versioning></metadata>";

// Mojang: the version manifest, each version's description and the server jar.
app.MapGet("/mc/game/version_manifest_v2.json", () => Results.Json(new
{
    latest = new { release = Releases().First(v => (string)v["type"]! == "release")["id"]!.GetValue<string>(), snapshot = Releases().First()["id"]!.GetValue<string>() },
    versions = Releases().Select(v => new
    {
        id = (string)v["id"]!, type = (string)v["type"]!, time = (string)v["time"]!, releaseTime = (string)v["time"]!,
        url = $"https://piston-meta.mojang.com/v1/packages/{Hex(SHA1.HashData(Encoding.UTF8.GetBytes((string)v["id"]!)))}/{v["id"]}.json",
    }),
})).RequireHost("piston-meta.mojang.com");
// Unlike piston-meta, where the package path carries the SHA-1 of the version file and that file
// holds many more fields than the server download, this route ignores {hash} and answers with only
// the id and the server jar's download.
app.MapGet("/v1/packages/{hash}/{id}.json", (string id) => Releases().Any(v => (string)v["id"]! == id)
    ? Results.Json(new { id, downloads = new { server = new { sha1 = jarSha1, size = jar.Length, url = $"https://piston-data.mojang.com/v1/objects/{jarSha1}/server.jar" } } })
    : Results.NotFound()).RequireHost("piston-meta.mojang.com");
app.MapGet("/v1/objects/{hash}/server.jar", (string hash) => hash == jarSha1 ? Jar() : Results.NotFound()).RequireHost("piston-data.mojang.com");

// Paper's downloads service (v2).
JsonObject Paper() => catalogue["paper"]!.AsObject();
// Each build is the stand-in jar with a file that names it, so that two builds differ and an update is downloaded.
Dictionary<string, byte[]> paperJars = Paper().SelectMany(pair => pair.Value!.AsArray().Select(b => $"paper-{pair.Key}-{b}.jar"))
    .ToDictionary(name => name, name => WithEntry(jar, "paper-build.txt", name));
app.MapGet("/v2/projects/paper", () => Results.Json(new { project_id = "paper", project_name = "Paper", versions = Paper().Select(pair => pair.Key) }))
    .RequireHost("api.papermc.io");
app.MapGet("/v2/projects/paper/versions/{version}/builds", (string version) => Paper()[version] is JsonArray builds
    ? Results.Json(new
    {
        project_id = "paper", project_name = "Paper", version,
        builds = builds.Select(b => new
        {
            build = b!.GetValue<int>(), channel = "default", promoted = false,
            downloads = new { application = new { name = $"paper-{version}-{b}.jar", sha256 = Hex(SHA256.HashData(paperJars[$"paper-{version}-{b}.jar"])) } },
        }),
    })
    : Results.NotFound()).RequireHost("api.papermc.io");
app.MapGet("/v2/projects/paper/versions/{version}/builds/{build:int}/downloads/{name}", (string version, int build, string name)
    => name == $"paper-{version}-{build}.jar" && paperJars.TryGetValue(name, out byte[]? paperJar) ? Results.Bytes(paperJar, "application/java-archive") : Results.NotFound())
    .RequireHost("api.papermc.io");

// Spigot's hub: the versions BuildTools can build, and BuildTools itself.
app.MapGet("/versions/", () => Results.Content("<html><body><h1>Index of /versions</h1>"
    + string.Concat(Strings("spigot").Select(v => $"<a href=\"{v}.json\">{v}.json</a>\n")) + "</body></html>", "text/html"))
    .RequireHost("hub.spigotmc.org");
app.MapGet("/jenkins/job/BuildTools/lastSuccessfulBuild/artifact/target/BuildTools.jar", Jar).RequireHost("hub.spigotmc.org");

// Forge and NeoForge: their version lists and installers.
JsonObject Forge() => catalogue["forge"]!.AsObject();
app.MapGet("/net/minecraftforge/forge/maven-metadata.json", () => Results.Json(Forge().ToDictionary(pair => pair.Key,
    pair => pair.Value!.AsArray().Select(forge => $"{pair.Key}-{forge}")))).RequireHost("files.minecraftforge.net");
app.MapGet("/net/minecraftforge/forge/{full}/{name}", (string full, string name)
    => name == $"forge-{full}-installer.jar" && Forge().Any(pair => pair.Value!.AsArray().Any(forge => $"{pair.Key}-{forge}" == full)) ? Jar() : Results.NotFound())
    .RequireHost("maven.minecraftforge.net");
app.MapGet("/api/maven/versions/releases/net/neoforged/neoforge", () => Results.Json(new { isSnapshot = false, versions = Strings("neoforge") }))
    .RequireHost("maven.neoforged.net");
app.MapGet("/releases/net/neoforged/neoforge/{version}/{name}", (string version, string name)
    => name == $"neoforge-{version}-installer.jar" && Strings("neoforge").Contains(version) ? Jar() : Results.NotFound())
    .RequireHost("maven.neoforged.net");

// Fabric's and Quilt's meta services (game versions are the catalogue's Minecraft versions, stable
// when released), Fabric's server launcher and Quilt's installer.
object Games() => Releases().Select(v => new { version = (string)v["id"]!, stable = (string)v["type"]! == "release" });
object Loaders(string name, string artifact) => Strings(name).Reverse().Select(v => new { separator = ".", maven = $"{artifact}:{v}", version = v, stable = true });
app.MapGet("/v2/versions/game", () => Results.Json(Games())).RequireHost("meta.fabricmc.net");
app.MapGet("/v2/versions/loader", () => Results.Json(Loaders("fabricLoader", "net.fabricmc:fabric-loader"))).RequireHost("meta.fabricmc.net");
app.MapGet("/v2/versions/installer", () => Results.Json(Loaders("fabricInstaller", "net.fabricmc:fabric-installer"))).RequireHost("meta.fabricmc.net");
app.MapGet("/v2/versions/loader/{game}/{loader}/{installer}/server/jar", (string game, string loader, string installer)
    => Releases().Any(v => (string)v["id"]! == game) && Strings("fabricLoader").Contains(loader) && Strings("fabricInstaller").Contains(installer) ? Jar() : Results.NotFound())
    .RequireHost("meta.fabricmc.net");
app.MapGet("/v3/versions/game", () => Results.Json(Games())).RequireHost("meta.quiltmc.org");
app.MapGet("/v3/versions/loader", () => Results.Json(Loaders("quiltLoader", "org.quiltmc:quilt-loader"))).RequireHost("meta.quiltmc.org");
app.MapGet("/repository/release/org/quiltmc/quilt-installer/maven-metadata.xml", () => Xml(MavenMetadata("quilt-installer", Strings("quiltInstaller"))))
    .RequireHost("maven.quiltmc.org");
app.MapGet("/repository/release/org/quiltmc/quilt-installer/{version}/{name}", (string version, string name)
    => name == $"quilt-installer-{version}.jar" && Strings("quiltInstaller").Contains(version) ? Jar() : Results.NotFound())
    .RequireHost("maven.quiltmc.org");

// Bedrock: the download links and the server archive (a script starting the stand-in jar).
app.MapGet("/api/v1.0/download/links", () => Results.Json(new
{
    result = new
    {
        links = new[] { ("serverBedrockLinux", "bin-linux"), ("serverBedrockWindows", "bin-win") }.Select(link => new
        {
            downloadType = link.Item1, downloadUrl = $"https://www.minecraft.net/bedrockdedicatedserver/{link.Item2}/bedrock-server-{bedrockVersion}.zip",
        }),
    },
})).RequireHost("net-secondary.web.minecraft-services.net");
app.MapGet("/bedrockdedicatedserver/{platform}/{name}", (string name) => name == $"bedrock-server-{bedrockVersion}.zip"
    ? Results.Bytes(bedrockZip, "application/zip") : Results.NotFound()).RequireHost("www.minecraft.net");

// PowerNukkit on Maven Central.
app.MapGet("/maven2/org/powernukkit/powernukkit/maven-metadata.xml", () => Xml(MavenMetadata("powernukkit", Strings("powernukkit"))))
    .RequireHost("repo1.maven.org");
app.MapGet("/maven2/org/powernukkit/powernukkit/{version}/{name}", (string version, string name)
    => !Strings("powernukkit").Contains(version) ? Results.NotFound()
    : name == $"powernukkit-{version}-shaded.jar" ? Jar()
    : name == $"powernukkit-{version}-shaded.jar.sha1" ? Results.Text(jarSha1) : Results.NotFound())
    .RequireHost("repo1.maven.org");

// CurseForge (v1) and Modrinth (v2): categories, modpack searches, a modpack's files, the packs
// themselves (a manifest, its override folder) and their mods.
string[] categories = Strings("categories");
IEnumerable<JsonNode> Packs(string site) => catalogue["modpacks"]!.AsArray().Where(p => (string)p!["site"]! == site).Select(p => p!);
IEnumerable<JsonNode> Versions(JsonNode pack) => pack["versions"]!.AsArray().Select(v => v!).Reverse();
bool InCategory(JsonNode pack, string? category) => category is null || pack["categories"]!.AsArray().Any(c => string.Equals((string)c!, category, StringComparison.OrdinalIgnoreCase));
bool Matches(JsonNode pack, string? search) => string.IsNullOrEmpty(search) || ((string)pack["name"]!).Contains(search, StringComparison.OrdinalIgnoreCase);
byte[] Mod(string name) => Encoding.UTF8.GetBytes($"Stand-in mod {name}\n");
string CurseForgeUrl(JsonNode file, string name) => $"https://edge.forgecdn.net/files/{(int)file / 1000}/{(int)file % 1000}/{name}";
string ModrinthUrl(JsonNode mod) => $"https://cdn.modrinth.com/data/{mod["project"]}/versions/{mod["file"]}/{mod["name"]}";
byte[] Pack(JsonNode pack, JsonNode version, bool curseForge)
{
    JsonArray mods = version["mods"]!.AsArray();
    string loader = (string)version["loader"]!, loaderVersion = (string)version["loaderVersion"]!;
    JsonNode manifest = curseForge
        ? new JsonObject
        {
            ["minecraft"] = new JsonObject { ["version"] = (string)version["minecraft"]!, ["modLoaders"] = new JsonArray(new JsonObject { ["id"] = $"{loader}-{loaderVersion}", ["primary"] = true }) },
            ["manifestType"] = "minecraftModpack", ["manifestVersion"] = 1, ["name"] = (string)pack["name"]!, ["version"] = (string)version["name"]!, ["author"] = "stand-in",
            ["files"] = new JsonArray(mods.Select(m => (JsonNode)new JsonObject { ["projectID"] = (int)m!["project"]!, ["fileID"] = (int)m["file"]!, ["required"] = true }).ToArray()),
            ["overrides"] = "overrides",
        }
        : new JsonObject
        {
            ["formatVersion"] = 1, ["game"] = "minecraft", ["versionId"] = (string)version["name"]!, ["name"] = (string)pack["name"]!,
            ["files"] = new JsonArray(mods.Select(m => (Entry: m!, Content: Mod((string)m!["name"]!))).Select(mod => (JsonNode)new JsonObject
            {
                ["path"] = $"mods/{mod.Entry["name"]}", ["hashes"] = new JsonObject { ["sha1"] = Hex(SHA1.HashData(mod.Content)), ["sha512"] = Hex(SHA512.HashData(mod.Content)) },
                ["env"] = new JsonObject { ["client"] = "required", ["server"] = "required" }, ["downloads"] = new JsonArray(ModrinthUrl(mod.Entry)), ["fileSize"] = mod.Content.Length,
            }).ToArray()),
            ["dependencies"] = new JsonObject { ["minecraft"] = (string)version["minecraft"]!, [loader] = loaderVersion },
        };
    return Zip((curseForge ? "manifest.json" : "modrinth.index.json", Encoding.UTF8.GetBytes(manifest.ToJsonString())),
        ("overrides/config/modpack.txt", Encoding.UTF8.GetBytes($"{pack["name"]} {version["name"]}\n")));
}
IResult Page<T>(IEnumerable<T> all, int index, int pageSize)
{
    T[] items = all.ToArray();
    return Results.Json(new { data = items.Skip(index).Take(pageSize), pagination = new { index, pageSize, resultCount = items.Skip(index).Take(pageSize).Count(), totalCount = items.Length } });
}

app.MapGet("/v1/categories", () => Results.Json(new { data = categories.Select((name, i) => new { id = 4471 + 1 + i, gameId = 432, name, classId = 4471 }) }))
    .RequireHost("api.curseforge.com");
// The real CurseForge API refuses requests without a valid x-api-key header. This stub accepts any
// request, ignores gameId and classId, and filters only by category, name and paging.
app.MapGet("/v1/mods/search", (int? categoryId, string? searchFilter, int? index, int? pageSize) =>
{
    string? category = categoryId is int id && id - 4472 >= 0 && id - 4472 < categories.Length ? categories[id - 4472] : null;
    return Page(Packs("curseforge").Where(p => InCategory(p, categoryId is null ? null : category ?? "") && Matches(p, searchFilter)).Select(p => new
    {
        id = (int)p["id"]!, gameId = 432, name = (string)p["name"]!, summary = (string)p["summary"]!, logo = (object?)null,
    }), index ?? 0, pageSize ?? 50);
}).RequireHost("api.curseforge.com");
app.MapGet("/v1/mods/{id:int}/files", (int id, int? index, int? pageSize) => Packs("curseforge").FirstOrDefault(p => (int)p["id"]! == id) is JsonNode pack
    ? Page(Versions(pack).Select(v => new
    {
        id = (int)v["id"]!, modId = id, displayName = (string)v["name"]!, fileName = $"pack-{v["id"]}.zip", fileDate = (string)v["date"]!,
        downloadCount = (int)v["downloads"]!, downloadUrl = CurseForgeUrl(v["id"]!, $"pack-{v["id"]}.zip"),
    }), index ?? 0, pageSize ?? 50)
    : Results.NotFound()).RequireHost("api.curseforge.com");
app.MapGet("/v1/mods/{project:int}/files/{file:int}/download-url", (int project, int file)
    => Packs("curseforge").SelectMany(p => p["versions"]!.AsArray()).SelectMany(v => v!["mods"]!.AsArray())
        .FirstOrDefault(m => (int)m!["project"]! == project && (int)m["file"]! == file) is JsonNode mod
    ? Results.Json(new { data = CurseForgeUrl(mod["file"]!, (string)mod["name"]!) }) : Results.NotFound())
    .RequireHost("api.curseforge.com");
app.MapGet("/files/{high:int}/{low:int}/{name}", (int high, int low, string name) =>
{
    int file = high * 1000 + low;
    foreach (JsonNode pack in Packs("curseforge"))
    {
        foreach (JsonNode version in pack["versions"]!.AsArray().Select(v => v!))
        {
            if ((int)version["id"]! == file && name == $"pack-{file}.zip")
                return Results.Bytes(Pack(pack, version, true), "application/zip");
            if (version["mods"]!.AsArray().Any(m => (int)m!["file"]! == file && (string)m["name"]! == name))
                return Results.Bytes(Mod(name), "application/java-archive");
        }
    }
    return Results.NotFound();
}).RequireHost("edge.forgecdn.net");

app.MapGet("/v2/tag/category", () => Results.Json(categories.Select(name => new { icon = "", name = name.ToLowerInvariant(), project_type = "modpack", header = "categories" })))
    .RequireHost("api.modrinth.com");
// Real Modrinth combines every facet group, with the groups joined by AND and the entries inside
// each group by OR. This stub uses only the first categories: facet and ignores any other facet,
// such as project_type.
app.MapGet("/v2/search", (string? facets, string? query, int? offset, int? limit) =>
{
    JsonArray groups = JsonNode.Parse(facets ?? "[]")!.AsArray();
    string? category = groups.SelectMany(g => g!.AsArray()).Select(f => (string)f!).FirstOrDefault(f => f.StartsWith("categories:"))?.Substring("categories:".Length);
    JsonNode[] hits = Packs("modrinth").Where(p => InCategory(p, category) && Matches(p, query)).ToArray();
    return Results.Json(new
    {
        hits = hits.Skip(offset ?? 0).Take(limit ?? 10).Select(p => new
        {
            project_id = (string)p["id"]!, project_type = "modpack", slug = ((string)p["name"]!).ToLowerInvariant().Replace(' ', '-'), title = (string)p["name"]!,
            description = (string)p["summary"]!, categories = p["categories"]!.AsArray().Select(c => (string)c!), icon_url = (string?)null,
        }),
        offset = offset ?? 0, limit = limit ?? 10, total_hits = hits.Length,
    });
}).RequireHost("api.modrinth.com");
app.MapGet("/v2/project/{id}/version", (string id) => Packs("modrinth").FirstOrDefault(p => (string)p["id"]! == id) is JsonNode pack
    ? Results.Json(Versions(pack).Select(v => new
    {
        id = (string)v["id"]!, project_id = id, name = (string)v["name"]!, version_number = (string)v["name"]!, date_published = (string)v["date"]!,
        downloads = (int)v["downloads"]!, game_versions = new[] { (string)v["minecraft"]! }, loaders = new[] { ((string)v["loader"]!).Replace("-loader", "") },
        files = new[] { new { url = $"https://cdn.modrinth.com/data/{id}/versions/{v["id"]}/{v["id"]}.mrpack", filename = $"{v["id"]}.mrpack", primary = true } },
    }))
    : Results.NotFound()).RequireHost("api.modrinth.com");
app.MapGet("/data/{project}/versions/{version}/{name}", (string project, string version, string name) =>
{
    foreach (JsonNode pack in Packs("modrinth"))
    {
        foreach (JsonNode item in pack["versions"]!.AsArray().Select(v => v!))
        {
            if ((string)pack["id"]! == project && (string)item["id"]! == version && name == $"{version}.mrpack")
                return Results.Bytes(Pack(pack, item, false), "application/zip");
            if (item["mods"]!.AsArray().Any(m => (string)m!["project"]! == project && (string)m["file"]! == version && (string)m["name"]! == name))
                return Results.Bytes(Mod(name), "application/java-archive");
        }
    }
    return Results.NotFound();
}).RequireHost("cdn.modrinth.com");

// The external address check answers with the address the request came from.
app.MapGet("/", (HttpContext context) => Results.Text(context.Connection.RemoteIpAddress?.MapToIPv4().ToString() ?? string.Empty)).RequireHost("api.ipify.org");

// No-IP: sign-in (an account's client id and key), its hosts, and updates of their addresses.
var noIpAddresses = new Dictionary<string, string>();
JsonNode? NoIpAccount(string? email, string? password) => catalogue["noip"]!.AsArray()
    .FirstOrDefault(a => (string)a!["email"]! == email && (string)a["password"]! == password);
app.MapGet("/client/register.php", (string? email, string? pass) => NoIpAccount(email, pass) is JsonNode account
    ? Xml($"<client><id>{account["id"]}</id><key>{account["key"]}</key></client>")
    : Xml("<error><code>badauth</code></error>")).RequireHost("dynupdate.no-ip.com");
app.MapGet("/settings.php", (string? username, string? pass) => NoIpAccount(username, pass) is JsonNode account
    ? Xml("<settings>" + string.Concat(account["hosts"]!.AsArray().Select(h => ((string)h!).Split('.', 2)).GroupBy(h => h[1])
        .Select(domain => $"<domain name=\"{domain.Key}\">" + string.Concat(domain.Select(h => $"<host name=\"{h[0]}\"/>")) + "</domain>")) + "</settings>")
    : Results.Text("badauth", statusCode: 401)).RequireHost("dynupdate.no-ip.com");
app.MapGet("/nic/update", (HttpContext context, string? hostname, string? myip) =>
{
    string[] credentials = Encoding.UTF8.GetString(Convert.FromBase64String(context.Request.Headers.Authorization.ToString().Replace("Basic ", ""))).Split(':', 2);
    if (credentials.Length < 2 || NoIpAccount(credentials[0], credentials[1]) is not JsonNode account)
        return Results.Text("badauth", statusCode: 401);
    if (!account["hosts"]!.AsArray().Any(h => (string)h! == hostname))
        return Results.Text("nohost");
    string address = myip ?? context.Connection.RemoteIpAddress!.MapToIPv4().ToString();
    lock (noIpAddresses)
    {
        bool same = noIpAddresses.TryGetValue(hostname!, out string? old) && old == address;
        noIpAddresses[hostname!] = address;
        app.Logger.LogWarning("No-IP: {Host} is {Address}", hostname, address);
        return Results.Text((same ? "nochg " : "good ") + address);
    }
}).RequireHost("dynupdate.no-ip.com");

// Cloudflare (v4): zones, their DNS records and record updates, signed in by token or key.
JsonNode cloudflare = catalogue["cloudflare"]!;
bool CloudflareAuthorized(HttpRequest request) => request.Headers.Authorization == $"Bearer {cloudflare["token"]}"
    || request.Headers["X-Auth-Key"] == (string)cloudflare["key"]! && request.Headers["X-Auth-Email"] == (string)cloudflare["email"]!;
IResult CloudflareDenied() => Results.Json(new { success = false, errors = new[] { new { code = 10000, message = "Authentication error" } } }, statusCode: 403);
IResult CloudflareList(IEnumerable<JsonNode> all, int page, int perPage, bool withTotalPages)
{
    JsonNode[] items = all.ToArray();
    JsonNode[] result = items.Skip((page - 1) * perPage).Take(perPage).ToArray();
    var info = new JsonObject { ["page"] = page, ["per_page"] = perPage, ["count"] = result.Length, ["total_count"] = items.Length };
    if (withTotalPages)
        info["total_pages"] = (items.Length + perPage - 1) / perPage;
    return Results.Json(new { success = true, errors = Array.Empty<object>(), result = result.Select(r => r.DeepClone()), result_info = info });
}
app.MapGet("/client/v4/zones", (HttpRequest request, int? page, int? per_page) => !CloudflareAuthorized(request) ? CloudflareDenied()
    : CloudflareList(cloudflare["zones"]!.AsArray().Select(z => (JsonNode)new JsonObject { ["id"] = (string)z!["id"]!, ["name"] = (string)z["name"]!, ["status"] = (string)z["status"]! }),
        page ?? 1, per_page ?? 20, true)).RequireHost("api.cloudflare.com");
app.MapGet("/client/v4/zones/{zone}/dns_records", (HttpRequest request, string zone, int? page, int? per_page) => !CloudflareAuthorized(request) ? CloudflareDenied()
    : cloudflare["zones"]!.AsArray().FirstOrDefault(z => (string)z!["id"]! == zone) is JsonNode found
    ? CloudflareList(found["records"]!.AsArray().Select(r => r!).OrderBy(r => (string)r["name"]!), page ?? 1, per_page ?? 100, false)
    : Results.Json(new { success = false }, statusCode: 404)).RequireHost("api.cloudflare.com");
// Unlike Cloudflare, where PUT replaces the whole record, this stub overwrites only type, name and
// content and keeps the record's other fields as they were.
app.MapPut("/client/v4/zones/{zone}/dns_records/{id}", async (HttpRequest request, string zone, string id) =>
{
    if (!CloudflareAuthorized(request))
        return CloudflareDenied();
    JsonNode body = (await JsonNode.ParseAsync(request.Body))!;
    lock (cloudflare)
    {
        if (cloudflare["zones"]!.AsArray().FirstOrDefault(z => (string)z!["id"]! == zone)?["records"]!.AsArray().FirstOrDefault(r => (string)r!["id"]! == id) is not JsonObject record)
            return Results.Json(new { success = false }, statusCode: 404);
        foreach (string field in new[] { "type", "name", "content" })
            record[field] = (string)body[field]!;
        app.Logger.LogWarning("Cloudflare: {Name} {Type} is {Content}", record["name"], record["type"], record["content"]);
        return Results.Json(new { success = true, result = record.DeepClone() });
    }
}).RequireHost("api.cloudflare.com");

app.Run();

static string Hex(byte[] hash) => Convert.ToHexString(hash).ToLowerInvariant();

static byte[] WithEntry(byte[] archive, string name, string content)
{
    using var stream = new MemoryStream();
    stream.Write(archive);
    using (var zip = new ZipArchive(stream, ZipArchiveMode.Update))
    using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
        writer.Write(content);
    return stream.ToArray();
}

static byte[] Zip(params (string Name, byte[] Content)[] entries)
{
    using var stream = new MemoryStream();
    using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
    {
        foreach (var (name, content) in entries)
        {
            ZipArchiveEntry entry = zip.CreateEntry(name);
            entry.ExternalAttributes = Convert.ToInt32("100755", 8) << 16;
            using Stream target = entry.Open();
            target.Write(content);
        }
    }
    return stream.ToArray();
}
