/*
 * Tests the TWAIN commands against a folder-based source root named by ETABLI_TWAIN_SOURCES, with
 * each subfolder acting as one source. Sources builds a root with two sources whose pages come
 * from Bmp, and each test runs the tool through Lanceur.Lancer, checking the JSON status on
 * standard output and the page files written to the output folder.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace EtabliOutils.Tests
{
    /// <summary>Through the TWAIN stand-in: each source is a folder of BMP pages.</summary>
    public class TwainTests
    {
        /// <summary>
        /// Builds an uncompressed 24-bit BMP whose pixel bytes depend on graine, so pages from
        /// different seeds differ and byte comparisons can tell them apart.
        /// </summary>
        static byte[] Bmp(int largeur, int hauteur, int graine)
        {
            // Each row is padded to a multiple of four bytes: a width of 3 gives 9+3=12, then 12,
            // while a width of 5 gives 15+3=18, then 16.
            int ligne = (largeur * 3 + 3) & ~3;
            byte[] octets = new byte[54 + ligne * hauteur];
            using (BinaryWriter w = new BinaryWriter(new MemoryStream(octets)))
            {
                // The 14-byte file header starts with the "BM" signature, then the total size, a
                // reserved zero and a pixel offset of 54, which is 14 plus the 40-byte info
                // header.
                w.Write((ushort)0x4D42); w.Write(octets.Length); w.Write(0); w.Write(54);
                w.Write(40); w.Write(largeur); w.Write(hauteur); w.Write((short)1); w.Write((short)24);
                // The 2835 values fill the horizontal and vertical resolution fields.
                w.Write(0); w.Write(ligne * hauteur); w.Write(2835); w.Write(2835); w.Write(0); w.Write(0);
            }
            // Only the pixel area after the 54 header bytes is filled.
            for (int i = 54; i < octets.Length; i++) { octets[i] = (byte)(i * 7 + graine); }
            return octets;
        }

        static string Sources()
        {
            string racine = Lanceur.Dossier();
            Directory.CreateDirectory(Path.Combine(racine, "Alpha"));
            Directory.CreateDirectory(Path.Combine(racine, "Beta"));
            File.WriteAllBytes(Path.Combine(racine, "Alpha", "1.bmp"), Bmp(3, 2, 1));
            File.WriteAllBytes(Path.Combine(racine, "Beta", "a.bmp"), Bmp(4, 3, 2));
            File.WriteAllBytes(Path.Combine(racine, "Beta", "b.bmp"), Bmp(5, 2, 3));
            // The text file sits beside the two Beta pages, and the scan test expects only two
            // pages back.
            File.WriteAllText(Path.Combine(racine, "Beta", "notes.txt"), "pas une page");
            return racine;
        }

        [Fact]
        public void ListsTheSourceFolders()
        {
            Resultat r = Lanceur.Lancer(new[] { "ETABLI_TWAIN_SOURCES", Sources() }, "twain-liste");
            Assert.Equal(0, r.Code);
            Assert.Equal("[\"Alpha\",\"Beta\"]", r.Sortie);
        }

        [Fact]
        public void ScansTheNamedSourcePages()
        {
            string racine = Sources(), sortie = Lanceur.Dossier();
            Resultat r = Lanceur.Lancer(new[] { "ETABLI_TWAIN_SOURCES", racine },
                "twain-numeriser", "--source", "Beta", "--dossier", sortie);
            Assert.Equal("{\"status\":\"OK\"}", r.Sortie);
            // Output pages are numbered from 0001 regardless of the source file names.
            Assert.Equal(new[] { "page0001.bmp", "page0002.bmp" },
                Directory.GetFiles(sortie).Select(Path.GetFileName).OrderBy(n => n).ToArray());
            // The second page matches b.bmp, so pages follow file-name order.
            byte[] attendu = File.ReadAllBytes(Path.Combine(racine, "Beta", "b.bmp"));
            byte[] page = File.ReadAllBytes(Path.Combine(sortie, "page0002.bmp"));
            Assert.Equal(attendu, page);
        }

        [Fact]
        public void UnknownSourceFallsBackToTheDefault()
        {
            string racine = Sources(), sortie = Lanceur.Dossier();
            Resultat r = Lanceur.Lancer(new[] { "ETABLI_TWAIN_SOURCES", racine },
                "twain-numeriser", "--source", "Gamma", "--dossier", sortie);
            Assert.Equal("{\"status\":\"OK\"}", r.Sortie);
            // The unknown name Gamma yields Alpha's single page.
            Assert.Equal(File.ReadAllBytes(Path.Combine(racine, "Alpha", "1.bmp")),
                File.ReadAllBytes(Path.Combine(sortie, "page0001.bmp")));
            Assert.Single(Directory.GetFiles(sortie));
        }

        [Fact]
        public void NoSourceGivesNoDeviceAndNoManagerGivesNoDsm()
        {
            // A root with no subfolders gives NODEVICE, while a null variable gives NODSM.
            Resultat r = Lanceur.Lancer(new[] { "ETABLI_TWAIN_SOURCES", Lanceur.Dossier() },
                "twain-numeriser", "--source", "", "--dossier", Lanceur.Dossier());
            Assert.Equal("{\"status\":\"NODEVICE\"}", r.Sortie);
            r = Lanceur.Lancer(new[] { "ETABLI_TWAIN_SOURCES", null },
                "twain-numeriser", "--source", "", "--dossier", Lanceur.Dossier());
            Assert.Equal("{\"status\":\"NODSM\"}", r.Sortie);
        }

        [Fact]
        public void SourceWithoutPagesIsCancelled()
        {
            // The source folder exists but holds no BMP files.
            string racine = Lanceur.Dossier();
            Directory.CreateDirectory(Path.Combine(racine, "Vide"));
            Resultat r = Lanceur.Lancer(new[] { "ETABLI_TWAIN_SOURCES", racine },
                "twain-numeriser", "--source", "Vide", "--dossier", Lanceur.Dossier());
            Assert.Equal("{\"status\":\"CANCEL\"}", r.Sortie);
        }
    }
}
