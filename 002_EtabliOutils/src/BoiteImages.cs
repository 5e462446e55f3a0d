/*
 * Shows an open-file dialog parented to a window handle passed as decimal text, then writes the
 * chosen paths as files, or an empty list when the user cancels. The ghost form from
 * Fenetres.AbsorberMasquage is created before the dialog. The caller's handle is wrapped in a
 * NativeWindow only while the dialog runs.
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
                NativeWindow rattachement = new NativeWindow();
                // Rattachée à la fenêtre de l'onglet : BaliSigne ne disparaît pas.
                rattachement.AssignHandle(proprietaire);
                try
                {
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
                }
                finally
                {
                    // Detaches from the window without destroying it, since the window belongs to
                    // the caller; this runs even if writing the result throws.
                    rattachement.ReleaseHandle();
                }
                return 0;
            }
            catch (Exception erreur)
            {
                return Programme.Echouer(sortie, erreur);
            }
        }
    }
}
