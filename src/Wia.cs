/*
 * Uses late-bound WIA COM objects either to print the names of attached scanners or to run the
 * Windows acquire dialog and save the chosen image to a caller-given path. Unexpected exceptions
 * go through Programme.Echouer, while Boite reports cancel and nodevice as ordinary states.
 */
using System;
using System.Collections.Generic;

namespace EtabliOutils
{
    /// <summary>Numérisation via WIA 2.0 : lister les scanners (un par ligne), ou ouvrir la boîte de dialogue
    /// Windows puis enregistrer l'image choisie en JPEG.</summary>
    internal static partial class Wia
    {
        private const string JPEG = "{B96B3CAE-0728-11D3-9D7B-0000F81EF32E}";
        private const string PNG = "{B96B3CAF-0728-11D3-9D7B-0000F81EF32E}";
        private const int AUCUN_PERIPHERIQUE = -2145320939; // WIA_S_NO_DEVICE_AVAILABLE
        private const int CHARGEUR_VIDE = -2145320957; // WIA_ERROR_PAPER_EMPTY, chargeur vide
        private const int SCANNER = 1; // WIA_DEVICE_TYPE_SCANNER
        private const int PLAGE = 1;
        private const int LISTE = 2;

        /// <summary>Liste les appareils de numérisation : leur nom, un par ligne.</summary>
        internal static int Lister(Arguments arguments, Sortie sortie)
        {
            try
            {
                dynamic manager = Com("WIA.DeviceManager");
                // If no device has the scanner type, the empty list is still written and 0 is
                // returned.
                var lignes = new List<object>();
                foreach (dynamic info in manager.DeviceInfos)
                {
                    if (Entier(info.Type) == SCANNER)
                    {
                        lignes.Add(Convert.ToString(info.Properties["Name"].Value,
                            System.Globalization.CultureInfo.InvariantCulture));
                    }
                }
                sortie.Ecrire(lignes);
                return Programme.Reussi;
            }
            catch (Exception erreur)
            {
                return Programme.Echouer(sortie, erreur);
            }
        }

        /// <summary>Ouvre la boîte de dialogue WIA ; l'image choisie est enregistrée en JPEG dans sortie=.
        /// Sortie : etat ∈ {ok, cancel, nodevice}.</summary>
        internal static int Boite(Arguments arguments, Sortie sortie)
        {
            // This is read outside the try, so an exception from Requis escapes without passing
            // through Programme.Echouer.
            string attendu = arguments.Requis("sortie");
            try
            {
                Fenetres.AbsorberMasquage();
                dynamic common = Com("WIA.CommonDialog");
                dynamic image;
                try
                {
                    // With the last argument false, cancelling the dialog returns null instead of
                    // throwing, and the null check below relies on that.
                    image = common.ShowAcquireImage(0, 0, 0, JPEG, false, true, false);
                }
                catch (Exception erreur)
                {
                    // Only the no-device code becomes a state. Any other failure is rethrown so
                    // that the outer catch reports it.
                    if (Code(erreur, AUCUN_PERIPHERIQUE))
                    {
                        return Etat(sortie, "nodevice");
                    }
                    throw;
                }
                if (image == null) // annulation
                {
                    return Etat(sortie, "cancel");
                }
                // This is reached only with a non-null image, which is written to the path given
                // in sortie=.
                image.SaveFile(attendu);
                return Etat(sortie, "ok");
            }
            catch (Exception erreur)
            {
                return Programme.Echouer(sortie, erreur);
            }
        }
    }
}
