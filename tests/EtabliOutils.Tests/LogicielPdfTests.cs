/*
 * Runs logiciel-pdf with a per-test association file named by ETABLI_ASSOC_FILE and a per-test
 * HOME that holds Mono's file-based registry. The JSON tells whether a .pdf association was found,
 * whether it is the executable given by --exe, and the registration scope.
 */
using System.IO;
using Xunit;

namespace EtabliOutils.Tests
{
    /// <summary>Through the shell stand-in's association file and Mono's file-based registry.</summary>
    public class LogicielPdfTests
    {
        static string[] Associations(string contenu, string home)
        {
            string fichier = Path.Combine(Lanceur.Dossier(), "associations");
            File.WriteAllText(fichier, contenu);
            // Each test passes its own HOME, so the registry is empty unless the test writes a
            // value into it.
            return new[] { "ETABLI_ASSOC_FILE", fichier, "HOME", home };
        }

        [Fact]
        public void FindsTheAssociatedExecutableAndComparesPaths()
        {
            // Each association line is an extension and an executable separated by a tab. The
            // upper-case .PDF entry must still be found, and without --exe isDefault is false.
            string[] env = Associations(".txt\t/usr/bin/editeur\n.PDF\t/opt/lecteur/bin/lire\n", Lanceur.Dossier());
            Assert.Equal("{\"found\":true,\"isDefault\":false,\"scope\":\"\"}", Lanceur.Lancer(env, "logiciel-pdf").Sortie);
            // The path with doc/.. leads to the same file as the association, so the paths must be
            // compared after normalization.
            Assert.Equal("{\"found\":true,\"isDefault\":true,\"scope\":\"\"}",
                Lanceur.Lancer(env, "logiciel-pdf", "--exe", "/opt/lecteur/doc/../bin/lire").Sortie);
            Assert.Equal("{\"found\":true,\"isDefault\":false,\"scope\":\"\"}",
                Lanceur.Lancer(env, "logiciel-pdf", "--exe", "/opt/autre/bin/lire").Sortie);
        }

        [Fact]
        public void NoAssociationIsNotFound()
        {
            string[] env = Associations(".txt\t/usr/bin/editeur\n", Lanceur.Dossier());
            Resultat r = Lanceur.Lancer(env, "logiciel-pdf", "--exe", "/usr/bin/editeur");
            Assert.Equal("{\"found\":false,\"isDefault\":false,\"scope\":\"\"}", r.Sortie);
            Assert.Equal(0, r.Code);
        }

        [Fact]
        public void UserRegistrationGivesUserScope()
        {
            string home = Lanceur.Dossier();
            // Mono's file registry stores a key as nested lower-case folders under
            // HOME/.mono/registry, with the key's values in values.xml.
            string cle = Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "registeredapplications");
            Directory.CreateDirectory(cle);
            File.WriteAllText(Path.Combine(cle, "values.xml"),
                "<values><value name=\"EtabliPDF\" type=\"string\">Software\\Etabli\\Capabilities</value></values>");
            // With an empty association file, nothing is found, but the registration under
            // CurrentUser still gives the user scope.
            Resultat r = Lanceur.Lancer(Associations("", home), "logiciel-pdf");
            Assert.Equal("{\"found\":false,\"isDefault\":false,\"scope\":\"user\"}", r.Sortie);
        }
    }
}
