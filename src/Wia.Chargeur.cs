/*
 * Scans pages from the first WIA device whose type reads as 1 into JPEG files in the required
 * "dossier" folder. It connects to that device, passes properties 3088 and 3096 to Essayer with
 * value 1, then transfers from the device's first item one page per loop pass. The outcome reaches
 * sortie as a status, and any unhandled exception goes to Programme.Echouer.
 */
using System;
using System.Globalization;
using System.IO;

namespace EtabliOutils
{
    static partial class Wia
    {
        internal static int Chargeur(Arguments arguments, Sortie sortie)
        {
            var dossier = arguments.Requis("dossier");
            try
            {
                var manager = Com("WIA.DeviceManager");
                dynamic source = null;
                foreach (dynamic info in manager.DeviceInfos)
                {
                    if (Entier(info.Type) == SCANNER)
                    {
                        source = info;
                        break;
                    }
                }
                // With no matching device, nothing is connected or saved.
                if (source == null) return Etat(sortie, "nodevice");
                dynamic device = source.Connect();
                foreach (dynamic property in device.Properties)
                {
                    if (Entier(property.PropertyID) == 3088) Essayer(property, 1);
                    if (Entier(property.PropertyID) == 3096) Essayer(property, 1);
                }
                // WIA automation collections are 1-based, so this is the first item.
                var item = device.Items[1];
                int page = 0;
                while (page < 500)
                {
                    dynamic resultat;
                    try { resultat = item.Transfer(JPEG); }
                    catch (Exception exception)
                    {
                        // A failure after at least one page ends the feed, so saved pages still
                        // count as ok; only a first-page failure becomes "empty" or rethrows.
                        if (page > 0) break;
                        if (Code(exception, CHARGEUR_VIDE)) return Etat(sortie, "empty");
                        throw;
                    }
                    page += 1;
                    // Incrementing first makes names start at page001.jpg; page 7 gives
                    // page007.jpg.
                    resultat.SaveFile(Path.Combine(dossier, "page" + page.ToString("D3", CultureInfo.InvariantCulture) + ".jpg"));
                }
                sortie.Ecrire(new JsonObjet().Ajouter("status", "ok").Ajouter("pages", page));
                return Programme.Reussi;
            }
            catch (Exception exception) { return Programme.Echouer(sortie, exception); }
        }
    }
}
