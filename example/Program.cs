/*
 * Acts as the till from the command line. For a terminal name, it builds the settings and the
 * matching controller, runs Initialise and then the requested action on it, and prints each
 * action's fields and every receipt the controller raises. For "rfid", it builds the check-in
 * record from the arguments, prints its readable forms and asks the reader to write it to a band.
 * The exit code is 2 for bad usage and 1 when a transaction step throws; otherwise the check-in
 * path gives 1 only when the reader fails to initialise, and the terminal path gives 0.
 */
using System;
using System.Globalization;
using System.Linq;
using WelraRix.Eftpos;
using WelraRix.Eftpos.Base;
using WelraRix.Eftpos.DPS;
using WelraRix.Eftpos.EftposNZ;
using WelraRix.Eftpos.Smartpay;
using WelraRix.RFIDCheckin;

namespace WelraRix.Example
{
    /// <summary>
    /// Plays the till's part: initialises a terminal and runs one action on it, or builds the
    /// check-in written to a guest's NFC band.
    /// </summary>
    internal static class Program
    {
        private const string Usage =
            "usage: smartpay|eftposnz|dps <action> [payment] [cashout]\n" +
            "       rfid <personId> <firstName> <lastName> <age> <weightKg> <country> <medicalCode,...> [<tourBookID>=<checkinCode>@<HH:mm> ...]\n" +
            "The till's name comes from TILL_NAME (default \"Till 1\").";

        /// <summary>
        /// The controllers show WinForms dialogs with ShowDialog and host ActiveX terminal
        /// controls, and both need a single-threaded apartment on this thread.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine(Usage);
                return 2;
            }
            // Only the first argument picks the path. The check-in path then needs at least eight
            // arguments in all, because CheckIn reads args[1] to args[7] without checking the
            // count.
            if (args[0] == "rfid")
                return CheckIn(args);

            // TillName falls back to "Till 1" only when TILL_NAME is not set at all. An empty
            // value is kept as it is.
            var settings = new SettingsObj
            {
                TillName = Environment.GetEnvironmentVariable("TILL_NAME") ?? "Till 1",
                PrintDuplicateEftposReceipt = true
            };
            EftposControllerBase controller;
            switch (args[0])
            {
                case "smartpay": controller = new SmartlinkController(settings); break;
                case "eftposnz": controller = new EnzEftController(settings); break;
                case "dps": controller = new DpsController(settings); break;
                default: Console.WriteLine(Usage); return 2;
            }
            // The using block disposes the controller on every path out of it, including the
            // return of 1 from the catch.
            using (controller)
            {
                // TrimEnd drops trailing whitespace, so a receipt made of padded lines does not
                // leave blank space before the closing rule.
                controller.ReceiptToPrint += (sender, receipt) => Console.WriteLine("---- receipt ----{0}{1}{0}-----------------", Environment.NewLine, receipt.TrimEnd());
                try
                {
                    // Each step gets a fresh EftposAction. SetIbisTxnRef only fills an empty
                    // reference, so reusing one object would give both steps the same IbisTxnRef.
                    Run(controller, new EftposAction { ActionToDo = EftposAction.eAction.Initialise });
                    Run(controller, new EftposAction
                    {
                        ActionToDo = (EftposAction.eAction)Enum.Parse(typeof(EftposAction.eAction), args[1], true),
                        AmountPayment = Amount(args, 2),
                        AmountCashout = Amount(args, 3)
                    });
                }
                catch (Exception ex)
                {
                    // Only exceptions reach this point. An action that comes back Failed is
                    // printed by Run and still gives exit code 0.
                    Console.WriteLine("DoTransaction threw {0}: {1}", ex.GetType().Name, ex.Message);
                    return 1;
                }
            }
            return 0;
        }

        /// <summary>
        /// Amounts are read with the invariant culture, so "12.50" means twelve and a half whatever
        /// the machine's locale. A missing argument gives 0, so "purchase 20" has a cash out of 0.
        /// </summary>
        private static decimal Amount(string[] args, int index)
        {
            return args.Length > index ? decimal.Parse(args[index], CultureInfo.InvariantCulture) : 0;
        }

        private static void Run(EftposControllerBase controller, EftposAction action)
        {
            // The status, references and message printed below are whatever the controller wrote
            // onto this same object before DoTransaction returned.
            controller.DoTransaction(action);
            Console.WriteLine("{0}: {1}  payment {2:0.00}  cashout {3:0.00}  card {4}  IbisTxnRef {5}  ProviderTxnRef {6}  signed {7}  in transaction {8}",
                action.ActionToDo, action.EftposStatus, action.AmountPayment, action.AmountCashout, action.CardType,
                action.IbisTxnRef, action.ProviderTxnRef, action.IsSignedReceipt, action.InTransaction);
            // LastMessage shows the last error logged during the action when there is one, so it
            // can differ from action.Message.
            Console.WriteLine("  message: {0}  last message: {1}  initialised: {2}  logged on: {3}",
                action.Message, controller.LastMessage, controller.IsInitialised, controller.HasLoggedOn);
        }

        private static int CheckIn(string[] args)
        {
            var checkin = new RFIDCheckinObj
            {
                TourBookPersonID = int.Parse(args[1]),
                FirstName = args[2],
                LastName = args[3],
                Age = int.Parse(args[4]),
                WeightKg = int.Parse(args[5]),
                CountryCode = args[6]
            };
            foreach (var code in args[7].Split(','))
            {
                // A false return is reported as a code already added; the loop goes on with the
                // remaining codes.
                if (!checkin.AddMedicalCode(code))
                    Console.WriteLine("Medical code already added: " + code);
            }
            foreach (var booking in args.Skip(8))
            {
                // A booking such as "12=ABC@09:30" splits into "12", "ABC" and "09:30". A time
                // with no date parses to that time today.
                var parts = booking.Split('=', '@');
                string error;
                if (!checkin.AddBooking(int.Parse(parts[0]), parts[1], DateTime.Parse(parts[2], CultureInfo.InvariantCulture), out error))
                    Console.WriteLine("Booking refused: " + error);
            }
            Console.WriteLine(checkin.HumanReadableFormat);
            Console.WriteLine("Medical conditions: " + checkin.NumberMedicalConditions());
            Console.WriteLine("Check-in codes: " + checkin.GetCheckinDisplayCodes());

            string initialisationError, listenError;
            var reader = RFIDControllerGoToTags.Instance;
            var initialised = reader.Initialise(false, ".", Environment.GetEnvironmentVariable("RFID_LICENCE"), out initialisationError);
            Console.WriteLine(initialised ? "RFID reader initialised." : "RFID reader not initialised: " + initialisationError);
            if (!reader.StartListenForTag(checkin, RFIDControllerGoToTags.RFIDReaderMode.WriteAndReadTag, out listenError))
                Console.WriteLine("Writing the band: " + listenError);
            // The exit code reflects only the reader's initialisation. A failure to write the band
            // is printed but does not change it.
            return initialised ? 0 : 1;
        }
    }
}
