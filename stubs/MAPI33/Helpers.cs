// Stand-in for MAPI33.Helpers: one call that sends a simple mail through a session.
using System;
using System.Collections.Generic;
using System.IO;
using MAPI33.MapiTypes;
using __MAPI33__INTERNALS__;

namespace MAPI33.Helpers
{
    public static class Message
    {
        [Flags]
        public enum SendFlags { None = 0, SimpleDialog = 1, UseProfiles = 2 }

        /// <summary>
        /// Sends one mail from the session's Outbox, showing no dialog whatever the flags. Each
        /// non-empty name is resolved in the address book; one that does not resolve but holds '@'
        /// is sent to as a one-off, the others are left out and handed back in notValid. Each
        /// non-empty path is attached by value.
        /// </summary>
        public static void Send(SendFlags flags, IMAPISession session, string[] to, string[] cc, string[] bcc, string subject, string body, string[] attachments, ref string[] notValid)
        {
            session.OpenAddressBook(IntPtr.Zero, Guid.Empty, 0, out IAddrBook ab);
            IMessage msg = new __MAPI33__INTERNALS__.Message(((MAPISession)session).Dir);
            List<string> invalid = new List<string>();
            string[][] lists = { to, cc, bcc };
            for (int type = 1; type <= 3; type++)
            {
                foreach (string name in lists[type - 1])
                {
                    if (string.IsNullOrWhiteSpace(name))
                        continue;
                    ADRENTRY entry = new ADRENTRY(0);
                    entry.PropVals = new Value[] { new MapiString(Tags.PR_DISPLAY_NAME, name), new MapiInt32(Tags.PR_RECIPIENT_TYPE, type) };
                    if (((AddrBook)ab).Resolve(entry) != Error.SUCCESS)
                    {
                        if (!name.Contains("@"))
                        {
                            invalid.Add(name);
                            continue;
                        }
                        entry.PropVals = new Value[] { entry.PropVals[0], new MapiString(Tags.PR_ADDRTYPE, "SMTP"), new MapiString(Tags.PR_EMAIL_ADDRESS, name), entry.PropVals[1] };
                    }
                    msg.ModifyRecipients(__MAPI33__INTERNALS__.Message.FLAGS.MODRECIP_ADD, new[] { entry });
                }
            }
            msg.SetProps(new Value[] { new MapiString(Tags.PR_SUBJECT, subject), new MapiString(Tags.PR_BODY_HTML, body) }, out SPropProblem[] problems);
            foreach (string path in attachments)
            {
                if (string.IsNullOrEmpty(path))
                    continue;
                msg.CreateAttach(Guid.Empty, 0, out int number, out IAttachment att);
                att.SetProps(new Value[] { new MapiBinary(Tags.PR_ATTACH_DATA_BIN, File.ReadAllBytes(path)),
                    new MapiString(Tags.PR_ATTACH_LONG_FILENAME, path.Substring(path.LastIndexOfAny(new[] { '/', '\\' }) + 1)) }, out problems);
                att.SaveChanges(0);
            }
            msg.SubmitMessage(0);
            notValid = invalid.ToArray();
        }
    }
}
