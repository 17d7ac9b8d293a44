/*
 * Drives the wrapper through its three jobs in turn, setting _BELMEVELReturnType before each
 * lookup to choose whether names come back as SMTP addresses or display names. It then prints the
 * mail that the send wrote into the profile folder.
 */
using System;
using System.IO;
using System.Linq;
using FenleTix;

namespace Example
{
    /// <summary>
    /// Resolves names, picks recipients and sends one mail over the profile folder named by
    /// MAPI33_PROFILE.
    /// </summary>
    class Program
    {
        static void Main()
        {
            MAPIWrapper mapi = new MAPIWrapper();
            mapi._BELMEVELReturnType = MAPIWrapper.BELMEVELReturnType.BELMEVEL_SMTP_Email_Address;
            Console.WriteLine("AddressesToResolve: " + mapi.AddressesToResolve("Ann Lee;Bob", IntPtr.Zero));

            mapi._BELMEVELReturnType = MAPIWrapper.BELMEVELReturnType.BELMEVEL_Display_Name;
            Console.WriteLine("ResaolveMapiRecipients: " + mapi.ResaolveMapiRecipients(new[] { "To", "Cc" }, IntPtr.Zero, "Ann Marsh;Carol", "Sales Team", ""));

            mapi.SendEmail("<OutLook><EmailItems><EmailItem><To>Bob Stone</To><CC>Ann Lee;Carol Diaz</CC>"
                + "<Subject>Hello</Subject><Body>The report is ready.</Body></EmailItem></EmailItems></OutLook>");
            // Sent files are named by a zero-padded counter, so the greatest name is the newest
            // mail; Path.Combine throws ArgumentNullException when MAPI33_PROFILE is unset.
            string sent = Directory.GetFiles(Path.Combine(Environment.GetEnvironmentVariable("MAPI33_PROFILE"), "sent")).Max();
            Console.WriteLine("Sent to " + sent + ":");
            Console.WriteLine(File.ReadAllText(sent));
        }
    }
}
