/*
 * Exercises each public entry point of the wrapper against its own profile folder under the temp
 * directory. The constructor writes a six-entry address book there and points MAPI33_PROFILE at
 * it, and Dispose deletes the folder; xUnit makes a new instance for each test and disposes of it
 * afterwards. Lookups are checked by their returned strings, and sends by reading back the
 * numbered text files written under sent/.
 */
using System;
using System.IO;
using System.Linq;
using FenleTix;
using Xunit;

namespace MAPIWrapper.Tests
{
    public class MAPIWrapperTests : IDisposable
    {
        /// <summary>
        /// Gives each test instance a fresh 32-hex-digit folder name, so no test sees another
        /// test's sent/ files.
        /// </summary>
        private readonly string profile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        /// <summary>
        /// A new wrapper per test; tests that leave _BELMEVELReturnType unset expect display names
        /// back, e.g. "Bob" gives "Bob Stone".
        /// </summary>
        private readonly FenleTix.MAPIWrapper mapi = new FenleTix.MAPIWrapper();

        public MAPIWrapperTests()
        {
            Directory.CreateDirectory(profile);
            // "Ann" is a prefix of both Ann Lee and Ann Marsh, so it is ambiguous; Sales Team is a
            // list whose address column joins two members; and Dan Fax has an empty address
            // column, so that entry has no email address property.
            File.WriteAllLines(Path.Combine(profile, "addressbook.txt"), new[]
            {
                "MAILUSER\tAnn Lee\tAnn\tLee\tann.lee@example.com",
                "MAILUSER\tAnn Marsh\tAnn\tMarsh\tann.marsh@example.com",
                "MAILUSER\tBob Stone\tBob\tStone\tbob.stone@example.com",
                "MAILUSER\tCarol Diaz\tCarol\tDiaz\tcarol.diaz@example.com",
                "DISTLIST\tSales Team\t\t\tbob.stone@example.com;carol.diaz@example.com",
                "MAILUSER\tDan Fax\tDan\tFax\t",
            });
            Environment.SetEnvironmentVariable("MAPI33_PROFILE", profile);
        }

        public void Dispose()
        {
            Directory.Delete(profile, true);
        }

        private string[] Sent()
        {
            // Files are named by a zero-padded counter (0001.txt, 0002.txt), so sorting by path
            // gives send order.
            return Directory.GetFiles(Path.Combine(profile, "sent")).OrderBy(f => f).Select(File.ReadAllText).ToArray();
        }

