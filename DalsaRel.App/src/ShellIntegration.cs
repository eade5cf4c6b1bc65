using Microsoft.Win32;
using DalsaRel.Core;

namespace DalsaRel.App;

/// <summary>
/// Registra (o quita) el menú contextual de Windows para que DalsaRel
/// aparezca al hacer clic derecho sobre archivos soportados. Usa HKEY_CURRENT_USER
/// (no requiere admin) vía SystemFileAssociations.
///
/// Estructura del menú (cascada):
///   DalsaRel
///     ├ presets rápidos (los marcados ShowInContextMenu, en orden → hasta 15,
///     │   separados por grupo)
///     ├ Separador
///     └ Mas... → abre la app con el diálogo "Añadir a la cola"
/// </summary>
public static class ShellIntegration
{
    private const string VerbName = "DalsaRel";
    private const int SeparatorBefore = 0x20; // CMF_DIVIDERBEFORE en CommandFlags

    /// <summary>Máximo de presets en el menú contextual (el resto queda en "Mas...").</summary>
    public const int MaxMenuPresets = 15;

    /// <summary>
    /// **Raíz alternativa para tests E2E**: si <c>DALSAREL_REGROOT=…</c>, en
    /// lugar de tocar HKCU real colgamos TODO bajo esa rama (ej.
    /// <c>TestRoot</c>\Classes\…, <c>TestRoot</c>\State)
    /// que el harness borra sin tocar el menú ni la instalación reales del usuario.
    /// En producción (var vacía/no definida) el comportamiento es el habitual.
    /// </summary>
    private static string? TestRoot
        => Environment.GetEnvironmentVariable("DALSAREL_REGROOT") is { Length: > 0 } p ? p : null;

    /// <summary>
    /// Every key path hangs off TestRoot when that variable is set, so tests never touch the real
    /// Software\Classes.
    /// </summary>
    private static string ClassesRoot => TestRoot is { } t ? $@"{t}\Classes" : @"Software\Classes";
    private static string StateKey => TestRoot is { } t ? $@"{t}\State" : @"Software\DalsaRel";

    /// <summary>Presets para el menú contextual (filtrados y limitados).</summary>
    public static List<Preset> MenuPresets(IEnumerable<Preset> presets, string extension)
        => presets.Where(p => p.ShowInContextMenu && Formats.Applies(p, "x." + extension))
            .Take(MaxMenuPresets)
            .ToList();

    /// <summary>Ruta del ejecutable registrado en el menú contextual (o null).</summary>
    public static string? RegisteredExePath()
    {
        using var key = Registry.CurrentUser.OpenSubKey(StateKey);
        return key?.GetValue("ContextMenuExe") as string;
    }

    /// <summary>(Re)registra el menú contextual con el ejecutable y la lista de presets dados.</summary>
    public static void Register(string exePath, IReadOnlyList<Preset> presets)
    {
        // Clearing first drops entries for extensions no longer in Formats.AllExtensions and
        // submenu items left over from a longer preset list, so a re-register never leaves stale
        // items behind.
        Unregister(notify: false);
        var registered = new List<string>();
        foreach (var ext in Formats.AllExtensions)
        {
            WriteMenu(ext, exePath, MenuPresets(presets, ext));
            registered.Add(ext);
        }
        using (var key = Registry.CurrentUser.CreateSubKey(StateKey))
        {
            key.SetValue("ContextMenuExe", exePath);
            key.SetValue("ContextMenuExtensions", registered.ToArray(), RegistryValueKind.MultiString);
            // Firma de los rótulos registrados: la app la compara con la del
            // idioma actual y **re-registra sola** al abrir (ver RegisteredSignature).
            key.SetValue("ContextMenuSignature", Signature(presets));
        }
        // Explorer caches association menus, and this notification makes it pick up the new
        // entries.
        NotifyShell();
    }

    /// <summary>Firma de los rótulos que registraría el menú: si cambia el idioma
    /// o los presets, las entradas quedan obsoletas y hay que re-registrar.</summary>
    public static string Signature(IEnumerable<Preset> presets)
        => Loc.Language + "|" + string.Join("|",
            presets.Where(p => p.ShowInContextMenu).Select(p => $"{p.Id}={p.Name}={p.Kind}"));

    /// <summary>Firma con la que se registró el menú (null si nunca se registró).</summary>
    public static string? RegisteredSignature()
    {
        using var key = Registry.CurrentUser.OpenSubKey(StateKey);
        return key?.GetValue("ContextMenuSignature") as string;
    }

