// Stand-in for the MAPI system under MAPI33: the session, address book, message store, Outbox and
// transport of a profile that is a folder of files (see README.md). It shows no dialogs: it has no
// user.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MAPI33;
using MAPI33.MapiTypes;

namespace __MAPI33__INTERNALS__
{
    /// <summary>
    /// Every MAPI object: its properties. Dispose leaves it usable, but for a session.
    /// </summary>
    public class Unknown : IUnknown
    {
        internal readonly List<Value> Props = new List<Value>();

        public virtual void Dispose()
        {
        }

        internal Value Get(Tags tag)
        {
            return Props.FirstOrDefault(p => p.PropTag == tag);
        }

        internal string GetString(Tags tag)
        {
            return (Get(tag) as MapiString)?.Value;
        }

        internal static Value Find(ADRENTRY entry, Tags tag)
        {
            return entry.PropVals.FirstOrDefault(p => p != null && p.PropTag == tag);
        }

        internal static ENTRYID Id(string key)
        {
            return ENTRYID.Create(Encoding.UTF8.GetBytes(key));
        }

        internal static string Key(ENTRYID id)
        {
            return Encoding.UTF8.GetString(id.ab);
        }

        public Error GetProps(Tags[] tags, int flags, out Value[] props)
        {
            // Missing tags are dropped here, so the array can be shorter than tags and positions
            // shift; IMAPIProp::GetProps in MAPI returns one value per requested tag, with an
            // error-typed value in each missing slot and MAPI_W_ERRORS_RETURNED.
            props = tags.Select(Get).Where(p => p != null).ToArray();
            return props.Length == tags.Length ? Error.SUCCESS : Error.ERRORS_RETURNED;
        }

        public Error GetPropList(int flags, out Tags[] tags)
        {
            tags = Props.Select(p => p.PropTag).ToArray();
            return Error.SUCCESS;
        }

        public Error SetProps(Value[] props, out SPropProblem[] problems)
        {
            foreach (Value p in props)
            {
                Props.RemoveAll(old => old.PropTag == p.PropTag);
                Props.Add(p);
            }
            problems = new SPropProblem[0];
            return Error.SUCCESS;
        }
    }

    /// <summary>
    /// A logon to the profile. Once disposed it is released, and every later call throws.
    /// </summary>
    public class MAPISession : Unknown, IMAPISession
    {
        public enum FLAGS { NONE, MODIFY }

        internal readonly string Dir;
        private readonly MsgStore store;
        private bool released;

        public MAPISession(string dir)
        {
            Dir = dir;
            store = new MsgStore(dir);
        }

        public override void Dispose()
        {
            released = true;
        }

        private void Check()
        {
            if (released)
                throw new ObjectDisposedException("MAPISession");
        }

        public Error OpenAddressBook(IntPtr uiParam, Guid iid, int flags, out IAddrBook ab)
        {
            Check();
            ab = new AddrBook(Dir);
            return Error.SUCCESS;
        }

        public Error GetMsgStoresTable(int flags, out IMAPITable table)
        {
            Check();
            table = new Table(store);
            return Error.SUCCESS;
        }

        public Error OpenEntry(ENTRYID id, Guid iid, FLAGS flags, out MAPI.TYPE type, out IUnknown obj)
        {
            Check();
            type = MAPI.TYPE.STORE;
            // Only the store's own entry id opens here, and type is STORE even on failure;
            // IMAPISession::OpenEntry in MAPI also opens folders, messages and address book
            // entries by id.
            obj = Key(id) == "STORE" ? store : null;
            return obj == null ? Error.NOT_FOUND : Error.SUCCESS;
        }

        public Error Logoff(IntPtr uiParam, FLAGS flags)
        {
            // Only checks the session here, which stays usable afterwards, whereas
            // IMAPISession::Logoff in MAPI ends the session.
            Check();
            return Error.SUCCESS;
        }
    }

    /// <summary>
    /// The address book: addressbook.txt in the profile folder, one entry a line, tab-separated:
    /// MAILUSER or DISTLIST, display name, given name, surname, address (a list's members' addresses
    /// joined by ';'). An empty column is a property the entry lacks.
    /// </summary>
    public class AddrBook : Unknown, IAddrBook
    {
        [Flags]
        public enum FLAGS { NONE = 0, DIALOG = 1, BEST_ACCESS = 2 }

        private readonly List<AbEntry> entries = new List<AbEntry>();

        public AddrBook(string dir)
        {
            foreach (string line in File.ReadAllLines(Path.Combine(dir, "addressbook.txt")))
            {
                if (line.Trim() == "")
                    continue;
                string[] col = (line + "\t\t\t\t").Split('\t');
                bool user = col[0] != "DISTLIST";
                entries.Add(new AbEntry(user ? MAPI.TYPE.MAILUSER : MAPI.TYPE.DISTLIST, "AB\t" + entries.Count,
                    new[] { Tags.PR_DISPLAY_NAME, Tags.PR_GIVEN_NAME, Tags.PR_SURNAME, Tags.PR_ADDRTYPE, Tags.PR_EMAIL_ADDRESS, Tags.PR_SMTP_ADDRESS },
                    new[] { col[1], col[2], col[3], user ? "SMTP" : "MAPIPDL", col[4], user ? col[4] : "" }));
            }
        }