        private string Attachment(string name, string text)
        {
            string path = profile + "\\" + name;
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// One resolved name is expected back bare, several are expected each followed by ';', and
        /// an unresolved name like "Nobody" is expected to be echoed unchanged.
        /// </summary>
        [Theory]
        [InlineData(false, "Bob", "Bob Stone")]
        [InlineData(true, "Bob", "bob.stone@example.com")]
        [InlineData(false, "Ann Lee;Sales Team", "Ann Lee;Sales Team;")]
        [InlineData(true, "Ann Lee;bob", "ann.lee@example.com;bob.stone@example.com;")]
        [InlineData(true, "Nobody", "Nobody")]
        public void GetMapiRecipients_OneWell_ReturnsChosenNamesOrAddresses(bool smtp, string to, string expected)
        {
            if (smtp)
                mapi._BELMEVELReturnType = FenleTix.MAPIWrapper.BELMEVELReturnType.BELMEVEL_SMTP_Email_Address;

            Assert.Equal(expected, mapi.GetMapiRecipients("cc", IntPtr.Zero, to));
        }

        /// <summary>
        /// In the second row "Nobody" cannot resolve, and every list is expected back exactly as
        /// passed, Carol included, rather than partly resolved.
        /// </summary>
        [Theory]
        [InlineData("Ann Lee;Bob", "Carol", "Sales Team", "<EmailRecipients><To>Ann Lee;Bob Stone;</To><Cc>Carol Diaz</Cc><BCc>Sales Team</BCc></EmailRecipients>")]
        [InlineData("Nobody", "Carol", "", "<EmailRecipients><To>Nobody</To><Cc>Carol</Cc><BCc></BCc></EmailRecipients>")]
        public void GetMapiRecipients_Wells_ReturnsXmlOrEchoesUnresolvedLists(string to, string cc, string bcc, string expected)
        {
            Assert.Equal(expected, mapi.GetMapiRecipients(new[] { "To", "Cc", "Bcc" }, IntPtr.Zero, to, cc, bcc));
        }

        [Fact]
        public void ResaolveMapiRecipients_ResolvesEachListInWellOrder()
        {
            mapi._BELMEVELReturnType = FenleTix.MAPIWrapper.BELMEVELReturnType.BELMEVEL_SMTP_Email_Address;

            // The wells are named Cc then To, yet the first list is expected under To and the
            // second under Cc; one address carries no trailing ';', and two do.
            Assert.Equal("<EmailRecipients><To>ann.lee@example.com</To><Cc>bob.stone@example.com;carol.diaz@example.com;</Cc><BCc></BCc></EmailRecipients>",
                mapi.ResaolveMapiRecipients(new[] { "Cc", "To" }, IntPtr.Zero, "Ann Lee", "Bob;Carol", ""));
        }

        /// <summary>
        /// "Ann" matches two entries by prefix, so it is ambiguous and kept as typed; "Dan Fax"
        /// resolves but has no address, so its name is kept too.
        /// </summary>
        [Theory]
        [InlineData("Ann Lee;Bob", "ann.lee@example.com;bob.stone@example.com;")]
        [InlineData("Nobody;Bob", "Nobody;bob.stone@example.com;")]
        [InlineData("Ann", "Ann;")]
        [InlineData("Dan Fax;Bob", "Dan Fax;bob.stone@example.com;")]
        public void AddressesToResolve_GivesAddressesOrUnresolvedNamesBack(string to, string expected)
        {
            mapi._BELMEVELReturnType = FenleTix.MAPIWrapper.BELMEVELReturnType.BELMEVEL_SMTP_Email_Address;

            Assert.Equal(expected, mapi.AddressesToResolve(to, IntPtr.Zero));
        }

        [Fact]
        public void SendEmail_SendsOneMailWithAttachment()
        {
            // Expects To from the second argument and Cc from the third, an empty "Bcc: " line
            // from the empty fourth, the body's '\n' turned into <br>, and a size of 5 bytes from
            // the five characters written.
            mapi.SendEmail("me", "Ann Lee", "Bob", "", "Report", "one\ntwo", new[] { Attachment("notes.txt", "12345") }, true, "");

            Assert.Equal(string.Join(Environment.NewLine, "To: Ann Lee <ann.lee@example.com>", "Cc: Bob Stone <bob.stone@example.com>", "Bcc: ",
                "Subject: Report", "Attachment: notes.txt (5 bytes)", "", "one<br>two"), Assert.Single(Sent()));
        }

        [Fact]
        public void SendEmail_MissingAttachment_Throws()
        {
            Exception ex = Assert.Throws<Exception>(() => mapi.SendEmail("me", "Ann Lee", "", "", "Report", "", new[] { "/nowhere/notes.txt" }, true, ""));

            Assert.Equal("Cannot find Attachment :/nowhere/notes.txt", ex.Message);
            // Only SubmitMessage creates the sent folder, so its absence shows that the missing
            // file stops the send before anything is submitted.
            Assert.False(Directory.Exists(Path.Combine(profile, "sent")));
        }

        /// <summary>
        /// Two EmailItems: the first with a CC, a two-line body and the given attachment, the second
        /// with none of them.
        /// </summary>
        private static string TwoItems(string attachment)
        {
            return "<OutLook><EmailItems><EmailItem><To>Ann Lee</To><CC>Bob</CC><Subject>One</Subject><Body>First\nline</Body>"
                + "<Attachments>" + attachment + "</Attachments></EmailItem>"
                + "<EmailItem><To>Carol</To><Subject>Two</Subject></EmailItem></EmailItems></OutLook>";
        }

        private void AssertTwoMailsSent(string attachmentLine, string firstBody)
        {
            string[] sent = Sent();
            Assert.Equal(2, sent.Length);
            Assert.StartsWith("To: Ann Lee <ann.lee@example.com>" + Environment.NewLine + "Cc: Bob Stone <bob.stone@example.com>" + Environment.NewLine, sent[0]);
            Assert.Contains("Subject: One" + Environment.NewLine + attachmentLine, sent[0]);
            Assert.EndsWith(firstBody, sent[0]);
            // The second item has no CC element, so its Cc line is expected empty, and it must
            // carry neither the first item's attachment nor its body.
            Assert.StartsWith("To: Carol Diaz <carol.diaz@example.com>" + Environment.NewLine + "Cc: " + Environment.NewLine, sent[1]);
            Assert.DoesNotContain("Attachment:", sent[1]);
            Assert.DoesNotContain("First", sent[1]);
        }

        [Fact]
        public void SendEmailXml_SendsOneMailForEachItem()
        {
            mapi.SendEmail(TwoItems("<Attachment>" + Attachment("notes.txt", "12345") + "</Attachment>"));

            AssertTwoMailsSent("Attachment: notes.txt (5 bytes)", "First<br>line");
        }

        [Fact]
        public void SendEmailXml_OneOffAddressAndRenamedAttachment()
        {
            string report = Attachment("report.txt", "abc");

            mapi.SendEmail("<OutLook><EmailItems><EmailItem><To>Bob;someone@elsewhere.org</To><Subject>S</Subject><Body>B</Body>"
                + "<Attachments><Attachment FileName=\"renamed.txt\">" + report + "</Attachment></Attachments></EmailItem></EmailItems></OutLook>");

            string sent = Assert.Single(Sent());
            Assert.StartsWith("To: Bob Stone <bob.stone@example.com>; someone@elsewhere.org <someone@elsewhere.org>" + Environment.NewLine, sent);
            Assert.Contains("Attachment: renamed.txt (3 bytes)", sent);
        }

        [Fact]
        public void SendEmailXml_MissingAttachment_ThrowsWithPath()
        {
            string missing = profile + "\\missing.txt";
            Exception ex = Assert.Throws<Exception>(() => mapi.SendEmail("<OutLook><EmailItems><EmailItem><To>Ann Lee</To><Subject>S</Subject><Body>B</Body>"
                + "<Attachments><Attachment>" + missing + "</Attachment></Attachments></EmailItem></EmailItems></OutLook>"));

            Assert.Equal("Cannot find Attachment :" + missing, ex.Message);
        }

        [Fact]
        public void SendBELMEVELEmail_SendsEachItemAndRemovesRenamedCopies()
        {
            string report = Attachment("report.txt", "abc");

            mapi.SendBELMEVELEmail(TwoItems("<Attachment FileName=\"renamed.txt\">" + report + "</Attachment>"));

            // Unlike the XML SendEmail, this keeps the body's newline as it is; afterwards neither
            // the original file nor a renamed copy in the profile folder is expected to remain.
            AssertTwoMailsSent("Attachment: renamed.txt (3 bytes)", "First\nline");
            Assert.False(File.Exists(report));
            Assert.False(File.Exists(profile + "\\renamed.txt"));
        }

        [Fact]
        public void MissingProfile_LogonFails()
        {
            // A folder with no addressbook.txt makes LogonEx return LOGON_FAILED, and the
            // exception message is expected to carry that code's enum name.
            Environment.SetEnvironmentVariable("MAPI33_PROFILE", Path.Combine(profile, "none"));

            Exception ex = Assert.Throws<Exception>(() => mapi.GetMapiRecipients("to", IntPtr.Zero, "Bob"));

            Assert.Equal("Mapi logon failed with result: LOGON_FAILED", ex.Message);
            ex = Assert.Throws<Exception>(() => mapi.AddressesToResolve("Bob", IntPtr.Zero));
            Assert.Equal("Mapi logon failed with result: LOGON_FAILED", ex.Message);
        }
    }
}
