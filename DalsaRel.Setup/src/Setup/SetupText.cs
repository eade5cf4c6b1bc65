/*
 * Supplies the installer's interface strings in one of six languages, choosing the language once
 * and then answering every lookup from in-memory tables. The first read of Language runs
 * DetectLanguage, which tries a /lang: command-line argument, then the "language" field of a
 * settings.json file in the user's roaming application-data folder, then the current UI culture,
 * and finally English. The chosen code is cached in a static field for the rest of the process. T
 * looks up a key in that language's table, falls back to the English table and, as a last resort,
 * returns the key itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace DalsaRel.Setup
{
    /// <summary>
    /// Textos del asistente de instalación. El instalador va separado de la
    /// aplicación, así que no pregunta cuál usar: mira primero la misma opción
    /// de idioma que DalsaRel ya guarda y, si no hay ninguna, el idioma del
    /// sistema.
    /// </summary>
    internal static class SetupText
    {
        /// <summary>
        /// Cached language code; null until the first read of Language. After that it always holds
        /// a key of Texts, because every return path of DetectLanguage has either been checked
        /// against Texts or is "en".
        /// </summary>
        private static string language;

        /// <summary>
        /// Lazy accessor: the first caller pays for reading the command line, the settings file and
        /// the culture, and every later caller gets the stored code. Since detection runs only
        /// once, later changes to the settings file or the culture have no effect on this process.
        /// </summary>
        public static string Language
        {
            get { return language ?? (language = DetectLanguage()); }
        }

        /// <summary>
        /// Returns the localized text in at most two dictionary lookups. Example: with Language
        /// "fr", T("btn.close") yields "Fermer"; a key absent from the French table would take the
        /// English text, and a key found in no table, such as "foo", comes back as "foo", so
        /// callers never get null or an exception.
        /// </summary>
        public static string T(string key)
        {
            Dictionary<string, string> table;
            string value;
            // Language always names an existing table, so the outer lookup normally succeeds. A
            // miss at either level falls through to the English path instead of throwing.
            if (Texts.TryGetValue(Language, out table) && table.TryGetValue(key, out value))
            {
                return value;
            }

            // Sin traducir, en inglés antes que dejar la clave al descubierto.
            return Texts["en"].TryGetValue(key, out value) ? value : key;
        }

        /// <summary>
        /// Tries each source in priority order and returns as soon as one produces a code that is a
        /// key of Texts; any value that is not a key is ignored and the next source is tried. Keys
        /// are compared case-sensitively, so each step has to yield a lowercase code to match.
        /// </summary>
        private static string DetectLanguage()
        {
            // Primero el idioma indicado en la línea de órdenes.
            foreach (string arg in Environment.GetCommandLineArgs())
            {
                // The prefix test ignores case and the remainder is lowercased, so "/LANG:FR" and
                // "/lang:fr" both give "fr"; Substring(6) skips exactly the six characters of
                // "/lang:". An unsupported value such as "/lang:ru" does not stop the loop, and if
                // several valid /lang: arguments are given, the first one wins.
                if (arg.StartsWith("/lang:", StringComparison.OrdinalIgnoreCase) &&
                    Texts.ContainsKey(arg.Substring(6).ToLowerInvariant()))
                {
                    return arg.Substring(6).ToLowerInvariant();
                }
            }

            // Any failure while locating or reading the settings file lands in the empty catch
            // below, and detection moves on to the system culture. A folder, file or permission
            // problem therefore never keeps the installer from choosing a language.
            try
            {
                // Path is the roaming ApplicationData folder, then DalsaRel, then settings.json;
                // when the file does not exist this step is skipped without an exception.
                string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "DalsaRel", "settings.json");
                if (File.Exists(file))
                {
                    // Se lee a mano para no añadir una librería de JSON solo por
                    // este único campo.
                    Match match = Regex.Match(File.ReadAllText(file), "\"language\"\\s*:\\s*\"(\\w*)\"");
                    // The pattern finds the first "language" key followed by a colon and a quoted
                    // run of word characters, with optional whitespace around the colon; for
                    // {"language": "de"} group 1 is "de". The match ignores JSON nesting, so the
                    // first such text anywhere in the file is used. The captured value is not
                    // lowercased, so "DE" matches no table and detection falls through to the
                    // culture.
                    if (match.Success && Texts.ContainsKey(match.Groups[1].Value))
                    {
                        return match.Groups[1].Value;
                    }
                }
            }
            catch (Exception)
            {
            }

            // TwoLetterISOLanguageName drops the region, so "pt-BR" and "pt-PT" both give "pt" and
            // "de-AT" gives "de". A culture with no table here, such as "ja-JP", which gives "ja",
            // ends at the "en" default.
            string twoLetter = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant();
            // This "en" default means Language is never null or unknown, and T relies on that to
            // reach a real table.
            return Texts.ContainsKey(twoLetter) ? twoLetter : "en";
        }

        /// <summary>
        /// Translation tables keyed first by lowercase two-letter language code and then by text
        /// key. The static initializer fills them the first time the class is used, before
        /// DetectLanguage can run, so its ContainsKey checks see every language. A new language
        /// only needs a new entry under its two-letter code, and the command-line, settings and
        /// culture steps then all accept it. A key missing from both the chosen table and "en" is
        /// shown raw. A repeated key inside one initializer makes Dictionary.Add throw during type
        /// initialization, which then breaks every call into SetupText.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Texts =
            new Dictionary<string, Dictionary<string, string>>
        {
            {
                "es",
                new Dictionary<string, string>
                {
                    { "title.install", "Instalar DalsaRel" },
                    { "title.update", "Actualizar DalsaRel" },
                    { "title.done", "¡Todo listo!" },
                    { "subtitle", "Convierte vídeos, música e imágenes a cualquier formato" },
                    { "opt.menu", "Añadir «DalsaRel» al clic derecho de vídeos, audios e imágenes (recomendado)" },
                    { "opt.desktop", "Crear un acceso directo en el escritorio" },
                    { "note", "Se instala solo para tu usuario y no pide permisos de administrador. Incluye todo lo necesario: no hace falta instalar nada más." },
                    { "terms.before", "Al instalar aceptas los " },
                    { "terms.link", "términos de uso" },
                    { "btn.install", "Instalar" },
                    { "btn.update", "Actualizar" },
                    { "btn.cancel", "Cancelar" },
                    { "btn.open", "Abrir DalsaRel" },
                    { "btn.close", "Cerrar" },
                    { "done.title", "✔  DalsaRel está instalado" },
                    { "done.howTo", "Para usarlo:" },
                    { "done.tip1", "•  Haz clic derecho sobre un vídeo, un audio o una imagen y elige «DalsaRel»," },
                    { "done.tip2", "•  o ábrelo desde el menú Inicio y arrastra tus archivos a la ventana." },
                    { "progress.closing", "Cerrando DalsaRel si estaba abierto…" },
                    { "progress.preparing", "Preparando la carpeta…" },
                    { "progress.copying", "Copiando archivos…" },
                    { "progress.shortcuts", "Creando los accesos directos…" },
                    { "progress.menu", "Añadiendo la opción al clic derecho…" },
                    { "progress.finishing", "Terminando…" },
                    { "progress.done", "¡Listo!" },
                    { "msg.incomplete", "Este instalador está incompleto: no contiene el programa. Vuelve a descargarlo." },
                    { "msg.running", "DalsaRel está abierto y se cerrará para poder actualizarlo. Si estaba convirtiendo algo, se cancelará." },
                    { "msg.failed", "No se ha podido instalar DalsaRel:" },
                    { "msg.inUse", "No se pudo reemplazar la versión anterior porque algún archivo está en uso. Cierra DalsaRel y vuelve a intentarlo." },
                    { "shortcut", "Convierte vídeos, música e imágenes a cualquier formato" }
                }
            },
            {
                "en",
                new Dictionary<string, string>
                {
                    { "title.install", "Install DalsaRel" },
                    { "title.update", "Update DalsaRel" },
                    { "title.done", "All set!" },
                    { "subtitle", "Convert videos, music and images to any format" },
                    { "opt.menu", "Add “DalsaRel” to the right-click menu of videos, audio and images (recommended)" },
                    { "opt.desktop", "Create a desktop shortcut" },
                    { "note", "Installs for your user only and doesn't ask for administrator permissions. Everything needed is included: nothing else to install." },
                    { "terms.before", "By installing you accept the " },
                    { "terms.link", "terms of use" },
                    { "btn.install", "Install" },
                    { "btn.update", "Update" },
                    { "btn.cancel", "Cancel" },
                    { "btn.open", "Open DalsaRel" },
                    { "btn.close", "Close" },
                    { "done.title", "✔  DalsaRel is installed" },
                    { "done.howTo", "To use it:" },
                    { "done.tip1", "•  Right-click a video, audio file or image and choose “DalsaRel”," },
                    { "done.tip2", "•  or open it from the Start menu and drag your files into the window." },
                    { "progress.closing", "Closing DalsaRel if it was open…" },
                    { "progress.preparing", "Preparing the folder…" },
                    { "progress.copying", "Copying files…" },
                    { "progress.shortcuts", "Creating shortcuts…" },
                    { "progress.menu", "Adding the right-click option…" },
                    { "progress.finishing", "Finishing…" },
                    { "progress.done", "Done!" },
                    { "msg.incomplete", "This installer is incomplete: it doesn't contain the program. Please download it again." },
                    { "msg.running", "DalsaRel is open and will be closed so it can be updated. Any conversion in progress will be canceled." },
                    { "msg.failed", "DalsaRel couldn't be installed:" },
                    { "msg.inUse", "The previous version couldn't be replaced because a file is in use. Close DalsaRel and try again." },
                    { "shortcut", "Convert videos, music and images to any format" }
                }
            },
            {
                "pt",
                new Dictionary<string, string>
                {
                    { "title.install", "Instalar o DalsaRel" },
                    { "title.update", "Atualizar o DalsaRel" },
                    { "title.done", "Tudo pronto!" },
                    { "subtitle", "Converta vídeos, músicas e imagens para qualquer formato" },
                    { "opt.menu", "Adicionar “DalsaRel” ao clique direito de vídeos, áudios e imagens (recomendado)" },
                    { "opt.desktop", "Criar um atalho na área de trabalho" },
                    { "note", "Instala apenas para o seu usuário e não pede permissões de administrador. Inclui tudo o que é necessário: não é preciso instalar mais nada." },
                    { "terms.before", "Ao instalar, você aceita os " },
                    { "terms.link", "termos de uso" },
                    { "btn.install", "Instalar" },
                    { "btn.update", "Atualizar" },
                    { "btn.cancel", "Cancelar" },
                    { "btn.open", "Abrir o DalsaRel" },
                    { "btn.close", "Fechar" },
                    { "done.title", "✔  O DalsaRel está instalado" },
                    { "done.howTo", "Para usar:" },
                    { "done.tip1", "•  Clique com o botão direito em um vídeo, áudio ou imagem e escolha “DalsaRel”," },
                    { "done.tip2", "•  ou abra-o pelo menu Iniciar e arraste seus arquivos para a janela." },
                    { "progress.closing", "Fechando o DalsaRel se estiver aberto…" },
                    { "progress.preparing", "Preparando a pasta…" },
                    { "progress.copying", "Copiando arquivos…" },
                    { "progress.shortcuts", "Criando os atalhos…" },
                    { "progress.menu", "Adicionando a opção ao clique direito…" },
                    { "progress.finishing", "Finalizando…" },
                    { "progress.done", "Pronto!" },
                    { "msg.incomplete", "Este instalador está incompleto: não contém o programa. Baixe-o novamente." },
                    { "msg.running", "O DalsaRel está aberto e será fechado para ser atualizado. Se estava convertendo algo, será cancelado." },
                    { "msg.failed", "Não foi possível instalar o DalsaRel:" },
                    { "msg.inUse", "Não foi possível substituir a versão anterior porque algum arquivo está em uso. Feche o DalsaRel e tente de novo." },
                    { "shortcut", "Converta vídeos, músicas e imagens para qualquer formato" }
                }
            },
            {
                "fr",
                new Dictionary<string, string>
                {
                    { "title.install", "Installer DalsaRel" },
                    { "title.update", "Mettre à jour DalsaRel" },
                    { "title.done", "C'est prêt !" },
                    { "subtitle", "Convertissez vidéos, musique et images dans n'importe quel format" },
                    { "opt.menu", "Ajouter « DalsaRel » au clic droit des vidéos, audios et images (recommandé)" },
                    { "opt.desktop", "Créer un raccourci sur le bureau" },
                    { "note", "S'installe uniquement pour votre utilisateur, sans droits d'administrateur. Tout le nécessaire est inclus : rien d'autre à installer." },
                    { "terms.before", "En installant, vous acceptez les " },
                    { "terms.link", "conditions d'utilisation" },
                    { "btn.install", "Installer" },
                    { "btn.update", "Mettre à jour" },
                    { "btn.cancel", "Annuler" },
                    { "btn.open", "Ouvrir DalsaRel" },
                    { "btn.close", "Fermer" },
                    { "done.title", "✔  DalsaRel est installé" },
                    { "done.howTo", "Pour l'utiliser :" },
                    { "done.tip1", "•  Faites un clic droit sur une vidéo, un audio ou une image et choisissez « DalsaRel »," },
                    { "done.tip2", "•  ou ouvrez-le depuis le menu Démarrer et glissez vos fichiers dans la fenêtre." },
                    { "progress.closing", "Fermeture de DalsaRel s'il était ouvert…" },
                    { "progress.preparing", "Préparation du dossier…" },
                    { "progress.copying", "Copie des fichiers…" },
                    { "progress.shortcuts", "Création des raccourcis…" },
                    { "progress.menu", "Ajout de l'option au clic droit…" },
                    { "progress.finishing", "Finalisation…" },
                    { "progress.done", "Terminé !" },
                    { "msg.incomplete", "Ce programme d'installation est incomplet : il ne contient pas le programme. Téléchargez-le à nouveau." },
                    { "msg.running", "DalsaRel est ouvert et va être fermé pour être mis à jour. Toute conversion en cours sera annulée." },
                    { "msg.failed", "Impossible d'installer DalsaRel :" },
                    { "msg.inUse", "Impossible de remplacer la version précédente car un fichier est en cours d'utilisation. Fermez DalsaRel et réessayez." },
                    { "shortcut", "Convertissez vidéos, musique et images dans n'importe quel format" }
                }
            },
            {
                "de",
                new Dictionary<string, string>
                {
                    { "title.install", "DalsaRel installieren" },
                    { "title.update", "DalsaRel aktualisieren" },
                    { "title.done", "Alles bereit!" },
                    { "subtitle", "Videos, Musik und Bilder in jedes Format umwandeln" },
                    { "opt.menu", "„DalsaRel“ zum Rechtsklickmenü von Videos, Audiodateien und Bildern hinzufügen (empfohlen)" },
                    { "opt.desktop", "Verknüpfung auf dem Desktop erstellen" },
                    { "note", "Wird nur für Ihren Benutzer installiert und benötigt keine Administratorrechte. Alles Nötige ist enthalten: Sie müssen nichts weiter installieren." },
                    { "terms.before", "Mit der Installation akzeptieren Sie die " },
                    { "terms.link", "Nutzungsbedingungen" },
                    { "btn.install", "Installieren" },
                    { "btn.update", "Aktualisieren" },
                    { "btn.cancel", "Abbrechen" },
                    { "btn.open", "DalsaRel öffnen" },
                    { "btn.close", "Schließen" },
                    { "done.title", "✔  DalsaRel ist installiert" },
                    { "done.howTo", "So verwenden Sie es:" },
                    { "done.tip1", "•  Klicken Sie mit der rechten Maustaste auf ein Video, eine Audiodatei oder ein Bild und wählen Sie „DalsaRel“," },
                    { "done.tip2", "•  oder öffnen Sie es über das Startmenü und ziehen Sie Ihre Dateien ins Fenster." },
                    { "progress.closing", "DalsaRel wird geschlossen, falls geöffnet…" },
                    { "progress.preparing", "Ordner wird vorbereitet…" },
                    { "progress.copying", "Dateien werden kopiert…" },
                    { "progress.shortcuts", "Verknüpfungen werden erstellt…" },
                    { "progress.menu", "Rechtsklick-Option wird hinzugefügt…" },
                    { "progress.finishing", "Wird abgeschlossen…" },
                    { "progress.done", "Fertig!" },
                    { "msg.incomplete", "Dieses Installationsprogramm ist unvollständig: Es enthält das Programm nicht. Bitte laden Sie es erneut herunter." },
                    { "msg.running", "DalsaRel ist geöffnet und wird für die Aktualisierung geschlossen. Laufende Konvertierungen werden abgebrochen." },
                    { "msg.failed", "DalsaRel konnte nicht installiert werden:" },
                    { "msg.inUse", "Die vorherige Version konnte nicht ersetzt werden, weil eine Datei verwendet wird. Schließen Sie DalsaRel und versuchen Sie es erneut." },
                    { "shortcut", "Videos, Musik und Bilder in jedes Format umwandeln" }
                }
            },
            {
                "it",
                new Dictionary<string, string>
                {
                    { "title.install", "Installa DalsaRel" },
                    { "title.update", "Aggiorna DalsaRel" },
                    { "title.done", "Tutto pronto!" },
                    { "subtitle", "Converti video, musica e immagini in qualsiasi formato" },
                    { "opt.menu", "Aggiungi «DalsaRel» al clic destro di video, audio e immagini (consigliato)" },
                    { "opt.desktop", "Crea un collegamento sul desktop" },
                    { "note", "Si installa solo per il tuo utente e non richiede permessi di amministratore. Include tutto il necessario: non serve installare altro." },
                    { "terms.before", "Installando accetti i " },
                    { "terms.link", "termini d'uso" },
                    { "btn.install", "Installa" },
                    { "btn.update", "Aggiorna" },
                    { "btn.cancel", "Annulla" },
                    { "btn.open", "Apri DalsaRel" },
                    { "btn.close", "Chiudi" },
                    { "done.title", "✔  DalsaRel è installato" },
                    { "done.howTo", "Per usarlo:" },
                    { "done.tip1", "•  Fai clic destro su un video, un audio o un'immagine e scegli «DalsaRel»," },
                    { "done.tip2", "•  oppure aprilo dal menu Start e trascina i tuoi file nella finestra." },
                    { "progress.closing", "Chiusura di DalsaRel se era aperto…" },
                    { "progress.preparing", "Preparazione della cartella…" },
                    { "progress.copying", "Copia dei file…" },
                    { "progress.shortcuts", "Creazione dei collegamenti…" },
                    { "progress.menu", "Aggiunta dell'opzione al clic destro…" },
                    { "progress.finishing", "Completamento…" },
                    { "progress.done", "Fatto!" },
                    { "msg.incomplete", "Questo programma di installazione è incompleto: non contiene il programma. Scaricalo di nuovo." },
                    { "msg.running", "DalsaRel è aperto e verrà chiuso per poterlo aggiornare. Le conversioni in corso verranno annullate." },
                    { "msg.failed", "Impossibile installare DalsaRel:" },
                    { "msg.inUse", "Impossibile sostituire la versione precedente perché un file è in uso. Chiudi DalsaRel e riprova." },
                    { "shortcut", "Converti video, musica e immagini in qualsiasi formato" }
                }
            }
        };
    }
}