        /// <summary>
        /// Looks an entry up by its display name: the entries whose display name or address equals
        /// it, else those whose display name starts with it. One match gives the entry that match's
        /// name, address type, address and entry id; it keeps its other properties.
        /// </summary>
        internal Error Resolve(ADRENTRY entry)
        {
            string name = ((Find(entry, Tags.PR_DISPLAY_NAME) as MapiString)?.Value ?? "").Trim();
            List<AbEntry> found = entries.Where(e => string.Equals(e.GetString(Tags.PR_DISPLAY_NAME), name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(e.GetString(Tags.PR_EMAIL_ADDRESS), name, StringComparison.OrdinalIgnoreCase)).ToList();
            if (found.Count == 0)
                found = entries.Where(e => (e.GetString(Tags.PR_DISPLAY_NAME) ?? "").StartsWith(name, StringComparison.OrdinalIgnoreCase)).ToList();
            if (found.Count != 1)
                return found.Count == 0 ? Error.NOT_FOUND : Error.AMBIGUOUS_RECIP;

            Tags[] given = { Tags.PR_DISPLAY_NAME, Tags.PR_ADDRTYPE, Tags.PR_EMAIL_ADDRESS, Tags.PR_ENTRYID };
            entry.PropVals = given.Select(found[0].Get).Where(p => p != null)
                .Concat(entry.PropVals.Where(p => p != null && !given.Contains(p.PropTag))).ToArray();
            return Error.SUCCESS;
        }

        public Error ResolveName(IntPtr uiParam, FLAGS flags, string newEntryTitle, ref ADRENTRY[] entries)
        {
            Error hr = Error.SUCCESS;
            foreach (ADRENTRY entry in entries)
            {
                if (Find(entry, Tags.PR_ENTRYID) != null)
                    continue;
                Error one = Resolve(entry);
                if (one != Error.SUCCESS && hr != Error.AMBIGUOUS_RECIP)
                    hr = one;
            }
            // The resolve dialog has no user to pick a name, so it is cancelled.
            if ((flags & FLAGS.DIALOG) != 0 && hr != Error.SUCCESS)
                hr = Error.USER_CANCEL;
            return hr;
        }

        /// <summary>
        /// The address dialog, with no user: as if OK were pressed on what was pre-filled. Each
        /// unresolved entry's names, split at ';', must all resolve, else the dialog is cancelled.
        /// </summary>
        public Error Address(IntPtr uiParam, ref ADRPARM param, ref ADRENTRY[] entries)
        {
            List<ADRENTRY> chosen = new List<ADRENTRY>();
            foreach (ADRENTRY entry in entries)
            {
                if (Find(entry, Tags.PR_ENTRYID) != null)
                {
                    chosen.Add(entry);
                    continue;
                }
                Value type = Find(entry, Tags.PR_RECIPIENT_TYPE);
                foreach (string name in ((MapiString)Find(entry, Tags.PR_DISPLAY_NAME)).Value.Split(';'))
                {
                    if (string.IsNullOrWhiteSpace(name))
                        continue;
                    ADRENTRY one = new ADRENTRY(0);
                    one.PropVals = new Value[] { new MapiString(Tags.PR_DISPLAY_NAME, name), type };
                    if (Resolve(one) != Error.SUCCESS)
                        return Error.USER_CANCEL;
                    chosen.Add(one);
                }
            }
            entries = chosen.ToArray();
            return Error.SUCCESS;
        }

        public Error OpenEntry(ENTRYID id, Guid iid, FLAGS flags, out MAPI.TYPE type, out IUnknown obj)
        {
            string[] key = Key(id).Split('\t');
            AbEntry entry = key[0] == "ONEOFF"
                ? new AbEntry(MAPI.TYPE.MAILUSER, Key(id), new[] { Tags.PR_DISPLAY_NAME, Tags.PR_ADDRTYPE, Tags.PR_EMAIL_ADDRESS }, new[] { key[1], key[2], key[3] })
                : entries[int.Parse(key[1])];
            type = entry.Type;
            obj = entry;
            return Error.SUCCESS;
        }

        public Error CreateOneOff(string name, string addrType, string address, FLAGS flags, out ENTRYID id)
        {
            id = Id("ONEOFF\t" + name + "\t" + addrType + "\t" + address);
            return Error.SUCCESS;
        }
    }

    /// <summary>
    /// A mail user or distribution list of the address book, or a one-off mail user.
    /// </summary>
    internal class AbEntry : Unknown, IMailUser, IDistList
    {
        internal readonly MAPI.TYPE Type;

        internal AbEntry(MAPI.TYPE type, string key, Tags[] tags, string[] values)
        {
            Type = type;
            Props.Add(new MapiBinary(Tags.PR_ENTRYID, Id(key).ab));
            for (int i = 0; i < tags.Length; i++)
            {
                if (values[i] != "")
                    Props.Add(new MapiString(tags[i], values[i]));
            }
        }
    }

