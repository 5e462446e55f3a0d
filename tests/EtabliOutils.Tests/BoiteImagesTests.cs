/*
 * Drives the boite-images file dialog end to end. Choisir starts the command with a unique title
 * and waits for its @pret line. It then uses xdotool to find the dialog window by that title,
 * focus it, optionally type a path and press a key. The JSON list of chosen files is read once the
 * program exits.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace EtabliOutils.Tests
{
    /// <summary>Mono's open-file dialog under Xvfb, answered with xdotool.</summary>
    public class BoiteImagesTests
    {
        static Resultat Choisir(string plusieurs, string fenetre, string texte, string touche)
        {
            // A fresh GUID in the title makes the window search match only this test's dialog,
            // even if another dialog is still open.
            string titre = "Images " + System.Guid.NewGuid().ToString("N");
            Process p = Lanceur.Demarrer(null, "boite-images", "--titre", titre,
                "--filtre", "Images|*.png", "--plusieurs", plusieurs, "--fenetre", fenetre);
            // The program prints @pret before the dialog appears; reading it first means the
            // window search starts only after the command is running.
            Assert.Equal("@pret", p.StandardOutput.ReadLine());
            // search --sync blocks until a visible window has the title, and timeout caps that
            // wait at 20 seconds. The first output line is the first matching window id.
            string w = Lanceur.Executer(null, "timeout", "20", "xdotool", "search", "--sync", "--onlyvisible",
                "--name", titre).Sortie.Split('\n')[0];
            // Focus is taken before typing so the keystrokes reach the dialog and not another
            // window.
            Lanceur.Executer(null, "xdotool", "windowfocus", "--sync", w);
            if (texte != null) { Lanceur.Executer(null, "xdotool", "type", texte); }
            Lanceur.Executer(null, "xdotool", "key", touche);
            return Lanceur.Finir(p);
        }

        static string Image(string dossier, string nom)
        {
            string chemin = Path.Combine(dossier, nom);
            // Only the path ends up in the output, so a four-byte file with a .png name is enough.
            File.WriteAllBytes(chemin, new byte[] { 0x89, 0x50, 0x4E, 0x47 });
            return chemin;
        }

        [Fact]
        public void TypedNameIsChosenUnderTheCallersWindow()
        {
            string a = Image(Lanceur.Dossier(), "a.png");
            // --fenetre 12345 passes a caller window, and --plusieurs 0 allows a single file.
            Resultat r = Choisir("0", "12345", a, "Return");
            Assert.Equal("{\"files\":[\"" + a + "\"]}", r.Sortie);
        }

        [Fact]
        public void SeveralTypedNamesAreAllChosen()
        {
            string dossier = Lanceur.Dossier(), a = Image(dossier, "a.png"), b = Image(dossier, "b.png");
            // With --plusieurs 1, several names are typed into the one field, each in double
            // quotes and separated by a space, and both must come back in the same order.
            Resultat r = Choisir("1", "0", "\"" + a + "\" \"" + b + "\"", "Return");
            Assert.Equal("{\"files\":[\"" + a + "\",\"" + b + "\"]}", r.Sortie);
        }

        [Fact]
        public void EscapeGivesNoFile()
        {
            Assert.Equal("{\"files\":[]}", Choisir("0", "0", null, "Escape").Sortie);
        }

        [Fact]
        public void MissingTitleIsAUsageError()
        {
            // Every option except --titre is given, so the expected exit code 2 comes from the
            // missing title alone.
            Resultat r = Lanceur.Lancer("boite-images", "--filtre", "*.png", "--plusieurs", "0", "--fenetre", "0");
            Assert.Equal(2, r.Code);
        }
    }
}
