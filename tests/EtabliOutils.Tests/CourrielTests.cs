/*
 * Runs the courriel command with every message field in ETABLI_MAIL_* variables and reads back
 * what the MAPI layer wrote. The outbox folder comes from ETABLI_MAPI_OUTBOX and gets one file per
 * message. The file has Subject, To and Attachment lines, a blank line, then the body. The JSON
 * output reports the MAPI result code, while the process exit code stays 0.
 */
using System.IO;
using Xunit;

namespace EtabliOutils.Tests
{
    /// <summary>Through the MAPI stand-in, which writes each message to the outbox folder.</summary>
    public class CourrielTests
    {
        [Fact]
        public void WritesEveryFieldToTheOutbox()
        {
            string boite = Lanceur.Dossier();
            // Lists are newline-separated. The empty line between the two paths is skipped, so
            // a.pdf and b.png still pair with the two names in order. A recipient is either
            // "name\taddress" or a bare address, which is then used as both name and address.
            Resultat r = Lanceur.Lancer(new[] {
                "LANG", "C.UTF-8",
                "ETABLI_MAPI_OUTBOX", boite,
                "ETABLI_MAIL_PATH", "/tmp/a.pdf\n\n/tmp/b.png",
                "ETABLI_MAIL_NAME", "facture.pdf\nplan.png",
                "ETABLI_MAIL_SUBJECT", "Réunion",
                "ETABLI_MAIL_BODY", "Bonjour,\nà demain.",
                "ETABLI_MAIL_TO", "Zoé Martin\tzoe@exemple.fr\npaul@exemple.fr" }, "courriel");
            Assert.Equal("{\"mapi\":0}", r.Sortie);
            Assert.Equal(0, r.Code);
            string[] messages = Directory.GetFiles(boite);
            Assert.Single(messages);
            Assert.Equal("Subject: Réunion\n"
                + "To: Zoé Martin\tSMTP:zoe@exemple.fr\n"
                + "To: paul@exemple.fr\tSMTP:paul@exemple.fr\n"
                + "Attachment: /tmp/a.pdf\tfacture.pdf\n"
                + "Attachment: /tmp/b.png\tplan.png\n"
                + "\nBonjour,\nà demain.", File.ReadAllText(messages[0]));
        }

        [Fact]
        public void MessageWithoutAttachmentsOrBodyIsSent()
        {
            string boite = Lanceur.Dossier();
            // ETABLI_MAIL_PATH is removed from the environment, and no body or names are set, so
            // the message ends right after the blank line.
            Resultat r = Lanceur.Lancer(new[] { "ETABLI_MAPI_OUTBOX", boite, "ETABLI_MAIL_PATH", null,
                "ETABLI_MAIL_SUBJECT", "S", "ETABLI_MAIL_TO", "a@b.c" }, "courriel");
            Assert.Equal("{\"mapi\":0}", r.Sortie);
            Assert.Equal("Subject: S\nTo: a@b.c\tSMTP:a@b.c\n\n", File.ReadAllText(Directory.GetFiles(boite)[0]));
        }

        [Fact]
        public void UnwritableOutboxGivesMapiFailure()
        {
            // The outbox folder does not exist, so writing fails and MAPI code 2 is reported as
            // data, with exit code 0.
            Resultat r = Lanceur.Lancer(new[] { "ETABLI_MAPI_OUTBOX", "/nonexistent/outbox",
                "ETABLI_MAIL_PATH", "/tmp/a", "ETABLI_MAIL_TO", "a@b.c" }, "courriel");
            Assert.Equal("{\"mapi\":2}", r.Sortie);
            Assert.Equal(0, r.Code);
        }
    }
}
