/*
 * Tests printing against a private cupsd. The Cups fixture starts it in the foreground on its own
 * Unix socket, adds a printer Etabli with two trays and makes it the default. CUPS_SERVER in Env
 * points every client at that socket. Manifeste writes tab-separated lines that each name a
 * generated image with its size in inches and its tray. The tests run imprimantes, imprimer into a
 * PostScript file, and the boite-impression dialog, which is driven with xdotool.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace EtabliOutils.Tests
{
    /// <summary>Debian's cupsd on a socket of its own, with one default printer that writes to /dev/null.</summary>
    public sealed class Cups : IDisposable
    {
        /// <summary>
        /// Holds the server's configuration and state, and also the manifests, images and print
        /// output of the tests.
        /// </summary>
        internal readonly string Dossier = Lanceur.Dossier();
        internal readonly string[] Env;
        readonly Process cupsd;

        public Cups()
        {
            string d = Dossier, socket = Path.Combine(d, "cups.sock"), ppd = Path.Combine(d, "etabli.ppd");
            foreach (string sous in new[] { "spool", "cache", "state", "tmp" }) { Directory.CreateDirectory(Path.Combine(d, sous)); }
            // cupsd listens only on the socket in this folder, with no authentication, and the
            // default policy allows every operation.
            File.WriteAllText(Path.Combine(d, "cupsd.conf"), "Listen " + socket + "\nBrowsing No\nDefaultAuthType None\n"
                + "<Policy default>\n<Limit All>\nOrder allow,deny\n</Limit>\n</Policy>\n");
            File.WriteAllText(Path.Combine(d, "cups-files.conf"), "ServerRoot " + d + "\nRequestRoot " + d + "/spool\n"
                + "CacheDir " + d + "/cache\nStateDir " + d + "/state\nTempDir " + d + "/tmp\nAccessLog " + d + "/log\n"
                + "ErrorLog " + d + "/log\nPageLog " + d + "/log\nFileDevice Yes\nSystemGroup root\n");
            // Describes one A4 size and two InputSlot choices. The text after each slash, Upper
            // Tray and Lower Tray, is what the printer listing is expected to report as sources.
            File.WriteAllText(ppd, "*PPD-Adobe: \"4.3\"\n*ModelName: \"Etabli\"\n*NickName: \"Etabli\"\n"
                + "*DefaultPageSize: A4\n*PageSize A4/A4: \"\"\n*PaperDimension A4: \"595 842\"\n"
                + "*ImageableArea A4: \"0 0 595 842\"\n*OpenUI *InputSlot: PickOne\n*DefaultInputSlot: Upper\n"
                + "*InputSlot Upper/Upper Tray: \"\"\n*InputSlot Lower/Lower Tray: \"\"\n*CloseUI: *InputSlot\n");
            // -f keeps cupsd in the foreground, so the Process handle stays valid for Dispose to
            // kill.
            cupsd = Lanceur.Outil(null, "cupsd", "-f", "-c", Path.Combine(d, "cupsd.conf"), "-s", Path.Combine(d, "cups-files.conf"));
            // Waits up to 100 polls of 100 ms, about 10 seconds, for cupsd to create its socket
            // before lpadmin talks to it.
            for (int i = 0; i < 100 && !File.Exists(socket); i++) { System.Threading.Thread.Sleep(100); }
            Env = new[] { "CUPS_SERVER", socket };
            // -E enables the new queue and makes it accept jobs; -P attaches the PPD written
            // above.
            Lanceur.Executer(Env, "lpadmin", "-p", "Etabli", "-E", "-v", "file:///dev/null", "-P", ppd);
            Lanceur.Executer(Env, "lpadmin", "-d", "Etabli");
        }

        public void Dispose() { cupsd.Kill(); cupsd.WaitForExit(); }
    }

    public class ImpressionTests : IClassFixture<Cups>
    {
        readonly Cups cups;

        public ImpressionTests(Cups cups) { this.cups = cups; }

        /// <summary>A manifest of one image per line, with its size in inches and its tray.</summary>
        string Manifeste(params string[] lignes)
        {
            // A GUID name keeps each manifest apart. Its images are named after it plus the line
            // index, for example x.tsv0.png.
            string manifeste = Path.Combine(cups.Dossier, Guid.NewGuid().ToString("N") + ".tsv");
            for (int i = 0; i < lignes.Length; i++)
            {
                string[] col = lignes[i].Split('\t');
                string image = manifeste + i + ".png";
                // Images use 10 pixels per inch, truncated: 8.27 by 11.69 inches gives an 82 by
                // 116 bitmap. Only the inch values in the line set the page size.
                using (Bitmap b = new Bitmap((int)(double.Parse(col[0]) * 10), (int)(double.Parse(col[1]) * 10)))
                {
                    b.Save(image);
                }
                // Each line becomes "image\twidth\theight\ttray"; an empty tray field leaves the
                // tray choice open.
                lignes[i] = image + "\t" + lignes[i];
            }
            File.WriteAllLines(manifeste, lignes);
            return manifeste;
        }

        /// <summary>
        /// Adds the extra name/value pairs after CUPS_SERVER, so every command reaches the private
        /// server.
        /// </summary>
        string[] Env(params string[] plus) { return cups.Env.Concat(plus).ToArray(); }

        [Fact]
        public void ListsThePrinterAsDefaultWithItsTrays()
        {
            Assert.Equal("[{\"name\":\"Etabli\",\"isDefault\":true,\"sources\":[\"Upper Tray\",\"Lower Tray\"]}]",
                Lanceur.Lancer(cups.Env, "imprimantes").Sortie);
        }

        [Fact]
        public void PrintsEachLineAsAPageToTheFile()
        {
            string fichier = Path.Combine(cups.Dossier, "sortie.ps");
            // Three pages: A4 upright from the Lower Tray, A4 turned, and a 5 by 7 inch sheet.
            Resultat r = Lanceur.Lancer(Env("ETABLI_PRINTER", "Etabli", "ETABLI_PRINT_FILE", fichier, "ETABLI_PRINT_MANIFEST",
                Manifeste("8.27\t11.69\tLower Tray", "11.69\t8.27\t", "5\t7\t")), "imprimer");
            Assert.Equal("{\"status\":\"ok\"}", r.Sortie);
            string ps = File.ReadAllText(fichier);
            Assert.Contains("%%Pages: 3", ps);
            // Each image fills its page's Bounds, which Mono gives less an inch on every side, in
            // points: A4 upright, A4 turned, and the custom 5 x 7 inch sheet that no paper matches.
            string[] dessins = Regex.Matches(ps, @"\[ ([\d.]+) 0 0 -([\d.]+) [\d.]+ [\d.]+ \] concat").Cast<Match>()
                .Select(m => Math.Round(double.Parse(m.Groups[1].Value)) + "x" + Math.Round(double.Parse(m.Groups[2].Value)))
                .ToArray();
            // A4 is 595 by 842 points, and taking 72 points off each side gives 451 by 698. The 5
            // by 7 inch sheet is 360 by 504 points, which gives 216 by 360.
            Assert.Equal(new[] { "451x698", "698x451", "216x360" }, dessins);
        }

        [Fact]
        public void UnknownPrinterIsInvalidWithExitZero()
        {
            // A printer name that CUPS does not know is reported as invalid status in the JSON,
            // while the exit code stays 0.
            Resultat r = Lanceur.Lancer(Env("ETABLI_PRINTER", "Aucune", "ETABLI_PRINT_MANIFEST", Manifeste("8.27\t11.69\t")),
                "imprimer");
            Assert.Equal(0, r.Code);
            Assert.Equal("{\"status\":\"invalid\"}", r.Sortie);
        }

        Resultat Repondre(string preferee, string touche)
        {
            Process p = Lanceur.Demarrer(Env("ETABLI_PRINTER", preferee, "ETABLI_PRINT_MANIFEST", Manifeste("8.27\t11.69\t")),
                "boite-impression");
            Assert.Equal("@pret", p.StandardOutput.ReadLine());
            // The anchored pattern ^Print$ matches only a window titled exactly Print.
            string w = Lanceur.Executer(null, "timeout", "20", "xdotool", "search", "--sync", "--onlyvisible",
                "--name", "^Print$").Sortie.Split('\n')[0];
            Lanceur.Executer(null, "xdotool", "windowfocus", "--sync", w);
            Lanceur.Executer(null, "xdotool", "key", touche);
            return Lanceur.Finir(p);
        }

        [Fact]
        public void DialogAcceptedPrintsOnTheDefaultWhenThePreferredIsUnknown()
        {
            // The preferred printer is unknown, so accepting the dialog is expected to print on
            // the default Etabli and name it in the output.
            Assert.Equal("{\"status\":\"ok\",\"printer\":\"Etabli\"}", Repondre("Aucune", "Return").Sortie);
        }

        [Fact]
        public void DialogEscapedIsCancel()
        {
            Assert.Equal("{\"status\":\"cancel\"}", Repondre("Etabli", "Escape").Sortie);
        }
    }
}
