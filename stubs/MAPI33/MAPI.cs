// Stand-in for the MAPI33 library: its entry points, codes, structures and interfaces, with only
// the members MAPIWrapper calls. The MAPI profile is a folder of files (see README.md).
using System;
using MAPI33.MapiTypes;
using __MAPI33__INTERNALS__;

namespace MAPI33
{
    public static class MAPI
    {
        [Flags]
        public enum FLAGS { USE_DEFAULT = 1, EXTENDED = 2, NO_MAIL = 4 }

        public enum TYPE { STORE, FOLDER, MAILUSER, DISTLIST }

        /// <summary>
        /// Does nothing here and ignores init; MAPIInitialize in MAPI sets up the subsystem and
        /// must precede other MAPI calls.
        /// </summary>
        public static Error Initialize(object init)
        {
            return Error.SUCCESS;
        }

        /// <summary>
        /// Logs on to the profile folder named by MAPI33_PROFILE; it must hold addressbook.txt.
        /// </summary>
        public static Error LogonEx(IntPtr uiParam, string profileName, string password, FLAGS flags, out IMAPISession session)
        {
            // The profile comes only from MAPI33_PROFILE, and profileName, password, flags and
            // uiParam are ignored; MAPILogonEx instead logs on to the named or default profile.
            string dir = Environment.GetEnvironmentVariable("MAPI33_PROFILE");
            session = null;
            if (string.IsNullOrEmpty(dir) || !System.IO.File.Exists(System.IO.Path.Combine(dir, "addressbook.txt")))
                return Error.LOGON_FAILED;
            session = new MAPISession(dir);
            return Error.SUCCESS;
        }

        public static void Uninitialize()
        {
        }
    }

    public enum Error { SUCCESS, ERRORS_RETURNED, NOT_FOUND, AMBIGUOUS_RECIP, USER_CANCEL, FAILURE, CALL_FAILED, LOGON_FAILED, LOGIN_FAILURE }

    public enum Tags
    {
        PR_ENTRYID, PR_DISPLAY_NAME, PR_ADDRTYPE, PR_EMAIL_ADDRESS, PR_EMAIL_ADDRESS_W, PR_SMTP_ADDRESS,
        PR_GIVEN_NAME, PR_GIVEN_NAME_W, PR_SURNAME, PR_SURNAME_W, PR_RECIPIENT_TYPE, PR_IPM_APPOINTMENT_ENTRYID,
        PR_DEFAULT_STORE, PR_IPM_OUTBOX_ENTRYID, PR_SUBJECT, PR_BODY_HTML, PR_DELETE_AFTER_SUBMIT,
        PR_ATTACH_METHOD, PR_ATTACH_DATA_BIN, PR_ATTACH_PATHNAME, PR_ATTACH_LONG_FILENAME, PR_ATTACH_FILENAME
    }

    public class ENTRYID
    {
        public byte[] ab;

        public static ENTRYID Create(byte[] ab)
        {
            return new ENTRYID { ab = ab };
        }
    }

    public class ADRENTRY
    {
        public Value[] PropVals;

        public ADRENTRY(int count)
        {
            PropVals = new Value[count];
        }
    }

    public class ADRPARM
    {
        [Flags]
        public enum FLAGSS { DIALOG_MODAL = 1, AB_RESOLVE = 2 }

        public string Caption;
        public FLAGSS Flags;
        public uint DestFields;
        public string DestWellsTitle;
        public string[] DestTitles;
    }

    public class SPropProblem
    {
    }

    public interface IUnknown : IDisposable
    {
    }

    public interface IMAPISession : IUnknown
    {
        Error OpenAddressBook(IntPtr uiParam, Guid iid, int flags, out IAddrBook ab);
        Error GetMsgStoresTable(int flags, out IMAPITable table);
        Error OpenEntry(ENTRYID id, Guid iid, MAPISession.FLAGS flags, out MAPI.TYPE type, out IUnknown obj);
        Error Logoff(IntPtr uiParam, MAPISession.FLAGS flags);
    }

    public interface IAddrBook : IUnknown
    {
        Error Address(IntPtr uiParam, ref ADRPARM param, ref ADRENTRY[] entries);
        Error ResolveName(IntPtr uiParam, AddrBook.FLAGS flags, string newEntryTitle, ref ADRENTRY[] entries);
        Error OpenEntry(ENTRYID id, Guid iid, AddrBook.FLAGS flags, out MAPI.TYPE type, out IUnknown obj);
        Error CreateOneOff(string name, string addrType, string address, AddrBook.FLAGS flags, out ENTRYID id);
    }

    public interface IMailUser : IUnknown
    {
        Error GetProps(Tags[] tags, int flags, out Value[] props);
    }

    public interface IDistList : IUnknown
    {
        Error GetProps(Tags[] tags, int flags, out Value[] props);
        Error GetPropList(int flags, out Tags[] tags);
    }

    public interface IMsgStore : IUnknown
    {
        Error GetProps(Tags[] tags, int flags, out Value[] props);
        Error OpenEntry(ENTRYID id, Guid iid, MsgStore.FLAGS flags, out MAPI.TYPE type, out IUnknown obj);
    }

    public interface IMAPIFolder : IUnknown
    {
        Error CreateMessage(Guid iid, int flags, out IMessage msg);
    }

    public interface IMessage : IUnknown
    {
        Error ModifyRecipients(Message.FLAGS flags, ADRENTRY[] entries);
        Error SetProps(Value[] props, out SPropProblem[] problems);
        Error CreateAttach(Guid iid, int flags, out int number, out IAttachment att);
        Error SubmitMessage(int flags);
    }

    public interface IAttachment : IUnknown
    {
        Error SetProps(Value[] props, out SPropProblem[] problems);
        Error SaveChanges(int flags);
    }

    public interface IMAPITable : IUnknown
    {
        Error SetColumns(Tags[] columns, int flags);
        Error QueryRows(int rowCount, int flags, out Value[,] rows);
    }
}
