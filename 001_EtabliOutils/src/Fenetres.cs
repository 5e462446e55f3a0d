/*
 * Small Windows Forms helpers: a one-time invisible form that is shown and immediately hidden,
 * parsing of a decimal window handle from text, and a wrapper that exposes such a handle as an
 * IWin32Window owner.
 */
namespace EtabliOutils
{
    using System.Windows.Forms;

    internal static class Fenetres
    {
        private static Form fantome;

        internal static void AbsorberMasquage()
        {
            // Static guard, so only the first call creates the form.
            if (fantome != null) { return; }
            fantome = new Form();
            fantome.ShowInTaskbar = false;
            fantome.Opacity = 0;
            fantome.Size = new System.Drawing.Size(1, 1);
            fantome.Show();
            fantome.Hide();
        }

        internal static System.IntPtr Poignee(string texte)
        {
            long poignee;
            // NumberStyles.None accepts digits only, so "-1", " 5" or "0x10" yield IntPtr.Zero, as
            // null or empty text does.
            if (string.IsNullOrEmpty(texte)
                || !long.TryParse(texte, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out poignee))
            {
                return System.IntPtr.Zero;
            }
            return new System.IntPtr(poignee);
        }

        internal sealed class Proprietaire : IWin32Window
        {
            private readonly System.IntPtr poignee;
            internal Proprietaire(System.IntPtr poignee) { this.poignee = poignee; }
            public System.IntPtr Handle { get { return poignee; } }
        }
    }
}
