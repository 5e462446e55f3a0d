/*
 * Dispatches the first command-line word to a handler from a fixed table, parses the remaining
 * words as --name value pairs, and lets the handler write its result through a shared Sortie.
 * Sortie lets only the first JSON write through, so the error handlers in Main cannot add a second
 * result once a command has written one. Errors are split by exit code: usage faults give 2,
 * failures reported through Echouer give 1, and any other escaping exception gives 3. JSON comes
 * from a small encoder that emits only ASCII, which matches the ASCII bytes Sortie sends to
 * stdout.
 */
namespace EtabliOutils
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;

    /// <summary>Point d'entrée des commandes.</summary>
    internal static class Programme
    {
        /// <summary>
        /// Exit codes returned by Main: 0 for success, 1 for a handled failure, 2 for a usage error
        /// and 3 for an unexpected exception.
        /// </summary>
        internal const int Reussi = 0;
        internal const int Echec = 1;
        internal const int Usage = 2;
        internal const int Erreur = 3;

        /// <summary>
        /// The keys use ordinal comparison, so command names are case-sensitive and "Version" is
        /// reported as unknown.
        /// </summary>
        private static readonly Dictionary<string, Commande> COMMANDES =
            new Dictionary<string, Commande>(StringComparer.Ordinal)
            {
                { "version", Version },
                { "twain-liste", Twain.Lister },
                { "twain-numeriser", Twain.Numeriser },
                { "wia-liste", Wia.Lister },
                { "wia-boite", Wia.Boite },
                { "wia-chargeur", Wia.Chargeur },
                { "wia-reglages", Wia.Reglages },
                { "boite-images", BoiteImages.Executer },
                { "courriel", Courriel.Executer },
                { "empreinte", Empreinte.Executer },
                { "certificats", Certificats.Lister },
                { "signer", Certificats.Signer },
                { "importer", Certificats.Importer },
                { "annuaire", Annuaire.Executer },
                { "office-pdf", Office.Pdf },
                { "office-ancien", Office.Ancien },
                { "logiciel-pdf", LogicielPdf.Executer },
                { "imprimantes", Impression.Lister },
                { "imprimer", Impression.Imprimer },
                { "boite-impression", Impression.Boite },
            };

        /// <summary>
        /// Makes the main thread a single-threaded apartment, the model Windows Forms is built for;
        /// the scanning command creates forms and runs its message loop on this thread.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            Sortie sortie = new Sortie();
            try
            {
                // No arguments, or an unknown first word, writes one error object and returns 2
                // before any argument parsing.
                if (args.Length == 0 || !COMMANDES.ContainsKey(args[0]))
                {
                    sortie.Ecrire(new JsonObjet().Ajouter("error",
                        args.Length == 0 ? "Commande manquante." : "Commande inconnue : " + args[0]));
                    return Usage;
                }
                // Parsing starts after the command word and may throw UsageException, which is
                // caught below; for example "twain-numeriser --source A --dossier out".
                return COMMANDES[args[0]](new Arguments(args, 1), sortie);
            }
            catch (UsageException e)
            {
                sortie.Ecrire(new JsonObjet().Ajouter("error", e.Message));
                return Usage;
            }
            catch (Exception e)
            {
                // The exception type name is prefixed, as in "IOException: ...". If the command
                // has already written, Sortie drops this write but the exit code is still 3.
                sortie.Ecrire(new JsonObjet().Ajouter("error",
                    e.GetType().Name + ": " + e.Message));
                return Erreur;
            }
        }

        private static int Version(Arguments arguments, Sortie sortie)
        {
            // When the informational version attribute is absent, an empty string is reported.
            object[] attributs = Assembly.GetExecutingAssembly().GetCustomAttributes(
                typeof(AssemblyInformationalVersionAttribute), false);
            string version = attributs.Length > 0
                ? ((AssemblyInformationalVersionAttribute)attributs[0]).InformationalVersion
                : "";
            sortie.Ecrire(new JsonObjet().Ajouter("version", version)
                .Ajouter("commands", new List<string>(COMMANDES.Keys)));
            return Reussi;
        }

        /// <summary>Transforme une exception CLR en message maîtrisé.</summary>
        internal static string Message(Exception e)
        {
            // Falls back to the type name when Message is null, then turns CR and LF into spaces
            // and trims, so a multi-line message becomes a single line.
            return (e.Message ?? e.GetType().Name).Replace('\r', ' ').Replace('\n', ' ').Trim();
        }

        /// <summary>Écrit un échec maîtrisé ; le code retour reste distinct de l'usage.</summary>
        internal static int Echouer(Sortie sortie, Exception e)
        {
            // Unlike Main's catch, the message carries no type name.
            sortie.Ecrire(new JsonObjet().Ajouter("error", Message(e)));
            return Echec;
        }

        /// <summary>Variable absente ou vide rendue comme null.</summary>
        internal static string Variable(string nom)
        {
            string valeur = Environment.GetEnvironmentVariable(nom);
            // Unset and empty variables both come back as null, so callers need only one null
            // check.
            return string.IsNullOrEmpty(valeur) ? null : valeur;
        }
    }

    /// <summary>
    /// Every entry in the command table has this signature: parsed arguments and the output channel
    /// in, exit code out.
    /// </summary>
    internal delegate int Commande(Arguments arguments, Sortie sortie);

    /// <summary>Erreur d'emploi, contrat différent d'un échec machine.</summary>
    internal sealed class UsageException : Exception
    {
        internal UsageException(string message) : base(message) { }
    }

    /// <summary>Arguments nommés sous la forme --nom valeur.</summary>
    internal sealed class Arguments
    {
        private readonly Dictionary<string, string> valeurs =
            new Dictionary<string, string>(StringComparer.Ordinal);

        internal Arguments(string[] args, int debut)
        {
            // Walks the words two at a time from debut. Each step must be a --name, and the word
            // after it is taken as the value even if it starts with --.
            for (int i = debut; i < args.Length; i += 2)
            {
                // Rejects words without the -- prefix and the bare "--", which would give an empty
                // name.
                if (!args[i].StartsWith("--", StringComparison.Ordinal) || args[i].Length < 3)
                {
                    throw new UsageException("Argument inattendu : " + args[i]);
                }
                // A trailing name with no value, such as "--source" as the last word, is a usage
                // error.
                if (i + 1 >= args.Length)
                {
                    throw new UsageException("Valeur manquante pour " + args[i]);
                }
                // A repeated name overwrites the earlier value, so "--source A --source B" keeps
                // B.
                valeurs[args[i].Substring(2)] = args[i + 1];
            }
        }

        internal string Requis(string nom)
        {
            string valeur;
            if (!valeurs.TryGetValue(nom, out valeur))
            {
                throw new UsageException("Argument --" + nom + " manquant.");
            }
            return valeur;
        }

        internal string Optionnel(string nom)
        {
            string valeur;
            return valeurs.TryGetValue(nom, out valeur) ? valeur : null;
        }

        internal int Entier(string nom)
        {
            string texte = Requis(nom);
            int valeur;
            // Only an optional leading sign and digits are accepted: "-12" parses, but " 12",
            // "1,000" and values beyond the Int32 range raise a usage error.
            if (!int.TryParse(texte, System.Globalization.NumberStyles.AllowLeadingSign,
                System.Globalization.CultureInfo.InvariantCulture, out valeur))
            {
                throw new UsageException("Nombre attendu pour --" + nom + " : " + texte);
            }
            return valeur;
        }
    }

    /// <summary>Flux stdout à une seule décision : aucun journal ne doit s'y mêler.</summary>
    internal sealed class Sortie
    {
        private System.IO.Stream flux;
        /// <summary>
        /// Set by the first Ecrire. After that, both Ecrire and Signaler do nothing, so stdout
        /// carries at most one JSON line and nothing after it.
        /// </summary>
        private bool ecrit;

        /// <summary>Signale hors JSON l'état intermédiaire sans fermer le flux de décision final.</summary>
        internal void Signaler(string nom)
        {
            // The @ prefix sets these lines apart from the single final JSON line.
            if (ecrit) { return; }
            Envoyer("@" + nom + "\n");
        }

        internal void Ecrire(object valeur)
        {
            if (ecrit) { return; }
            ecrit = true;
            Envoyer(Json.Valeur(valeur) + "\n");
        }

        private void Envoyer(string texte)
        {
            // ASCII loses nothing for JSON text, because Json.Chaine escapes every character
            // outside 0x20–0x7E.
            byte[] octets = System.Text.Encoding.ASCII.GetBytes(texte);
            if (flux == null)
            {
                flux = Console.OpenStandardOutput();
            }
            flux.Write(octets, 0, octets.Length);
            // Flushing after each send makes every line visible to the caller at once.
            flux.Flush();
        }
    }

    /// <summary>Construction explicite des objets de sortie.</summary>
    internal sealed class JsonObjet
    {
        /// <summary>
        /// A list rather than a dictionary, so fields keep their insertion order and a repeated
        /// name is emitted twice.
        /// </summary>
        private readonly List<KeyValuePair<string, object>> champs =
            new List<KeyValuePair<string, object>>();

        internal JsonObjet Ajouter(string nom, object valeur)
        {
            champs.Add(new KeyValuePair<string, object>(nom, valeur));
            return this;
        }

        internal IEnumerable<KeyValuePair<string, object>> Champs { get { return champs; } }
    }

    /// <summary>Encodeur JSON étroit : chaînes ASCII, nombres, booléens, null, listes, objets.</summary>
    internal static class Json
    {
        internal static string Valeur(object valeur)
        {
            System.Text.StringBuilder texte = new System.Text.StringBuilder();
            Ecrire(texte, valeur);
            return texte.ToString();
        }

        /// <summary>
        /// The string test must come before the IEnumerable test, because a string is itself
        /// enumerable and would otherwise reach the list branch.
        /// </summary>
        private static void Ecrire(System.Text.StringBuilder texte, object valeur)
        {
            if (valeur == null)
            {
                texte.Append("null");
                return;
            }
            string chaine = valeur as string;
            if (chaine != null)
            {
                Chaine(texte, chaine);
                return;
            }
            if (valeur is bool)
            {
                texte.Append((bool)valeur ? "true" : "false");
                return;
            }
            // Only int, long and uint count as numbers here; other numeric types, such as double
            // or short, fall through to the exception.
            if (valeur is int || valeur is long || valeur is uint)
            {
                texte.Append(Convert.ToString(valeur, System.Globalization.CultureInfo.InvariantCulture));
                return;
            }
            JsonObjet objet = valeur as JsonObjet;
            if (objet != null)
            {
                texte.Append('{');
                bool premier = true;
                foreach (KeyValuePair<string, object> champ in objet.Champs)
                {
                    if (!premier) { texte.Append(','); }
                    premier = false;
                    Chaine(texte, champ.Key);
                    texte.Append(':');
                    Ecrire(texte, champ.Value);
                }
                texte.Append('}');
                return;
            }
            // Any other enumerable, such as the list of source names or the command names, becomes
            // a JSON array whose elements are encoded recursively.
            System.Collections.IEnumerable liste = valeur as System.Collections.IEnumerable;
            if (liste != null)
            {
                texte.Append('[');
                bool premier = true;
                foreach (object element in liste)
                {
                    if (!premier) { texte.Append(','); }
                    premier = false;
                    Ecrire(texte, element);
                }
                texte.Append(']');
                return;
            }
            throw new InvalidOperationException("Valeur JSON non prise en charge : "
                + valeur.GetType().Name);
        }

        private static void Chaine(System.Text.StringBuilder texte, string chaine)
        {
            texte.Append('"');
            foreach (char caractere in chaine)
            {
                if (caractere == '"') { texte.Append("\\\""); }
                else if (caractere == '\\') { texte.Append("\\\\"); }
                else if (caractere < 0x20 || caractere > 0x7e)
                {
                    texte.Append("\\u").Append(((int)caractere).ToString("x4", System.Globalization.CultureInfo.InvariantCulture));
                }
                else { texte.Append(caractere); }
            }
            texte.Append('"');
        }
    }
}
