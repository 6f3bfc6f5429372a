/*
 * Holds the launcher's UI text in a fixed table, each entry giving one string per supported
 * language. The active language is static state: the Current setter validates it with Normalize,
 * and both T overloads and Culture read it. T looks up a key in the active language, falls back to
 * English, and finally returns the key itself. The formatting overload runs the result through
 * string.Format using the active culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace WelveVel
{
    /// <summary>
    /// Launcher UI language. Embedded dictionary: English is the first language, stored as "en-GB".
    /// </summary>
    public static class Loc
    {
        /// <summary>
        /// Canonical codes in their exact casing. Normalize returns these instances, so any code it
        /// hands back matches the keys that L writes into every row.
        /// </summary>
        public static readonly string[] Languages = { "en-GB", "pt-BR", "pt-PT", "es-ES" };
        /// <summary>
        /// Fills the English slot in each row. It is also the starting language and where T falls
        /// back.
        /// </summary>
        public const string Default = "en-GB";
        /// <summary>
        /// Starts as English. Only the Current setter changes it, and it only stores a Normalize
        /// result or Default.
        /// </summary>
        private static string _current = Default;

        /// <summary>Set the active language; unknown/empty resets to English.</summary>
        public static string Current
        {
            get { return _current; }
            // An unsupported code falls back to English rather than being rejected. For example,
            // "fr-FR" and "" both give "en-GB", while " PT-br " gives "pt-BR".
            set { _current = Normalize(value) ?? Default; }
        }

        /// <summary>Culture used when formatting dates/numbers in the UI.</summary>
        public static CultureInfo Culture
        {
            // Rebuilt from _current on every read, so a change to Current affects the next
            // formatted string straight away.
            get { return CultureInfo.GetCultureInfo(_current); }
        }

        /// <summary>Trim-and-match a code to a supported language, or null.</summary>
        public static string Normalize(string value)
        {
            // Null, empty and whitespace-only input returns null without being trimmed or
            // searched.
            if (string.IsNullOrWhiteSpace(value)) return null;
            // Trims the input and compares it case-insensitively, but returns the entry from
            // Languages, so "ES-es" comes back as "es-ES".
            foreach (string code in Languages)
                if (string.Equals(code, value.Trim(), StringComparison.OrdinalIgnoreCase)) return code;
            return null;
        }

        /// <summary>
        /// A call with only a key binds to this overload rather than the params one, because C#
        /// prefers the normal form. So no formatting is applied, and any braces in the text stay
        /// literal.
        /// </summary>
        public static string T(string key)
        {
            Dictionary<string, string> row;
            // Keys are matched by the dictionary's default string equality, so they are
            // case-sensitive: "Play" does not find "play".
            if (Table.TryGetValue(key, out row))
            {
                string v;
                // Every row built by L holds all four codes, so this lookup succeeds for any row
                // from L while Current holds one of those codes.
                if (row.TryGetValue(_current, out v)) return v;
                // Reached only when a row lacks the active code. English is then used instead of
                // the key.
                if (row.TryGetValue(Default, out v)) return v;
            }
            return key; // missing key → show the key itself, never blank
        }

        /// <summary>
        /// Placeholders such as {0} in the table are filled from args.
        /// </summary>
        public static string T(string key, params object[] args)
        {
            // Looks up the text first, then formats it with the UI culture. For example,
            // T("next_open", "1.2") gives "v1.2 on next launch" in English and "v1.2 na próxima
            // abertura" in pt-BR. A number argument like 1.5 prints as "1,5" under pt-BR.
            return string.Format(Culture, T(key), args);
        }

        /// <summary>
        /// Gives the display name shown for a language in its own language, so each entry reads the
        /// same whatever Current is.
        /// </summary>
        public static string LanguageName(string code)
        {
            // The match is exact and case-sensitive, so pass a canonical code from Languages or
            // Normalize. Any other value comes back unchanged.
            switch (code)
            {
                case "en-GB": return "English";
                case "pt-BR": return "Português (Brasil)";
                case "pt-PT": return "Português (Portugal)";
                case "es-ES": return "Español";
                default: return code;
            }
        }

        // ── Dictionary: keyed by logical name, one row per language ───────────────────────
        private static Dictionary<string, string> L(string en, string br, string pt, string es)
        {
            // Arguments are taken by position in the order English, pt-BR, pt-PT, es-ES. Swapping
            // two of them would file text under the wrong language without any error.
            return new Dictionary<string, string>
            {
                { Default, en }, { "pt-BR", br }, { "pt-PT", pt }, { "es-ES", es },
            };
        }

        /// <summary>
        /// Built once, during static initialisation. A key repeated in the initializer makes Add
        /// throw, so the type fails to initialise and every use of Loc then fails. The "d0" to "d6"
        /// suffixes run Sunday first, which matches the numbering of DayOfWeek. Placeholders must
        /// appear in all four translations: "failed_body" and "next_open" take {0}.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Table = new Dictionary<string, Dictionary<string, string>>
        {
            // status lines
            { "preparing",       L("Preparing…",                    "Preparando…",                  "A preparar…",                  "Preparando…") },
            { "searching",       L("Looking for updates…",          "Procurando atualizações…",     "A procurar atualizações…",     "Buscando actualizaciones…") },
            { "verifying",       L("Verifying files…",              "Verificando arquivos…",        "A verificar ficheiros…",       "Verificando archivos…") },
            { "downloading",     L("Downloading update…",           "Baixando atualização…",        "A descarregar atualização…",   "Descargando actualización…") },
            { "updating_launcher", L("Updating the launcher…",      "Atualizando o launcher…",      "A atualizar o launcher…",      "Actualizando el launcher…") },
            { "ready",           L("Ready to play!",                "Pronto para jogar!",           "Pronto para jogar!",           "¡Listo para jugar!") },
            { "up_to_date",      L("Daltevik is up to date.",          "O Daltevik está atualizado.",     "O Daltevik está atualizado.",     "Daltevik está actualizado.") },
            { "cancelled",       L("Update cancelled.",             "Atualização cancelada.",       "Atualização cancelada.",       "Actualización cancelada.") },
            { "failed",          L("Could not update the game.",    "Não foi possível atualizar o jogo.", "Não foi possível atualizar o jogo.", "No se pudo actualizar el juego.") },
            { "failed_hint",     L("Try again with \"Verify files\".", "Tente de novo com \"Verificar arquivos\".", "Tenta outra vez com \"Verificar ficheiros\".", "Inténtalo de nuevo con \"Verificar archivos\".") },
            { "failed_body",     L("Could not check or download the update.\n\nCheck your internet connection and try again with \"Verify files\".\n\nDetail: {0}",
                                   "Não foi possível verificar ou baixar a atualização.\n\nConfira sua conexão com a internet e tente de novo com \"Verificar arquivos\".\n\nDetalhe: {0}",
                                   "Não foi possível verificar ou descarregar a atualização.\n\nConfirma a tua ligação à internet e tenta outra vez com \"Verificar ficheiros\".\n\nDetalhe: {0}",
                                   "No se pudo comprobar ni descargar la actualización.\n\nComprueba tu conexión a internet e inténtalo de nuevo con \"Verificar archivos\".\n\nDetalle: {0}") },
            { "bad_signature",   L("The file list signature is invalid.", "A assinatura da lista de arquivos é inválida.", "A assinatura da lista de ficheiros é inválida.", "La firma de la lista de archivos no es válida.") },

            // main screen
            { "play",            L("PLAY",                          "JOGAR",                        "JOGAR",                        "JUGAR") },
            { "verify_files",    L("Verify files",                  "Verificar arquivos",           "Verificar ficheiros",          "Verificar archivos") },
            { "game_missing",    L("Game.exe not found.",           "Game.exe não encontrado.",     "Game.exe não encontrado.",     "No se encontró Game.exe.") },
            { "next_open",       L("v{0} on next launch",           "v{0} na próxima abertura",     "v{0} na próxima abertura",     "v{0} en la próxima apertura") },

            // chrome / settings
            { "minimize",        L("Minimise",                      "Minimizar",                    "Minimizar",                    "Minimizar") },
            { "close",           L("Close",                         "Fechar",                       "Fechar",                       "Cerrar") },
            { "language",        L("Language",                      "Idioma",                       "Idioma",                       "Idioma") },

            // events panel + weekday tabs
            { "events_title",    L("UPCOMING EVENTS",               "PRÓXIMOS EVENTOS",             "PRÓXIMOS EVENTOS",             "PRÓXIMOS EVENTOS") },
            { "events_loading",  L("Loading…",                      "Carregando…",                  "A carregar…",                  "Cargando…") },
            { "events_none",     L("No events scheduled.",          "Sem eventos agendados.",       "Sem eventos agendados.",       "Sin eventos programados.") },
            { "active",          L("LIVE",                         "ATIVO",                       "ATIVO",                       "ACTIVO") },
            { "boss",            L("Boss",                         "Boss",                        "Boss",                        "Jefe") },
            { "ends_in",         L("ends in {0}",                   "termina em {0}",               "termina em {0}",               "termina en {0}") },
            { "ended",           L("ended",                         "terminado",                    "terminado",                    "terminado") },
            { "today",           L("today",                         "hoje",                         "hoje",                         "hoy") },
            { "tomorrow",        L("tomorrow",                      "amanhã",                       "amanhã",                       "mañana") },
            { "d0",              L("Sun",                           "dom",                          "dom",                          "dom") },
            { "d1",              L("Mon",                           "seg",                          "seg",                          "lun") },
            { "d2",              L("Tue",                           "ter",                          "ter",                          "mar") },
            { "d3",              L("Wed",                           "qua",                          "qua",                          "mié") },
            { "d4",              L("Thu",                           "qui",                          "qui",                          "jue") },
            { "d5",              L("Fri",                           "sex",                          "sex",                          "vie") },
            { "d6",              L("Sat",                           "sáb",                          "sáb",                          "sáb") },

            // news panel
            { "news_title",      L("LATEST NEWS",                   "ÚLTIMA NOTÍCIA",               "ÚLTIMA NOTÍCIA",               "ÚLTIMA NOTICIA") },
            { "news_loading",    L("Loading…",                      "Carregando…",                  "A carregar…",                  "Cargando…") },
            { "news_none",       L("No news to show right now.",    "Sem notícias para mostrar agora.", "Sem notícias para mostrar agora.", "Sin noticias que mostrar ahora.") },
            { "news_more",       L("Read more",                     "Ler mais",                     "Ler mais",                     "Leer más") },
            { "of",              L("of",                            "de",                           "de",                           "de") },
        };
    }
}
