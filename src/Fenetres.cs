/*
 * Window helpers for the commands that show dialogs: a hidden ghost form created once per process,
 * and a parser that turns decimal text into a window handle.
 */
using System;
using System.Globalization;
using System.Windows.Forms;

namespace EtabliOutils
{
    static class Fenetres
    {
        static Form fantome;

        // Fantôme invisible, créé et montré puis caché une fois, au tout début : sa
        // déallocation ultérieure (fermeture de la boîte suivante, nouvelle fenêtre
        // invisible) ne masque plus BaliSigne.
        internal static void AbsorberMasquage()
        {
            // The ghost is created on the first call; every later call does nothing.
            if (fantome != null)
            {
                return;
            }
            fantome = new Form();
            fantome.ShowInTaskbar = false;
            fantome.Opacity = 0;
            fantome.Size = new System.Drawing.Size(1, 1);
            // Show followed by Hide creates the native window, and the static field keeps the form
            // alive for the rest of the process.
            fantome.Show();
            fantome.Hide();
        }

        // Poignée de fenêtre passée en texte décimal.
        internal static IntPtr Poignee(string texte)
        {
            long valeur;
            // NumberStyles.None accepts digits only: a sign, spaces, hex, empty text or a value
            // beyond long all give IntPtr.Zero.
            if (string.IsNullOrEmpty(texte) ||
                !long.TryParse(texte, NumberStyles.None, CultureInfo.InvariantCulture, out valeur))
            {
                return IntPtr.Zero;
            }
            return new IntPtr(valeur);
        }

        internal sealed class Proprietaire : IWin32Window
        {
            private readonly IntPtr poignee;

            internal Proprietaire(IntPtr poignee)
            {
                this.poignee = poignee;
            }

            public IntPtr Handle
            {
                get { return poignee; }
            }
        }
    }
}
