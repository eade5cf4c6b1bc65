using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DalsaRel.Core;

/// <summary>
/// Un artefacto del release con su huella y sus bytes.
/// </summary>
public sealed record UpdateFile(string Url, string Sha256, long Size);

/// <summary>
/// Parsed release manifest; Installer and Package are null when their block is missing, not an
/// object, or lacks a url or sha256, and PackageBase is empty when absent.
/// </summary>
public sealed record UpdateManifest(Version Version, string Notes, UpdateFile? Installer, UpdateFile? Package, string PackageBase)
{
    /// <summary>Analiza el cheque del release. Acepta los nombres clásicos (<c>installer</c>,
    /// <c>package</c>) y deja siempre <see cref="UpdateFile.Url"/> absoluta: el archivo puede
    /// vivir en otro host.</summary>
    public static UpdateManifest? Parse(string json, Uri? location = null)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        // A "version" that does not parse yields null, while a missing property throws
        // KeyNotFoundException, so callers must expect both.
        if (!Version.TryParse(root.GetProperty("version").GetString(), out var version)) return null;
        var notes = "";
        // Notes may be a plain string or an object keyed by language; the current language wins,
        // then "en", and anything else becomes empty.
        if (root.TryGetProperty("notes", out var notesElement))
            notes = notesElement.ValueKind is not JsonValueKind.Object ? notesElement.GetString() ?? ""
                  : (notesElement.TryGetProperty(Loc.Language, out var lang) ? lang.GetString()
                  : notesElement.TryGetProperty("en", out var en) ? en.GetString() : null)
                    ?? "";
        var package = Entry(root, "package", location);
        // The package base is read even if Entry rejected the package block, so PackageBase can be
        // set while Package is null; a block that is not an object has no base.
        var packageBase = root.TryGetProperty("package", out var block) && block.ValueKind is JsonValueKind.Object && block.TryGetProperty("base", out var baseId) ? baseId.GetString() ?? "" : "";
        return new UpdateManifest(version, notes.Trim(), Entry(root, "installer", location), package, packageBase);

        static UpdateFile? Entry(JsonElement root, string name, Uri? location)
        {
            if (!root.TryGetProperty(name, out var block) || block.ValueKind is not JsonValueKind.Object) return null;
            var raw = block.TryGetProperty("url", out var url) ? url.GetString() : null;
            var sha = block.TryGetProperty("sha256", out var hash) ? hash.GetString() : null;
            if (string.IsNullOrWhiteSpace(raw) || string.IsNullOrWhiteSpace(sha)) return null;
            // A relative url is resolved against the manifest location, e.g. "pkg.zip" from a
            // manifest at /rel/manifest.json becomes /rel/pkg.zip; without a location it is
            // dropped.
            if (!Uri.TryCreate(raw, UriKind.Absolute, out var absolute))
            {
                if (location is null) return null;
                absolute = new Uri(location, raw);
            }
            // The hash is stored trimmed and lowercase, and a missing or non-integer size becomes
            // 0, which later disables the size check before resuming.
            return new UpdateFile(absolute.ToString(), sha.Trim().ToLowerInvariant(),
                block.TryGetProperty("size", out var size) && size.TryGetInt64(out var bytes) ? bytes : 0);
        }
    }
}

/// <summary>Lo que hay en el disco listo para aplicar, con una huella válida.</summary>
public sealed record PreparedUpdate(Version Version, UpdateKind Kind, string FilePath, string Notes);

/// <summary>
/// La comprobación de versiones. <b>Nunca bloquea el programa y nunca grita:</b> sin red, con
/// el servidor caído o con el cheque roto, simplemente se queda callada y se reintenta en la
/// próxima ocasión. Mostrar un error porque no hemos podido mirar no sirve de nada.
/// </summary>
public static class UpdateChecker
{
    /// <summary>El cliente de las descargas, sin tiempo total: cada llamada pone el suyo.</summary>
    static HttpClient CreateClient()
    {
        // Infinite timeout on the shared client so each caller sets its own limit through a
        // cancellation token; a client-wide timeout would cut long downloads.
        var client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("DalsaRel/" + AppEnvironment.VersionText);
        return client;
    }

    static readonly HttpClient Http = CreateClient();

