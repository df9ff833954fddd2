/*
 * Shared helpers: Start returns an STPSend already through SingleTouchInit, and AddEvent and
 * AddPayee fill in every field except the few each test varies.
 */
using System;
using System.IO;
using STPSendLibrary;
using Xunit;

// SingleTouchInit points TokenCacheHelper's static cache at its DSFPath: no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace STPSendLibrary.Tests
{
    // Drives STPSend as a calling payroll program does.
    internal static class Session
    {
        public const string ABN = "51824753556";

        /// <summary>
        /// Asserts the init succeeded, so a failing test stops here with its error. A null dsfPath
        /// gets a new empty folder, so sessions share a token cache file only when handed the same
        /// path.
        /// </summary>
        public static STPSend Start(string apiEndPoint = "http://localhost/api/STPEvent", string dsfPath = null,
            bool declarationAccepted = true, string declarationAcceptedBy = "Jane Payroll")
        {
            var stp = new STPSend();
            string error = null;
            Assert.True(stp.SingleTouchInit(apiEndPoint, new[] { "https://payrolltenant.onmicrosoft.com/api/read" }, "client-id",
                "payrolltenant.onmicrosoft.com", "B2C_1_SignUpSignIn", declarationAccepted, declarationAcceptedBy,
                false, null, null, null, null, dsfPath ?? NewFolder(), ref error), error);
            return stp;
        }

        public static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "stp-" + Guid.NewGuid())).FullName;
        }

        public static bool AddEvent(STPSend stp, string payrollTrxID, ref string error, string employerABN = ABN)
        {
            // These amounts reach the StpApiServer's summary as W1 1500.5 and W2 300.25.
            return stp.SingleTouchAddPayEvent(employerABN, "Acme Pty Ltd", "BR1", "BMS1", "PG1", 1500.50m, 300.25m, "PROD1",
                new DateTime(2026, 12, 1), new DateTime(2026, 12, 3), payrollTrxID, false, false, true, "Jane Payroll", ref error);
        }

        public static bool AddPayee(STPSend stp, string payrollID, string tfn, string familyName, ref string error, string employerABN = ABN)
        {
            // The TFN may be null, as one send test passes to have the server refuse a payee; the
            // postcode read back is 2000.
            return stp.SingleTouchAddPayEventEmployeePayment(employerABN, payrollID, tfn, null, familyName, "Sam", null,
                new DateTime(1990, 5, 17), new DateTime(2020, 1, 6), null, "1 George St", null, "Sydney", "NSW", "2000", "au",
                "sam@example.com", "0400000000", new DateTime(2026, 11, 17), new DateTime(2026, 11, 30), false, ref error);
        }
    }
}
