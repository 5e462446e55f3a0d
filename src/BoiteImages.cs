/*
 * Shows an open-file dialog parented to a window handle passed as decimal text, then writes the
 * chosen paths as files, or an empty list when the user cancels. The ghost form from
 * Fenetres.AbsorberMasquage is created before the dialog. The caller's handle is handed to the
 * dialog as its owner.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace EtabliOutils
{
    static class BoiteImages
    {
        internal static int Executer(Arguments arguments, Sortie sortie)
        {
            string titre = arguments.Requis("titre");
            string filtre = arguments.Requis("filtre");
            bool plusieurs = arguments.Requis("plusieurs") == "1";
            IntPtr proprietaire = Fenetres.Poignee(arguments.Requis("fenetre"));
            try
            {
                OpenFileDialog boite = new OpenFileDialog();
                boite.Title = titre;
                boite.Filter = filtre;
                boite.Multiselect = plusieurs;
                Fenetres.AbsorberMasquage();
                // Rattachée à la fenêtre de l'onglet : BaliSigne ne disparaît pas. A plain owner,
                // since Mono's Control.FromHandle takes any NativeWindow holding a handle for a
                // control's own window and fails on the cast.
                Fenetres.Proprietaire rattachement = new Fenetres.Proprietaire(proprietaire);
                // Written before ShowDialog, which blocks until the user closes the dialog.
                sortie.Signaler("pret");
                List<object> chemins = new List<object>();
                if (boite.ShowDialog(rattachement) == DialogResult.OK)
                {
                    foreach (string chemin in boite.FileNames)
                    {
                        chemins.Add(chemin);
                    }
                }
                sortie.Ecrire(new JsonObjet().Ajouter("files", chemins));
                return Programme.Reussi;
            }
            catch (Exception erreur)
            {
                return Programme.Echouer(sortie, erreur);
            }
        }
    }
}
