/*
 * Searches an LDAP directory with a filter read from the ETABLI_LDAP_FILTER environment variable
 * and writes one record per entry, holding a name, a mail address and the entry's binary
 * certificates as base64. Executer first calls Chercher with integrated authentication. If that
 * throws, it calls Chercher again anonymously. It then reduces each result with Premiere and the
 * CERTIFICATS keys. A failure of both searches becomes the exit code from Programme.Echouer.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;

namespace EtabliOutils
{
    // Interroge l'annuaire LDAP et retourne les quelques attributs utiles (nom,
    // courriel et certificats publiés). Le filtre de recherche arrive par
    // l'environnement, jamais sur la ligne de commande.
    static class Annuaire
    {
        /// <summary>
        /// Attributes requested from the server. An attribute read below must also be listed here,
        /// or it never comes back.
        /// </summary>
        static readonly string[] PROPRIETES =
        {
            "cn", "displayName", "mail",
            "userCertificate", "userCertificate;binary", "userSMIMECertificate",
        };

        /// <summary>
        /// Lower-case keys used to read the results back. All three are merged into one certs list
        /// per entry.
        /// </summary>
        static readonly string[] CERTIFICATS =
        {
            "usercertificate", "usercertificate;binary", "usersmimecertificate",
        };

        internal static int Executer(Arguments arguments, Sortie sortie)
        {
            string chemin = arguments.Requis("chemin");
            // Only the exact text "1" turns on encryption. Any other value, "true" included,
            // leaves it off.
            bool ssl = arguments.Requis("ssl") == "1";
            string filtre = Programme.Variable("ETABLI_LDAP_FILTER");
            if (filtre == null)
            {
                throw new UsageException("Filtre de recherche manquant (ETABLI_LDAP_FILTER).");
            }
            List<SearchResult> resultats;
            try
            {
                // Authentification intégrée d'abord (Kerberos), anonyme ensuite.
                try
                {
                    resultats = Chercher(chemin, filtre, ssl, AuthenticationTypes.Secure);
                }
                catch (Exception)
                {
                    // If this anonymous retry also throws, its exception is the one passed to
                    // Echouer.
                    resultats = Chercher(chemin, filtre, ssl, AuthenticationTypes.Anonymous);
                }
            }
            catch (Exception erreur)
            {
                return Programme.Echouer(sortie, erreur);
            }
            List<object> enregistrements = new List<object>();
            foreach (SearchResult resultat in resultats)
            {
                List<object> certificats = new List<object>();
                foreach (string cle in CERTIFICATS)
                {
                    if (resultat.Properties.Contains(cle))
                    {
                        foreach (object valeur in resultat.Properties[cle])
                        {
                            // Values that are not byte arrays are skipped, so a certificate
                            // attribute returned as text adds nothing.
                            byte[] octets = valeur as byte[];
                            if (octets != null)
                            {
                                certificats.Add(Convert.ToBase64String(octets));
                            }
                        }
                    }
                }
                // Only null falls through, so a displayName that is present but empty gives "" and
                // still wins over cn.
                string nom = Premiere(resultat, "displayname") ??
                             Premiere(resultat, "cn") ?? "";
                string courriel = Premiere(resultat, "mail") ?? "";
                enregistrements.Add(new JsonObjet()
                    .Ajouter("name", nom)
                    .Ajouter("mail", courriel)
                    .Ajouter("certs", certificats));
            }
            sortie.Ecrire(enregistrements);
            return Programme.Reussi;
        }

        static List<SearchResult> Chercher(string chemin, string filtre, bool ssl,
                                           AuthenticationTypes authentification)
        {
            if (ssl)
            {
                authentification |= AuthenticationTypes.Encryption;
            }
            using (DirectoryEntry annuaire = new DirectoryEntry(chemin, null, null, authentification))
            using (DirectorySearcher recherche = new DirectorySearcher(annuaire, filtre))
            {
                // At most 50 entries and 20 seconds on the client side; a broad filter is cut off
                // rather than paged.
                recherche.SizeLimit = 50;
                recherche.ClientTimeout = TimeSpan.FromSeconds(20);
                foreach (string propriete in PROPRIETES)
                {
                    recherche.PropertiesToLoad.Add(propriete);
                }
                List<SearchResult> resultats = new List<SearchResult>();
                // Each result keeps its own properties once the collection is disposed.
                using (SearchResultCollection trouves = recherche.FindAll())
                {
                    foreach (SearchResult resultat in trouves)
                    {
                        resultats.Add(resultat);
                    }
                }
                return resultats;
            }
        }

        // Première valeur d'un attribut, sous forme de texte. Absent : null, pour
        // passer à l'attribut suivant.
        static string Premiere(SearchResult resultat, string cle)
        {
            if (!resultat.Properties.Contains(cle))
            {
                return null;
            }
            ResultPropertyValueCollection valeurs = resultat.Properties[cle];
            // A present but empty attribute gives "" rather than null, which ends the fallback
            // chain in Executer.
            return valeurs.Count == 0 ? "" : (Convert.ToString(valeurs[0]) ?? "");
        }
    }
}
