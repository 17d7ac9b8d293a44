/*
 * Wraps Extended MAPI, through the MAPI33 library, so a Windows program can pick recipients in the
 * address book dialog, resolve typed names to display names or SMTP addresses, and send mail,
 * including batches described in XML. The public methods that pick, resolve or send, apart from
 * ResolveName, each call MAPI.Initialize, log on with the default profile, and call
 * MAPI.Uninitialize in a finally block. The picking and resolving methods keep their logon in the
 * shared session field, which NormalizeAddressEntries and ResolveName read, so those helpers work
 * only while such a call holds a logon. Resolved entries become [name, address] pairs, and
 * _BELMEVELReturnType picks which half is returned.
 */
using System;
using System.Xml;
using System.Text;
using System.Collections;
using System.Windows.Forms;
using MAPI33;
using MAPI33.MapiTypes;
using MapiTypes = MAPI33.MapiTypes;
using AddrBook = __MAPI33__INTERNALS__.AddrBook;
using MAPISession = __MAPI33__INTERNALS__.MAPISession;
using MsgStore = __MAPI33__INTERNALS__.MsgStore;
using Message = __MAPI33__INTERNALS__.Message;

namespace FenleTix
{
    public class MAPIWrapper
    {
        /// <summary>
        /// Every LogonEx call here combines this with EXTENDED and NO_MAIL; USE_DEFAULT has MAPI
        /// use the default profile, which is why each call passes null for the profile name and
        /// password.
        /// </summary>
        private const MAPI33.MAPI.FLAGS MAPI_FLAGS_USEDEFAULT = MAPI33.MAPI.FLAGS.USE_DEFAULT;


        /// <summary>
        /// Chooses which half of a [name, address] pair the join code returns: index 0 for
        /// BELMEVEL_Display_Name, index 1 for BELMEVEL_SMTP_Email_Address.
        /// </summary>
        public enum BELMEVELReturnType { BELMEVEL_Display_Name, BELMEVEL_SMTP_Email_Address };
        /// <summary>
        /// Left unset it holds BELMEVEL_Display_Name, the enum's zero value. GetMapiRecipients,
        /// ReturnRecipients and AddressesToResolve read it when joining, so it must be set before
        /// those calls to get addresses instead of names.
        /// </summary>
        public BELMEVELReturnType _BELMEVELReturnType;
        /// <summary>
        /// Logon shared between a public method and its helpers: GetMapiRecipients,
        /// ResaolveMapiRecipients and AddressesToResolve fill it from LogonEx,
        /// NormalizeAddressEntries and ResolveName open address books on it, and the finally blocks
        /// set it back to null. Overlapping calls on one instance would share this one field.
        /// </summary>
        IMAPISession session;
        /// <summary>
        /// Set true after a successful logon into session; nothing in this class sets it back to
        /// false. NormalizeAddressEntries returns null while it is still false.
        /// </summary>
        bool CanQuery;

        public MAPIWrapper()
        {        }

        private IntPtr _Handle { get; set; }

        /// <summary>
        /// Joined results of the multi-well methods, kept between calls. Each is overwritten only
        /// when its title (To, Cc or Bcc) is among the requested wells and, in GetMapiRecipients,
        /// the dialog was not cancelled; otherwise it keeps the value from an earlier call, or
        /// null.
        /// </summary>
        public string ToEmailList { get; set; }
        public string CcEmailList { get; set; }
        public string BccEmailList { get; set; }

        /// <summary>
        /// Shows the modal address dialog with one well, pre-filled with to when it is not empty,
        /// and returns the chosen recipients joined by ';'. RecipientType only picks the well's
        /// title. The picks are resolved, turned into [name, address] pairs by
        /// NormalizeAddressEntries, and joined using _BELMEVELReturnType. When no pair comes back,
        /// to is returned as passed in.
        /// </summary>
        public string GetMapiRecipients(string RecipientType, IntPtr myHandle, string to)
        {
            // The result of Initialize is replaced by the logon result; only the logon result
            // decides whether the method goes on.
            Error hr = MAPI.Initialize(null);
            // NO_MAIL logs on without starting the mail spooler, which is enough for reading the
            // address book. The session is stored in a field because NormalizeAddressEntries reads
            // it.
            hr = MAPI.LogonEx(myHandle, null, null, MAPI_FLAGS_USEDEFAULT | MAPI.FLAGS.EXTENDED | MAPI.FLAGS.NO_MAIL, out session);
            if (hr == Error.SUCCESS)
            {
                CanQuery = true;
            }
            else
            {
                throw new Exception("Mapi logon failed with result: " + hr);
            }

            IAddrBook ab = null;
            string[][] emails = null;

            if (!CanQuery)
                return null;

            try
            {

                //Get Default Address Book'
                using (session)
                {
                    // myHandle is the parent window for the address book and its dialog.
                    // Guid.Empty and 0 ask for the default interface and no flags; the result code
                    // is not checked.
                    hr = session.OpenAddressBook(myHandle, Guid.Empty, 0, out ab);

                    using (ab)
                    {
                        //Prepare Actual Entries to show and SHowAddress dialog parameters
                        ADRENTRY[] abEntries = null;

                        // An empty array opens the dialog with an empty well; the single slot
                        // holds the pre-filled recipient built below.
                        if (string.IsNullOrEmpty(to))
                            abEntries = new ADRENTRY[0];
                        else
                            abEntries = new ADRENTRY[1];

                        // DIALOG_MODAL blocks until the user closes the dialog, and AB_RESOLVE has
                        // the dialog resolve the chosen names before it closes.
                        ADRPARM abParams = new ADRPARM();
                        abParams.Caption = "Select Names";
                        abParams.Flags = ADRPARM.FLAGSS.DIALOG_MODAL | ADRPARM.FLAGSS.AB_RESOLVE;
                        abParams.DestFields = 1; // Number of recipients
                        abParams.DestWellsTitle = "Message Recipients:";

                        // ToLower makes the match case-insensitive, so "CC" gives the Cc title;
                        // any other value falls back to "To". A null RecipientType throws here,
                        // the catch rethrows it, and the finally still runs.
                        switch (RecipientType.ToLower())
                        {
                            case "to":
                                abParams.DestTitles = new string[] { "To" };
                                break;
                            case "cc":
                                abParams.DestTitles = new string[] { "Cc" };
                                break;
                            case "bcc":
                                abParams.DestTitles = new string[] { "Bcc" };
                                break;

                            default:
                                abParams.DestTitles = new string[] { "To" };
                                break;
                        }



                        if (!string.IsNullOrEmpty(to))
                        {
                            //Recipient we want to see as selected, comma separated
                            abEntries[0] = new MAPI33.ADRENTRY((int)oneoff.NUM_RECIP_PROPS);
                            abEntries[0].PropVals[(int)oneoff._DISPLAY_NAME] = new MAPI33.MapiTypes.MapiString(MAPI33.Tags.PR_DISPLAY_NAME, to);
                            abEntries[0].PropVals[(int)oneoff._ADDRTYPE] = new MAPI33.MapiTypes.MapiString(MAPI33.Tags.PR_ADDRTYPE, "SMTP");
                            abEntries[0].PropVals[(int)oneoff._EMAIL_ADDRESS] = new MAPI33.MapiTypes.MapiString(MAPI33.Tags.PR_EMAIL_ADDRESS, to);
                            abEntries[0].PropVals[(int)oneoff._RECIPIENT_TYPE] = new MAPI33.MapiTypes.MapiInt32(MAPI33.Tags.PR_RECIPIENT_TYPE, 1);
                        }
                        // On return abEntries holds the recipients the user left in the well,
                        // replacing the array passed in. The result code is not checked, so a
                        // cancelled dialog still goes on to ResolveName with whatever the array
                        // then holds.
                        hr = ab.Address(IntPtr.Zero, ref abParams, ref abEntries);

                        // ResolveName adds PR_ENTRYID to entries it can match. Entries it cannot
                        // match keep no entry id, get a null slot from GetEntryIdsFromABEntries,
                        // and are skipped by NormalizeAddressEntries.
                        hr = ab.ResolveName(IntPtr.Zero, AddrBook.FLAGS.NONE, null, ref abEntries);

                        //Normalize address entries
                        emails = NormalizeAddressEntries(GetEntryIdsFromABEntries(abEntries));

                        // Any resolved pair replaces the incoming text entirely; with no pair the
                        // original to is kept and returned.
                        if ((emails != null) && (emails.Length > 0))
                        {
                            //strip everything away
                            to = String.Empty;
                            // Several pairs each end with ';', a single one does not. Example in
                            // SMTP mode: ["Ann Lee","ann@x"] and ["Bob","bob@y"] give
                            // "ann@x;bob@y;". In name mode a single [null,"ann@x"] gives "ann@x",
                            // since an empty name falls back to the address.
                            for (int i = 0; i < emails.Length; i++)
                            {
                                if (_BELMEVELReturnType == BELMEVELReturnType.BELMEVEL_SMTP_Email_Address)
                                {
                                    if (emails.Length > 1)
                                    {
                                        if (!String.IsNullOrEmpty(emails[i][1]))
                                            to += emails[i][1] + ";";
                                    }
                                    else
                                    {
                                        if (!String.IsNullOrEmpty(emails[i][1]))
                                            to += emails[i][1];
                                    }
                                }
                                else
                                {
                                    if (emails.Length > 1)
                                    {
                                        if (!String.IsNullOrEmpty(emails[i][0]))
                                            to += emails[i][0] + ";";
                                        else
                                        to += emails[i][1] + ";";
                                    }
                                    else
                                    {
                                        if (!String.IsNullOrEmpty(emails[i][0]))
                                            to += emails[i][0];
                                        else
                                        to += emails[i][1];
                                    }
                                }

                            }




                        }

                        emails = null;


                    }

                    // Logoff has to come inside the using block, because the block's end disposes
                    // the session object.
                    session.Logoff(myHandle, MAPISession.FLAGS.NONE);




                }
                return to;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // The using block has disposed the session, so the field no longer holds it.
                session = null;
                // Balances the Initialize at the start, both on the normal path and when the body
                // throws.
                MAPI33.MAPI.Uninitialize();
            }

        }
        /// <summary>
        /// Opens the address dialog with one well per title in RecipientType, pre-filling each well
        /// from the matching list, and returns an XML string with To, Cc and BCc elements. It also
        /// stores the joined lists in ToEmailList, CcEmailList and BccEmailList. Titles are matched
        /// case-insensitively as to, cc and bcc; other titles get a well but no pre-filled entry
        /// and no result.
        /// </summary>
        public string GetMapiRecipients(string[] RecipientType, IntPtr myHandle, string ToList, string CCList, string BccList)
        {
            Error hr = MAPI.Initialize(null);

            hr = MAPI.LogonEx(myHandle, null, null, MAPI_FLAGS_USEDEFAULT | MAPI.FLAGS.EXTENDED | MAPI.FLAGS.NO_MAIL, out session);
            if (hr == Error.SUCCESS)
            {
                CanQuery = true;
            }
            else
            {
                throw new Exception("Mapi logon failed with result: " + hr);
            }

            IAddrBook ab = null;
            StringBuilder sbResult = new StringBuilder();
            string[][] ToEmails = null;
            string[][] CcEmails = null;
            string[][] BccEmails = null;
            int iArraylength = 0;
            string _Rec = null;
            if (!CanQuery)
                return null;


            try
            {

                //Get Default Address Book'
                using (session)
                {
                    hr = session.OpenAddressBook(myHandle, Guid.Empty, 0, out ab);

                    using (ab)
                    {
                        //Prepare Actual Entries to show and SHowAddress dialog parameters
                        ADRENTRY[] abEntries = null;

                        // The array has one slot per non-empty list. Example: ToList "a", CCList
                        // "" and BccList "c" with titles {"To","Cc","Bcc"} give two slots, filled
                        // below as [To entry, Bcc entry].
                        if (!String.IsNullOrEmpty(ToList))
                            iArraylength++;

                        if (!String.IsNullOrEmpty(CCList))
                            iArraylength++;

                        if (!String.IsNullOrEmpty(BccList))
                            iArraylength++;

                        abEntries = new ADRENTRY[iArraylength];



                        ADRPARM abParams = new ADRPARM();
                        abParams.Caption = "Select Names";
                        abParams.Flags = ADRPARM.FLAGSS.DIALOG_MODAL | ADRPARM.FLAGSS.AB_RESOLVE;
                        // Wells follow the order of RecipientType, and its strings become the well
                        // titles unchanged.
                        abParams.DestFields = (uint)RecipientType.Length; // Number of recipients
                        abParams.DestWellsTitle = "Message Recipients:";
                        abParams.DestTitles = RecipientType;



                        //Recipient we want to see as selected, comma separated
                        int j = 0;
                        // j packs the entries: it advances only when a title has a non-empty list,
                        // so the slots line up with the count taken above when each of to, cc and
                        // bcc appears at most once among the titles.
                        for (int i = 0; i < RecipientType.Length; i++)
                        {
                            _Rec = GetRecipients(RecipientType[i], ToList, CCList, BccList);

                            if (!String.IsNullOrEmpty(_Rec))
                            {
                                // The whole list text, for example "ann;bob", goes in as one
                                // display name with an empty email address, so the dialog and
                                // ResolveName match it by name. GetRecipientType gives the type 1,
                                // 2 or 3 for the title.
                                abEntries[j] = new MAPI33.ADRENTRY((int)oneoff.NUM_RECIP_PROPS);
                                abEntries[j].PropVals[(int)oneoff._DISPLAY_NAME] = new MAPI33.MapiTypes.MapiString(MAPI33.Tags.PR_DISPLAY_NAME, _Rec);
                                abEntries[j].PropVals[(int)oneoff._ADDRTYPE] = new MAPI33.MapiTypes.MapiString(MAPI33.Tags.PR_ADDRTYPE, "SMTP");
                                abEntries[j].PropVals[(int)oneoff._EMAIL_ADDRESS] = new MAPI33.MapiTypes.MapiString(MAPI33.Tags.PR_EMAIL_ADDRESS, "");
                                abEntries[j].PropVals[(int)oneoff._RECIPIENT_TYPE] = new MAPI33.MapiTypes.MapiInt32(MAPI33.Tags.PR_RECIPIENT_TYPE, GetRecipientType(RecipientType[i]));

                                j++;
                            }
                        }
                        // The user's selection replaces abEntries and is read back below by
                        // recipient type.
                        hr = ab.Address(IntPtr.Zero, ref abParams, ref abEntries);

                        

                        // On cancel the incoming lists are returned unchanged in the same XML
                        // shape, and the list properties keep their old values. Leaving by return
                        // still disposes ab and the session through the using blocks, and the
                        // finally still runs.
                        if (hr == Error.USER_CANCEL)
                        {
                            sbResult.Append("<EmailRecipients>");
                            sbResult.Append("<To>" + System.Security.SecurityElement.Escape(ToList) + "</To>");
                            sbResult.Append("<Cc>" + System.Security.SecurityElement.Escape(CCList) + "</Cc>");
                            sbResult.Append("<BCc>" + System.Security.SecurityElement.Escape(BccList) + "</BCc>");
                            sbResult.Append("</EmailRecipients>");

                            return sbResult.ToString();
                        }



                        // Resolves the selection so that each entry carries PR_ENTRYID, which
                        // GetEntryIdsFromABEntries needs; the result code is not checked.
                        hr = ab.ResolveName(IntPtr.Zero, AddrBook.FLAGS.NONE, null, ref abEntries);

                        // Each title reads back the entries whose type is its position plus one,
                        // so with titles {"To","Cc","Bcc"} To reads type 1, Cc type 2 and Bcc type
                        // 3. A title listed twice is read twice, and the later read wins.
                        for (int i = 0; i < RecipientType.Length; i++)
                        {
                            switch (RecipientType[i].ToLower())
                            {
                                case "to":
                                    ToEmails = NormalizeAddressEntries(GetEntryIdsFromABEntries(abEntries, (i + 1)));
                                    break;
                                case "cc":
                                    CcEmails = NormalizeAddressEntries(GetEntryIdsFromABEntries(abEntries, (i + 1)));
                                    break;
                                case "bcc":
                                    BccEmails = NormalizeAddressEntries(GetEntryIdsFromABEntries(abEntries, (i + 1)));
                                    break;

                                default:
                                    break;
                            }
                        }

                        // ReturnRecipients runs only for titles that were present; an empty pair
                        // array still sets the property to "".
                        if (ToEmails != null)
                            ToEmailList = ReturnRecipients(ToEmails);


                        if (CcEmails != null)
                            CcEmailList = ReturnRecipients(CcEmails);


                        if (BccEmails != null)
                            BccEmailList = ReturnRecipients(BccEmails);


                        ToEmails = null;
                        CcEmails = null;
                        BccEmails = null;
                        _Rec = null;
                    }

                    session.Logoff(myHandle, MAPISession.FLAGS.NONE);




                }

                // The values are escaped, as a name may hold '&' or '<'.
                sbResult.Append("<EmailRecipients>");
                // Example: with To joined as "a@x;b@y;" and Cc and Bcc still null, the result is
                // <EmailRecipients><To>a@x;b@y;</To><Cc></Cc><BCc></BCc></EmailRecipients>, since
                // Escape returns null for null and string concatenation treats null as empty.
                sbResult.Append("<To>" + System.Security.SecurityElement.Escape(ToEmailList) + "</To>");
                sbResult.Append("<Cc>" + System.Security.SecurityElement.Escape(CcEmailList) + "</Cc>");
                sbResult.Append("<BCc>" + System.Security.SecurityElement.Escape(BccEmailList) + "</BCc>");
                sbResult.Append("</EmailRecipients>");

                return sbResult.ToString();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // Clearing the field also keeps the finally blocks of the send methods, which test
                // session for null, from logging this disposed session off again.
                session = null;
                MAPI33.MAPI.Uninitialize();
            }
        }