    /// <summary>
    /// The profile's one message store, the default store, with its Outbox.
    /// </summary>
    public class MsgStore : Unknown, IMsgStore
    {
        public enum FLAGS { MODIFY }

        private readonly string dir;

        public MsgStore(string dir)
        {
            this.dir = dir;
            Props.Add(new MapiBinary(Tags.PR_ENTRYID, Id("STORE").ab));
            Props.Add(new MapiBoolean(Tags.PR_DEFAULT_STORE, true));
            Props.Add(new MapiBinary(Tags.PR_IPM_OUTBOX_ENTRYID, Id("OUTBOX").ab));
        }

        public Error OpenEntry(ENTRYID id, Guid iid, FLAGS flags, out MAPI.TYPE type, out IUnknown obj)
        {
            type = MAPI.TYPE.FOLDER;
            // Only the Outbox id opens, as a new object on each call; IMsgStore::OpenEntry in MAPI
            // opens any folder or message in the store.
            obj = Key(id) == "OUTBOX" ? new Outbox(dir) : null;
            return obj == null ? Error.NOT_FOUND : Error.SUCCESS;
        }
    }

    internal class Table : Unknown, IMAPITable
    {
        private readonly Unknown[] rows;
        private Tags[] columns = new Tags[0];

        internal Table(params Unknown[] rows)
        {
            this.rows = rows;
        }

        public Error SetColumns(Tags[] columns, int flags)
        {
            this.columns = columns;
            return Error.SUCCESS;
        }

        public Error QueryRows(int rowCount, int flags, out Value[,] result)
        {
            // Rows always start from the first one and flags are ignored; IMAPITable::QueryRows in
            // MAPI reads from the cursor and moves it on, so a second call here repeats the same
            // rows. A missing column gives null here, not an error-typed value.
            result = new Value[Math.Min(rowCount, rows.Length), columns.Length];
            for (int i = 0; i <= result.GetUpperBound(0); i++)
            {
                for (int j = 0; j < columns.Length; j++)
                    result[i, j] = rows[i].Get(columns[j]);
            }
            return Error.SUCCESS;
        }
    }

    internal class Outbox : Unknown, IMAPIFolder
    {
        private readonly string dir;

        internal Outbox(string dir)
        {
            this.dir = dir;
        }

        public Error CreateMessage(Guid iid, int flags, out IMessage msg)
        {
            msg = new Message(dir);
            return Error.SUCCESS;
        }
    }

    public class Message : Unknown, IMessage
    {
        public enum FLAGS { MODRECIP_ADD }

        private readonly string dir;
        private readonly List<ADRENTRY> recipients = new List<ADRENTRY>();
        internal readonly List<Attach> Attachments = new List<Attach>();

        public Message(string dir)
        {
            this.dir = dir;
        }

        public Error ModifyRecipients(FLAGS flags, ADRENTRY[] entries)
        {
            recipients.AddRange(entries);
            return Error.SUCCESS;
        }

        public Error CreateAttach(Guid iid, int flags, out int number, out IAttachment att)
        {
            number = Attachments.Count;
            att = new Attach(this);
            return Error.SUCCESS;
        }

        /// <summary>
        /// The transport: writes the message as the next numbered text file in the profile's sent/
        /// folder.
        /// </summary>
        public Error SubmitMessage(int flags)
        {
            string sent = Path.Combine(dir, "sent");
            Directory.CreateDirectory(sent);
            StringBuilder text = new StringBuilder();
            string[] heads = { "To", "Cc", "Bcc" };
            for (int type = 1; type <= 3; type++)
            {
                text.AppendLine(heads[type - 1] + ": " + string.Join("; ", recipients
                    .Where(r => (Find(r, Tags.PR_RECIPIENT_TYPE) as MapiInt32)?.Value == type)
                    .Select(r => ((MapiString)Find(r, Tags.PR_DISPLAY_NAME))?.Value + " <" + ((MapiString)Find(r, Tags.PR_EMAIL_ADDRESS))?.Value + ">")));
            }
            text.AppendLine("Subject: " + GetString(Tags.PR_SUBJECT));
            foreach (Attach att in Attachments)
            {
                long size = att.Get(Tags.PR_ATTACH_DATA_BIN) is MapiBinary data ? data.Value.Length : new FileInfo(att.GetString(Tags.PR_ATTACH_PATHNAME)).Length;
                text.AppendLine("Attachment: " + att.GetString(Tags.PR_ATTACH_LONG_FILENAME) + " (" + size + " bytes)");
            }
            text.AppendLine();
            text.Append(GetString(Tags.PR_BODY_HTML));
            File.WriteAllText(Path.Combine(sent, (Directory.GetFiles(sent).Length + 1).ToString("0000") + ".txt"), text.ToString());
            return Error.SUCCESS;
        }
    }

    internal class Attach : Unknown, IAttachment
    {
        private readonly Message msg;

        internal Attach(Message msg)
        {
            this.msg = msg;
        }

        public Error SaveChanges(int flags)
        {
            if (!msg.Attachments.Contains(this))
                msg.Attachments.Add(this);
            return Error.SUCCESS;
        }
    }
}