    /// <summary>Adónde se pregunta. Variable de entorno porque así se prueba contra un servidor
    /// local sin tocar código: poner un HTTP al lado del HTTPS en el propio producto sería abrirle
    /// la puerta a que cualquier máquina de la red sustituyera el manifiesto.</summary>
    public const string TestUrlVariable = "DALSAREL_UPDATE_URL";

    public static string ManifestUrl
    {
        // Solo vale apuntar a la propia máquina; cualquier otra dirección se descarta,
        // que el punto de tenerlo es que el cheque siga viviendo en HTTPS.
        get
        {
            // Only a loopback address from the environment variable overrides the product URL;
            // anything else, including an unparsable value, is ignored.
            if (Uri.TryCreate(Environment.GetEnvironmentVariable(TestUrlVariable), UriKind.Absolute, out var url)
                && url.IsLoopback)
                return url.ToString();
            return Product.UpdateManifestUrl;
        }
    }

    /// <summary>Se comprueba solo en la instalación de verdad: ni en la portable ni en la
    /// empaquetada.</summary>
    public static bool IsAvailable => !AppEnvironment.IsPackaged && AppEnvironment.IsInstalled
        && ManifestUrl.Length > 0;

    /// <summary>Consulta el manifiesto. <b>Nunca dispara y nunca abronca:</b> cualquier fallo,
    /// incluido no tener red, da <c>null</c>. Mostrar un error porque no hemos podido mirar
    /// no sirve de nada; el programa se queda donde está.</summary>
    public static async Task<UpdateManifest?> FetchAsync(CancellationToken ct)
    {
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Five seconds covers both the request and reading the body, since both use the linked
            // token.
            timeout.CancelAfter(TimeSpan.FromSeconds(5));
            using var request = new HttpRequestMessage(HttpMethod.Get, ManifestUrl);
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
            using var response = await Http.SendAsync(request, timeout.Token).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            return UpdateManifest.Parse(await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false),
                response.RequestMessage?.RequestUri ?? new Uri(ManifestUrl));
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return null;
        }
    }

    /// <summary>
    /// Deja lista la versión nueva: revisa lo que ya hay, <b>trae lo que falte</b> y comprueba la
    /// huella. ES LA GARANTÍA: pase lo que pase con la red o con el disco, o hay un archivo
    /// que coincide con el manifiesto o no hay nada; nunca se lanza un binario a medias.
    /// </summary>
    public static async Task<PreparedUpdate?> PrepareAsync(UpdateManifest manifest, CancellationToken ct)
    {
        // Equal or older versions never download anything.
        if (manifest.Version <= AppEnvironment.Version) return null;
        // Hay Paquete para la misma base → es una actualización pequeña
        var baseId = AppEnvironment.BaseId;
        // The small package applies only when this install reports a non-empty base id that
        // exactly matches the manifest's base; otherwise the full installer is used.
        var small = manifest.Package is not null && baseId.Length > 0 && manifest.PackageBase == baseId;
        var file = small ? manifest.Package : manifest.Installer;
        if (file is null) return null;
        var version = manifest.Version.ToString(manifest.Version.Build < 0 ? 2 : 3);
        var path = Path.Combine(InstallLayout.UpdatesDir, small ? $"DalsaRel-{version}.zip" : $"DalsaRel-Instalador-{version}.exe");
        // Cleaning runs before the download so only the target file and its .part survive from
        // earlier versions.
        CleanDownloads(keep: path);
        try
        {
            // A hash that already failed verification is never downloaded again, so a broken
            // release stays skipped until the manifest changes its hash.
            if (IsRejected(file.Sha256)) return null; // ya probado y roto: no se persigue
            bool readyOnDisk = File.Exists(path);
            // A file already at the final name is re-hashed because it could be stale or from
            // another build with the same version.
            if (readyOnDisk) readyOnDisk = await HashMatchesAsync(path, file.Sha256, ct).ConfigureAwait(false);
            if (!readyOnDisk && !await DownloadAsync(file, path, ct).ConfigureAwait(false)) return null;
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return null;
        }
        return new PreparedUpdate(manifest.Version, small ? UpdateKind.Package : UpdateKind.Installer, path, manifest.Notes);
    }

    /// <summary>Baja a <c>updates/…part</c> y solo tras verificar el hash se promueve. El corte
    /// de red deja el <c>.part</c> para seguir por donde iba (<c>Range</c>); la interrupción
    /// forzada del usuario deja el <c>.part</c> íntegro o nada, nunca el nombre definitivo.</summary>
    static async Task<bool> DownloadAsync(UpdateFile file, string path, CancellationToken ct)
    {
        Directory.CreateDirectory(InstallLayout.UpdatesDir);
        var part = path + ".part";
        var start = File.Exists(part) ? new FileInfo(part).Length : 0;
        // A .part as large as or larger than the expected size cannot be resumed, so it is
        // discarded and the download restarts from byte 0.
        if (file.Size > 0 && start >= file.Size) { File.Delete(part); start = 0; }
        using var request = new HttpRequestMessage(HttpMethod.Get, file.Url);
        if (start > 0) request.Headers.Range = new RangeHeaderValue(start, null);
        using (var connect = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            // Thirty seconds bound only connecting and receiving headers, because
            // ResponseHeadersRead returns before the body.
            connect.CancelAfter(TimeSpan.FromSeconds(30));
            // SIN timeout sobre TODA la descarga: un instalador grande tardaría más y cada
            // intento se cortaría a medias. El corte muerto sí se vigila, por cada bloque leído.
            using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, connect.Token).ConfigureAwait(false);
            // 416: lo que hay en el .part no encaja con el servidor; se tira y se empieza de cero.
            if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
            {
                // Returning false leaves nothing on disk; the next attempt starts a fresh
                // download.
                File.Delete(part); return false;
            }

            response.EnsureSuccessStatusCode();
            // 200 en vez de 206: el servidor no acepta Range, y lo escrito estaría mal.
            bool resume = start > 0 && response.StatusCode == HttpStatusCode.PartialContent;
            await using (var output = new FileStream(part, resume ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None))
            await using (var input = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            {
                var buffer = new byte[256 * 1024];
                while (true)
                {
                    using (var stall = CancellationTokenSource.CreateLinkedTokenSource(ct))
                    {
                        // Each read gets its own 30-second window, so a stalled connection fails
                        // while a slow but moving download keeps going.
                        stall.CancelAfter(TimeSpan.FromSeconds(30));
                        var read = await input.ReadAsync(buffer, stall.Token).ConfigureAwait(false);
                        if (read == 0) break;
                        await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    }
                }
            }
        }
        if (!await HashMatchesAsync(part, file.Sha256, ct).ConfigureAwait(false))
        {
            File.Delete(part);
            // Recording the hash stops retrying the same bad file on every check; a resumed
            // download may only have a bad leftover .part, so it is retried from byte 0 instead.
            if (start == 0) Reject(file.Sha256); // no se vuelve a bajar lo mismo
            return false;
        }
        // The final name appears only after the hash matches, so a file under that name is always
        // complete.
        File.Move(part, path, overwrite: true);
        return true;
    }

    /// <summary>Huellas ya descargadas y rechazadas: no debe empeñarse dos veces.</summary>
    static string RejectedList => Path.Combine(InstallLayout.UpdatesDir, "descartados.txt");

    static bool IsRejected(string sha256)
    {
        try { return File.Exists(RejectedList) && File.ReadLines(RejectedList).Contains(sha256, StringComparer.OrdinalIgnoreCase); }
        catch (Exception) { return false; }
    }

    static void Reject(string sha256)
    {
        try { File.AppendAllLines(RejectedList, [sha256]); }
        catch (Exception) { /* lo peor que pasa es que se vuelve a bajar y a comprobar */ }
    }

    static async Task<bool> HashMatchesAsync(string path, string expected, CancellationToken ct)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, useAsync: true);
        var computed = await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false);
        return Convert.ToHexString(computed).Equals(expected, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Al actualizar se dejaba el instalador de versiones y la carpeta nunca se vaciaba.
    /// Limpia la carpeta de descargas. Se respetan el último descargado y su <c>.part</c>
    /// (descarga a medias), los registros y la lista de descartados.</summary>
    public static void CleanDownloads(string? keep)
    {
        try
        {
            if (!Directory.Exists(InstallLayout.UpdatesDir)) return;
            foreach (var file in Directory.EnumerateFiles(InstallLayout.UpdatesDir))
            {
                // The comparison is case-insensitive, so keep must be built the same way as the
                // enumerated paths, as PrepareAsync does with Path.Combine.
                if (keep is not null && (file.Equals(keep, StringComparison.OrdinalIgnoreCase) || file.Equals(keep + ".part", StringComparison.OrdinalIgnoreCase))) continue;
                if (Path.GetExtension(file).Equals(".log", StringComparison.OrdinalIgnoreCase)) continue;
                if (file.Equals(RejectedList, StringComparison.OrdinalIgnoreCase)) continue; // la lista de descartados se queda
                try { File.Delete(file); }
                catch (Exception) { /* se queda para otro día; lo que no puede pasar es caerse */ }
            }
        }
        catch (Exception) { /* limpiar es por gusto */ }
    }


    /// <summary>
    /// Lanza la <b>actualización e instalación silenciosa</b> y devuelve si el proceso está en
    /// marcha. Aquí NO se llama a <c>Shutdown</c>: el que monta el UI lo hace tras recibir
    /// <c>true</c>, para no dejar la ventana abierta
    /// mientras el instalador espera a liberar los ficheros.
    /// <c>/S</c> pide la instalación silenciosa, <c>/wait</c> espera a que este proceso termine
    /// y <c>/relaunch</c> reabre la app al acabar.
    /// </summary>
    public static bool Launch(PreparedUpdate update, bool relaunch)
    {
        try
        {
            var arguments = new List<string>();
            string executable;
            // The installer runs itself silently; a package needs a separate updater executable
            // that applies the zip.
            if (update.Kind == UpdateKind.Installer)
            {
                executable = update.FilePath;
                arguments.Add("/S");
            }
            else
            {
                // Una COPIA. Nunca esta carpeta: el actualizador se pisaria a si mismo.
                executable = Path.Combine(InstallLayout.UpdatesDir, InstallLayout.UpdaterExe);
                using (var zip = ZipFile.OpenRead(update.FilePath))
                {
                    var entry = zip.GetEntry(InstallLayout.UpdaterExe);
                    // The updater comes from the zip when present so the new one applies the
                    // update; otherwise the installed copy is used.
                    if (entry is not null) entry.ExtractToFile(executable, overwrite: true);
                    else File.Copy(Path.Combine(AppContext.BaseDirectory, InstallLayout.UpdaterExe), executable, overwrite: true);
                }
                arguments.Add("/update");
                arguments.Add(update.FilePath);
            }
            // The current process id lets the updater wait until this process exits and releases
            // its files.
            arguments.Add("/wait:" + Environment.ProcessId);
            if (relaunch) arguments.Add("/relaunch");

            var startInfo = new ProcessStartInfo(executable)
            {
                UseShellExecute = false,
                WorkingDirectory = InstallLayout.UpdatesDir,
            };
            foreach (var argument in arguments)
            {
                // ArgumentList quotes each item, so paths with spaces reach the updater as single
                // arguments.
                startInfo.ArgumentList.Add(argument);
            }

            using var process = Process.Start(startInfo);
            return process is not null;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// ¿Hay ya una actualización en marcha? Mientras exista el mutex de la actualización, los
    /// argumentos de este arranque se guardan en la carpeta de lanzamientos pendientes y se
    /// devuelve <c>true</c>: el llamador no arranca y la petición queda para cuando termine.
    /// </summary>
    public static bool DeferLaunchIfUpdating(string[] args)
    {
        // Without an update mutex there is nothing to defer, and the launch proceeds.
        if (!Mutex.TryOpenExisting(InstallLayout.UpdateMutexName, out var probe)) return false;
        probe.Dispose();
        string? pending = null;
        try
        {
            Directory.CreateDirectory(InstallLayout.PendingLaunchesDir);
            var id = Guid.NewGuid().ToString("N");
            // A random name keeps simultaneous launches from overwriting each other's pending
            // arguments.
            pending = Path.Combine(InstallLayout.PendingLaunchesDir, id + ".args");
            File.WriteAllLines(pending, args);
            // Se vuelve a mirar el mutex: si ya se liberó, la petición se anula y se
            // arranca como siempre.
            if (Mutex.TryOpenExisting(InstallLayout.UpdateMutexName, out var current))
            {
                current.Dispose();
                return true;
            }
            // Renaming first makes the withdrawal fail with FileNotFoundException if the updater
            // already took the file, which the handler below treats as accepted.
            File.Move(pending, pending + ".anulado");
            File.Delete(pending + ".anulado");
            return false;
        }
        catch (FileNotFoundException)
        {
            // Otro ya recogió la petición: se atenderá, así que aquí no hay que arrancar.
            return true;
        }
        catch (Exception)
        {
            // Si no puede quedarse la petición, preferimos arrancar a perderla.
            return false;
        }
    }
}