    /// <summary>Quita el menú contextual de todas las extensiones registradas.</summary>
    public static void Unregister(bool notify = true)
    {
        // The union with the stored list also cleans extensions registered by an earlier build
        // that Formats no longer lists.
        var toClean = new HashSet<string>(Formats.AllExtensions, StringComparer.OrdinalIgnoreCase);
        using (var state = Registry.CurrentUser.OpenSubKey(StateKey, writable: true))
        {
            if (state?.GetValue("ContextMenuExtensions") is string[] previous) toClean.UnionWith(previous);
            state?.DeleteValue("ContextMenuExe", throwOnMissingValue: false);
            state?.DeleteValue("ContextMenuExtensions", throwOnMissingValue: false);
            state?.DeleteValue("ContextMenuSignature", throwOnMissingValue: false);
        }
        foreach (var ext in toClean)
        {
            var path = $@"{ClassesRoot}\SystemFileAssociations\.{ext}";
            Registry.CurrentUser.DeleteSubKeyTree($@"{path}\shell\{VerbName}", throwOnMissingSubKey: false);
            // Parent keys are removed only when nothing else is left in them, so other programs'
            // verbs under the same extension stay untouched.
            DeleteIfEmpty($@"{path}\shell");
            DeleteIfEmpty(path);
        }
        if (notify) NotifyShell();
    }

    private static void WriteMenu(string ext, string exe, List<Preset> presets)
    {
        using var root = Registry.CurrentUser.CreateSubKey($@"{ClassesRoot}\SystemFileAssociations\.{ext}\shell\{VerbName}");
        root.SetValue("MUIVerb", VerbName);
        root.SetValue("Icon", exe + ",0");
        // An empty SubCommands value makes the entry a cascade whose items come from the "shell"
        // subkey below it.
        root.SetValue("SubCommands", ""); // SubCommands vacío = cascada con las sub-entradas debajo de este shell
        root.SetValue("MultiSelectModel", "Player");

        using var shell = root.CreateSubKey("shell");

        for (int i = 0; i < presets.Count; i++)
        {
            var p = presets[i];
            // The preset id becomes part of a registry key name, so every character other than a
            // letter, a digit, '-' or '_' is turned into '_'.
            var id = new string(p.Id.Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_').ToArray());
            // The two-digit index prefix keeps the shell listing items in preset order. For
            // example, index 3 with id "mp3 fast" gives "03_mp3_fast".
            using var entry = shell.CreateSubKey($@"{i:D2}_{id}");
            // A single '&' in a menu label marks a keyboard accelerator, so it is doubled to show
            // a literal ampersand.
            entry.SetValue("MUIVerb", p.Name.Replace("&", "&&"));
            entry.SetValue("MultiSelectModel", "Player");
            // A separator is drawn only where the group changes between neighbouring presets,
            // never above the first item.
            if (i > 0 && p.Group != presets[i - 1].Group)
                entry.SetValue("CommandFlags", SeparatorBefore, RegistryValueKind.DWord);
            using var command = entry.CreateSubKey("command");
            command.SetValue("", $"\"{exe}\" --preset \"{p.Id}\" \"%1\"");
        }

        // Entrada fija "Mas..." al final: abre la app con el diálogo de añadir a la cola.
        using var more = shell.CreateSubKey($@"{presets.Count:D2}_mas");
        more.SetValue("MUIVerb", Loc.T("menu.more"));
        more.SetValue("MultiSelectModel", "Player");
        // With an empty preset list there is nothing above "Mas...", so no separator is drawn.
        if (presets.Count > 0)
            more.SetValue("CommandFlags", SeparatorBefore, RegistryValueKind.DWord); // separador antes de "Mas..."
        using var moreCommand = more.CreateSubKey("command");
        moreCommand.SetValue("", $"\"{exe}\" --add \"%1\"");
    }

    private static void DeleteIfEmpty(string path)
    {
        try
        {
            bool empty;
            using (var key = Registry.CurrentUser.OpenSubKey(path))
            {
                if (key is null) return;
                // The handle is closed before deleting, and a key that still holds values or
                // subkeys is kept.
                empty = key.SubKeyCount == 0 && key.ValueCount == 0;
            }
            if (empty)
                Registry.CurrentUser.DeleteSubKey(path, throwOnMissingSubKey: false);
        }
        catch { /* opcional: si no se puede borrar, se deja */ }
    }

    private static void NotifyShell()
        => NativeMethods.SHChangeNotify(NativeMethods.SHCNE_ASSOCCHANGED, NativeMethods.SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);
}
