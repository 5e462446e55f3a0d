/*
 * Checks the command-line front end of EtabliOutils.exe: the version command lists every command,
 * and missing or unknown commands and malformed arguments each give exit code 2 with a JSON error
 * message.
 */
using Xunit;

namespace EtabliOutils.Tests
{
    public class ProgrammeTests
    {
        [Fact]
        public void VersionListsEveryCommand()
        {
            Resultat r = Lanceur.Lancer("version");
            Assert.Equal(0, r.Code);
            // The list is compared as a whole string, so adding, removing or reordering a command
            // changes this expectation.
            Assert.Equal("{\"version\":\"1.0.0\",\"commands\":[\"version\",\"twain-liste\",\"twain-numeriser\","
                + "\"wia-liste\",\"wia-boite\",\"wia-chargeur\",\"wia-reglages\",\"boite-images\",\"courriel\","
                + "\"empreinte\",\"certificats\",\"signer\",\"importer\",\"annuaire\",\"office-pdf\",\"office-ancien\","
                + "\"logiciel-pdf\",\"imprimantes\",\"imprimer\",\"boite-impression\"]}", r.Sortie);
        }

        [Fact]
        public void MissingCommandIsUsageError()
        {
            Resultat r = Lanceur.Lancer();
            Assert.Equal(2, r.Code);
            Assert.Equal("{\"error\":\"Commande manquante.\"}", r.Sortie);
        }

        [Fact]
        public void UnknownCommandIsUsageErrorAndCaseSensitive()
        {
            // Only the capital letter differs from version, so command names are matched
            // case-sensitively.
            Resultat r = Lanceur.Lancer("Version");
            Assert.Equal(2, r.Code);
            Assert.Equal("{\"error\":\"Commande inconnue : Version\"}", r.Sortie);
        }

        [Fact]
        public void ArgumentFaultsAreUsageErrors()
        {
            Resultat r = Lanceur.Lancer("twain-numeriser", "--source", "A");
            Assert.Equal(2, r.Code);
            Assert.Equal("{\"error\":\"Argument --dossier manquant.\"}", r.Sortie);
            // A word without the leading -- is rejected as an unexpected argument before the
            // missing --dossier is reported.
            r = Lanceur.Lancer("twain-numeriser", "source", "A");
            Assert.Equal("{\"error\":\"Argument inattendu : source\"}", r.Sortie);
            // An option given last with no value after it is its own error.
            r = Lanceur.Lancer("twain-numeriser", "--source");
            Assert.Equal("{\"error\":\"Valeur manquante pour --source\"}", r.Sortie);
            // 1,000 is refused as a number for --dpi, so a comma is not accepted.
            r = Lanceur.Lancer("wia-reglages", "--dossier", "d", "--dpi", "1,000");
            Assert.Equal(2, r.Code);
            Assert.Equal("{\"error\":\"Nombre attendu pour --dpi : 1,000\"}", r.Sortie);
        }
    }
}
