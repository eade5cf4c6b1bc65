using System.Globalization;

namespace DalsaRel.Core;

/// <summary>
/// The texts the user sees, in every language the program speaks. Looks up the current
/// language, then English, then gives the key itself, as the installer's texts do.
/// </summary>
public static class Loc
{
    /// <summary>The languages there are texts for, each by its own name.</summary>
    public static IReadOnlyList<(string Code, string Name)> Languages { get; } = [("en", "English"), ("es", "Español")];

    /// <summary>The current language's code.</summary>
    public static string Language { get; private set; } = "en";

    /// <summary>The culture of the current language, for numbers and dates.</summary>
    public static CultureInfo Culture { get; private set; } = CultureInfo.GetCultureInfo("en");

    /// <summary>
    /// "" or a code there are no texts for picks the system's UI language when there are
    /// texts for it, else English.
    /// </summary>
    public static void SetLanguage(string? code)
    {
        if (string.IsNullOrEmpty(code) || !Texts.ContainsKey(code))
        {
            code = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant();
            if (!Texts.ContainsKey(code)) code = "en";
        }
        Language = code;
        Culture = CultureInfo.GetCultureInfo(code);
    }

    /// <summary>The text of a key in the current language, with args formatted in.</summary>
    public static string T(string key, params object?[] args)
    {
        var text = Texts[Language].TryGetValue(key, out var value) ? value
            : Texts["en"].TryGetValue(key, out value) ? value
            : key;
        return args.Length > 0 ? string.Format(Culture, text, args) : text;
    }

    /// <summary>The key's text in every language, to tell built-in names from a user's own.</summary>
    public static IReadOnlyList<string> AllTranslations(string key)
        => Texts.Values.Select(t => t.GetValueOrDefault(key)).OfType<string>().ToList();

