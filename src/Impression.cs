/*
 * Printer commands built on System.Drawing.Printing and EtabliPrint, with options read from
 * environment variables. Lister enumerates the installed printers with a default flag and their
 * paper sources. Imprimer passes the copy count and print settings to EtabliPrint.Print and maps
 * its result to ok or invalid. Boite shows the print dialog through EtabliPrint.Ask and decodes
 * its OK:, CANCEL or other reply.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;

namespace EtabliOutils
{
    // Impressions.
    //
    //   Lister           lister les imprimantes installées (nom, par défaut ou non,
    //                      sources)
    //   Imprimer         imprimer en silence (EtabliPrint, options lues dans
    //                      ETABLI_PRINTER, ETABLI_PRINT_NAME, ETABLI_PRINT_COPIES,
    //                      ETABLI_PRINT_DUPLEX, ETABLI_PRINT_MANIFEST et ETABLI_PRINT_FILE)
    //   Boite            boîte d'impression (EtabliPrint, fenêtre propriétaire dans
    //                      ETABLI_OWNER, manifeste dans ETABLI_PRINT_MANIFEST)
    static class Impression
    {
        internal static int Lister(Arguments arguments, Sortie sortie)
        {
            List<object> imprimantes = new List<object>();
            try
            {
                // A new PrinterSettings holds the default printer's name, which is compared by
                // exact string with each installed name.
                string defaut = new PrinterSettings().PrinterName;
                foreach (string nom in PrinterSettings.InstalledPrinters)
                {
                    PrinterSettings reglages = new PrinterSettings();
                    reglages.PrinterName = nom;
                    List<object> sources = new List<object>();
                    // A printer whose paper sources cannot be read is still listed, with an empty
                    // sources list.
                    try
                    {
                        foreach (PaperSource source in reglages.PaperSources)
                        {
                            sources.Add(source.SourceName);
                        }
                    }
                    catch
                    {
                    }
                    imprimantes.Add(new JsonObjet()
                        .Ajouter("name", nom)
                        .Ajouter("isDefault", nom == defaut)
                        .Ajouter("sources", sources));
                }
                sortie.Ecrire(imprimantes);
                return Programme.Reussi;
            }
            catch (Exception erreur)
            {
                return Programme.Echouer(sortie, erreur);
            }
        }

        internal static int Imprimer(Arguments arguments, Sortie sortie)
        {
            int exemplaires;
            // A missing or non-numeric copy count leaves exemplaires at 0, the value TryParse sets
            // on failure.
            int.TryParse(Programme.Variable("ETABLI_PRINT_COPIES"), System.Globalization.NumberStyles.Integer,
                         System.Globalization.CultureInfo.InvariantCulture, out exemplaires);
            try
            {
                int resultat = EtabliPrint.Print(
                    Programme.Variable("ETABLI_PRINTER"),
                    Programme.Variable("ETABLI_PRINT_NAME"),
                    exemplaires,
                    Programme.Variable("ETABLI_PRINT_DUPLEX"),
                    Programme.Variable("ETABLI_PRINT_MANIFEST"),
                    Programme.Variable("ETABLI_PRINT_FILE"));
                // Any non-zero result from Print is reported as invalid, yet the exit code stays
                // 0.
                sortie.Ecrire(new JsonObjet().Ajouter("status", resultat == 0 ? "ok" : "invalid"));
                return Programme.Reussi;
            }
            catch (Exception erreur)
            {
                return Programme.Echouer(sortie, erreur);
            }
        }

        internal static int Boite(Arguments arguments, Sortie sortie)
        {
            // Signalled before the dialog opens, even if Ask then throws.
            sortie.Signaler("pret");
            string resultat;
            try
            {
                Fenetres.AbsorberMasquage();
                resultat = EtabliPrint.Ask(
                    Programme.Variable("ETABLI_PRINTER"),
                    Programme.Variable("ETABLI_PRINT_NAME"),
                    Programme.Variable("ETABLI_PRINT_MANIFEST"),
                    Programme.Variable("ETABLI_OWNER"));
            }
            catch (Exception erreur)
            {
                string message = erreur.Message ?? erreur.GetType().Name;
                // Only the first line of the message is sent: "Bad printer\r\ndetails" gives "Bad
                // printer".
                int fin = message.IndexOfAny(new char[] { '\r', '\n' });
                sortie.Ecrire(new JsonObjet().Ajouter("error", fin < 0 ? message : message.Substring(0, fin)));
                return Programme.Echec;
            }
            // "OK:P1" gives printer P1. Exactly "CANCEL" gives cancel; any other reply gives
            // invalid.
            if (resultat.StartsWith("OK:", StringComparison.Ordinal))
            {
                sortie.Ecrire(new JsonObjet()
                    .Ajouter("status", "ok")
                    .Ajouter("printer", resultat.Substring(3)));
            }
            else
            {
                sortie.Ecrire(new JsonObjet().Ajouter("status", resultat == "CANCEL" ? "cancel" : "invalid"));
            }
            return Programme.Reussi;
        }
    }
}