        /// <summary>
        /// Turns entry ids into [name, address] pairs by opening each entry in a second address
        /// book on the shared session. It reads session directly, so that field must hold a live
        /// logon when it is called. Null ids, entries that fail to open and entries that end with
        /// no address give no pair, so the result can be shorter than eids.
        /// </summary>
        private string[][] NormalizeAddressEntries(ENTRYID[] eids)
        {
            IAddrBook ab = null;
            IUnknown obj = null;
            IMailUser mu = null;
            ArrayList resolvedentries = new ArrayList();
            IDistList dl;
            // Returns null, not an empty array, when no logon has succeeded on this instance;
            // callers then skip joining that list.
            if (!CanQuery)
                return null;

            try
            {

                // A separate address book with no parent window; the caller's own address book
                // stays open meanwhile.
                Error hr = session.OpenAddressBook(IntPtr.Zero, Guid.Empty, 0, out ab);

                // When the address book cannot be opened, the result is an empty array of pairs.
                if (hr != Error.SUCCESS)
                {
                    ab.Dispose();
                    return new string[0][];
                }



                for (int i = 0; i < eids.Length; i++)
                {
                    if (eids[i] != null)
                    {

                        ENTRYID eid = eids[i];
                        // tmp[0] collects the name and tmp[1] the address; both start null and are
                        // filled from the properties read below.
                        string[] tmp = new string[2];


                        // BEST_ACCESS asks for the highest access allowed. The returned type
                        // decides which branch reads the entry; an entry that is neither a mail
                        // user nor a distribution list leaves tmp[1] null and gives no pair.
                        hr = ab.OpenEntry(eid, Guid.Empty, AddrBook.FLAGS.BEST_ACCESS, out MAPI.TYPE type, out obj);


                        if ((hr == Error.SUCCESS) && (obj != null))
                        {
                            if (MAPI.TYPE.MAILUSER == type)
                            {
                                mu = (IMailUser)obj;
                                // GetProps returns values in the order of these tags, and the
                                // branches below depend on it: the given name comes before the
                                // surname, and the SMTP address before the display name and the
                                // email address.
                                Tags[] tags = { Tags.PR_GIVEN_NAME, Tags.PR_SURNAME, Tags.PR_SMTP_ADDRESS, Tags.PR_DISPLAY_NAME, Tags.PR_EMAIL_ADDRESS };
                                Value[] props = new Value[0];
                                // hr is kept for the email-address branch below, where
                                // ERRORS_RETURNED, MAPI's warning that some requested properties
                                // were missing, makes the address serve as the name too.
                                hr = mu.GetProps(tags, 0, out props);

                                if (props.Length > 0)
                                {
                                    for (int j = 0; j < props.Length; j++)
                                    {
                                        // The tag starts as one that is never requested here and
                                        // acts as a marker: values that are neither MapiString nor
                                        // MapiUnicode, such as the error values for missing
                                        // properties, keep it and are skipped.
                                        Tags tg = Tags.PR_IPM_APPOINTMENT_ENTRYID;
                                        String vl = "";
                                        if (props[j].GetType() == typeof(MapiString))
                                        {
                                            tg = ((MapiString)props[j]).PropTag;
                                            vl = ((MapiString)props[j]).Value;
                                        }
                                        if (props[j].GetType() == typeof(MapiUnicode))
                                        {
                                            tg = ((MapiUnicode)props[j]).PropTag;
                                            vl = ((MapiUnicode)props[j]).Value;
                                        }

                                        if ((tg != Tags.PR_IPM_APPOINTMENT_ENTRYID) && ((vl.Length > 0)))
                                        {

                                            // Builds "given surname" from the two parts. Example:
                                            // given "Ann" sets tmp[0] to "Ann " (null concatenates
                                            // as empty), then surname "Lee" appends to give "Ann
                                            // Lee". With only a surname the name is "Lee"; with
                                            // only a given name it is "Ann ".
                                            if (tg == Tags.PR_SURNAME || tg == Tags.PR_SURNAME_W)
                                                tmp[0] += vl;
                                            else if (tg == Tags.PR_GIVEN_NAME || tg == Tags.PR_GIVEN_NAME_W)
                                                tmp[0] = vl + " " + tmp[0];
                                            else if (tg == Tags.PR_EMAIL_ADDRESS || tg == Tags.PR_EMAIL_ADDRESS_W)
                                            {
                                                // The email address counts only when it contains '@'
                                                // and no SMTP address was found, so a found SMTP
                                                // address takes precedence and an address without
                                                // '@' is ignored.
                                                if ((vl.IndexOf("@") > -1) && (tmp[1] == null))
                                                {
                                                    tmp[1] = vl;

                                                    // When any requested property was missing, the name
                                                    // is replaced by the address: email "ann@x" then
                                                    // gives the pair ["ann@x","ann@x"].
                                                    if (hr == Error.ERRORS_RETURNED)
                                                        tmp[0] = vl;
                                                }

                                            }
                                            else if (tg == Tags.PR_DISPLAY_NAME)
                                            {
                                                // The display name replaces the built name only
                                                // while no address is known. Since the SMTP address
                                                // is read earlier, a contact that has one keeps the
                                                // "given surname" name; without one, the display
                                                // name takes over.
                                                if (!((string.IsNullOrEmpty(vl)) || (tmp[1] != null)))
                                                {
                                                    tmp[0] = vl;
                                                }
                                            }
                                            else if (tg == Tags.PR_SMTP_ADDRESS)
                                                tmp[1] = vl;
                                        }
                                    }
                                }

                                mu.Dispose();
                                mu = null;
                            }

                            // The list's display name serves as both name and address. Every
                            // property is read via GetPropList, and only PR_DISPLAY_NAME is used.
                            // Example: a list named "Sales" gives ["Sales","Sales"].
                            if (MAPI.TYPE.DISTLIST == type)
                            {
                                dl = (IDistList)obj;
                                Tags[] tags = { Tags.PR_GIVEN_NAME, Tags.PR_SURNAME, Tags.PR_SMTP_ADDRESS, Tags.PR_EMAIL_ADDRESS, Tags.PR_DISPLAY_NAME };
                                Tags[] proplist;
                                Value[] props = new Value[0];
                                hr = dl.GetPropList(0, out proplist);
                                hr = dl.GetProps(proplist, 0, out props);

                                if (props.Length > 0)
                                {
                                    for (int j = 0; j < props.Length; j++)
                                    {
                                        Tags tg = Tags.PR_IPM_APPOINTMENT_ENTRYID;
                                        String vl = "";
                                        if (props[j].GetType() == typeof(MapiString))
                                        {
                                            tg = ((MapiString)props[j]).PropTag;
                                            vl = ((MapiString)props[j]).Value;
                                        }
                                        if (props[j].GetType() == typeof(MapiUnicode))
                                        {
                                            tg = ((MapiUnicode)props[j]).PropTag;
                                            vl = ((MapiUnicode)props[j]).Value;
                                        }

                                        if (tg == Tags.PR_DISPLAY_NAME && vl.Length > 0)
                                        {
                                            if (tg == Tags.PR_DISPLAY_NAME)
                                            {
                                                tmp[0] = vl + tmp[0];
                                                tmp[1] = vl;
                                            }

                                        }
                                    }

                                }

                                dl.Dispose();
                                dl = null;
                            }
                        }

                        // Only pairs with a non-empty address are kept, so an entry that yields a
                        // name alone drops out of the result.
                        if ((tmp[1]) != null && (tmp[1]).Length > 0)
                            resolvedentries.Add(tmp);
                        // Released per entry and set to null so the cleanup after the loop does
                        // not release it a second time.
                        obj.Dispose();
                        obj = null;

                    }
                }


            }
            catch
            {

            }

            // Any exception in the loop ends it and is discarded by the empty catch above, so the
            // pairs gathered before it are still returned. The objects still held are released
            // here.
            if (ab != null)
                ab.Dispose();
            if (obj != null)
                obj.Dispose();
            if (mu != null)
                mu.Dispose();

            // Each element is a string[2] with [0] the name, possibly null, and [1] a non-empty
            // address.
            return (string[][])resolvedentries.ToArray(typeof(string[]));
        }
        /// <summary>
        /// Gives one slot per entry, in entry order, holding its PR_ENTRYID or null. Example: three
        /// entries where only the middle one did not resolve give [id, null, id]. A null entry in
        /// abe throws.
        /// </summary>
        private ENTRYID[] GetEntryIdsFromABEntries(ADRENTRY[] abe)
        {
            ENTRYID[] eids = new ENTRYID[abe.Length];

            for (int i = 0; i < abe.Length; i++)
            {
                ADRENTRY ae = abe[i];
                byte[] bid = null;

                for (int j = 0; j < ae.PropVals.Length; j++)
                {
                    // The first PR_ENTRYID wins; its value must be a MapiBinary or the cast
                    // throws.
                    if (ae.PropVals[j].PropTag == Tags.PR_ENTRYID)
                    {
                        bid = ((MapiBinary)ae.PropVals[j]).Value;
                        break;
                    }
                }

                if (bid != null)
                    eids[i] = ENTRYID.Create(bid);
                else
                    eids[i] = null;
            }

            return eids;
        }

