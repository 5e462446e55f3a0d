/*
 * Runs the annuaire command against a real slapd on the loopback interface and checks its JSON
 * output and exit codes. The Serveur fixture is built once for the whole class: it writes a
 * slapd.conf, loads two people from an LDIF file with slapadd, starts slapd on a free port, and
 * exposes the LDAP path that tests pass as --chemin. Each search passes its filter through the
 * ETABLI_LDAP_FILTER variable and disables SSL. Dispose stops slapd through the pid it wrote.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace EtabliOutils.Tests
{
    /// <summary>Debian's slapd on a loopback port, with a small mdb database that anyone may read.</summary>
    public sealed class Serveur : IDisposable
    {
        internal readonly string Chemin;
        /// <summary>
        /// File in which slapd records its process id; Dispose reads it, since slapd runs detached
        /// and no Process handle is kept.
        /// </summary>
        readonly string pid;

        public Serveur()
        {
            string dossier = Lanceur.Dossier(), conf = Path.Combine(dossier, "slapd.conf");
            pid = Path.Combine(dossier, "slapd.pid");
            Directory.CreateDirectory(Path.Combine(dossier, "db"));
            // The three schemas are needed for the inetOrgPerson entries. The closing access rule
            // lets an anonymous connection read everything, so the command needs no credentials.
            File.WriteAllText(conf, "include /etc/ldap/schema/core.schema\ninclude /etc/ldap/schema/cosine.schema\n"
                + "include /etc/ldap/schema/inetorgperson.schema\nmodulepath /usr/lib/ldap\nmoduleload back_mdb\n"
                + "pidfile " + pid + "\ndatabase mdb\nsuffix dc=etabli,dc=test\ndirectory " + dossier + "/db\n"
                + "access to * by * read\n");
            // Makes a self-signed certificate from the repository's cle.pem in DER form, to be
            // embedded in Alice's entry; Executer throws if openssl fails.
            Lanceur.Executer(null, "openssl", "req", "-x509", "-key",
                Path.Combine(Lanceur.Racine, "tests", "EtabliOutils.Tests", "cle.pem"), "-subj", "/CN=Alice",
                "-outform", "DER", "-out", Path.Combine(dossier, "alice.der"));
            string ldif = Path.Combine(dossier, "donnees.ldif");
            // The base entry comes first so that the two people have a parent. Alice has
            // displayName, mail and a certificate, while Bruno has only cn and sn, which gives the
            // fallbacks seen in the first test. The double colon marks a base64 value in LDIF.
            File.WriteAllText(ldif, "dn: dc=etabli,dc=test\nobjectClass: dcObject\nobjectClass: organization\n"
                + "o: Etabli\ndc: etabli\n\ndn: cn=Alice Martin,dc=etabli,dc=test\nobjectClass: inetOrgPerson\n"
                + "cn: Alice Martin\nsn: Martin\ndisplayName: Alice M.\nmail: alice@etabli.test\n"
                + "userCertificate;binary:: " + Convert.ToBase64String(File.ReadAllBytes(Path.Combine(dossier, "alice.der")))
                + "\n\ndn: cn=Bruno Petit,dc=etabli,dc=test\nobjectClass: inetOrgPerson\ncn: Bruno Petit\nsn: Petit\n");
            // Loads the entries straight into the mdb files while no server is running, so slapd
            // finds them when it starts.
            Lanceur.Executer(null, "slapadd", "-f", conf, "-l", ldif);
            // Binding to port 0 lets the system pick an unused port, which is read back and
            // released so slapd can listen on it.
            TcpListener libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            int port = ((IPEndPoint)libre.LocalEndpoint).Port;
            libre.Stop();
            Lanceur.Executer(null, "slapd", "-f", conf, "-h", "ldap://127.0.0.1:" + port + "/");
            Chemin = "LDAP://127.0.0.1:" + port + "/dc=etabli,dc=test";
        }

        public void Dispose() { Lanceur.Executer(null, "kill", File.ReadAllText(pid).Trim()); }
    }

    public class AnnuaireTests : IClassFixture<Serveur>
    {
        readonly Serveur serveur;

        public AnnuaireTests(Serveur serveur) { this.serveur = serveur; }

        /// <summary>
        /// A null filter makes Lanceur remove ETABLI_LDAP_FILTER from the child's environment
        /// instead of setting it; chemin defaults to the fixture's server.
        /// </summary>
        Resultat Chercher(string filtre, string chemin = null)
        {
            return Lanceur.Lancer(new[] { "ETABLI_LDAP_FILTER", filtre },
                "annuaire", "--chemin", chemin ?? serveur.Chemin, "--ssl", "0");
        }

        /// <summary>
        /// Bruno has no displayName, so the expected name is his cn, and his missing mail is
        /// expected as an empty string rather than being left out.
        /// </summary>
        [Fact]
        public void FindsBothPeopleWithNameAndMail()
        {
            // Mono's System.DirectoryServices hands every value back as UTF-8 text, the certificate
            // included, and a certificate that is not a byte array adds nothing.
            Assert.Equal("[{\"name\":\"Alice M.\",\"mail\":\"alice@etabli.test\",\"certs\":[]},"
                + "{\"name\":\"Bruno Petit\",\"mail\":\"\",\"certs\":[]}]", Chercher("(objectClass=inetOrgPerson)").Sortie);
        }

        [Fact]
        public void FilterMatchingNobodyGivesAnEmptyList()
        {
            Resultat r = Chercher("(cn=Personne)");
            Assert.Equal(0, r.Code);
            Assert.Equal("[]", r.Sortie);
        }

        [Fact]
        public void MissingFilterIsAUsageError()
        {
            // With the variable absent, the command is expected to stop with usage exit code 2.
            Resultat r = Chercher(null);
            Assert.Equal(2, r.Code);
            Assert.Contains("Filtre de recherche manquant (ETABLI_LDAP_FILTER).", r.Sortie);
        }

        [Fact]
        public void AbsentServerFailsBothSearches()
        {
            // Nothing listens on loopback port 1, so the search is expected to fail with exit code
            // 1 and a JSON error object.
            Resultat r = Chercher("(cn=*)", "LDAP://127.0.0.1:1/dc=etabli,dc=test");
            Assert.Equal(1, r.Code);
            Assert.StartsWith("{\"error\":", r.Sortie);
        }
    }
}