    private static readonly Dictionary<string, Dictionary<string, string>> Texts = new()
    {
        ["en"] = new()
        {
            ["cli.help"] = """
                renconv: converts videos, audio and images with ffmpeg.

                Usage:
                  renconv -p PRESET [options] FILES...   convert files (folders are searched)
                  renconv --list                        list the presets by group
                  renconv --probe FILES...              show what is inside files
                  renconv --hw                          check ffmpeg and the graphics card

                Options:
                  -p, --preset ID     preset to convert with (see --list)
                  -o, --out DIR       write into DIR instead of beside each file
                  -j, --jobs N        files converted at once
                  --gpu MODE          auto, nvidia, intel, amd or off
                  --print             print the ffmpeg commands instead of running them
                  --ffmpeg PATH       the ffmpeg to use (ffprobe must sit beside it)
                  --lang CODE         language of the texts: en, es
                  -h, --help          this help

                Exit codes: 0 done, 1 a file failed or was cancelled, 2 usage error, 3 no ffmpeg.
                """,
            ["cli.missingValue"] = "{0} needs a value.",
            ["cli.needPreset"] = "choose a preset with -p (see --list).",
            ["cli.noFfmpeg"] = "ffmpeg was not found. Pass it with --ffmpeg PATH.",
            ["cli.noFiles"] = "no files to convert.",
            ["cli.note"] = "note",
            ["cli.unknownPreset"] = "unknown preset \"{0}\" (see --list).",
            ["app.unexpectedError"] = "Unexpected error",
            ["ffmpeg.unknownVersion"] = "unknown version",
            ["settings.language.auto"] = "Automatic (system language)",
            ["menu.more"] = "More...",
            ["hw.none"] = "none",

            ["error.imageNeedsImageFormat"] = "This is an image: choose an image preset.",
            ["error.noAudio"] = "The file has no audio.",
            ["error.noVideo"] = "The file has no video.",
            ["error.unsupportedCodec"] = "The video codec {0} is not supported.",
            ["error.fileNotFound"] = "The file does not exist: {0}",
            ["error.noFfmpeg"] = "ffmpeg was not found, so only images can be converted.",
            ["error.probeFailed"] = "The file could not be read.",
            ["error.imageUnreadable"] = "The image could not be read: it is damaged or not an image.",
            ["error.notFound"] = "A file or folder was not found.",
            ["error.damaged"] = "The file is not a media file or it is damaged.",
            ["error.permission"] = "Permission denied: the file or folder cannot be read or written.",
            ["error.diskFull"] = "The disk is full.",
            ["error.encoderMissing"] = "This ffmpeg lacks the encoder the preset needs.",
            ["error.encoderSettings"] = "The encoder refused the preset's settings for this file.",
            ["error.general"] = "The conversion failed.",

            ["note.noGpu"] = "No usable graphics card encoder was found; the processor encoded instead.",
            ["note.gpuFailed"] = "The graphics card encoder {0} failed; the processor encoded instead.",
            ["note.subtitlesDropped"] = "The subtitles could not be kept and were left out.",
            ["note.toneMapped"] = "HDR was converted to SDR.",
            ["note.toneMapFailed"] = "HDR could not be converted to SDR; the colours may look pale.",
            ["note.audioReencoded"] = "The audio could not be copied and was re-encoded.",
            ["note.videoReencoded"] = "The video could not be copied and was re-encoded.",

            ["progress.analyzing"] = "Analyzing…",
            ["progress.checkingGpu"] = "Checking the graphics card…",
            ["progress.converting"] = "Converting…",
            ["progress.retrying"] = "Retrying with safer settings…",
            ["progress.processed"] = "{0} done",
            ["progress.remaining"] = "{0} left",

            ["quality.copy"] = "Copied as is, no quality loss",
            ["quality.crf"] = "CRF {0}",
            ["quality.gif"] = "256-colour palette",
            ["quality.image"] = "Quality {0}",
            ["quality.lossless"] = "Lossless",
            ["quality.qscale"] = "Q scale {0}",
            ["quality.theora"] = "Theora quality {0}",

            ["preview.imageRead"] = "read",
            ["preview.imageOrient"] = "straighten",
            ["preview.imageResize"] = "fit in {0} px",
            ["summary.rotation"] = "rotate {0}°",
            ["summary.sameFormat"] = "same format",

            ["status.pending"] = "Waiting",
            ["status.canceled"] = "Cancelled",
            ["job.cancel"] = "Cancel",
            ["job.remove"] = "Remove from the list",

            ["uninstall.title"] = "Uninstall DalsaRel",
            ["uninstall.confirm"] = "Remove DalsaRel and its right-click menu from this computer?",
            ["uninstall.done"] = "DalsaRel has been uninstalled.",

            ["group.main"] = "Main",
            ["group.moreVideo"] = "More video formats",
            ["group.gpu"] = "With graphics card",
            ["group.remux"] = "Repack without re-encoding",
            ["group.resize"] = "Resize",
            ["group.rotate"] = "Rotate",
            ["group.pro"] = "Pro / archival",
            ["group.audio"] = "Audio",
            ["group.image"] = "Images",

            ["preset.mp4-h264"] = "MP4 (H.264)",
            ["preset.mp4-hevc"] = "MP4 (H.265, smaller)",
            ["preset.audio-mp3"] = "MP3 audio",
            ["preset.gif"] = "Animated GIF",
            ["preset.rot-right"] = "Rotate right",
            ["preset.rot-left"] = "Rotate left",
            ["preset.img-jpg"] = "JPG image",
            ["preset.img-png"] = "PNG image",
            ["preset.img-small"] = "Smaller image (JPG)",
            ["preset.mkv-hevc"] = "MKV (H.265, original audio)",
            ["preset.webm-vp9"] = "WebM (VP9)",
            ["preset.mkv-h264"] = "MKV (H.264, original audio)",
            ["preset.mov-h264"] = "MOV (H.264)",
            ["preset.mov-hevc"] = "MOV (H.265)",
            ["preset.mp4-av1"] = "MP4 (AV1)",
            ["preset.mkv-av1"] = "MKV (AV1)",
            ["preset.webm-av1"] = "WebM (AV1)",
            ["preset.webm-vp8"] = "WebM (VP8)",
            ["preset.avi-xvid"] = "AVI (Xvid)",
            ["preset.wmv"] = "WMV",
            ["preset.mpg-mpeg2"] = "MPG (MPEG-2)",
            ["preset.ts-h264"] = "TS (H.264)",
            ["preset.m2ts-hevc"] = "M2TS (H.265)",
            ["preset.flv-h264"] = "FLV (H.264)",
            ["preset.3gp"] = "3GP (old phones)",
            ["preset.ogv-theora"] = "OGV (Theora)",
            ["preset.webp-anim"] = "Animated WebP",
            ["preset.gpu-mp4-h264"] = "MP4 (H.264) with graphics card",
            ["preset.gpu-mp4-hevc"] = "MP4 (H.265) with graphics card",
            ["preset.gpu-mkv-hevc"] = "MKV (H.265) with graphics card",
            ["preset.remux-mp4"] = "Repack as MP4",
            ["preset.remux-mkv"] = "Repack as MKV",
            ["preset.remux-mov"] = "Repack as MOV",
            ["preset.mp4-h264-720"] = "MP4 720p",
            ["preset.mp4-h264-1080"] = "MP4 1080p",
            ["preset.mp4-h264-480"] = "MP4 480p",
            ["preset.mp4-hevc-1080"] = "MP4 H.265 1080p",
            ["preset.mp4-hevc-720"] = "MP4 H.265 720p",
            ["preset.mp4-h264-50"] = "MP4 at half size",
            ["preset.mp4-hevc-small"] = "Smallest MP4 (H.265)",
            ["preset.rot-180"] = "Rotate 180°",
            ["preset.mov-prores"] = "ProRes 422 (MOV)",
            ["preset.mov-prores-hq"] = "ProRes 422 HQ (MOV)",
            ["preset.mov-dnxhr"] = "DNxHR (MOV)",
            ["preset.mkv-ffv1"] = "FFV1 lossless (MKV)",
            ["preset.audio-wav"] = "WAV",
            ["preset.audio-m4a"] = "M4A (AAC)",
            ["preset.audio-flac"] = "FLAC (lossless)",
            ["preset.audio-ogg"] = "OGG (Vorbis)",
            ["preset.audio-opus"] = "Opus",
            ["preset.audio-alac"] = "ALAC (Apple lossless)",
            ["preset.audio-wma"] = "WMA",
            ["preset.audio-ac3"] = "AC3 (Dolby Digital)",
            ["preset.audio-copy"] = "Extract the audio as is",
            ["preset.img-webp"] = "WebP image",
            ["preset.img-avif"] = "AVIF image",
            ["preset.img-jxl"] = "JPEG XL image",
            ["preset.img-tiff"] = "TIFF image",
            ["preset.img-bmp"] = "BMP image",
            ["preset.img-gif"] = "GIF image",
            ["preset.img-ico"] = "Icon (ICO)",
            ["preset.img-half"] = "Image at half size",
            ["preset.img-rot-right"] = "Rotate image right",
            ["preset.img-rot-left"] = "Rotate image left",

            ["opt.kind.video"] = "Video",
            ["opt.kind.audio"] = "Audio",
            ["opt.kind.image"] = "Image",
            ["opt.video.h264"] = "H.264 (most compatible)",
            ["opt.video.hevc"] = "H.265 / HEVC (smaller)",
            ["opt.video.av1"] = "AV1 (smallest, slow)",
            ["opt.video.vp9"] = "VP9",
            ["opt.video.vp8"] = "VP8",
            ["opt.video.mpeg4"] = "MPEG-4 (Xvid)",
            ["opt.video.mpeg2"] = "MPEG-2",
            ["opt.video.wmv"] = "WMV",
            ["opt.video.theora"] = "Theora",
            ["opt.video.prores"] = "ProRes",
            ["opt.video.dnxhr"] = "DNxHR",
            ["opt.video.ffv1"] = "FFV1 (lossless)",
            ["opt.video.gif"] = "GIF",
            ["opt.video.webp"] = "Animated WebP",
            ["opt.video.copy"] = "Copy (no re-encode)",
            ["opt.audio.copy"] = "Copy (no re-encode)",
            ["opt.audio.aac"] = "AAC",
            ["opt.audio.mp3"] = "MP3",
            ["opt.audio.opus"] = "Opus",
            ["opt.audio.vorbis"] = "Vorbis",
            ["opt.audio.flac"] = "FLAC (lossless)",
            ["opt.audio.wav"] = "WAV (PCM)",
            ["opt.audio.alac"] = "ALAC (lossless)",
            ["opt.audio.ac3"] = "AC3",
            ["opt.audio.mp2"] = "MP2",
            ["opt.audio.wma"] = "WMA",
            ["opt.audio.none"] = "No audio",
            ["opt.image.jpg"] = "JPG",
            ["opt.image.png"] = "PNG",
            ["opt.image.webp"] = "WebP",
            ["opt.image.avif"] = "AVIF",
            ["opt.image.jxl"] = "JPEG XL",
            ["opt.image.tiff"] = "TIFF",
            ["opt.image.bmp"] = "BMP",
            ["opt.image.gif"] = "GIF",
            ["opt.image.ico"] = "ICO (icon)",
            ["opt.image.original"] = "Same as the original",
            ["opt.speed.ultrafast"] = "Fastest (largest file)",
            ["opt.speed.superfast"] = "Very very fast",
            ["opt.speed.veryfast"] = "Very fast",
            ["opt.speed.faster"] = "Faster",
            ["opt.speed.fast"] = "Fast",
            ["opt.speed.medium"] = "Balanced",
            ["opt.speed.slow"] = "Slow (smaller file)",
            ["opt.speed.slower"] = "Slower",
            ["opt.speed.veryslow"] = "Slowest (smallest file)",
            ["opt.original"] = "Original",
            ["opt.auto"] = "Automatic",
            ["opt.rotate.none"] = "No rotation",
            ["opt.rotate.right"] = "Right (90°)",
            ["opt.rotate.180"] = "180°",
            ["opt.rotate.left"] = "Left (90°)",
            ["opt.hdr.auto"] = "Keep HDR where the codec can",
            ["opt.hdr.sdr"] = "Convert to SDR",
            ["opt.gpu.auto"] = "Automatic",
            ["opt.gpu.off"] = "Off (processor only)",
        },
        ["es"] = new()
        {
            ["cli.help"] = """
                renconv: convierte vídeos, audio e imágenes con ffmpeg.

                Uso:
                  renconv -p PRESET [opciones] ARCHIVOS...  convierte archivos (busca en carpetas)
                  renconv --list                           lista los presets por grupo
                  renconv --probe ARCHIVOS...              muestra qué hay dentro de los archivos
                  renconv --hw                             comprueba ffmpeg y la tarjeta gráfica

                Opciones:
                  -p, --preset ID     preset con el que convertir (ver --list)
                  -o, --out CARPETA   escribe en CARPETA en vez de junto a cada archivo
                  -j, --jobs N        archivos a la vez
                  --gpu MODO          auto, nvidia, intel, amd u off
                  --print             muestra las órdenes de ffmpeg en vez de ejecutarlas
                  --ffmpeg RUTA       el ffmpeg que usar (ffprobe debe estar al lado)
                  --lang CÓDIGO       idioma de los textos: en, es
                  -h, --help          esta ayuda

                Códigos de salida: 0 hecho, 1 algún archivo falló o se canceló, 2 error de uso, 3 sin ffmpeg.
                """,
            ["cli.missingValue"] = "{0} necesita un valor.",
            ["cli.needPreset"] = "elige un preset con -p (ver --list).",
            ["cli.noFfmpeg"] = "No se encontró ffmpeg. Indícalo con --ffmpeg RUTA.",
            ["cli.noFiles"] = "no hay archivos que convertir.",
            ["cli.note"] = "nota",
            ["cli.unknownPreset"] = "preset desconocido «{0}» (ver --list).",
            ["app.unexpectedError"] = "Error inesperado",
            ["ffmpeg.unknownVersion"] = "versión desconocida",
            ["settings.language.auto"] = "Automático (idioma del sistema)",
            ["menu.more"] = "Más...",
            ["hw.none"] = "ninguna",

            ["error.imageNeedsImageFormat"] = "Esto es una imagen: elige un preset de imagen.",
            ["error.noAudio"] = "El archivo no tiene audio.",
            ["error.noVideo"] = "El archivo no tiene vídeo.",
            ["error.unsupportedCodec"] = "El códec de vídeo {0} no está admitido.",
            ["error.fileNotFound"] = "El archivo no existe: {0}",
            ["error.noFfmpeg"] = "No se encontró ffmpeg: solo se pueden convertir imágenes.",
            ["error.probeFailed"] = "No se pudo leer el archivo.",
            ["error.imageUnreadable"] = "No se pudo leer la imagen: está dañada o no es una imagen.",
            ["error.notFound"] = "No se encontró un archivo o una carpeta.",
            ["error.damaged"] = "El archivo no es multimedia o está dañado.",
            ["error.permission"] = "Permiso denegado: no se puede leer o escribir el archivo o la carpeta.",
            ["error.diskFull"] = "El disco está lleno.",
            ["error.encoderMissing"] = "Este ffmpeg no tiene el codificador que necesita el preset.",
            ["error.encoderSettings"] = "El codificador rechazó los ajustes del preset para este archivo.",
            ["error.general"] = "La conversión falló.",

            ["note.noGpu"] = "No se encontró un codificador de tarjeta gráfica utilizable; codificó el procesador.",
            ["note.gpuFailed"] = "Falló el codificador de la tarjeta gráfica {0}; codificó el procesador.",
            ["note.subtitlesDropped"] = "No se pudieron conservar los subtítulos y se quitaron.",
            ["note.toneMapped"] = "El HDR se convirtió a SDR.",
            ["note.toneMapFailed"] = "No se pudo convertir el HDR a SDR; los colores pueden verse apagados.",
            ["note.audioReencoded"] = "No se pudo copiar el audio y se recodificó.",
            ["note.videoReencoded"] = "No se pudo copiar el vídeo y se recodificó.",

            ["progress.analyzing"] = "Analizando…",
            ["progress.checkingGpu"] = "Comprobando la tarjeta gráfica…",
            ["progress.converting"] = "Convirtiendo…",
            ["progress.retrying"] = "Reintentando con ajustes más seguros…",
            ["progress.processed"] = "{0} hecho",
            ["progress.remaining"] = "quedan {0}",

            ["quality.copy"] = "Copiado tal cual, sin pérdida",
            ["quality.crf"] = "CRF {0}",
            ["quality.gif"] = "Paleta de 256 colores",
            ["quality.image"] = "Calidad {0}",
            ["quality.lossless"] = "Sin pérdida",
            ["quality.qscale"] = "Escala Q {0}",
            ["quality.theora"] = "Calidad Theora {0}",

            ["preview.imageRead"] = "leer",
            ["preview.imageOrient"] = "enderezar",
            ["preview.imageResize"] = "encajar en {0} px",
            ["summary.rotation"] = "girar {0}°",
            ["summary.sameFormat"] = "mismo formato",

            ["status.pending"] = "En espera",
            ["status.canceled"] = "Cancelado",
            ["job.cancel"] = "Cancelar",
            ["job.remove"] = "Quitar de la lista",

            ["uninstall.title"] = "Desinstalar DalsaRel",
            ["uninstall.confirm"] = "¿Quitar DalsaRel y su menú del clic derecho de este equipo?",
            ["uninstall.done"] = "DalsaRel se ha desinstalado.",

            ["group.main"] = "Principales",
            ["group.moreVideo"] = "Más formatos de vídeo",
            ["group.gpu"] = "Con tarjeta gráfica",
            ["group.remux"] = "Reempaquetar sin recodificar",
            ["group.resize"] = "Cambiar tamaño",
            ["group.rotate"] = "Girar",
            ["group.pro"] = "Profesional / archivo",
            ["group.audio"] = "Audio",
            ["group.image"] = "Imágenes",

            ["preset.mp4-h264"] = "MP4 (H.264)",
            ["preset.mp4-hevc"] = "MP4 (H.265, más pequeño)",
            ["preset.audio-mp3"] = "Audio MP3",
            ["preset.gif"] = "GIF animado",
            ["preset.rot-right"] = "Girar a la derecha",
            ["preset.rot-left"] = "Girar a la izquierda",
            ["preset.img-jpg"] = "Imagen JPG",
            ["preset.img-png"] = "Imagen PNG",
            ["preset.img-small"] = "Imagen más pequeña (JPG)",
            ["preset.mkv-hevc"] = "MKV (H.265, audio original)",
            ["preset.webm-vp9"] = "WebM (VP9)",
            ["preset.mkv-h264"] = "MKV (H.264, audio original)",
            ["preset.mov-h264"] = "MOV (H.264)",
            ["preset.mov-hevc"] = "MOV (H.265)",
            ["preset.mp4-av1"] = "MP4 (AV1)",
            ["preset.mkv-av1"] = "MKV (AV1)",
            ["preset.webm-av1"] = "WebM (AV1)",
            ["preset.webm-vp8"] = "WebM (VP8)",
            ["preset.avi-xvid"] = "AVI (Xvid)",
            ["preset.wmv"] = "WMV",
            ["preset.mpg-mpeg2"] = "MPG (MPEG-2)",
            ["preset.ts-h264"] = "TS (H.264)",
            ["preset.m2ts-hevc"] = "M2TS (H.265)",
            ["preset.flv-h264"] = "FLV (H.264)",
            ["preset.3gp"] = "3GP (móviles antiguos)",
            ["preset.ogv-theora"] = "OGV (Theora)",
            ["preset.webp-anim"] = "WebP animado",
            ["preset.gpu-mp4-h264"] = "MP4 (H.264) con tarjeta gráfica",
            ["preset.gpu-mp4-hevc"] = "MP4 (H.265) con tarjeta gráfica",
            ["preset.gpu-mkv-hevc"] = "MKV (H.265) con tarjeta gráfica",
            ["preset.remux-mp4"] = "Reempaquetar como MP4",
            ["preset.remux-mkv"] = "Reempaquetar como MKV",
            ["preset.remux-mov"] = "Reempaquetar como MOV",
            ["preset.mp4-h264-720"] = "MP4 720p",
            ["preset.mp4-h264-1080"] = "MP4 1080p",
            ["preset.mp4-h264-480"] = "MP4 480p",
            ["preset.mp4-hevc-1080"] = "MP4 H.265 1080p",
            ["preset.mp4-hevc-720"] = "MP4 H.265 720p",
            ["preset.mp4-h264-50"] = "MP4 a la mitad de tamaño",
            ["preset.mp4-hevc-small"] = "MP4 lo más pequeño posible (H.265)",
            ["preset.rot-180"] = "Girar 180°",
            ["preset.mov-prores"] = "ProRes 422 (MOV)",
            ["preset.mov-prores-hq"] = "ProRes 422 HQ (MOV)",
            ["preset.mov-dnxhr"] = "DNxHR (MOV)",
            ["preset.mkv-ffv1"] = "FFV1 sin pérdida (MKV)",
            ["preset.audio-wav"] = "WAV",
            ["preset.audio-m4a"] = "M4A (AAC)",
            ["preset.audio-flac"] = "FLAC (sin pérdida)",
            ["preset.audio-ogg"] = "OGG (Vorbis)",
            ["preset.audio-opus"] = "Opus",
            ["preset.audio-alac"] = "ALAC (sin pérdida de Apple)",
            ["preset.audio-wma"] = "WMA",
            ["preset.audio-ac3"] = "AC3 (Dolby Digital)",
            ["preset.audio-copy"] = "Extraer el audio tal cual",
            ["preset.img-webp"] = "Imagen WebP",
            ["preset.img-avif"] = "Imagen AVIF",
            ["preset.img-jxl"] = "Imagen JPEG XL",
            ["preset.img-tiff"] = "Imagen TIFF",
            ["preset.img-bmp"] = "Imagen BMP",
            ["preset.img-gif"] = "Imagen GIF",
            ["preset.img-ico"] = "Icono (ICO)",
            ["preset.img-half"] = "Imagen a la mitad de tamaño",
            ["preset.img-rot-right"] = "Girar imagen a la derecha",
            ["preset.img-rot-left"] = "Girar imagen a la izquierda",

            ["opt.kind.video"] = "Vídeo",
            ["opt.kind.audio"] = "Audio",
            ["opt.kind.image"] = "Imagen",
            ["opt.video.h264"] = "H.264 (el más compatible)",
            ["opt.video.hevc"] = "H.265 / HEVC (más pequeño)",
            ["opt.video.av1"] = "AV1 (el más pequeño, lento)",
            ["opt.video.vp9"] = "VP9",
            ["opt.video.vp8"] = "VP8",
            ["opt.video.mpeg4"] = "MPEG-4 (Xvid)",
            ["opt.video.mpeg2"] = "MPEG-2",
            ["opt.video.wmv"] = "WMV",
            ["opt.video.theora"] = "Theora",
            ["opt.video.prores"] = "ProRes",
            ["opt.video.dnxhr"] = "DNxHR",
            ["opt.video.ffv1"] = "FFV1 (sin pérdida)",
            ["opt.video.gif"] = "GIF",
            ["opt.video.webp"] = "WebP animado",
            ["opt.video.copy"] = "Copiar (sin recodificar)",
            ["opt.audio.copy"] = "Copiar (sin recodificar)",
            ["opt.audio.aac"] = "AAC",
            ["opt.audio.mp3"] = "MP3",
            ["opt.audio.opus"] = "Opus",
            ["opt.audio.vorbis"] = "Vorbis",
            ["opt.audio.flac"] = "FLAC (sin pérdida)",
            ["opt.audio.wav"] = "WAV (PCM)",
            ["opt.audio.alac"] = "ALAC (sin pérdida)",
            ["opt.audio.ac3"] = "AC3",
            ["opt.audio.mp2"] = "MP2",
            ["opt.audio.wma"] = "WMA",
            ["opt.audio.none"] = "Sin audio",
            ["opt.image.jpg"] = "JPG",
            ["opt.image.png"] = "PNG",
            ["opt.image.webp"] = "WebP",
            ["opt.image.avif"] = "AVIF",
            ["opt.image.jxl"] = "JPEG XL",
            ["opt.image.tiff"] = "TIFF",
            ["opt.image.bmp"] = "BMP",
            ["opt.image.gif"] = "GIF",
            ["opt.image.ico"] = "ICO (icono)",
            ["opt.image.original"] = "El mismo que el original",
            ["opt.speed.ultrafast"] = "Lo más rápido (archivo más grande)",
            ["opt.speed.superfast"] = "Rapidísimo",
            ["opt.speed.veryfast"] = "Muy rápido",
            ["opt.speed.faster"] = "Más rápido",
            ["opt.speed.fast"] = "Rápido",
            ["opt.speed.medium"] = "Equilibrado",
            ["opt.speed.slow"] = "Lento (archivo más pequeño)",
            ["opt.speed.slower"] = "Más lento",
            ["opt.speed.veryslow"] = "Lo más lento (archivo más pequeño)",
            ["opt.original"] = "Original",
            ["opt.auto"] = "Automático",
            ["opt.rotate.none"] = "Sin girar",
            ["opt.rotate.right"] = "Derecha (90°)",
            ["opt.rotate.180"] = "180°",
            ["opt.rotate.left"] = "Izquierda (90°)",
            ["opt.hdr.auto"] = "Mantener el HDR si el códec puede",
            ["opt.hdr.sdr"] = "Convertir a SDR",
            ["opt.gpu.auto"] = "Automática",
            ["opt.gpu.off"] = "Desactivada (solo procesador)",
        },
    };
}