        /// <summary>
        /// Builds the same pre-filled entries and XML result as the multi-well GetMapiRecipients,
        /// but first tries to resolve them with no dialog and opens the address dialog only when
        /// that fails. A cancelled dialog has no separate result here: the entries are read back as
        /// they stand.
        /// </summary>
        public string ResaolveMapiRecipients(string[] RecipientType, IntPtr myHandle, string ToList, string CCList, string BccList)
        {
            Error hr = MAPI.Initialize(null);

            hr = MAPI.LogonEx(myHandle, null, null, MAPI_FLAGS_USEDEFAULT | MAPI.FLAGS.EXTENDED | MAPI.FLAGS.NO_MAIL, out session);
            if (hr == Error.SUCCESS)
            {
                CanQuery = true;
            }
            else
            {
                throw new Exception("Mapi logon failed with result: " + hr);
            }

            IAddrBook ab = null;
            StringBuilder sbResult = new StringBuilder();
            string[][] ToEmails = null;
            string[][] CcEmails = null;
            string[][] BccEmails = null;
            int iArraylength = 0;
            string _Rec = null;
            if (!CanQuery)
                return null;


            try
            {

                //Get Default Address Book'
                using (session)
                {
                    hr = session.OpenAddressBook(myHandle, Guid.Empty, 0, out ab);

                    using (ab)
                    {
                        //Prepare Actual Entries to show and SHowAddress dialog parameters
                        ADRENTRY[] abEntries = null;

                        if (!String.IsNullOrEmpty(ToList))
                            iArraylength++;

                        if (!String.IsNullOrEmpty(CCList))
                            iArraylength++;

                        if (!String.IsNullOrEmpty(BccList))
                            iArraylength++;

                        abEntries = new ADRENTRY[iArraylength];



                        ADRPARM abParams = new ADRPARM();
                        abParams.Caption = "Select Names";
                        abParams.Flags = ADRPARM.FLAGSS.DIALOG_MODAL | ADRPARM.FLAGSS.AB_RESOLVE;
                        abParams.DestFields = (uint)RecipientType.Length; // Number of recipients
                        abParams.DestWellsTitle = "Message Recipients:";
                        abParams.DestTitles = RecipientType;



                        //Recipient we want to see as selected, comma separated
                        int j = 0;
                        for (int i = 0; i < RecipientType.Length; i++)
                        {
                            _Rec = GetRecipients(RecipientType[i], ToList, CCList, BccList);

                            if (!String.IsNullOrEmpty(_Rec))
                            {
                                abEntries[j] = new MAPI33.ADRENTRY((int)oneoff.NUM_RECIP_PROPS);
                                abEntries[j].PropVals[(int)oneoff._DISPLAY_NAME] = new MAPI33.MapiTypes.MapiString(MAPI33.Tags.PR_DISPLAY_NAME, _Rec);
                                abEntries[j].PropVals[(int)oneoff._ADDRTYPE] = new MAPI33.MapiTypes.MapiString(MAPI33.Tags.PR_ADDRTYPE, "SMTP");
                                abEntries[j].PropVals[(int)oneoff._EMAIL_ADDRESS] = new MAPI33.MapiTypes.MapiString(MAPI33.Tags.PR_EMAIL_ADDRESS, "");
                                // Here the type is the title's position plus one, the same value
                                // used as the filter when reading back below. Example: titles
                                // {"Cc","To"} give the Cc entry type 1 and the To entry type 2,
                                // and each is read back under its own title.
                                abEntries[j].PropVals[(int)oneoff._RECIPIENT_TYPE] = new MAPI33.MapiTypes.MapiInt32(MAPI33.Tags.PR_RECIPIENT_TYPE, (i + 1));

                                j++;
                            }
                        }

                        // Silent resolution: no parent window and no dialog flag. A full match
                        // skips the dialog entirely.
                        hr = ab.ResolveName(IntPtr.Zero, AddrBook.FLAGS.NONE, null, ref abEntries);


                        // Any other result, such as an ambiguous or unknown name, shows the dialog
                        // with the same entries; the dialog's result is not checked.
                        if (hr != Error.SUCCESS)
                            hr = ab.Address(IntPtr.Zero, ref abParams, ref abEntries);




                        for (int i = 0; i < RecipientType.Length; i++)
                        {
                            switch (RecipientType[i].ToLower())
                            {
                                case "to":
                                    ToEmails = NormalizeAddressEntries(GetEntryIdsFromABEntries(abEntries, (i + 1)));
                                    break;
                                case "cc":
                                    CcEmails = NormalizeAddressEntries(GetEntryIdsFromABEntries(abEntries, (i + 1)));
                                    break;
                                case "bcc":
                                    BccEmails = NormalizeAddressEntries(GetEntryIdsFromABEntries(abEntries, (i + 1)));
                                    break;

                                default:
                                    break;
                            }
                        }


                        if (ToEmails != null)
                            ToEmailList = ReturnRecipients(ToEmails);


                        if (CcEmails != null)
                            CcEmailList = ReturnRecipients(CcEmails);


                        if (BccEmails != null)
                            BccEmailList = ReturnRecipients(BccEmails);


                    }
                    ToEmails = null;
                    CcEmails = null;
                    BccEmails = null;
                    _Rec = null;
                    session.Logoff(myHandle, MAPISession.FLAGS.NONE);

                    
                }

                // Same XML shape as GetMapiRecipients; list properties this call did not update
                // keep their earlier values.
                sbResult.Append("<EmailRecipients>");
                sbResult.Append("<To>" + System.Security.SecurityElement.Escape(ToEmailList) + "</To>");
                sbResult.Append("<Cc>" + System.Security.SecurityElement.Escape(CcEmailList) + "</Cc>");
                sbResult.Append("<BCc>" + System.Security.SecurityElement.Escape(BccEmailList) + "</BCc>");
                sbResult.Append("</EmailRecipients>");

                return sbResult.ToString();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                session = null;
                MAPI33.MAPI.Uninitialize();
            }
        }
        /// <summary>
        /// Joins pairs from NormalizeAddressEntries into one string. It uses [1] (address) in SMTP
        /// mode and [0] (name) otherwise, with an empty name falling back to the address. A single
        /// pair gets no ';'. Several pairs each end with ';', for example "a@x;b@y;". An empty
        /// input gives "".
        /// </summary>
        private string ReturnRecipients(string[][] txtRecipients)
        {

            try
            {
                string emailstring = string.Empty;
                // A null array throws here and is rethrown; the callers pass only arrays they have
                // checked for null.
                if (txtRecipients.Length > 0)
                {
                    for (int i = 0; i < txtRecipients.Length; i++)
                    {
                        if (_BELMEVELReturnType == BELMEVELReturnType.BELMEVEL_SMTP_Email_Address)
                        {
                            if (txtRecipients.Length > 1)
                            {
                                if (!String.IsNullOrEmpty(txtRecipients[i][1]))
                                    emailstring += txtRecipients[i][1] + ";";
                            }
                            else
                            {
                                if (!String.IsNullOrEmpty(txtRecipients[i][1]))
                                    emailstring += txtRecipients[i][1];
                            }
                        }
                        else
                        {
                            if (txtRecipients.Length > 1)
                            {
                                if (!String.IsNullOrEmpty(txtRecipients[i][0]))
                                    emailstring += txtRecipients[i][0] + ";";
                                else
                                    emailstring += txtRecipients[i][1] + ";";
                            }
                            else
                            {
                                if (!String.IsNullOrEmpty(txtRecipients[i][0]))
                                    emailstring += txtRecipients[i][0];
                                else
                                    emailstring += txtRecipients[i][1];
                            }
                        }

                    }
                }
                return emailstring;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Collects the entry ids of entries with the given recipient type, packed from slot 0 in
        /// entry order. GetEntriesLength sizes the result.
        /// </summary>
        private ENTRYID[] GetEntryIdsFromABEntries(ADRENTRY[] abe, int recipientType)
        {
            try
            {
                // The array is sized by how many entries carry a matching PR_RECIPIENT_TYPE, not
                // by how many carry PR_ENTRYID. Slots whose entry has no entry id stay null, and
                // NormalizeAddressEntries skips those nulls.
                ENTRYID[] eids = new ENTRYID[GetEntriesLength(abe, recipientType)];
                // z is the next free slot in eids; it moves only when an id is stored.
                int z = 0;
                int typeIndex = 0;

                for (int i = 0; i < abe.Length; i++)
                {
                    ADRENTRY ae = abe[i];
                    byte[] bid = null;

                    for (int j = 0; j < ae.PropVals.Length; j++)
                    {


                        if (ae.PropVals[j].PropTag == Tags.PR_ENTRYID)
                        {
                            // Finds the index of PR_RECIPIENT_TYPE in the same entry. If the tag
                            // is absent, typeIndex ends at PropVals.Length and the cast below
                            // throws, which leads to the message box and an early return.
                            for (typeIndex = 0; typeIndex < ae.PropVals.Length; typeIndex++)
                            {
                                if (ae.PropVals[typeIndex].PropTag == Tags.PR_RECIPIENT_TYPE)
                                {
                                    break;
                                }
                            }
                            try
                            {
                                // Only entries whose recipient type equals recipientType (1 To,
                                // 2 Cc, 3 Bcc) give their entry id. For example, with one To entry
                                // and two Cc entries, asking for 2 fills two slots.
                                if (((MapiInt32)ae.PropVals[typeIndex]).Value == recipientType)
                                {
                                    bid = ((MapiBinary)ae.PropVals[j]).Value;
                                }
                            }
                            catch (Exception ex)
                            {
                                // Shows the error to the user from this helper and returns the
                                // slots filled so far, with the rest left null.
                                System.Windows.Forms.MessageBox.Show(ex.Message, "Error in GetEntryIds", MessageBoxButtons.OK, MessageBoxIcon.Error);

                                return eids;

                            }
                            // Only the first PR_ENTRYID of an entry is considered.
                            break;
                        }
                    }

                    if (bid != null)
                    {
                        eids[z] = ENTRYID.Create(bid);
                        z++;
                    }

                }

                return eids;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Counts entries whose PR_RECIPIENT_TYPE equals recipientType. Each entry is counted at most
        /// once.
        /// </summary>
        private int GetEntriesLength(ADRENTRY[] abe, int recipientType)
        {
            try
            {
                int _Entries = 0;

                for (int i = 0; i < abe.Length; i++)
                {
                    ADRENTRY ae = abe[i];

                    for (int j = 0; j < ae.PropVals.Length; j++)
                    {
                        // A PR_RECIPIENT_TYPE value that is not a MapiInt32 makes the cast throw,
                        // and the catch rethrows it.
                        if (ae.PropVals[j].PropTag == Tags.PR_RECIPIENT_TYPE && ((MapiInt32)ae.PropVals[j]).Value == recipientType)
                        {
                            _Entries++;
                            break;

                        }
                    }

                }

                return _Entries;

            }
            catch (Exception ex)
            {

                throw ex;
            }

        }
        /// <summary>
        /// Maps a well title to a MAPI recipient type: "to" 1, "cc" 2, "bcc" 3, compared after
        /// ToLower, so "BCC" gives 3. Any other title gives 0. A null title throws, and the catch
        /// rethrows.
        /// </summary>
        private int GetRecipientType(string title)
        {
            try
            {
                int type = 0;

                switch (title.ToLower())
                {
                    case "to":
                        type = 1;
                        break;
                    case "cc":
                        type = 2;
                        break;
                    case "bcc":
                        type = 3;
                        break;

                    default:
                        break;
                }

                return type;
            }
            catch (Exception ex)
            {

                throw ex;
            }
        }
        /// <summary>
        /// Picks the list that belongs to a well title, case-insensitively, so "Cc" returns ccList.
        /// Unknown titles return null, which the callers treat like an empty list and build no
        /// entry for.
        /// </summary>
        private string GetRecipients(string Rectype, string toList, string ccList, string bccList)
        {
            string _Val = null;
            switch (Rectype.ToLower())
            {
                case "to":
                    _Val = toList;
                    break;
                case "cc":
                    _Val = ccList;
                    break;
                case "bcc":
                    _Val = bccList;
                    break;

                default:
                    break;
            }

            return _Val;
        }
        /// <summary>
        /// Builds a message in the default store's Outbox with To, Cc and Bcc recipients, subject,
        /// HTML body and file attachments, then also passes the same fields to MAPI33's helper
        /// Send. Each of to, cc and bcc is split on ';'. cc and bcc must not be null, since their
        /// Length is read; pass "" for none.
        /// </summary>
        public void SendEmail(string from, string to, string cc, string bcc, string subject, string body, string[] attachments, bool attachByVal, String MAPIProfileName)
        {
            try
            {
                ENTRYID storeId = null;
                ENTRYID outbox = null;
                IMAPISession mapiSession;
                IMAPIFolder outFolder;
                IMsgStore store;
                IAddrBook ab;
                SPropProblem[] problems;
                Tags[] tags;
                MapiTypes.Value[] props;
                IMessage msg;
                ENTRYID oneOffId;
                IAttachment att;

                Error hr = MAPI.Initialize(null);


                hr = MAPI.LogonEx(IntPtr.Zero, null, null, MAPI_FLAGS_USEDEFAULT | MAPI.FLAGS.EXTENDED | MAPI.FLAGS.NO_MAIL, out mapiSession);
                // Only FAILURE and CALL_FAILED stop here; other failing codes go on with whatever
                // session the logon returned.
                if (hr == Error.FAILURE || hr == Error.CALL_FAILED)
                {
                    throw new Exception("Mapi logon failed with result: " + hr);
                }

                using (mapiSession)
                {
                    // Finds the default store by listing the stores with two columns and taking
                    // the first row whose PR_DEFAULT_STORE is true.
                    hr = mapiSession.GetMsgStoresTable(0, out IMAPITable storesTable);
                    using (storesTable)
                    {
                        Tags[] columns = { Tags.PR_ENTRYID, Tags.PR_DEFAULT_STORE };
                        hr = storesTable.SetColumns(columns, 0);

                        // Reads at most 50 rows. The column order set above fixes the cells: [i,
                        // 0] is the entry id and [i, 1] the default flag. With no default store
                        // among them, storeId stays null.
                        hr = storesTable.QueryRows(50, 0, out MapiTypes.Value[,] rows);
                        // GetUpperBound(0) is the last row index, so three rows give i = 0, 1 and
                        // 2.
                        for (int i = 0; i <= rows.GetUpperBound(0); ++i)
                        {
                            bool defaultStore = ((MapiBoolean)rows[i, 1]).Value;
                            if (defaultStore)
                            {
                                storeId = ENTRYID.Create(((MapiBinary)rows[i, 0]).Value);
                                break;
                            }
                        }
                    }

                    // Opens the store with MODIFY access, which creating a message in it requires.
                    hr = mapiSession.OpenEntry(storeId, Guid.Empty, MAPISession.FLAGS.MODIFY, out MAPI.TYPE t, out IUnknown retVal);

                    //Open the Default message store
                    using (retVal)
                    {
                        store = (IMsgStore)retVal;
                    }

                    using (store)
                    {
                        //Get the Outbox folder
                        tags = new Tags[] { Tags.PR_IPM_OUTBOX_ENTRYID };
                        props = new MapiTypes.Value[0];

                        // Reads the Outbox entry id from the store; only one tag is requested, so
                        // the loop runs at most once.
                        hr = store.GetProps(tags, 0, out props);
                        for (int i = 0; i < props.Length; i++)
                        {
                            outbox = ENTRYID.Create(((MapiBinary)props[i]).Value);
                        }
                        hr = store.OpenEntry(outbox, Guid.Empty, MsgStore.FLAGS.MODIFY, out t, out retVal);
                        using (retVal)
                        {
                            outFolder = (IMAPIFolder)retVal;
                        }

                        using (outFolder)
                        {
                            // The new message is created in the Outbox, where its recipients,
                            // properties and attachments are set below.
                            hr = outFolder.CreateMessage(Guid.Empty, 0, out msg);
                            using (msg)
                            {
                                hr = mapiSession.OpenAddressBook(IntPtr.Zero, Guid.Empty, 0, out ab);
                                using (ab)
                                {
                                    // Each ';'-separated part becomes a To entry (type 1) with the
                                    // part as name and address. Example: "a@x;b@y" gives two
                                    // entries; a trailing ';' adds an empty third.
                                    string[] tos = to.Split(';');
                                    ADRENTRY[] abEntries = new ADRENTRY[tos.Length];
                                    for (int i = 0; i < tos.Length; i++)
                                    {
                                        abEntries[i] = new ADRENTRY((int)oneoff.NUM_RECIP_PROPS);
                                        abEntries[i].PropVals[(int)oneoff._DISPLAY_NAME] = new MapiTypes.MapiString(Tags.PR_DISPLAY_NAME, tos[i]);
                                        abEntries[i].PropVals[(int)oneoff._ADDRTYPE] = new MapiTypes.MapiString(Tags.PR_ADDRTYPE, "SMTP");
                                        abEntries[i].PropVals[(int)oneoff._EMAIL_ADDRESS] = new MapiTypes.MapiString(Tags.PR_EMAIL_ADDRESS, tos[i]);
                                        abEntries[i].PropVals[(int)oneoff._RECIPIENT_TYPE] = new MapiTypes.MapiInt32(Tags.PR_RECIPIENT_TYPE, 1);
                                    }

                                    // Matches each part against the address book; NOT_FOUND means
                                    // at least one part did not match.
                                    hr = ab.ResolveName(IntPtr.Zero, AddrBook.FLAGS.NONE, null, ref abEntries);

                                    if (hr == Error.NOT_FOUND)
                                    {
                                        // Not a valid address book search. Create a one-off.
                                        hr = ab.CreateOneOff(to, "SMTP", to, AddrBook.FLAGS.NONE, out oneOffId);
                                        //To resolve the new one-off, create a modifiable SRowSet structure and make it part of the list.
                                        //The only differences between this and a normal username, are:
                                        //1. Rowset contains five values, including PR_ENTRYID.
                                        //2. PR_ENTRYID must be of the one-off.
                                        // Build an SRowSet structure.
                                        abEntries[0] = new ADRENTRY(5);
                                        // Copy data for the one-off into the structure.
                                        abEntries[0].PropVals[(int)oneoff._DISPLAY_NAME] = new MapiTypes.MapiString(Tags.PR_DISPLAY_NAME, to);
                                        abEntries[0].PropVals[(int)oneoff._ADDRTYPE] = new MapiTypes.MapiString(Tags.PR_ADDRTYPE, "SMTP");
                                        abEntries[0].PropVals[(int)oneoff._EMAIL_ADDRESS] = new MapiTypes.MapiString(Tags.PR_EMAIL_ADDRESS, to);
                                        abEntries[0].PropVals[(int)oneoff._RECIPIENT_TYPE] = new MapiTypes.MapiInt32(Tags.PR_RECIPIENT_TYPE, 1);
                                        // Slot 0 gets the one-off built from the whole to string,
                                        // and the other slots keep what the first ResolveName
                                        // left; the entry is five values long so PR_ENTRYID fits
                                        // at index NUM_RECIP_PROPS.
                                        abEntries[0].PropVals[(int)oneoff.NUM_RECIP_PROPS] = new MapiTypes.MapiBinary(Tags.PR_ENTRYID, oneOffId.ab);
                                        // Search again with modified SRowSet.
                                        hr = ab.ResolveName(IntPtr.Zero, AddrBook.FLAGS.NONE, null, ref abEntries);
                                    }
                                    // MODRECIP_ADD appends these entries to the message's
                                    // recipients instead of replacing them, which lets the Cc and
                                    // Bcc blocks add theirs.
                                    hr = msg.ModifyRecipients(Message.FLAGS.MODRECIP_ADD, abEntries);

                                    // Same steps as for To, with type 2 (Cc); an empty cc adds
                                    // nothing.
                                    if (cc.Length > 0)
                                    {
                                        tos = cc.Split(';');

                                        abEntries = new ADRENTRY[tos.Length];
                                        for (int i = 0; i < tos.Length; i++)
                                        {
                                            abEntries[i] = new ADRENTRY((int)oneoff.NUM_RECIP_PROPS);
                                            abEntries[i].PropVals[(int)oneoff._DISPLAY_NAME] = new MapiTypes.MapiString(Tags.PR_DISPLAY_NAME, tos[i]);
                                            abEntries[i].PropVals[(int)oneoff._ADDRTYPE] = new MapiTypes.MapiString(Tags.PR_ADDRTYPE, "SMTP");
                                            abEntries[i].PropVals[(int)oneoff._EMAIL_ADDRESS] = new MapiTypes.MapiString(Tags.PR_EMAIL_ADDRESS, tos[i]);
                                            abEntries[i].PropVals[(int)oneoff._RECIPIENT_TYPE] = new MapiTypes.MapiInt32(Tags.PR_RECIPIENT_TYPE, 2);
                                        }
                                        hr = ab.ResolveName(IntPtr.Zero, AddrBook.FLAGS.NONE, null, ref abEntries);

                                        // After the one-off is built no second ResolveName is
                                        // made; the entries go straight to ModifyRecipients.
                                        if (hr == Error.NOT_FOUND)
                                        {
                                            hr = ab.CreateOneOff(cc, "SMTP", cc, AddrBook.FLAGS.NONE, out oneOffId);
                                            abEntries[0] = new ADRENTRY(5);
                                            abEntries[0].PropVals[(int)oneoff._DISPLAY_NAME] = new MapiTypes.MapiString(Tags.PR_DISPLAY_NAME, cc);
                                            abEntries[0].PropVals[(int)oneoff._ADDRTYPE] = new MapiTypes.MapiString(Tags.PR_ADDRTYPE, "SMTP");
                                            abEntries[0].PropVals[(int)oneoff._EMAIL_ADDRESS] = new MapiTypes.MapiString(Tags.PR_EMAIL_ADDRESS, cc);
                                            abEntries[0].PropVals[(int)oneoff._RECIPIENT_TYPE] = new MapiTypes.MapiInt32(Tags.PR_RECIPIENT_TYPE, 2);
                                            abEntries[0].PropVals[(int)oneoff.NUM_RECIP_PROPS] = new MapiTypes.MapiBinary(Tags.PR_ENTRYID, oneOffId.ab);
                                        }
                                        hr = msg.ModifyRecipients(Message.FLAGS.MODRECIP_ADD, abEntries);
                                    }

                                    // Same steps again with type 3 (Bcc).
                                    if (bcc.Length > 0)
                                    {
                                        tos = bcc.Split(';');

                                        abEntries = new ADRENTRY[tos.Length];
                                        for (int i = 0; i < tos.Length; i++)
                                        {
                                            abEntries[i] = new ADRENTRY((int)oneoff.NUM_RECIP_PROPS);
                                            abEntries[i].PropVals[(int)oneoff._DISPLAY_NAME] = new MapiTypes.MapiString(Tags.PR_DISPLAY_NAME, tos[i]);
                                            abEntries[i].PropVals[(int)oneoff._ADDRTYPE] = new MapiTypes.MapiString(Tags.PR_ADDRTYPE, "SMTP");
                                            abEntries[i].PropVals[(int)oneoff._EMAIL_ADDRESS] = new MapiTypes.MapiString(Tags.PR_EMAIL_ADDRESS, tos[i]);
                                            abEntries[i].PropVals[(int)oneoff._RECIPIENT_TYPE] = new MapiTypes.MapiInt32(Tags.PR_RECIPIENT_TYPE, 3);
                                        }
                                        hr = ab.ResolveName(IntPtr.Zero, AddrBook.FLAGS.NONE, null, ref abEntries);

                                        if (hr == Error.NOT_FOUND)
                                        {
                                            hr = ab.CreateOneOff(bcc, "SMTP", bcc, AddrBook.FLAGS.NONE, out oneOffId);
                                            abEntries[0] = new ADRENTRY(5);
                                            abEntries[0].PropVals[(int)oneoff._DISPLAY_NAME] = new MapiTypes.MapiString(Tags.PR_DISPLAY_NAME, bcc);
                                            abEntries[0].PropVals[(int)oneoff._ADDRTYPE] = new MapiTypes.MapiString(Tags.PR_ADDRTYPE, "SMTP");
                                            abEntries[0].PropVals[(int)oneoff._EMAIL_ADDRESS] = new MapiTypes.MapiString(Tags.PR_EMAIL_ADDRESS, bcc);
                                            abEntries[0].PropVals[(int)oneoff._RECIPIENT_TYPE] = new MapiTypes.MapiInt32(Tags.PR_RECIPIENT_TYPE, 3);
                                            abEntries[0].PropVals[(int)oneoff.NUM_RECIP_PROPS] = new MapiTypes.MapiBinary(Tags.PR_ENTRYID, oneOffId.ab);
                                        }
                                        hr = msg.ModifyRecipients(Message.FLAGS.MODRECIP_ADD, abEntries);

                                    }

                                    // Each property is set by its own SetProps call with a fresh
                                    // one-element array; problems receives any per-property errors
                                    // and is not read.
                                    props = new MapiTypes.Value[1];
                                    props[0] = new MapiTypes.MapiString(Tags.PR_SUBJECT, subject);
                                    hr = msg.SetProps(props, out problems);

                                    // The body is stored as HTML, where plain newlines would not
                                    // show, so each "\n" becomes "<br>": "Hi\nThanks" gives
                                    // "Hi<br>Thanks". A "\r\n" keeps its "\r".
                                    body = body.Replace("\n", "<br>");

                                    props = new MapiTypes.Value[1];
                                    props[0] = new MapiTypes.MapiString(Tags.PR_BODY_HTML, body);
                                    hr = msg.SetProps(props, out problems);

                                    props = new MapiTypes.Value[1];
                                    // Asks MAPI to delete the message once it has been submitted
                                    // rather than keep a sent copy.
                                    props[0] = new MapiTypes.MapiBoolean(Tags.PR_DELETE_AFTER_SUBMIT, true);
                                    hr = msg.SetProps(props, out problems);

                                    // A null attachments array throws; null or empty paths inside
                                    // it are skipped.
                                    foreach (string attachment in attachments)
                                    {
                                        if (attachment != null && attachment != "")
                                        {
                                            hr = msg.CreateAttach(Guid.Empty, 0, out int _OutAttachNum, out att);
                                            using (att)
                                            {
                                                Console.WriteLine("Attachment Created: " + hr.ToString());

                                                props = new MapiTypes.Value[5];

                                                // A missing file disposes the open objects and
                                                // throws before any later attachment is added.
                                                if (!(System.IO.File.Exists(attachment)))
                                                {
                                                    ab.Dispose();
                                                    outFolder.Dispose();
                                                    store.Dispose();
                                                    throw new Exception("Cannot find Attachment :" + attachment);
                                                }


                                                // Attach method 1 embeds the file bytes read by
                                                // LoadFile; method 2 stores only the path, from
                                                // which the file is read later.
                                                if (attachByVal)
                                                {
                                                    props[0] = new MapiTypes.MapiInt32(Tags.PR_ATTACH_METHOD, 1);
                                                    props[1] = new MapiTypes.MapiBinary(Tags.PR_ATTACH_DATA_BIN, LoadFile(attachment));
                                                }
                                                else
                                                {
                                                    props[0] = new MapiTypes.MapiInt32(Tags.PR_ATTACH_METHOD, 2);
                                                    props[1] = new MapiTypes.MapiString(Tags.PR_ATTACH_PATHNAME, attachment);
                                                }

                                                // All three name properties get the file name
                                                // without its folder, from getFileName.
                                                props[2] = new MapiTypes.MapiString(Tags.PR_DISPLAY_NAME, getFileName(attachment));
                                                props[3] = new MapiTypes.MapiString(Tags.PR_ATTACH_LONG_FILENAME, getFileName(attachment));
                                                props[4] = new MapiTypes.MapiString(Tags.PR_ATTACH_FILENAME, getFileName(attachment));

                                                hr = att.SetProps(props, out problems);
                                                // SaveChanges commits the attachment's properties
                                                // before the using block disposes it.
                                                hr = att.SaveChanges(0);
                                            }
                                        }
                                    }

                                    try
                                    {
                                        String[] _NotValidRecords = null;

                                        // The helper gets the original to, cc and bcc split on
                                        // ';', the HTML body, and the whole attachments array,
                                        // including entries skipped above; _NotValidRecords is
                                        // passed by ref starting as null.
                                        MAPI33.Helpers.Message.Send(MAPI33.Helpers.Message.SendFlags.SimpleDialog, mapiSession, to.Split(';'), cc.Split(';'), bcc.Split(';'), subject, body, attachments, ref _NotValidRecords);
                                        to = null;
                                        cc = null;
                                        bcc = null;
                                        subject = null;
                                        attachments = null;
                                        body = null;
                                    }
                                    catch (Exception ex)
                                    {
                                        throw ex;
                                    }
                                }
                            }
                        }
                    }
                    // Logs the local session off; the using block then disposes it.
                    mapiSession.Logoff(IntPtr.Zero, MAPISession.FLAGS.NONE);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // mapiSession is logged off above. The class field 'session' is cleared by the
                // calls that set it, so it is null here unless one of them is still running.
                if (session != null)
                {
                    session.Logoff(IntPtr.Zero, MAPISession.FLAGS.NONE);
                    session.Dispose();
                }
                MAPI33.MAPI.Uninitialize();
            }
        }


        /// <summary>
        /// Reads the whole file into memory for a by-value attachment, then closes the stream.
        /// </summary>
        private byte[] LoadFile(string _FileName)
        {
            System.IO.FileStream fs = new System.IO.FileStream(_FileName, System.IO.FileMode.Open, System.IO.FileAccess.Read);
            byte[] fileContent = ReadFully(fs);
            fs.Close();

            return fileContent;
        }
        /// <summary>
        /// Copies the stream in 32768-byte chunks until Read returns 0. Example: a 70000-byte file
        /// read in full chunks gives 32768, 32768, 4464, then 0, and all 70000 bytes come back.
        /// </summary>
        private static byte[] ReadFully(System.IO.Stream stream)
        {
            byte[] buffer = new byte[32768];
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
            {
                while (true)
                {
                    int read = stream.Read(buffer, 0, buffer.Length);
                    if (read <= 0)
                        return ms.ToArray();
                    ms.Write(buffer, 0, read);
                }
            }
        }
        /// <summary>
        /// Drops everything up to the last backslash: "C:\docs\a.txt" has its last '\' at index 7,
        /// so 8 characters go and "a.txt" remains. With no backslash LastIndexOf gives -1, nothing
        /// is removed, and the whole string is returned.
        /// </summary>
        public static string getFileName(string Path)
        {
            return Path.Remove(0, (Path.LastIndexOf("\\") + 1));
        }
        /// <summary>
        /// Makes each part that did not resolve a one-off SMTP recipient of the given type, in its
        /// own slot. The five-slot entry puts PR_ENTRYID at index NUM_RECIP_PROPS.
        /// </summary>
        private void CreateOneOffs(IAddrBook ab, ADRENTRY[] abEntries, string[] tos, int recipientType)
        {
            // found has one slot per entry, and a null slot marks a part ResolveName could not
            // match. Both arrays are indexed by i, so abEntries must still have one entry per part
            // in tos.
            ENTRYID[] found = GetEntryIdsFromABEntries(abEntries);
            for (int i = 0; i < tos.Length; i++)
            {
                if (found[i] != null)
                    continue;
                // The result code is not checked; oneOffId.ab holds the one-off entry id bytes
                // that are stored as PR_ENTRYID.
                ab.CreateOneOff(tos[i], "SMTP", tos[i], AddrBook.FLAGS.NONE, out ENTRYID oneOffId);
                abEntries[i] = new ADRENTRY(5);
                abEntries[i].PropVals[(int)oneoff._DISPLAY_NAME] = new MapiTypes.MapiString(Tags.PR_DISPLAY_NAME, tos[i]);
                abEntries[i].PropVals[(int)oneoff._ADDRTYPE] = new MapiTypes.MapiString(Tags.PR_ADDRTYPE, "SMTP");
                abEntries[i].PropVals[(int)oneoff._EMAIL_ADDRESS] = new MapiTypes.MapiString(Tags.PR_EMAIL_ADDRESS, tos[i]);
                abEntries[i].PropVals[(int)oneoff._RECIPIENT_TYPE] = new MapiTypes.MapiInt32(Tags.PR_RECIPIENT_TYPE, recipientType);
                abEntries[i].PropVals[(int)oneoff.NUM_RECIP_PROPS] = new MapiTypes.MapiBinary(Tags.PR_ENTRYID, oneOffId.ab);
            }
        }
        /// <summary>
        /// Sends one message per EmailItem in the XML. Each item may hold To, CC, Bcc, Subject,
        /// Body and Attachments/Attachment elements, and an Attachment may carry a FileName
        /// attribute. For each item it finds the default store, creates a message in its Outbox,
        /// adds recipients with one-offs for unmatched parts, sets properties and attachments, and
        /// submits it; an exception on one item ends the whole batch.
        /// </summary>
        public void SendEmail(string EmailXML)
        {
            try
            {
                ENTRYID storeId = null;
                ENTRYID outbox = null;
                IMAPISession mapiSession;
                IMAPIFolder outFolder;
                IMsgStore store;
                IAddrBook ab;
                SPropProblem[] problems;
                Tags[] tags;
                MapiTypes.Value[] props;
                IAttachment att;
                XmlDocument doc = new XmlDocument();

                doc.LoadXml(EmailXML);

                // The path starts with //, so OutLook can sit anywhere in the document; element
                // names are matched case-sensitively.
                XmlNodeList emailItems = doc.SelectNodes("//OutLook/EmailItems/EmailItem");
                string to = null, cc = null, bcc = null, subject = null, body = null;
                // Not changed anywhere in this method, so each attachment takes the by-value
                // branch and is embedded.
                bool _AttachByVal = true;

                Error hr = MAPI.Initialize(null);
                hr = MAPI.LogonEx(IntPtr.Zero, null, null, MAPI_FLAGS_USEDEFAULT | MAPI.FLAGS.EXTENDED | MAPI.FLAGS.NO_MAIL, out mapiSession);

                // Only these two failure codes stop here; other failing codes go on with whatever
                // session the logon returned.
                if ((hr == Error.LOGON_FAILED) || (hr == Error.LOGIN_FAILURE))
                {
                    throw new Exception("Mapi logon failed with result: " + hr);

                }

                using (mapiSession)
                {
                    // The store and Outbox are looked up again for every item.
                    foreach (XmlNode EmailNode in emailItems)
                    {
                        hr = mapiSession.GetMsgStoresTable(0, out IMAPITable storesTable);

                        using (storesTable)
                        {
                            Tags[] storeTableProperties = { Tags.PR_ENTRYID, Tags.PR_DEFAULT_STORE };
                            storesTable.SetColumns(storeTableProperties, 0);
                            hr = storesTable.QueryRows(50, 0, out MapiTypes.Value[,] msgStoreData);

                            for (int i = 0; i <= msgStoreData.GetUpperBound(0); ++i)
                            {
                                bool isDefaultStore = ((MapiBoolean)msgStoreData[i, 1]).Value;
                                if (isDefaultStore)
                                {
                                    storeId = ENTRYID.Create(((MapiBinary)msgStoreData[i, 0]).Value);
                                    break;
                                }
                            }
                        }

                        hr = mapiSession.OpenEntry(storeId, Guid.Empty, MAPISession.FLAGS.MODIFY, out MAPI.TYPE t, out IUnknown retVal);
                        using (retVal)
                        {
                            store = (IMsgStore)retVal;
                        }

                        using (store)
                        {
                            IMessage _Msg;
                            //Get the Outbox folder
                            tags = new Tags[] { Tags.PR_IPM_OUTBOX_ENTRYID };
                            props = new MapiTypes.Value[0];
                            hr = store.GetProps(tags, 0, out props);
                            for (int i = 0; i < props.Length; i++)
                            {
                                outbox = ENTRYID.Create(((MapiBinary)props[i]).Value);
                            }
                            hr = store.OpenEntry(outbox, Guid.Empty, MsgStore.FLAGS.MODIFY, out t, out retVal);
                            using (retVal)
                            {
                                outFolder = (IMAPIFolder)retVal;
                            }
                            using (outFolder)
                            {
                                hr = outFolder.CreateMessage(Guid.Empty, 0, out _Msg);
                                using (_Msg)
                                {
                                    hr = mapiSession.OpenAddressBook(IntPtr.Zero, Guid.Empty, 0, out ab);
                                    using (ab)
                                    {
                                        // to is reset to null after each item, so an item without
                                        // a To element reaches the Split below with null and
                                        // throws, ending the batch.
                                        if (EmailNode.SelectSingleNode("To") != null)
                                        {
                                            to = EmailNode.SelectSingleNode("To").InnerText;
                                        }

                                        string[] tos = to.Split(';');
                                        ADRENTRY[] abEntries = new ADRENTRY[tos.Length];
                                        for (int i = 0; i < tos.Length; i++)
                                        {
                                            abEntries[i] = new ADRENTRY((int)oneoff.NUM_RECIP_PROPS);
                                            abEntries[i].PropVals[(int)oneoff._DISPLAY_NAME] = new MapiTypes.MapiString(Tags.PR_DISPLAY_NAME, tos[i]);
                                            abEntries[i].PropVals[(int)oneoff._ADDRTYPE] = new MapiTypes.MapiString(Tags.PR_ADDRTYPE, "SMTP");
                                            abEntries[i].PropVals[(int)oneoff._EMAIL_ADDRESS] = new MapiTypes.MapiString(Tags.PR_EMAIL_ADDRESS, tos[i]);
                                            abEntries[i].PropVals[(int)oneoff._RECIPIENT_TYPE] = new MapiTypes.MapiInt32(Tags.PR_RECIPIENT_TYPE, 1);
                                        }

                                        hr = ab.ResolveName(IntPtr.Zero, AddrBook.FLAGS.NONE, null, ref abEntries);

                                        // Unmatched To parts become one-offs in their own slots,
                                        // and the list is resolved once more before it is added.
                                        if (hr == Error.NOT_FOUND)
                                        {
                                            CreateOneOffs(ab, abEntries, tos, 1);
                                            hr = ab.ResolveName(IntPtr.Zero, AddrBook.FLAGS.NONE, null, ref abEntries);
                                        }
                                        hr = _Msg.ModifyRecipients(Message.FLAGS.MODRECIP_ADD, abEntries);

                                        // The element name here is "CC" in upper case; an element
                                        // named "Cc" would not match.
                                        if (EmailNode.SelectSingleNode("CC") != null)
                                        {
                                            cc = EmailNode.SelectSingleNode("CC").InnerText;
                                        }

                                        if (!string.IsNullOrEmpty(cc))
                                        {
                                            tos = cc.Split(';');
                                            abEntries = new ADRENTRY[tos.Length];
                                            for (int i = 0; i < tos.Length; i++)
                                            {
                                                abEntries[i] = new ADRENTRY((int)oneoff.NUM_RECIP_PROPS);
                                                abEntries[i].PropVals[(int)oneoff._DISPLAY_NAME] = new MapiTypes.MapiString(Tags.PR_DISPLAY_NAME, tos[i]);
                                                abEntries[i].PropVals[(int)oneoff._ADDRTYPE] = new MapiTypes.MapiString(Tags.PR_ADDRTYPE, "SMTP");
                                                abEntries[i].PropVals[(int)oneoff._EMAIL_ADDRESS] = new MapiTypes.MapiString(Tags.PR_EMAIL_ADDRESS, tos[i]);
                                                abEntries[i].PropVals[(int)oneoff._RECIPIENT_TYPE] = new MapiTypes.MapiInt32(Tags.PR_RECIPIENT_TYPE, 2);
                                            }
                                            hr = ab.ResolveName(IntPtr.Zero, AddrBook.FLAGS.NONE, null, ref abEntries);

                                            // For Cc and Bcc the one-offs are added without a
                                            // second ResolveName.
                                            if (hr == Error.NOT_FOUND)
                                            {
                                                CreateOneOffs(ab, abEntries, tos, 2);
                                            }
                                            hr = _Msg.ModifyRecipients(Message.FLAGS.MODRECIP_ADD, abEntries);
                                        }

                                        if (EmailNode.SelectSingleNode("Bcc") != null)
                                        {
                                            bcc = EmailNode.SelectSingleNode("Bcc").InnerText;
                                        }

                                        if (!string.IsNullOrEmpty(bcc))
                                        {
                                            tos = bcc.Split(';');

                                            abEntries = new ADRENTRY[tos.Length];
                                            for (int i = 0; i < tos.Length; i++)
                                            {
                                                abEntries[i] = new ADRENTRY((int)oneoff.NUM_RECIP_PROPS);
                                                abEntries[i].PropVals[(int)oneoff._DISPLAY_NAME] = new MapiTypes.MapiString(Tags.PR_DISPLAY_NAME, tos[i]);
                                                abEntries[i].PropVals[(int)oneoff._ADDRTYPE] = new MapiTypes.MapiString(Tags.PR_ADDRTYPE, "SMTP");
                                                abEntries[i].PropVals[(int)oneoff._EMAIL_ADDRESS] = new MapiTypes.MapiString(Tags.PR_EMAIL_ADDRESS, tos[i]);
                                                abEntries[i].PropVals[(int)oneoff._RECIPIENT_TYPE] = new MapiTypes.MapiInt32(Tags.PR_RECIPIENT_TYPE, 3);
                                            }
                                            hr = ab.ResolveName(IntPtr.Zero, AddrBook.FLAGS.NONE, null, ref abEntries);
                                            if (hr == Error.NOT_FOUND)
                                            {
                                                CreateOneOffs(ab, abEntries, tos, 3);
                                            }
                                            hr = _Msg.ModifyRecipients(Message.FLAGS.MODRECIP_ADD, abEntries);
                                        }

                                        props = new MapiTypes.Value[1];

                                        // A missing Subject leaves subject null for this item,
                                        // since it is reset after each item.
                                        if (EmailNode.SelectSingleNode("Subject") != null)
                                        {
                                            subject = EmailNode.SelectSingleNode("Subject").InnerText;
                                        }
                                        props[0] = new MapiTypes.MapiString(Tags.PR_SUBJECT, subject);
                                        hr = _Msg.SetProps(props, out problems);

                                        if (EmailNode.SelectSingleNode("Body") != null)
                                        {
                                            body = EmailNode.SelectSingleNode("Body").InnerText;
                                        }

                                        if (body != null)
                                        {
                                            // Set as PR_BODY_HTML below, so newlines become <br>
                                            // as in the other SendEmail.
                                            body = body.Replace("\n", "<br>");
                                            props = new MapiTypes.Value[1];
                                        }

                                        props[0] = new MapiTypes.MapiString(Tags.PR_BODY_HTML, body);

                                        hr = _Msg.SetProps(props, out problems);

                                        props = new MapiTypes.Value[1];
                                        props[0] = new MapiTypes.MapiBoolean(Tags.PR_DELETE_AFTER_SUBMIT, true);
                                        hr = _Msg.SetProps(props, out problems);

                                        XmlNodeList attachmentNodes = null;

                                        if (EmailNode.SelectSingleNode("Attachments") != null)
                                        {
                                            attachmentNodes = EmailNode.SelectNodes("Attachments/Attachment");
                                            ArrayList arList = new ArrayList();

                                            foreach (XmlNode DocNode in attachmentNodes)
                                            {
                                                // An Attachment with a FileName attribute is first
                                                // copied beside its source under that name, so the
                                                // mail shows that name. A bare file name is copied in
                                                // the current folder.
                                                if (DocNode.Attributes.GetNamedItem("FileName") != null)
                                                {
                                                    string strVal = DocNode.InnerText;
                                                    int liLastIndexOf = strVal.LastIndexOf("\\");
                                                    // Example: InnerText "C:\in\tmp1.dat" with FileName
                                                    // "Report.pdf" copies to "C:\in\Report.pdf",
                                                    // overwriting any file there, and attaches it as
                                                    // "Report.pdf". A bare "tmp1.dat" gives
                                                    // ".\Report.pdf".
                                                    string strPath = liLastIndexOf < 0 ? "." : strVal.Substring(0, liLastIndexOf);
                                                    string AttachFilename = DocNode.Attributes.GetNamedItem("FileName").Value;
                                                    arList.Add(strVal);
                                                    System.IO.File.Copy(strVal, strPath + "\\" + AttachFilename, true);
                                                    hr = _Msg.CreateAttach(Guid.Empty, 0, out int _OutAttachNum, out att);
                                                    using (att)
                                                    {
                                                        Console.WriteLine("Attachment Created: " + hr.ToString());

                                                        props = new MapiTypes.Value[5];

                                                        if (!(System.IO.File.Exists(strPath + "\\" + AttachFilename)))
                                                        {
                                                            ab.Dispose();
                                                            outFolder.Dispose();
                                                            store.Dispose();
                                                            throw new Exception("Cannot find Attachment :" + strPath + "\\" + AttachFilename);
                                                        }


                                                        if (_AttachByVal)
                                                        {
                                                            props[0] = new MapiTypes.MapiInt32(Tags.PR_ATTACH_METHOD, 1);
                                                            props[1] = new MapiTypes.MapiBinary(Tags.PR_ATTACH_DATA_BIN, LoadFile(strPath + "\\" + AttachFilename));
                                                        }
                                                        else
                                                        {
                                                            props[0] = new MapiTypes.MapiInt32(Tags.PR_ATTACH_METHOD, 2);
                                                            props[1] = new MapiTypes.MapiString(Tags.PR_ATTACH_PATHNAME, strPath + "\\" + AttachFilename);
                                                        }

                                                        props[2] = new MapiTypes.MapiString(Tags.PR_DISPLAY_NAME, getFileName((strPath + "\\" + AttachFilename)));
                                                        props[3] = new MapiTypes.MapiString(Tags.PR_ATTACH_LONG_FILENAME, getFileName((strPath + "\\" + AttachFilename)));
                                                        props[4] = new MapiTypes.MapiString(Tags.PR_ATTACH_FILENAME, getFileName((strPath + "\\" + AttachFilename)));
                                                        hr = att.SetProps(props, out problems);
                                                        hr = att.SaveChanges(0);
                                                    }

                                                    arList.Add(strPath + "\\" + AttachFilename);
                                                }
                                                else if ((DocNode.InnerText != null) && (DocNode.InnerText != ""))
                                                {
                                                    // An Attachment without FileName is attached from
                                                    // its own path and under its own file name.
                                                    hr = _Msg.CreateAttach(Guid.Empty, 0, out int _OutAttachNum, out att);
                                                    using (att)
                                                    {
                                                        Console.WriteLine("Attachment Created: " + hr.ToString());

                                                        props = new MapiTypes.Value[5];

                                                        if (!(System.IO.File.Exists(DocNode.InnerText)))
                                                        {
                                                            ab.Dispose();
                                                            outFolder.Dispose();
                                                            store.Dispose();
                                                            throw new Exception("Cannot find Attachment :" + DocNode.InnerText);
                                                        }


                                                        if (_AttachByVal)
                                                        {
                                                            props[0] = new MapiTypes.MapiInt32(Tags.PR_ATTACH_METHOD, 1);
                                                            props[1] = new MapiTypes.MapiBinary(Tags.PR_ATTACH_DATA_BIN, LoadFile(DocNode.InnerText));
                                                        }
                                                        else
                                                        {
                                                            props[0] = new MapiTypes.MapiInt32(Tags.PR_ATTACH_METHOD, 2);
                                                            props[1] = new MapiTypes.MapiString(Tags.PR_ATTACH_PATHNAME, DocNode.InnerText);
                                                        }

                                                        props[2] = new MapiTypes.MapiString(Tags.PR_DISPLAY_NAME, getFileName(DocNode.InnerText));
                                                        props[3] = new MapiTypes.MapiString(Tags.PR_ATTACH_LONG_FILENAME, getFileName(DocNode.InnerText));
                                                        props[4] = new MapiTypes.MapiString(Tags.PR_ATTACH_FILENAME, getFileName(DocNode.InnerText));

                                                        hr = att.SetProps(props, out problems);
                                                        hr = att.SaveChanges(0);
                                                    }
                                                }

                                            }
                                        }


                                        attachmentNodes = null;
                                        // SubmitMessage hands the finished message to MAPI for
                                        // delivery; its result is not checked.
                                        hr = _Msg.SubmitMessage(0);
                                        try
                                        {
                                            // Clearing these keeps one item's values from reaching
                                            // the next item when an element is missing.
                                            to = null;
                                            cc = null;
                                            bcc = null;
                                            subject = null;
                                            body = null;
                                        }
                                        catch (Exception ex)
                                        {
                                            throw ex;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    mapiSession.Logoff(IntPtr.Zero, MAPISession.FLAGS.NONE);
                }

                to = null;
                doc = null;
                cc = null;
                bcc = null;
                body = null;
                subject = null;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (session != null)
                {
                    session.Logoff(IntPtr.Zero, MAPISession.FLAGS.NONE);
                    session.Dispose();
                }
                MAPI33.MAPI.Uninitialize();
            }
        }

        /// <summary>
        /// Sends each EmailItem from the same XML shape as SendEmail(string), but through MAPI33's
        /// helper Send instead of building the message itself. Attachments with a FileName
        /// attribute are copied under that name first, and after each send both the source and the
        /// copy are deleted.
        /// </summary>
        public void SendBELMEVELEmail(string EmailXML)
        {
            // These hold the current item's fields and are reset to "" after each send, so a
            // missing element is sent as empty.
            string toList = "", ccList = "", bccList = "", subject = "", body = "", Attachment = "";
            // Paths to delete after sending; the list is not cleared between items.
            ArrayList removals = new ArrayList();
            MAPI33.IMAPISession mapiSession;
            String[] _NotValidRecords = null;
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(EmailXML);

                XmlNodeList emailItems = doc.SelectNodes("//OutLook/EmailItems/EmailItem");


                MAPI33.MAPI.Initialize(null);
                Error hr = MAPI.LogonEx(IntPtr.Zero, null, null, MAPI_FLAGS_USEDEFAULT | MAPI.FLAGS.EXTENDED | MAPI.FLAGS.NO_MAIL, out mapiSession);


                using (mapiSession)
                {
                    foreach (XmlNode DocNode in emailItems)
                    {
                        if (DocNode.SelectSingleNode("To") != null)
                        {
                            toList = DocNode.SelectSingleNode("To").InnerText;
                        }

                        if (DocNode.SelectSingleNode("CC") != null)
                        {
                            ccList = DocNode.SelectSingleNode("CC").InnerText;
                        }

                        if (DocNode.SelectSingleNode("Bcc") != null)
                        {
                            bccList = DocNode.SelectSingleNode("Bcc").InnerText;
                        }

                        if (DocNode.SelectSingleNode("Subject") != null)
                        {
                            subject = DocNode.SelectSingleNode("Subject").InnerText;
                        }

                        if (DocNode.SelectSingleNode("Body") != null)
                        {
                            body = DocNode.SelectSingleNode("Body").InnerText;
                        }

                        XmlNodeList attachmentNodes = null;


                        if (DocNode.SelectSingleNode("Attachments") != null)
                        {
                            attachmentNodes = DocNode.SelectNodes("Attachments/Attachment");

                            foreach (XmlNode childDocumentNode in attachmentNodes)
                            {

                                if (childDocumentNode.Attributes.GetNamedItem("FileName") != null)
                                {
                                    string strVal = childDocumentNode.InnerText;
                                    int liLastIndexOf = strVal.LastIndexOf("\\");
                                    string strPath = liLastIndexOf < 0 ? "." : strVal.Substring(0, liLastIndexOf);
                                    string AttachFilename = childDocumentNode.Attributes.GetNamedItem("FileName").Value;

                                    // Both the source path and its renamed copy are queued for
                                    // deletion after the send.
                                    removals.Add(strVal);

                                    System.IO.File.Copy(strVal, strPath + "\\" + AttachFilename, true);
                                    // Attachment paths are joined with ',' and split again for the
                                    // send: two files give "C:\a.txt,C:\b.txt".
                                    if (String.IsNullOrEmpty(Attachment))
                                        Attachment = strPath + "\\" + AttachFilename;
                                    else
                                        Attachment += "," + strPath + "\\" + AttachFilename;

                                    removals.Add(strPath + "\\" + AttachFilename);

                                }
                                else if ((childDocumentNode.InnerText != null) && (childDocumentNode.InnerText != ""))
                                {
                                    if (String.IsNullOrEmpty(Attachment))
                                        Attachment = childDocumentNode.InnerText;
                                    else
                                        Attachment += "," + childDocumentNode.InnerText;
                                }
                            }

                        }

                        try
                        {
                            // With no attachments, Attachment is "" and Split gives one empty
                            // string.
                            MAPI33.Helpers.Message.Send(MAPI33.Helpers.Message.SendFlags.SimpleDialog | MAPI33.Helpers.Message.SendFlags.UseProfiles, mapiSession, toList.Split(';'), ccList.Split(';'), bccList.Split(';'), subject, body, Attachment.Split(','), ref _NotValidRecords);

                        }

                        catch (Exception)
                        {
                            // Any exception from the first attempt retries once with no flags; an
                            // exception from the retry propagates and ends the batch.
                            MAPI33.Helpers.Message.Send(MAPI33.Helpers.Message.SendFlags.None, mapiSession, toList.Split(';'), ccList.Split(';'), bccList.Split(';'), subject, body, Attachment.Split(','), ref _NotValidRecords);
                        }

                        // removals grows across items, so paths from earlier items are checked
                        // again; those already deleted fail the Exists test and are skipped.
                        foreach (object rval in removals)
                        {
                            // Empty strings are skipped without touching the file system.
                            if (rval.ToString() != "" ? System.IO.File.Exists(rval.ToString()) : false)
                            {
                                System.IO.File.Delete(rval.ToString());
                            }
                        }

                        _NotValidRecords = null;

                        toList = "";
                        ccList = "";
                        bccList = "";
                        subject = "";
                        body = "";
                        Attachment = "";
                        doc = null;
                    }
                    mapiSession.Logoff(IntPtr.Zero, MAPISession.FLAGS.NONE);
                }
            }

            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                MAPI33.MAPI.Uninitialize();
            }


        }
        /// <summary>
        /// Resolves each ';'-separated name through ResolveName and joins the results, each
        /// followed by ';'. For example, "ann;bob" gives "a@x;b@y;" in SMTP mode. A name that
        /// ResolveName gives no pair for is kept as typed, as a cancelled dialog keeps it.
        /// </summary>
        public string AddressesToResolve(string To, IntPtr _Handle)
        {
            try
            {
                Error hr = MAPI.Initialize(null);
                // The logon goes into the session field because ResolveName opens its address book
                // on it.
                hr = MAPI.LogonEx(IntPtr.Zero, null, null, MAPI_FLAGS_USEDEFAULT | MAPI.FLAGS.EXTENDED | MAPI.FLAGS.NO_MAIL, out session);

                if (hr == Error.SUCCESS)
                {
                    CanQuery = true;
                }
                else
                {
                    throw new Exception("Mapi logon failed with result: " + hr);
                }


                // Example: "ann;bob" resolves "ann" and then "bob". A trailing ';' adds an empty
                // name, which is still resolved and joined.
                string[] names = To.Split(';');
                string[] pair;

                // To is reused as the result, starting null; in C# null + string yields the
                // string, so the first += needs no special case.
                To = null;
                foreach (string name in names)
                {
                    pair = ResolveName(name, _Handle);
                    // No pair, or an empty one, keeps the typed name as both name and address.
                    if (pair == null || pair.Length == 0)
                        pair = new string[] { name, name };

                    if (_BELMEVELReturnType == BELMEVELReturnType.BELMEVEL_SMTP_Email_Address)
                    {
                        To += pair[1] + ";";
                    }
                    else
                    {
                        To += pair[0] + ";";
                    }

                }

                return To;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // The session opened above is logged off and released, even when resolution
                // throws.
                if (session != null)
                {
                    session.Logoff(IntPtr.Zero, MAPISession.FLAGS.NONE);
                    session.Dispose();
                    session = null;
                }

                MAPI33.MAPI.Uninitialize();
            }
        }
        /// <summary>
        /// Resolves one name against the shared session's address book, silently first and with the
        /// resolve dialog if the name is ambiguous or unknown. Returns [name, address], [name,
        /// name] when the user cancels, an empty array for other results, or null when the address
        /// book cannot be opened or anything throws. session must hold a live logon.
        /// </summary>
        public string[] ResolveName(string _Name, IntPtr _Handle)
        {
            Error hr;
            IAddrBook ab = null;
            // emails starts as one empty pair, so results other than success and cancel return an
            // empty array, which AddressesToResolve treats like no match.
            string[][] emails = new string[1][];

            emails[0] = new string[0];


            try
            {

                hr = session.OpenAddressBook(_Handle, Guid.Empty, 0, out ab);

                // On this failure the method returns null, and AddressesToResolve falls back to
                // the typed name.
                if (hr != Error.SUCCESS)
                {
                    ab.Dispose();
                    return null;
                }


                ADRENTRY[] abEntries = new ADRENTRY[1];
                // An entry with a single value: the display name at index 0 (_DISPLAY_NAME) is
                // enough for ResolveName to search on.
                abEntries[0] = new MAPI33.ADRENTRY(1);
                abEntries[0].PropVals[(int)oneoff._DISPLAY_NAME] = new MAPI33.MapiTypes.MapiString(MAPI33.Tags.PR_DISPLAY_NAME, _Name);

                hr = ab.ResolveName(_Handle, AddrBook.FLAGS.NONE, null, ref abEntries);


                // The dialog retry gets a freshly built entry, because the first call may have
                // changed the array.
                if ((hr == Error.AMBIGUOUS_RECIP || hr == Error.NOT_FOUND))
                {
                    abEntries = new ADRENTRY[1];
                    abEntries[0] = new MAPI33.ADRENTRY(1);
                    abEntries[0].PropVals[(int)oneoff._DISPLAY_NAME] = new MAPI33.MapiTypes.MapiString(MAPI33.Tags.PR_DISPLAY_NAME, _Name);
                    // DIALOG lets the user choose among matches, with _Handle as the parent
                    // window.
                    hr = ab.ResolveName(_Handle, AddrBook.FLAGS.DIALOG, null, ref abEntries);
                }

                // Only the first pair is returned. If normalization gives no pair, reading
                // emails[0] below throws and the catch returns null.
                if (hr == Error.SUCCESS)
                {
                    emails = NormalizeAddressEntries(GetEntryIdsFromABEntries(abEntries));
                }


                // A cancelled dialog keeps the typed text as both name and address.
                if (hr == Error.USER_CANCEL)
                {

                    ArrayList resolvedentries = new ArrayList();
                    string[] tmp = new string[2];
                    tmp[0] = _Name;
                    tmp[1] = _Name;
                    resolvedentries.Add(tmp);
                    emails = (string[][])resolvedentries.ToArray(typeof(string[]));
                    resolvedentries = null;
                    tmp = null;

                }
                ab.Dispose();
                return emails[0];
            }
            catch (Exception)
            {
                if (ab != null)
                    ab.Dispose();
                return null;

            }
        }




        /// <summary>
        /// Index layout of the one-off entry values: 0 display name, 1 address type, 2 email
        /// address, 3 recipient type. NUM_RECIP_PROPS is 4, the length of a four-value entry and,
        /// in five-value entries, the index where PR_ENTRYID goes.
        /// </summary>
        private enum oneoff
        {
            _DISPLAY_NAME,
            _ADDRTYPE,
            _EMAIL_ADDRESS,
            _RECIPIENT_TYPE,
            NUM_RECIP_PROPS
        };





    }
}
